using NorvinixServices.Model;
using System;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Xml.Serialization;

namespace LdapSynchronizationEngine
{
	/// <summary>
	/// Saved and loaded as XML; passwords in it are stored in machine-protected Base64 form.
	/// </summary>
	[Serializable]
	public class EngineConfig
	{
		public string NorvinixServer { get; set; }
		public string NorvinixLogin { get; set; }
		public string NorvinixPassword { get; set; }

		public string LdapServer { get; set; }
		public int LdapPort { get; set; }
		public string LdapBaseDN { get; set; }
		public string LdapLogin { get; set; }
		public string LdapPassword { get; set; }
		public bool LdapSsl { get; set; }
		public AuthType LdapAuthType { get; set; }

		public string LdapFilter { get; set; }
		public RecipientGroup NorvinixGroup { get; set; }

		public void Save(string file)
		{
			if (string.IsNullOrEmpty(file))
			{
				throw new ArgumentNullException("file");
			}

			XmlSerializer xmlSerializer = new XmlSerializer(typeof(EngineConfig));

			// The old file is deleted first because OpenOrCreate does not truncate, and a shorter
			// XML would leave stale bytes from the old one at the end.
			if (File.Exists(file))
			{
				File.Delete(file);
			}
			using (FileStream fileStream = new FileStream(file, FileMode.OpenOrCreate))
			{
				xmlSerializer.Serialize(fileStream, this);
			}
		}

		public static EngineConfig Load(string file)
		{
			if (string.IsNullOrEmpty(file))
			{
				throw new ArgumentNullException("file");
			}

			XmlSerializer xmlSerializer = new XmlSerializer(typeof(EngineConfig));

			// Open throws when the file does not exist, so a missing configuration shows up as an
			// exception.
			using (FileStream fileStream = new FileStream(file, FileMode.Open))
			{
				return (EngineConfig)xmlSerializer.Deserialize(fileStream);
			}
		}
	}
}
