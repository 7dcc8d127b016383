using System.DirectoryServices.Protocols;
using System.Linq;

namespace LdapSynchronizationEngine
{
    /// <summary>
    /// One directory user read from a search entry; attribute values are reduced to their first
    /// value.
    /// </summary>
    class LdapUser
    {
        public LdapUser(SearchResultEntry userItem)
        {
            // displayName and distinguishedName are required: an entry without either throws here,
            // which ends the whole search.
            this.Name = userItem.Attributes["displayName"][0].ToString();
            this.DistinguishedName = userItem.Attributes["distinguishedName"][0].ToString();
            this.Mail = GetIfExist(userItem, "mail");
            this.Description = GetIfExist(userItem, "description");
            this.Phone = GetIfExist(userItem, "telephoneNumber");
            if (this.Phone != null)
            {
                // Spaces are stripped so that "+1 555 0100" becomes "+15550100" and can pass the
                // phone check.
                this.Phone = this.Phone.Replace(" ", string.Empty);
            }
            this.ObjectGuid = GetIfExist(userItem, "objectGUID");
        }

        public string Name { get; private set; }
        public string Mail { get; private set; }
        public string Description { get; private set; }
        public string DistinguishedName { get; private set; }
        public string Phone { get; private set; }
        public string ObjectGuid { get; private set; }
        public string ValidPhone
        {
            get
            {
                if (!this.IsValidPhone)
                {
                    return null;
                }

                return this.Phone;
            }
        }

        public bool IsValidPhone
        {
            get
            {
                // A phone counts as valid only when it is not blank and has at least three digits;
                // "x12" fails, "(012)" passes.
                if (string.IsNullOrWhiteSpace(this.Phone))
                {
                    return false;
                }
                if (this.Phone.Contains(" "))
                {
                    return false;
                }

                return this.Phone.Count(char.IsDigit) >= 3;
            }
        }

        private static string GetIfExist(SearchResultEntry userItem, string prop)
        {
            if (!userItem.Attributes.Contains(prop))
            {
                return null;
            }

            // Binary values such as objectGUID are turned into escaped hex, 16 bytes giving
            // "\0a\1b..." with 48 characters, so GUIDs compare as plain strings.
            if (userItem.Attributes[prop][0] is byte[])
            {
                var sb = new System.Text.StringBuilder();
                foreach (var b in (byte[])userItem.Attributes[prop][0])
                {
                    sb.Append(string.Format(@"\{0:x2}", b));
                }
                return sb.ToString();
            }

            return userItem.Attributes[prop][0]?.ToString();
        }
    }
}
