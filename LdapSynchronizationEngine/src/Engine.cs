using NorvinixServices;
using NorvinixServices.Model;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace LdapSynchronizationEngine
{
	/// <summary>
	/// Holds the directory and training-server settings in one process-wide object and syncs the
	/// chosen directory filter into the chosen recipient group.
	/// </summary>
	public class Engine
	{
		public const string CredentialManagerNorvinixServerName = "NorvinixLdapSynchronization_norvinixServer";
		public const string CredentialManagerLdapServerName = "NorvinixLdapSynchronization_ldapServer";

		public static object syncObj = new object();
		public static Engine instance = null;

		private string norvinixServer;
		private string norvinixLogin;
		private string norvinixPassword;

		private string ldapServer;
		private int ldapPort;
		private string ldapBaseDN;
		private string ldapLogin;
		private string ldapPassword;
		private bool ldapSsl;
		private System.DirectoryServices.Protocols.AuthType ldapAuthType;

		private string ldapFilter;
		private RecipientGroup norvinixGroup;

		public static Engine Instance
		{
			get
			{
				lock (syncObj)
				{
					// Creation is under the lock so two threads asking at once still get a single
					// instance.
					return instance ?? (instance = new Engine());
				}
			}
		}

		private Engine()
		{
		}

		private NorvinixClient norvinixClient;

		public void SetNorvinixConnectionParams(string server, string login, string password)
		{
			norvinixServer = server;
			norvinixLogin = login;
			norvinixPassword = password;

			// Every call replaces the client and logs in straight away, so bad server details or
			// credentials surface here instead of during a later sync.
			norvinixClient = new NorvinixClient(server, new TraceSource("default"));
			norvinixClient.Login(login, password);
		}

		private LdapConnection CreateLdapConnection()
		{
			LdapConnection connection = new LdapConnection(string.Format("{0}:{1}", ldapServer, ldapPort));
			connection.SessionOptions.ProtocolVersion = 3;
			connection.SessionOptions.SecureSocketLayer = ldapSsl;
			// The certificate callback accepts the server only when the certificate chain verifies
			// on this machine.
			connection.SessionOptions.VerifyServerCertificate += (ldapConnection, certificate) => new X509Certificate2(certificate).Verify();
			connection.AuthType = ldapAuthType;
			// Binding here means every caller gets a connection that has already authenticated, or
			// an exception.
			try
			{
				connection.Bind(new NetworkCredential(ldapLogin, ldapPassword));
			}
			catch
			{
				connection.Dispose();
				throw;
			}

			return connection;
		}

		public void SetLdapConnectionParams(string host, int port, string login, string password, AuthType authType, bool useSsl, string baseDN)
		{
			ldapServer = host;
			ldapPort = port;
			ldapLogin = login;
			ldapPassword = password;
			ldapSsl = useSsl;
			ldapBaseDN = baseDN;
			ldapAuthType = authType;

			// Opens and binds a throwaway connection only to check the new settings; the fields
			// stay set even when the bind throws.
			CreateLdapConnection().Dispose();
		}

		public IEnumerable<RecipientGroup> GetAllNorvinixGroups()
		{
			return norvinixClient.EnumRecipientsGroups();
		}

		public void AddNorvinixGroup(string name, bool isUsbAttack)
		{
			norvinixClient.AddRecipientGroup(name, isUsbAttack);
		}

		public void DeleteNorvinixGroup(RecipientGroup group)
		{
			norvinixClient.DeleteRecipientGroup(group);
		}

		public void SetNorvinixGroup(RecipientGroup group)
		{
			norvinixGroup = group;
		}

		public IEnumerable<LdapGroup> GetAllLdapGroups()
		{
			List<LdapGroup> result = new List<LdapGroup>();

			using (var connection = CreateLdapConnection())
			{

				// Every object of class group under the base DN is returned, so each entry must
				// carry name, samaccountname and distinguishedName or the LdapGroup constructor
				// throws.
				SearchRequest request = new SearchRequest(ldapBaseDN, "(objectclass=group)", SearchScope.Subtree);
				// Read page by page, so the server's size limit does not cap the groups.
				PageResultRequestControl pageRequestControl = new PageResultRequestControl(1000);
				request.Controls.Add(pageRequestControl);

				do
				{
					SearchResponse response = (SearchResponse)connection.SendRequest(request);
					foreach (SearchResultEntry groupItem in response.Entries)
					{
						result.Add(new LdapGroup(groupItem));
					}
					pageRequestControl.Cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
				}
				while (pageRequestControl.Cookie?.Length > 0);
			}

			return result;
		}

		public void SetLdapFilter(string filter)
		{
			ldapFilter = filter;
		}

		public IEnumerable<string> TestLdapFilter(string filter)
		{
			List<string> result = new List<string>();
			// A page size of 10 keeps a filter test small; only the first response page is read.
			foreach (var user in GetUsersFromLdapFilter(filter, 10))
			{
				string strPhone = string.IsNullOrEmpty(user.Phone) ? "not set" : (user.IsValidPhone ? user.Phone : "not valid");
				result.Add(string.Format("Name: '{0}' EMail: '{1}' Phone: '{2}'", user.Name, user.Mail, strPhone));
			}

			return result;
		}

		private IEnumerable<LdapUser> GetUsersFromLdapFilter(string filter, int pageSize, bool allPages = false)
		{
			var result = new List<LdapUser>();

			using (var connection = CreateLdapConnection())
			{
				SearchRequest request = new SearchRequest(ldapBaseDN, filter, SearchScope.Subtree);
				PageResultRequestControl pageRequestControl = new PageResultRequestControl(pageSize);
				// Zero or less sends no paging control, so the server's own size limit caps the
				// result.
				if (pageSize > 0)
				{
					// Configure paging        
					request.Controls.Add(pageRequestControl);
				}

				do
				{
					SearchResponse response = (SearchResponse)connection.SendRequest(request);
					foreach (SearchResultEntry userItem in response.Entries)
					{
						result.Add(new LdapUser(userItem));
					}
					// With allPages, each next page is asked for with the server's cookie, until it
					// sends an empty one.
					pageRequestControl.Cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie;
				}
				while (allPages && pageRequestControl.Cookie?.Length > 0);
			}

			return result;
		}

		public string GetConfigurationText()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Norvinix server: " + norvinixServer);
			sb.AppendLine("Norvinix login: " + norvinixLogin);
			sb.AppendLine("Norvinix Password: ********");
			sb.AppendLine();
			sb.AppendLine("Ldap connection: " + ldapServer);
			sb.AppendLine("Ldap connection " + (ldapSsl ? "use ssl" : "not use ssl"));
			sb.AppendLine("Ldap user: " + ldapLogin);
			sb.AppendLine("Ldap password: ********");
			sb.AppendLine();
			// Throws when no recipient group has been chosen yet.
			sb.AppendLine("Target Norvinix recipient group: \"" + norvinixGroup.Name + "\"");
			sb.AppendLine("AD filter: \"" + ldapFilter + "\"");

			return sb.ToString();
		}

		/// <summary>
		/// Without object GUID support, or for a recipient stored without a GUID, users match by
		/// case-insensitive email; otherwise the GUID alone decides, so a changed email still
		/// matches.
		/// </summary>
		private static bool IsUsersEquals(LdapUser ldapUser, Recipient norvinixRecipient, bool useObjGuid)
		{
			if (!useObjGuid)
			{
				if (ldapUser.Mail != null && ldapUser.Mail.Equals(norvinixRecipient.Email, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
			}
			else if (string.IsNullOrEmpty(norvinixRecipient.ObjectGuid))
			{
				if (ldapUser.Mail != null && ldapUser.Mail.Equals(norvinixRecipient.Email, StringComparison.InvariantCultureIgnoreCase))
				{
					return true;
				}
			}
			else if (ldapUser.ObjectGuid.Equals(norvinixRecipient.ObjectGuid, StringComparison.InvariantCultureIgnoreCase))
			{
				return true;
			}

			return false;
		}

		private bool IsSupportObjectGuid()
		{
			// An empty version or "<unknown>" is read as a server that cannot store object GUIDs.
			string version = norvinixClient.GetVersion();

			return !string.IsNullOrWhiteSpace(version) && !version.Equals("<unknown>");
		}

		public void Synchronize(Action<string> messageCallback)
		{
			var useObjGuid = IsSupportObjectGuid();

			messageCallback?.Invoke("Search for recipients in norvinix group '" + norvinixGroup.Name + "'...");
			var recipients = norvinixClient.EnumRecipients(norvinixGroup);
			messageCallback?.Invoke(string.Format("{0} recipients found in group '{1}'", recipients.Count(), norvinixGroup.Name));

			messageCallback?.Invoke("Search for users in ldap...");
			// The whole filter result is fetched page by page, so the server's size limit does not
			// cap it.
			var ldapUsers = GetUsersFromLdapFilter(ldapFilter, 1000, true);
			messageCallback?.Invoke(string.Format("{0} users found in ldap", ldapUsers.Count()));

			foreach (var user in ldapUsers)
			{
				if (string.IsNullOrWhiteSpace(user.Mail))
				{
					messageCallback?.Invoke("User '" + user.Name + "/" + user.DistinguishedName + "' does not contain email.");
				}
				if (string.IsNullOrWhiteSpace(user.Phone))
				{
					messageCallback?.Invoke("User '" + user.Name + "/" + user.DistinguishedName + "' does not contain phone.");
				}
			}

			ulong addedCount = 0;
			ulong deletedCount = 0;
			ulong modifiedCount = 0;

			// add new users
			ldapUsers = ldapUsers.Where(c => !string.IsNullOrWhiteSpace(c.Mail)).ToList();

			foreach (LdapUser user in ldapUsers)
			{
				// Each directory user is checked against every recipient, so this step grows with
				// users times recipients.
				if (!recipients.Any(c => IsUsersEquals(user, c, useObjGuid)))
				{
					messageCallback?.Invoke("Add recipient '" + user.Name + "/" + user.Mail + "'.");
					norvinixClient.AddRecipient(norvinixGroup, user.Name, user.Mail, user.ValidPhone, null, null, null, user.Description, null, useObjGuid ? user.ObjectGuid : null);
					addedCount++;
				}
			}

			List<Recipient> list = new List<Recipient>();
			foreach (Recipient norvinixRecipient in recipients)
			{
				// Runs against the filtered list, so a directory user who lost their email counts
				// as gone and the recipient is deleted.
				if (!ldapUsers.Any(c => IsUsersEquals(c, norvinixRecipient, useObjGuid)))
				{
					messageCallback?.Invoke("Recipient '" + norvinixRecipient.Name + "/" + norvinixRecipient.Email + "' has been deleted.");
					// Deleting here means a filter that wrongly returns no users empties the whole
					// group.
					norvinixClient.DeleteRecipient(norvinixRecipient);
					deletedCount++;
				}
				else
				{
					list.Add(norvinixRecipient);
				}
			}

			list.ForEach(c =>
			{
				// First cannot fail: only recipients that matched some user in the previous loop
				// are in this list.
				LdapUser ldapUser = ldapUsers.First(cc => IsUsersEquals(cc, c, useObjGuid));
				// Email and GUID are compared only in GUID mode, because in email mode the emails
				// already match up to letter case.
				if (ldapUser.Name != c.Name || ldapUser.Description != c.Comment || ldapUser.ValidPhone != c.Phone || (useObjGuid && (ldapUser.Mail != c.Email || ldapUser.ObjectGuid != c.ObjectGuid)))
				{
					messageCallback?.Invoke("Recipient '" + c.Name + "(" + ldapUser.Mail + ")/" + c.Email + "' has been updated.");
					c.Name = ldapUser.Name;
					c.Comment = ldapUser.Description;
					c.Phone = ldapUser.ValidPhone;
					if (useObjGuid)
					{
						c.Email = ldapUser.Mail;
						// A GUID already stored is never overwritten; only recipients saved
						// without one take the directory value.
						if (string.IsNullOrWhiteSpace(c.ObjectGuid))
						{
							c.ObjectGuid = ldapUser.ObjectGuid;
						}
					}
					norvinixClient.ModifyRecipient(c);
					modifiedCount++;
				}
			});

			messageCallback?.Invoke(string.Format("All done. Added {0}, deleted {1}, modified {2}.", addedCount, deletedCount, modifiedCount));
		}

		public string GetNorvinixServerPassword()
		{
			return norvinixPassword;
		}

		public string GetLdapPassword()
		{
			return ldapPassword;
		}

		public EngineConfig GetConfig()
		{
			return new EngineConfig()
			{
				LdapFilter = this.ldapFilter,
				LdapLogin = this.ldapLogin,
				LdapServer = this.ldapServer,
				LdapPort = this.ldapPort,
				LdapBaseDN = ldapBaseDN,
				LdapSsl = ldapSsl,
				LdapAuthType = ldapAuthType,
				NorvinixGroup = this.norvinixGroup,
				NorvinixLogin = this.norvinixLogin,
				NorvinixServer = this.norvinixServer,
				NorvinixPassword = this.EncryptPassword(norvinixPassword),
				LdapPassword = this.EncryptPassword(ldapPassword)
			};
		}

		private string EncryptPassword(string password)
		{
			// Data to protect. Convert a string to a byte[] using Encoding.UTF8.GetBytes().
			byte[] plaintext = Encoding.UTF8.GetBytes(password);

			// Additional entropy
			byte[] entropy = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F };

			// Encrypt the data.
			byte[] ciphertext = ProtectedData.Protect(plaintext, entropy, DataProtectionScope.LocalMachine);
			return Convert.ToBase64String(ciphertext);
		}

		public string DecryptPassword(string ciphertextBase64)
		{
			// Additional entropy
			byte[] entropy = new byte[] { 0x00, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18, 0x19, 0x1A, 0x1B, 0x1C, 0x1D, 0x1E, 0x1F };

			byte[] ciphertext = Convert.FromBase64String(ciphertextBase64);
			// Throws a CryptographicException for text protected on another machine or with
			// different entropy.
			byte[] plaintext = ProtectedData.Unprotect(ciphertext, entropy, DataProtectionScope.LocalMachine);
			return Encoding.UTF8.GetString(plaintext);
		}
	}
}
