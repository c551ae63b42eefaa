/*
 * Describes one web application for display: its name, its URL, and the feature flags that
 * GetAllSites fills in, each flag also exposed as a readable sentence. ToString returns the name.
 */
namespace Catalyst.SharePoint.Authentication
{
    public class Site
    {
        public Site() { }
        public Site(string name, string url)
        {
            this.SiteName = name;
            this.SiteURL = url;
        }

        public string SiteName { get; set; }
        public string SiteURL { get; set; }
        public bool HybridProviderEnabled { get; set; }
        public bool HybridProviderNotEnabled { get { return !this.HybridProviderEnabled; } }
        public bool HybridProfilerEnabled { get; set; }
        /// <summary>
        /// Inserts " not" only when the flag is false, giving "Hybrid Provider is not installed."
        /// or "Hybrid Provider is installed."
        /// </summary>
        public string HybridProviderEnabledToString { get { 
            return string.Format("Hybrid Provider is{0} installed.", this.HybridProviderEnabled? string.Empty : " not"); 
        } }
        public string HybridProfilerEnabledToString
        {
            get
            {
                return string.Format("Hybrid Profiler is{0} installed.", this.HybridProfilerEnabled ? string.Empty : " not");
            }
        }
        public bool AJAXInstalled { get; set; }
        public string AJAXInstalledToString
        {
            get
            {
                return string.Format("AJAX is{0} installed.", this.AJAXInstalled ? string.Empty : " not");
            }
        }

        public override string ToString()
        {
            return this.SiteName;
        }
    }
}
