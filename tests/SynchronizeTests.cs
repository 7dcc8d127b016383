using System.Collections.Generic;
using System.Linq;
using LdapSynchronizationEngine;
using NorvinixServices;
using NorvinixServices.Model;
using Xunit;

namespace Tests
{
	/// <summary>Syncs the stand-in directory's users, (objectClass=user), into a prepared recipient group.</summary>
	public class SynchronizeTests
	{
		/// <summary>
		/// Alice's objectGUID in the escaped form that ObjectGuid stores.
		/// </summary>
		private const string AliceGuid = @"\ff\01\10\11\12\13\14\15\16\17\18\19\1a\1b\1c\1d";

		private static Dictionary<string, Recipient> Synchronize(string version, string recipients, string expectedCounts)
		{
			// The group has Id 1, so recipients given with GroupId='1' belong to it and their Ids
			// start at 2.
			string server = NorvinixTests.Server(version, "<Group Id='1' Name='Staff' IsUsbAttack='false'/>" + recipients);
			Engine.Instance.SetNorvinixConnectionParams(server, "admin", "admin-pass");
			DirectoryTests.Connect();
			Engine.Instance.SetLdapFilter("(objectClass=user)");
			RecipientGroup group = Engine.Instance.GetAllNorvinixGroups().Single();
			Engine.Instance.SetNorvinixGroup(group);

			var messages = new List<string>();
			Engine.Instance.Synchronize(messages.Add);

			// Four users are more than the stand-in's size limit of 1 for a search without paging.
			Assert.Contains("4 users found in ldap", messages);
			Assert.Equal("All done. " + expectedCounts, messages.Last());
			// Read back through a new client on the same file; keyed by Name, so names must be
			// unique.
			return new NorvinixClient(server, null).EnumRecipients(group).ToDictionary(r => r.Name);
		}

		[Fact]
		public void MatchesByObjectGuidWhereTheServerStoresThem()
		{
			// Alice keeps Id 2 through a name and mail change because her guid matches, and Carol
			// is matched by mail despite the case. Both count as modified. Gone is deleted, Bob is
			// added, and Dave, who has no mail, is not added, giving 1, 1 and 2.
			var recipients = Synchronize("5.1",
				"<Recipient Id='2' GroupId='1' Name='A. Smith' Email='old@example.com' Phone='000' ObjectGuid='" + AliceGuid + "'/>" +
				"<Recipient Id='3' GroupId='1' Name='Carol White' Email='CAROL@example.com'/>" +
				"<Recipient Id='4' GroupId='1' Name='Gone' Email='gone@example.com'/>",
				"Added 1, deleted 1, modified 2.");

			Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Carol White" }, recipients.Keys.OrderBy(n => n));
			Recipient alice = recipients["Alice Smith"];
			Assert.Equal(new object[] { 2, "alice@example.com", "+15550100", "Sales lead", AliceGuid }, new object[] { alice.Id, alice.Email, alice.Phone, alice.Comment, alice.ObjectGuid });
			Recipient carol = recipients["Carol White"];
			// Carol's phone is null because the directory has none, and Bob's is null because his
			// is not valid.
			Assert.Equal(new object[] { 3, "carol@example.com", null, @"\ff\03\30\31\32\33\34\35\36\37\38\39\3a\3b\3c\3d" }, new object[] { carol.Id, carol.Email, carol.Phone, carol.ObjectGuid });
			Recipient bob = recipients["Bob Jones"];
			Assert.Equal(new object[] { "bob@example.com", null, @"\ff\02\20\21\22\23\24\25\26\27\28\29\2a\2b\2c\2d" }, new object[] { bob.Email, bob.Phone, bob.ObjectGuid });
		}

		[Fact]
		public void MatchesByEmailAloneWhereTheServerVersionIsUnknown()
		{
			// With an unknown version, ObjectGuid is not used to match.
			var recipients = Synchronize("&lt;unknown&gt;",
				"<Recipient Id='2' GroupId='1' Name='A. Smith' Email='ALICE@example.com' Phone='000' ObjectGuid='stale'/>" +
				"<Recipient Id='3' GroupId='1' Name='Gone' Email='gone@example.com' ObjectGuid='" + AliceGuid + "'/>",
				"Added 2, deleted 1, modified 1.");

			Assert.Equal(new[] { "Alice Smith", "Bob Jones", "Carol White" }, recipients.Keys.OrderBy(n => n));
			Recipient alice = recipients["Alice Smith"];
			Assert.Equal(new object[] { 2, "ALICE@example.com", "+15550100", "stale" }, new object[] { alice.Id, alice.Email, alice.Phone, alice.ObjectGuid });
			Assert.All(new[] { "Bob Jones", "Carol White" }, name => Assert.Null(recipients[name].ObjectGuid));
		}
	}
}
