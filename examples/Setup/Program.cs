using System;
using System.DirectoryServices.Protocols;
using System.Linq;
using LdapSynchronizationEngine;

namespace Setup
{
	/// <summary>
	/// What a setup tool for TelroNex does, through Engine alone: checks both connections, shows the
	/// groups and the filter's users, chooses the recipient group and the filter, and saves the setup.
	/// </summary>
	class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 12)
			{
				Console.WriteLine("Setup.exe NORVINIX-SERVER LOGIN PASSWORD LDAP-HOST PORT BIND-DN PASSWORD BASE-DN SSL(true|false) FILTER GROUP OUTPUT-FILE");
				return 1;
			}
			Engine engine = Engine.Instance;
			engine.SetNorvinixConnectionParams(args[0], args[1], args[2]);
			engine.SetLdapConnectionParams(args[3], int.Parse(args[4]), args[5], args[6], AuthType.Basic, bool.Parse(args[8]), args[7]);

			Console.WriteLine("Recipient groups:");
			foreach (var group in engine.GetAllNorvinixGroups())
			{
				Console.WriteLine("  " + group.Name);
			}
			Console.WriteLine("Directory groups:");
			foreach (var group in engine.GetAllLdapGroups())
			{
				Console.WriteLine("  " + group.Name + " (" + group.DistinguishedName + ")");
			}
			Console.WriteLine("Users of " + args[9] + ":");
			foreach (string line in engine.TestLdapFilter(args[9]))
			{
				Console.WriteLine("  " + line);
			}

			if (!engine.GetAllNorvinixGroups().Any(g => g.Name == args[10]))
			{
				engine.AddNorvinixGroup(args[10], false);
			}
			engine.SetNorvinixGroup(engine.GetAllNorvinixGroups().First(g => g.Name == args[10]));
			engine.SetLdapFilter(args[9]);
			Console.Write(engine.GetConfigurationText());
			engine.GetConfig().Save(args[11]);
			Console.WriteLine("Saved " + args[11]);
			return 0;
		}
	}
}
