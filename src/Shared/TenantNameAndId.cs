/*
 * Writes a tenant as its name, a delimiter and its hyphenated Guid, and parses that text back,
 * also accepting a bare Guid.
 */
using System;

namespace PriraTor.Connectors.Xero.Shared
{
    public class TenantNameAndId
    {
        public Guid Id { get; set; }
        public string Name { get; set; }

        private const string DELIMITER = " || ";

        public override string ToString()
        {
            return Name + DELIMITER + Id.ToString("D");
        }

        public static TenantNameAndId ParseOrNull(string input)
        {            
            if (!string.IsNullOrEmpty(input))
            {                
                // Searching from the end keeps a name "A || B" whole: it is written as "A || B ||
                // " plus the Guid and read back as "A || B".
                var pos = input.LastIndexOf(DELIMITER);
                if (pos > -1 )
                {                    
                    var name = input.Substring(0, pos);
                    var id = input.Substring(pos + DELIMITER.Length);

                    return new TenantNameAndId
                    {
                        Id = Guid.Parse(id),
                        Name = name
                    };
                }
                
                // Without the delimiter, the whole input must be a Guid and Name stays null;
                // Guid.Parse throws on bad text.
                return new TenantNameAndId
                {
                    Id = Guid.Parse(input),                    
                };
            }
            return null;
        }
    }
}
