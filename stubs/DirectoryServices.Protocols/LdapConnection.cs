// Stand-in for the framework's System.DirectoryServices.Protocols, whose Mono build throws
// NotImplementedException: the connection members this project calls, handing the LDAP work on to
// Novell.Directory.Ldap.
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
	public enum AuthType
	{
		Anonymous = 0,
		Basic = 1
	}

	public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

	public class LdapSessionOptions
	{
		public int ProtocolVersion { get; set; } = 3;
		public bool SecureSocketLayer { get; set; }
		public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
	}

	public class LdapConnection : IDisposable
	{
		private readonly string host;
		private readonly int port;
		private readonly NovellLdap.LdapConnection connection = new NovellLdap.LdapConnection();

		/// <param name="server">"host:port"</param>
		public LdapConnection(string server)
		{
			int colon = server.LastIndexOf(':');
			host = server.Substring(0, colon);
			port = int.Parse(server.Substring(colon + 1));
		}

		public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

		public AuthType AuthType { get; set; }

		public void Bind(NetworkCredential credential)
		{
			if (SessionOptions.SecureSocketLayer)
			{
				VerifyServerCertificate();
			}
			connection.SecureSocketLayer = SessionOptions.SecureSocketLayer;
			connection.Connect(host, port);
			if (AuthType == AuthType.Basic)
			{
				connection.Bind(SessionOptions.ProtocolVersion, credential.UserName, credential.Password);
			}
			else
			{
				connection.Bind(SessionOptions.ProtocolVersion, null, (string)null);
			}
		}

		/// <summary>
		/// Novell's certificate callback is not called under Mono, so the server's certificate is put
		/// to VerifyServerCertificate here, on a TLS handshake of its own, before Novell connects.
		/// </summary>
		private void VerifyServerCertificate()
		{
			VerifyServerCertificateCallback verify = SessionOptions.VerifyServerCertificate;
			using (TcpClient client = new TcpClient(host, port))
			using (SslStream stream = new SslStream(client.GetStream(), false,
				(sender, certificate, chain, errors) => verify == null ? errors == SslPolicyErrors.None : verify(this, certificate)))
			{
				stream.AuthenticateAsClient(host);
			}
		}

		public DirectoryResponse SendRequest(DirectoryRequest request)
		{
			SearchRequest search = (SearchRequest)request;
			// No size limit of the client's own (Novell's default is 1000), as with the framework's SearchRequest.
			NovellLdap.LdapSearchConstraints constraints = new NovellLdap.LdapSearchConstraints { MaxResults = 0 };
			constraints.setControls(search.Controls.Select(c => c.ToLdapControl()).ToArray());
			NovellLdap.LdapSearchResults results = connection.Search(search.DistinguishedName, (int)search.Scope, search.Filter, null, false, constraints);

			SearchResponse response = new SearchResponse();
			while (results.hasMore())
			{
				response.Entries.Add(new SearchResultEntry(results.next()));
			}
			foreach (NovellLdap.LdapControl control in results.ResponseControls ?? new NovellLdap.LdapControl[0])
			{
				if (control.ID == PageResultRequestControl.Oid)
				{
					response.Controls.Add(new PageResultResponseControl(control));
				}
			}
			return response;
		}

		/// <summary>
		/// Novell's Disconnect sends the unbind, then aborts its reader thread, which races with that
		/// thread ending by itself when the server closes the connection: Mono can crash, or Disconnect
		/// throws a NullReferenceException. So only the unbind is sent: the server closes the
		/// connection, and the reader thread ends by itself and closes the socket.
		/// </summary>
		public void Dispose()
		{
			if (connection.Connected)
			{
				connection.SendRequest(new NovellLdap.LdapUnbindRequest(null), null);
			}
		}
	}
}
