using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using LdapSynchronizationEngine;
using Xunit;

namespace Tests
{
	/// <summary>Against the directory stand-in that stubs/ldap/start runs.</summary>
	public class DirectoryTests
	{
		internal const string BindDN = "cn=sync,dc=example,dc=com";
		internal const string BindPassword = "sync-pass";
		internal const string BaseDN = "dc=example,dc=com";

		internal static void Connect()
		{
			// Plain LDAP on port 3890 with a simple bind; only the SSL test uses another port.
			Engine.Instance.SetLdapConnectionParams("localhost", 3890, BindDN, BindPassword, AuthType.Basic, false, BaseDN);
		}

		[Fact]
		public void BindChecksTheAccount()
		{
			Connect();
			// Connecting first means a failure here comes from the wrong password, not from an
			// unreachable server.
			Assert.ThrowsAny<Exception>(() => Engine.Instance.SetLdapConnectionParams("localhost", 3890, BindDN, "wrong", AuthType.Basic, false, BaseDN));
		}

		[Fact]
		public void SslRefusesACertificateThisMachineDoesNotTrust()
		{
			Assert.ThrowsAny<Exception>(() => Engine.Instance.SetLdapConnectionParams("localhost", 6360, BindDN, BindPassword, AuthType.Basic, true, BaseDN));
		}

		[Fact]
		public void GroupsAreListed()
		{
			Connect();
			// Two groups are more than the stand-in's size limit of 1 for a search without paging.
			var groups = Engine.Instance.GetAllLdapGroups().OrderBy(g => g.Name).ToList();
			Assert.Equal(new[] { "Sales", "Support" }, groups.Select(g => g.Name));
			Assert.Equal("sales", groups[0].SamAccountName);
			Assert.Equal("cn=Support,dc=example,dc=com", groups[1].DistinguishedName);
		}

		[Fact]
		public void FilterTestShowsEachUser()
		{
			Connect();
			// An unusable phone shows as 'not valid', an absent one as 'not set', and a missing
			// mail as an empty EMail.
			Assert.Equal(new[]
			{
				"Name: 'Alice Smith' EMail: 'alice@example.com' Phone: '+15550100'",
				"Name: 'Bob Jones' EMail: 'bob@example.com' Phone: 'not valid'",
				"Name: 'Carol White' EMail: 'carol@example.com' Phone: 'not set'",
				"Name: 'Dave Brown' EMail: '' Phone: '555-0199'"
			}, Engine.Instance.TestLdapFilter("(objectClass=user)").OrderBy(l => l));
		}
	}
}
