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

	/// <summary>The paged-results control: the server answers with one page of this size.</summary>
	public class PageResultRequestControl
	{
		public PageResultRequestControl(int pageSize)
		{
			PageSize = pageSize;
		}

		public int PageSize { get; }

		internal NovellLdap.LdapControl ToLdapControl()
		{
			// realSearchControlValue ::= SEQUENCE { size INTEGER, cookie OCTET STRING }, empty cookie for the first page.
			Asn1Sequence value = new Asn1Sequence(new Asn1Object[] { new Asn1Integer(PageSize), new Asn1OctetString(string.Empty) }, 2);
			return new NovellLdap.LdapControl("1.2.840.113556.1.4.319", true, value.getEncoding(new LBEREncoder()));
		}
	}

	public abstract class DirectoryResponse
	{
	}

	public class SearchResponse : DirectoryResponse
	{
		public List<SearchResultEntry> Entries { get; } = new List<SearchResultEntry>();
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
