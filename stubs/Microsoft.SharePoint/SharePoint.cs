// Stand-in for SharePoint 2007's object model (Microsoft.SharePoint.dll), which can't be had here.
// An in-memory farm with only the members that the product, its tests and the example call.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Web.Configuration;
using Microsoft.SharePoint.Administration;

namespace Microsoft.SharePoint
{
    public abstract class SPFeatureReceiver
    {
        public abstract void FeatureActivated(SPFeatureReceiverProperties properties);
        public abstract void FeatureDeactivating(SPFeatureReceiverProperties properties);
        public abstract void FeatureInstalled(SPFeatureReceiverProperties properties);
        public abstract void FeatureUninstalling(SPFeatureReceiverProperties properties);
    }

    public class SPFeatureReceiverProperties
    {
        public SPFeature Feature { get; set; }
    }

    public class SPFeatureDefinition
    {
        public string DisplayName { get; set; }
    }

    public class SPFeature
    {
        public object Parent { get; set; }
        public SPFeatureDefinition Definition { get; set; }
    }

    public class SPFeatureCollection : List<SPFeature>
    {
        private readonly object parent;

        public SPFeatureCollection(object parent)
        {
            this.parent = parent;
        }

        public SPFeature Add(string displayName)
        {
            SPFeature feature = new SPFeature { Parent = this.parent, Definition = new SPFeatureDefinition { DisplayName = displayName } };
            this.Add(feature);
            return feature;
        }
    }

    public class SPUser
    {
        public int ID { get; set; }
        public string LoginName { get; set; }
        public string Email { get; set; }
        public string Name { get; set; }
    }

    public class SPUserCollection : List<SPUser>
    {
        public SPUser this[string loginName]
        {
            // An unknown login gives null here, unlike SharePoint, which throws.
            get { return this.FirstOrDefault(u => string.Equals(u.LoginName, loginName, StringComparison.OrdinalIgnoreCase)); }
        }

        public SPUser GetByID(int id)
        {
            return this.First(u => u.ID == id);
        }

        public void Add(string loginName, string email, string name, string notes)
        {
            this.Add(new SPUser { ID = this.Count + 1, LoginName = loginName, Email = email, Name = name });
        }
    }

    public class SPWeb : IDisposable
    {
        public SPWeb()
        {
            this.SiteUsers = new SPUserCollection();
        }

        public bool AllowUnsafeUpdates { get; set; }
        public SPUserCollection SiteUsers { get; private set; }
        /// <summary>
        /// Does nothing here, whereas SharePoint saves the web's changes to the content database.
        /// </summary>
        public void Update() { }
        public void Dispose() { }
    }

    public class SPSite : IDisposable
    {
        internal SPSite()
        {
            this.ID = Guid.NewGuid();
            this.RootWeb = new SPWeb();
        }

        public SPSite(Guid id)
        {
            SPSite site = SPWebService.ContentService.WebApplications.SelectMany(a => a.Sites).First(s => s.ID == id);
            this.ID = id;
            this.RootWeb = site.RootWeb;
        }

        public Guid ID { get; private set; }
        public SPWeb RootWeb { get; private set; }
        public SPUser Owner { get; set; }
        public SPUser SecondaryContact { get; set; }
        public bool AllowUnsafeUpdates { get; set; }
        public void Dispose() { }
    }
}

namespace Microsoft.SharePoint.Administration
{
    public enum SPUrlZone
    {
        Default,
        Intranet,
        Internet,
        Custom,
        Extranet
    }

    public class SPFarm
    {
        internal readonly SPWebService AdministrationService = new SPWebService();

        public SPFarm()
        {
            this.Services = new SPServiceCollection { new SPWebService() };
            this.AdministrationService.WebApplications.Add(new SPAdministrationWebApplication());
        }

        /// <summary>
        /// Settable here; in SharePoint, SPFarm.Local is read-only and comes from the farm's
        /// configuration.
        /// </summary>
        public static SPFarm Local { get; set; }
        public SPServiceCollection Services { get; private set; }
    }

    public class SPServiceCollection : List<object>
    {
        public T GetValue<T>()
        {
            return this.OfType<T>().FirstOrDefault();
        }
    }

    public class SPWebService
    {
        public SPWebService()
        {
            this.WebApplications = new List<SPWebApplication>();
        }

        public static SPWebService ContentService
        {
            get { return SPFarm.Local.Services.GetValue<SPWebService>(); }
        }

        public static SPWebService AdministrationService
        {
            get { return SPFarm.Local.AdministrationService; }
        }

        public List<SPWebApplication> WebApplications { get; private set; }

        // Writing web.config files is the host's work: the modifications stay in each web application's list.
        public void ApplyWebConfigModifications() { }
    }

    public class SPIisSettings
    {
        public AuthenticationMode AuthenticationMode { get; set; }
        public string MembershipProvider { get; set; }
        public bool EnableClientIntegration { get; set; }
        public bool AllowAnonymous { get; set; }
        public bool DisableKerberos { get; set; }
        public bool UseBasicAuthentication { get; set; }
        public bool UseWindowsIntegratedAuthentication { get; set; }
    }

    public class SPSiteCollection : List<SPSite>
    {
        /// <summary>
        /// siteUrl is ignored here, whereas SharePoint creates the site collection at that URL.
        /// </summary>
        public SPSite Add(string siteUrl, string ownerLogin, string ownerEmail)
        {
            SPSite site = new SPSite();
            site.RootWeb.SiteUsers.Add(ownerLogin, ownerEmail, ownerLogin, null);
            site.Owner = site.RootWeb.SiteUsers[ownerLogin];
            this.Add(site);
            return site;
        }
    }

    public class SPWebApplication
    {
        private readonly Uri url;

        public SPWebApplication(string displayName, Uri url)
        {
            this.DisplayName = displayName;
            this.url = url;
            this.Sites = new SPSiteCollection();
            this.Features = new SPFeatureCollection(this);
            this.IisSettings = new Dictionary<SPUrlZone, SPIisSettings> { { SPUrlZone.Default, new SPIisSettings { AuthenticationMode = AuthenticationMode.Windows } } };
            this.WebConfigModifications = new Collection<SPWebConfigModification>();
        }

        public string DisplayName { get; set; }
        public SPSiteCollection Sites { get; private set; }
        public SPFeatureCollection Features { get; private set; }
        public Dictionary<SPUrlZone, SPIisSettings> IisSettings { get; private set; }
        public Collection<SPWebConfigModification> WebConfigModifications { get; private set; }

        /// <summary>
        /// Returns the same URL for every zone, unlike SharePoint, which resolves the zone's
        /// alternate access mapping.
        /// </summary>
        public Uri GetResponseUri(SPUrlZone zone)
        {
            return this.url;
        }

        public SPIisSettings GetIisSettingsWithFallback(SPUrlZone zone)
        {
            return this.IisSettings.ContainsKey(zone) ? this.IisSettings[zone] : this.IisSettings[SPUrlZone.Default];
        }

        /// <summary>
        /// Both are empty here; in SharePoint, Update persists the web application to the
        /// configuration database and Provision sets it up on the servers.
        /// </summary>
        public void Update(bool ensure) { }
        public void Provision() { }
    }

    public class SPAdministrationWebApplication : SPWebApplication
    {
        public SPAdministrationWebApplication() : base("SharePoint Central Administration v3", new Uri("http://localhost:10000/")) { }

        public static SPAdministrationWebApplication Local
        {
            get { return (SPAdministrationWebApplication)SPWebService.AdministrationService.WebApplications[0]; }
        }
    }

    public class SPWebConfigModification
    {
        public enum SPWebConfigModificationType
        {
            EnsureChildNode,
            EnsureAttribute,
            EnsureSection
        }

        public SPWebConfigModification(string name, string path)
        {
            this.Name = name;
            this.Path = path;
        }

        public string Name { get; set; }
        public string Path { get; set; }
        public string Value { get; set; }
        public string Owner { get; set; }
        public uint Sequence { get; set; }
        public SPWebConfigModificationType Type { get; set; }
    }
}
