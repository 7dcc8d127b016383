using System.DirectoryServices;
using System.DirectoryServices.Protocols;

namespace LdapSynchronizationEngine
{
	/// <summary>
	/// A directory group shown for selection; it takes its data from either directory API.
	/// </summary>
	public class LdapGroup
	{
		internal LdapGroup(SearchResultEntry groupItem)
		{
			// Each constructor throws when name, samaccountname or distinguishedName is missing
			// from the entry.
			this.Name = groupItem.Attributes["name"][0].ToString();
			this.SamAccountName = groupItem.Attributes["samaccountname"][0].ToString();
			this.DistinguishedName = groupItem.Attributes["distinguishedName"][0].ToString();
		}

		internal LdapGroup(SearchResult groupItem)
		{
			this.Name = groupItem.Properties["name"][0].ToString();
			this.SamAccountName = groupItem.Properties["samaccountname"][0].ToString();
			this.DistinguishedName = groupItem.Properties["distinguishedName"][0].ToString();
		}

		public string Name { get; private set; }
		public string SamAccountName { get; private set; }
		public string DistinguishedName { get; private set; }
	}
}
