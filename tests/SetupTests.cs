using System;
using System.Diagnostics;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Linq;
using LdapSynchronizationEngine;
using TelroNex;
using Xunit;

namespace Tests
{
	public class SetupTests
	{
		private static EngineConfig SetUp(string file)
		{
			// A fresh server with exactly one group, so the Single() below finds it.
			Engine.Instance.SetNorvinixConnectionParams(NorvinixTests.Server("5.1"), "admin", "admin-pass");
			Engine.Instance.AddNorvinixGroup("Staff", true);
			DirectoryTests.Connect();
			Engine.Instance.SetLdapFilter("(objectClass=user)");
			Engine.Instance.SetNorvinixGroup(Engine.Instance.GetAllNorvinixGroups().Single());
			EngineConfig config = Engine.Instance.GetConfig();
			// The returned config is compared with what Load reads back from this file.
			config.Save(file);
			return config;
		}

		[Fact]
		public void SetupIsSavedAndLoadedWithProtectedPasswords()
		{
			string file = Path.GetTempFileName();
			EngineConfig saved = SetUp(file);
			EngineConfig loaded = EngineConfig.Load(file);

			// The server is a temporary path, so it is compared with the saved value rather than a
			// literal.
			Assert.Equal(new object[] { saved.NorvinixServer, "admin", "localhost", 3890, DirectoryTests.BaseDN, DirectoryTests.BindDN, false, AuthType.Basic, "(objectClass=user)" },
				new object[] { loaded.NorvinixServer, loaded.NorvinixLogin, loaded.LdapServer, loaded.LdapPort, loaded.LdapBaseDN, loaded.LdapLogin, loaded.LdapSsl, loaded.LdapAuthType, loaded.LdapFilter });
			Assert.Equal(new object[] { saved.NorvinixGroup.Id, "Staff", true }, new object[] { loaded.NorvinixGroup.Id, loaded.NorvinixGroup.Name, loaded.NorvinixGroup.IsUsbAttack });
			// Neither password may appear in clear text in the file, yet both must decrypt to the
			// originals.
			Assert.DoesNotContain("admin-pass", File.ReadAllText(file));
			Assert.DoesNotContain(DirectoryTests.BindPassword, File.ReadAllText(file));
			Assert.Equal("admin-pass", Engine.Instance.DecryptPassword(loaded.NorvinixPassword));
			Assert.Equal(DirectoryTests.BindPassword, Engine.Instance.DecryptPassword(loaded.LdapPassword));

			// The configuration text quotes each value and must leave out both passwords.
			string text = Engine.Instance.GetConfigurationText();
			Assert.Contains("\"Staff\"", text);
			Assert.Contains("\"(objectClass=user)\"", text);
			Assert.DoesNotContain("admin-pass", text);
			Assert.DoesNotContain(DirectoryTests.BindPassword, text);
		}

		[Fact]
		public void TelroNexServiceLoadsTheConfigBesideIt()
		{
			// config.xml is looked for beside the service assembly; deleting it first makes the
			// first construction fail.
			string config = Path.Combine(Path.GetDirectoryName(typeof(Program).Assembly.Location), "config.xml");
			File.Delete(config);
			var error = Assert.Throws<ApplicationException>(() => new Program.Service(new TraceSource("test")));
			Assert.StartsWith("Can not found config file", error.Message);

			SetUp(config);
			// Construction is what is tested, so the service is disposed right away.
			new Program.Service(new TraceSource("test")).Dispose();
		}
	}
}
