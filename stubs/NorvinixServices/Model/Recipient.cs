// Stand-in for the Norvinix client's model: a recipient of the stand-in server's data file.
namespace NorvinixServices.Model
{
	public class Recipient
	{
		public int Id { get; set; }
		public int GroupId { get; set; }
		public string Name { get; set; }
		public string Email { get; set; }
		public string Phone { get; set; }
		public string Comment { get; set; }
		public string ObjectGuid { get; set; }
	}
}
