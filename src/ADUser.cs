/*
 * Holds one Active Directory account as a user name, change and logon dates, and a flat map of
 * attribute names to values. Populate fills all of these from a directory SearchResult. A new
 * instance starts with an empty Guid id, an empty name and no properties.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Web.Profile;
using System.Web.Security;

using System.DirectoryServices;

namespace Catalyst.SharePoint.Authentication
{
    public class ADUser
    {
        public ADUser()
        {
            Id = Guid.Empty;
            UserName = string.Empty;
            Properties = new Dictionary<string, string>();
        }

        public object Id { get; set; }
        public string UserName { get; set; }
        public DateTime LastUpdatedDate { get; set; }
        public DateTime LastActivityDate { get; set; }
        public Dictionary<string, string> Properties { get; set; }
      
        public void Populate(SearchResult sr)
        {
            // Properties is replaced rather than merged, so a repeated call keeps no stale
            // attributes. Convert.ToDateTime returns DateTime.MinValue for a null string and
            // throws on unparseable text.
            Properties = new Dictionary<string, string>();
            UserName = ADHelpers.GetPropertyFromResult(sr, "samaccountname");
            LastUpdatedDate = Convert.ToDateTime(ADHelpers.GetPropertyFromResult(sr, "whenchanged"));
            LastActivityDate = ADHelpers.GetDateTimeFromWindowsFileDate(ADHelpers.GetPropertyFromResult(sr, "lastlogon"));
            // A second search, rooted at the result's own entry, loads its attributes. Only the
            // first value of each attribute is kept, and attributes with no values are skipped.
            using (DirectorySearcher searcher = new DirectorySearcher(sr.GetDirectoryEntry()))
            {
                var result = searcher.FindOne();
                foreach (var propName in result.Properties.PropertyNames)
                {
                    var collection = result.Properties[propName.ToString()];
                    if (collection.Count > 0)
                    {
                        Properties.Add(propName.ToString(), collection[0].ToString());
                    }
                }
            }
        }


    }
}
