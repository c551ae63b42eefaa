// The start: does the hosts' part. SharePoint's, on the stand-in farm: activate the HybridProvider feature
// on a web application, then deactivate it. ASP.NET's: sign the user given on the command line in.
using System;
using System.Configuration;
using System.IO;
using System.Web.Security;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;

public class Program
{
    /// <summary>
    /// Path that SaveSettings writes to; it is rewritten right before activation and again right
    /// before deactivation, so each feature call follows a fresh write.
    /// </summary>
    private const string SettingsFile = @"C:\HybridProviderSettings.xml";

    public static void Main(string[] args)
    {
        // Must come first: SPWebService.ContentService and AdministrationService both read
        // SPFarm.Local, so registering the web application without it would throw a
        // NullReferenceException.
        SPFarm.Local = new SPFarm();
        SPWebApplication app = new SPWebApplication("SharePoint - 80", new Uri("http://portal/"));
        SPWebService.ContentService.WebApplications.Add(app);
        // The owner login is built from the current user's domain; Print shows the owner's login
        // after each feature call, so any owner change made by the feature is visible there.
        app.Sites.Add("http://portal/", Environment.UserDomainName + @"\admin", "admin@catalyst.test");
        // The collection sets the feature's Parent to app, so the receiver can reach the web
        // application from properties.
        SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = app.Features.Add("HybridProvider") };

        SaveSettings();
        new Feature().FeatureActivated(properties);
        Print("After activation", app);

        // Needs a user name and a password as the first two arguments; with fewer, args indexing
        // throws IndexOutOfRangeException.
        Console.WriteLine("Membership.ValidateUser(\"{0}\"): {1}", args[0], Membership.ValidateUser(args[0], args[1]));

        SaveSettings();
        new Feature().FeatureDeactivating(properties);
        app.Features.Remove(properties.Feature);
        Print("After deactivation", app);
    }

    private static void SaveSettings()
    {
        HybridProviderSettings settings = new HybridProviderSettings();
        // If the HybridProvider_ADServer connection string is missing from configuration, the
        // indexer returns null and this line throws.
        settings.ADConnectionString = ConfigurationManager.ConnectionStrings["HybridProvider_ADServer"].ConnectionString;
        File.WriteAllText(SettingsFile, HybridProviderSettings.SerializeSettings(settings));
    }

    private static void Print(string title, SPWebApplication app)
    {
        SPIisSettings iisSettings = app.IisSettings[SPUrlZone.Default];
        Console.WriteLine("{0}: {1} / {2}, site owner {3}", title, iisSettings.AuthenticationMode, iisSettings.MembershipProvider, app.Sites[0].Owner.LoginName);
        Console.WriteLine("  web.config modifications: {0} on the web application, {1} on central administration",
            app.WebConfigModifications.Count, SPAdministrationWebApplication.Local.WebConfigModifications.Count);
        foreach (Site site in HybridProviderSettings.GetAllSites())
            Console.WriteLine("  {0} {1}: {2} {3} {4}", site.SiteName, site.SiteURL, site.HybridProviderEnabledToString, site.HybridProfilerEnabledToString, site.AJAXInstalledToString);
    }
}
