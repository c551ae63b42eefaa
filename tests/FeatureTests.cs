/*
 * Tests the feature receiver that switches SharePoint web applications to forms sign-in with
 * HybridProvider, along with the settings serialization and the site listing. Each activation test
 * starts from a fresh SPFarm.Local, adds web applications and writes a settings file to a fixed
 * path before calling the receiver. The tests then look at the web.config modifications owned by
 * HybridProvider. Shared entries are expected both on the web application and on central
 * administration, and forms entries only on the web application. SPFarm.Local and the settings
 * file are shared by every test, so the assembly attribute turns off parallel test runs.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Configuration;
using Catalyst.SharePoint.Authentication;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FeatureTests
{
    /// <summary>
    /// Fixed path that WriteSettings overwrites before each activation and deactivation; the tests
    /// then check whether the receiver has left the file in place.
    /// </summary>
    private const string SettingsFile = @"C:\HybridProviderSettings.xml";
    /// <summary>
    /// Owner login in Windows form. Activation is expected to rename it to hybridprovider:admin,
    /// with the domain dropped and the provider name as prefix, and deactivation to restore it.
    /// </summary>
    private static readonly string DomainAdmin = Environment.UserDomainName + @"\admin";
    /// <summary>
    /// Modification names expected both on an activated web application and on central
    /// administration. They are matched by Holds against each modification's Name exactly as
    /// written.
    /// </summary>
    private static readonly string[] SharedMods = { "add[@name='HybridProvider']", "defaultProvider", "add[@key='HybridProvider_ApplicationName']", "add[@name='HybridProvider_ADServer']" };
    /// <summary>
    /// Modification names expected only on the activated web application, never on central
    /// administration.
    /// </summary>
    private static readonly string[] FormsMods = { "mode", "loginUrl", "timeout" };

    private static SPWebApplication AddWebApp(string url, bool withSite)
    {
        SPWebApplication app = new SPWebApplication(url, new Uri(url));
        SPWebService.ContentService.WebApplications.Add(app);
        if (withSite)
            app.Sites.Add(url, DomainAdmin, "admin@catalyst.test");
        return app;
    }

    private static void WriteSettings(bool installProfiler)
    {
        // The password holds an ampersand and a double quote so that the test can check XML
        // escaping in the written appSettings entry (p&amp;ss&quot;word).
        HybridProviderSettings settings = new HybridProviderSettings { ADConnectionString = "LDAP://directory/dc=catalyst,dc=test", ADPassword = "p&ss\"word", InstallHybridProfiler = installProfiler };
        File.WriteAllText(SettingsFile, HybridProviderSettings.SerializeSettings(settings));
    }

    private static SPFeatureReceiverProperties Activate(SPWebApplication app, bool installProfiler)
    {
        WriteSettings(installProfiler);
        // The feature is added under the name HybridProvider; its Parent is the web application,
        // which Deactivate casts back to remove it.
        SPFeatureReceiverProperties properties = new SPFeatureReceiverProperties { Feature = app.Features.Add("HybridProvider") };
        new Feature().FeatureActivated(properties);
        return properties;
    }

    private static void Deactivate(SPFeatureReceiverProperties properties)
    {
        // Rewrites the file first, since an activation without the profiler leaves no settings
        // file behind, as the first test asserts.
        WriteSettings(false);
        new Feature().FeatureDeactivating(properties);
        ((SPWebApplication)properties.Feature.Parent).Features.Remove(properties.Feature);
    }

    private static bool Holds(SPWebApplication app, string name)
    {
        // Counts only modifications owned by HybridProvider, so entries with the same name but
        // another owner don't match.
        return app.WebConfigModifications.Any(m => m.Name == name && m.Owner == "HybridProvider");
    }

    [Fact]
    public void ActivationSwitchesToFormsWithHybridProvider()
    {
        SPFarm.Local = new SPFarm();
        SPWebApplication app = AddWebApp("http://portal/", true);
        Activate(app, false);

        Assert.Equal(AuthenticationMode.Forms, app.IisSettings[SPUrlZone.Default].AuthenticationMode);
        Assert.Equal("HybridProvider", app.IisSettings[SPUrlZone.Default].MembershipProvider);
        foreach (string name in SharedMods)
            Assert.True(Holds(app, name) && Holds(SPAdministrationWebApplication.Local, name), name);
        foreach (string name in FormsMods)
            Assert.True(Holds(app, name) && !Holds(SPAdministrationWebApplication.Local, name), name);
        Assert.Contains(app.WebConfigModifications, m => m.Value == "<add name=\"HybridProvider_ADServer\" connectionString=\"LDAP://directory/dc=catalyst,dc=test\" />");
        Assert.Contains(app.WebConfigModifications, m => m.Value == "<add key=\"HybridProvider_ADPassword\" value=\"p&amp;ss&quot;word\" />");
        // Every modification must carry a distinct Sequence number.
        Assert.Equal(app.WebConfigModifications.Count, app.WebConfigModifications.Select(m => m.Sequence).Distinct().Count());
        Assert.Equal("hybridprovider:admin", app.Sites[0].Owner.LoginName);
        // Without the profiler the settings file is gone after activation; the activation below,
        // which installs the profiler, leaves it in place.
        Assert.False(File.Exists(SettingsFile));

        Activate(AddWebApp("http://extranet/", true), true);
        Assert.True(File.Exists(SettingsFile));
    }

    [Fact]
    public void DeactivationRestoresWindowsAndCentralAdminFollowsTheLastWebApp()
    {
        SPFarm.Local = new SPFarm();
        SPWebApplication first = AddWebApp("http://portal/", true);
        SPFeatureReceiverProperties firstFeature = Activate(first, false);
        SPFeatureReceiverProperties secondFeature = Activate(AddWebApp("http://extranet/", true), false);

        // Central administration keeps the shared entries while the second web application still
        // has the feature; they go only when that last one is deactivated below.
        Deactivate(firstFeature);
        Assert.Equal(AuthenticationMode.Windows, first.IisSettings[SPUrlZone.Default].AuthenticationMode);
        Assert.Equal(DomainAdmin, first.Sites[0].Owner.LoginName);
        foreach (string name in SharedMods.Concat(FormsMods))
            Assert.False(Holds(first, name), name);
        foreach (string name in SharedMods)
            Assert.True(Holds(SPAdministrationWebApplication.Local, name), name);

        Deactivate(secondFeature);
        foreach (string name in SharedMods)
            Assert.False(Holds(SPAdministrationWebApplication.Local, name), name);
        Assert.False(File.Exists(SettingsFile));
    }

    [Fact]
    public void SettingsRoundTrip()
    {
        HybridProviderSettings settings = new HybridProviderSettings { MinPasswordLength = 9, RequireUniqueEmail = true, PasswordRegex = "^\\w+$", ADConnectionString = "LDAP://directory" };
        settings.ProfileProperties.Add("department");

        // Round trip through ASCII bytes, so the serialized settings are expected to be plain
        // ASCII.
        HybridProviderSettings back = HybridProviderSettings.DeserializeSettings(new MemoryStream(Encoding.ASCII.GetBytes(HybridProviderSettings.SerializeSettings(settings))));

        Assert.Equal(9, back.MinPasswordLength);
        Assert.True(back.RequireUniqueEmail);
        Assert.Equal("^\\w+$", back.PasswordRegex);
        Assert.Equal("LDAP://directory", back.ADConnectionString);
        Assert.Equal(new[] { "department" }, back.ProfileProperties);
        // A fresh settings object defaults MinPasswordAlphanumerics to 0.
        Assert.Equal(0, new HybridProviderSettings().MinPasswordAlphanumerics);
    }

    [Fact]
    public void GetAllSitesListsWebApplicationsWithSites()
    {
        SPFarm.Local = new SPFarm();
        AddWebApp("http://portal/", true).Features.Add("HybridProvider");
        AddWebApp("http://extranet:8080/", true).Features.Add("AJAXInstaller");
        AddWebApp("http://empty/", false);

        Site[] sites = HybridProviderSettings.GetAllSites().ToArray();

        Assert.Equal(new[] { "http://portal:80", "http://extranet:8080" }, sites.Select(s => s.SiteURL));
        Assert.Equal("Hybrid Provider is installed.", sites[0].HybridProviderEnabledToString);
        Assert.Equal("Hybrid Profiler is not installed.", sites[0].HybridProfilerEnabledToString);
        Assert.Equal("AJAX is not installed.", sites[0].AJAXInstalledToString);
        Assert.Equal("AJAX is installed.", sites[1].AJAXInstalledToString);
        // Only the portal web application has the HybridProvider feature, so it is installed on
        // exactly one.
        Assert.True(HybridProvider.FeatureIsInstalledOnOnlyOneWebApp("HybridProvider"));
    }
}
