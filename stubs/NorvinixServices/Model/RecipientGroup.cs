// Stand-in for the Norvinix client's model: a recipient group of the stand-in server's data file.
namespace NorvinixServices.Model
{
	public class RecipientGroup
	{
		public int Id { get; set; }
		public string Name { get; set; }
		public bool IsUsbAttack { get; set; }
	}
}
