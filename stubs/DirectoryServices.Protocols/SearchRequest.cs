// Stand-in for the framework's System.DirectoryServices.Protocols, whose Mono build throws
// NotImplementedException: the search members this project calls, over Novell.Directory.Ldap.
using System.Collections.Generic;
using System.Text;
using Novell.Directory.Ldap.Asn1;
using NovellLdap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
	public enum SearchScope
	{
		Subtree = 2
	}

	public abstract class DirectoryRequest
	{
	}

	public class SearchRequest : DirectoryRequest
	{
		public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope)
		{
			DistinguishedName = distinguishedName;
			Filter = ldapFilter;
			Scope = searchScope;
		}

		public string DistinguishedName { get; }
		public string Filter { get; }
		public SearchScope Scope { get; }
		public List<PageResultRequestControl> Controls { get; } = new List<PageResultRequestControl>();
	}

	/// <summary>
	/// The paged-results control: the server answers with one page of this size, the one after the
	/// page whose cookie this holds (none for the first page).
	/// </summary>
	public class PageResultRequestControl
	{
		internal const string Oid = "1.2.840.113556.1.4.319";

		public PageResultRequestControl(int pageSize)
		{
			PageSize = pageSize;
		}

		public int PageSize { get; }

		public byte[] Cookie { get; set; }

		internal NovellLdap.LdapControl ToLdapControl()
		{
			// realSearchControlValue ::= SEQUENCE { size INTEGER, cookie OCTET STRING }
			sbyte[] cookie = Array.ConvertAll(Cookie ?? new byte[0], b => unchecked((sbyte)b));
			Asn1Sequence value = new Asn1Sequence(new Asn1Object[] { new Asn1Integer(PageSize), new Asn1OctetString(cookie) }, 2);
			return new NovellLdap.LdapControl(Oid, true, value.getEncoding(new LBEREncoder()));
		}
	}

	/// <summary>The server's paged-results answer: the cookie for the next page, empty after the last.</summary>
	public class PageResultResponseControl
	{
		internal PageResultResponseControl(NovellLdap.LdapControl control)
		{
			Asn1Sequence value = (Asn1Sequence)new LBERDecoder().decode(control.getValue());
			Cookie = Array.ConvertAll(((Asn1OctetString)value.get_Renamed(1)).byteValue(), b => unchecked((byte)b));
		}

		public byte[] Cookie { get; }
	}

	public abstract class DirectoryResponse
	{
	}

	public class SearchResponse : DirectoryResponse
	{
		public List<SearchResultEntry> Entries { get; } = new List<SearchResultEntry>();
		public List<PageResultResponseControl> Controls { get; } = new List<PageResultResponseControl>();
	}

	public class SearchResultEntry
	{
		private static readonly Encoding Utf8 = new UTF8Encoding(false, true);

		internal SearchResultEntry(NovellLdap.LdapEntry entry)
		{
			foreach (NovellLdap.LdapAttribute attribute in entry.getAttributeSet())
			{
				DirectoryAttribute values = new DirectoryAttribute();
				foreach (sbyte[] value in attribute.ByteValueArray)
				{
					values.Add(Decode(Array.ConvertAll(value, b => unchecked((byte)b))));
				}
				Attributes[attribute.Name] = values;
			}
		}

		public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();

		/// <summary>A value is a string where it is UTF-8 text, else its bytes (objectGUID).</summary>
		private static object Decode(byte[] value)
		{
			try
			{
				return Utf8.GetString(value);
			}
			catch (ArgumentException)
			{
				return value;
			}
		}
	}

	/// <summary>Attribute names are looked up without regard to case, as the directory treats them.</summary>
	public class SearchResultAttributeCollection : Dictionary<string, DirectoryAttribute>
	{
		public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		public bool Contains(string attributeName)
		{
			return ContainsKey(attributeName);
		}
	}

	public class DirectoryAttribute : List<object>
	{
	}
}
