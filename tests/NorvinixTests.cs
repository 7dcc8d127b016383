using System;
using System.IO;
using System.Linq;
using LdapSynchronizationEngine;
using Xunit;

// Engine is one object per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
	public class NorvinixTests
	{
		/// <summary>Writes a stand-in server's data file with the given version and content.</summary>
		internal static string Server(string version, string content = "")
		{
			// Each call makes its own file, so tests never see each other's groups or recipients.
			string file = Path.GetTempFileName();
			// The version goes into the attribute unescaped, so callers pass XML-escaped text, as
			// in &lt;unknown&gt;.
			File.WriteAllText(file, "<Server Login='admin' Password='admin-pass' Version='" + version + "'>" + content + "</Server>");
			return file;
		}

		[Fact]
		public void LoginChecksTheServerAccount()
		{
			string server = Server("5.1");
			Engine.Instance.SetNorvinixConnectionParams(server, "admin", "admin-pass");
			// The first call succeeds, so this one can fail only on the password.
			Assert.ThrowsAny<Exception>(() => Engine.Instance.SetNorvinixConnectionParams(server, "admin", "wrong"));
		}

		[Fact]
		public void GroupsAreAddedListedAndDeleted()
		{
			Engine.Instance.SetNorvinixConnectionParams(Server("5.1"), "admin", "admin-pass");
			Engine.Instance.AddNorvinixGroup("Phishing", true);
			Engine.Instance.AddNorvinixGroup("Office", false);

			// The group is found by name because the server assigns the Id.
			var group = Engine.Instance.GetAllNorvinixGroups().Single(g => g.Name == "Phishing");
			Assert.True(group.IsUsbAttack);
			Assert.False(Engine.Instance.GetAllNorvinixGroups().Single(g => g.Name == "Office").IsUsbAttack);

			Engine.Instance.DeleteNorvinixGroup(group);
			Assert.Equal(new[] { "Office" }, Engine.Instance.GetAllNorvinixGroups().Select(g => g.Name));
		}
	}
}
