/*
 * Holds the configuration for the hybrid membership provider, fills in defaults in the
 * constructor, and converts it to and from XML with XmlSerializer. The event receiver reads such
 * an XML file back through DeserializeSettings. GetAllSites walks the web applications of the
 * local SharePoint farm. For each one that has site collections, it reports the URL and which of
 * three named features are in its Features collection, checking each with IsFeatureInstalled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using Microsoft.Win32;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint;

namespace Catalyst.SharePoint.Authentication
{
    public class HybridProviderSettings
    {
        public HybridProviderSettings()
        {
            ProfileProperties = new HybridPropertyCollection();
            MinPasswordLength = 6;
            MinPasswordAlphanumerics = 0;
            ADUser = Environment.UserName;
            ADDomain = Environment.UserDomainName;
            
            this.SQLConnectionString = "Data Source=localhost;Initial Catalog=aspnetdb;Trusted_Connection=true";
            this.ADConnectionString = "LDAP://";
            // The constructor queries the farm, so creating an instance runs GetAllSites, and
            // XmlSerializer calls this constructor during deserialization too. ServerURL defaults
            // to the first web application's URL and stays null when no site is found.
            List<Site> sites = HybridProviderSettings.GetAllSites();
            if (sites.Count > 0)
                ServerURL = sites[0].SiteURL;
            // Reads the Location value under the registry key. When the key exists but has no
            // Location value, the literal path is used instead.
            SharePointInstallationPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Shared Tools\Web Server Extensions\12.0", "Location", @"C:\Program Files\Common Files\microsoft shared\Web Server Extensions\12").ToString();
        }

 
        public string ServerURL { get; set; }
        public string SharePointInstallationPath { get; set; }
        public bool RequireUniqueEmail { get; set; }
        public bool RequireQuestionAndAnswer { get; set; }
        public bool EnablePasswordReset { get; set; }
        public bool EnablePasswordRetrieval { get; set; }
        public int MinPasswordLength { get; set; }
        public int MinPasswordAlphanumerics { get; set; }
        public string PasswordRegex { get; set; }
        public string ADDomain { get; set; }
        public string ADUser { get; set; }
        public string ADPassword { get; set; }
        public string ADConnectionString { get; set; }
        public string SQLConnectionString { get; set; }
        public bool InstallHybridProfiler { get; set; }
        public HybridPropertyCollection ProfileProperties { get; set; }

        public static string SerializeSettings(HybridProviderSettings settings)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                XmlSerializer ser = new XmlSerializer(typeof(HybridProviderSettings));
                ser.Serialize(stream, settings);
                stream.Position = 0;
                return System.Text.Encoding.ASCII.GetString(stream.ToArray());
            }
        }

        public static HybridProviderSettings DeserializeSettings(Stream file)
        {
            XmlSerializer ser = new XmlSerializer(typeof(HybridProviderSettings));
            return ser.Deserialize(file) as HybridProviderSettings;
        }
        
        public static List<Site> GetAllSites()
        {
            List<Site> sites = new List<Site>();
            try
            {
                // Any exception thrown while enumerating ends the loop, and the method then
                // returns the sites gathered so far, possibly none.
                foreach (SPWebApplication app in SPFarm.Local.Services.GetValue<SPWebService>().WebApplications)
                {
                    if (app.Sites.Count != 0)
                    {
                        Uri url = app.GetResponseUri(SPUrlZone.Default);
                        Site site = new Site(app.DisplayName, url.AbsoluteUri);
                        site.HybridProviderEnabled = IsFeatureInstalled(app, "HybridProvider");
                        site.HybridProfilerEnabled = IsFeatureInstalled(app, "HybridProfiler");
                        site.AJAXInstalled = IsFeatureInstalled(app, "AJAXInstaller");
                        if (site.SiteURL.EndsWith("/"))
                            site.SiteURL = site.SiteURL.TrimEnd('/');
                        if(url.Port.Equals(80) && !site.SiteURL.EndsWith(":80"))
                            site.SiteURL += ":80";
                        sites.Add(site);
                    }
                }
            }
            catch(Exception)
            {
 
            }
            return sites;
        }

        public static bool IsFeatureInstalled(SPWebApplication app, string featureName)
        {
            foreach (SPFeature feature in app.Features)
            {
                // Matches the feature definition's display name exactly and case-sensitively, and
                // returns true on the first hit.
                if (feature.Definition.DisplayName.Equals(featureName))
                    return true;
            }
            return false;
        }
        
    }

}
