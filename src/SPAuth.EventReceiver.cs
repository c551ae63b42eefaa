/*
 * Feature receiver for a feature whose parent is a web application; it switches that application
 * between Windows authentication and forms authentication through the HybridProvider membership
 * provider. Activation and deactivation follow the same order. First the settings are loaded from
 * C:\HybridProviderSettings.xml and the Default zone IIS settings are changed. Then web.config
 * modifications are added or removed through FeatureHelpers, and the application and the central
 * administration application are updated and provisioned. Finally every site collection's owner
 * and secondary contact are remapped between Windows and provider login names. Installation and
 * uninstallation do nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Web.Configuration;
using Microsoft.Win32;
using System.IO;
using System.Xml.Serialization;
using System.Data.SqlClient;
using System.DirectoryServices;

namespace Catalyst.SharePoint.Authentication
{
    /// <summary>
    /// This class handles events raised during feature activation, deactivation, installation and uninstallation.
    /// </summary>
    public class Feature : SPFeatureReceiver
    {
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            //Get settings
            HybridProviderSettings settings = GetSettings(true);

            //Update web app
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // Turns on forms authentication with anonymous access, with Windows and basic
            // authentication off. The provider name set here is the same one that
            // UpdateWebConfigFile registers in web.config.
            SPIisSettings iisSettings = app.GetIisSettingsWithFallback(SPUrlZone.Default);
            iisSettings.AuthenticationMode = AuthenticationMode.Forms;
            iisSettings.MembershipProvider = "HybridProvider";
            iisSettings.EnableClientIntegration = true;
            iisSettings.AllowAnonymous = true;
            iisSettings.DisableKerberos = true;
            iisSettings.UseBasicAuthentication = false;
            iisSettings.UseWindowsIntegratedAuthentication = false;
            // On activation ClearMods runs before the new modifications are added; on deactivation
            // it runs after they are removed.
            FeatureHelpers.ClearMods(app);

            //Update the web config
            UpdateWebConfigFile(app, settings,true);

            //Refresh
            app.Update(true);
            // Both the web application and the central administration application are saved before
            // Provision, and owners are remapped only after that.
            FeatureHelpers.GetCentralAdminWebApp(app).Update(true);
            app.Provision();
            
            //Change administrator
            UpdateAdministrator(app, true);
        }

        public override void FeatureDeactivating(SPFeatureReceiverProperties properties)
        {
            //Get settings
            HybridProviderSettings settings = GetSettings(false);

            //Update web app
            SPWebApplication app = properties.Feature.Parent as SPWebApplication;
            // Reads the Default zone settings directly rather than with fallback, then restores
            // Windows integrated authentication with anonymous access off. MembershipProvider is
            // left as it was.
            SPIisSettings iisSettings = app.IisSettings[SPUrlZone.Default];
            iisSettings.AuthenticationMode = AuthenticationMode.Windows;
            iisSettings.EnableClientIntegration = true;
            iisSettings.AllowAnonymous = false;
            iisSettings.DisableKerberos = true;
            iisSettings.UseBasicAuthentication = false;
            iisSettings.UseWindowsIntegratedAuthentication = true;

            //Update the web config file
            UpdateWebConfigFile(app, settings, false);
            FeatureHelpers.ClearMods(app);

            //Refresh
            app.Update(true);
            FeatureHelpers.GetCentralAdminWebApp(app).Update(true);
            app.Provision();
            
            //Change administrator
            UpdateAdministrator(app, false);
        }

        public override void FeatureInstalled(SPFeatureReceiverProperties properties) { }

        public override void FeatureUninstalling(SPFeatureReceiverProperties properties) { }

        private void UpdateWebConfigFile(SPWebApplication app, HybridProviderSettings settings, bool trueToAddFalseToRemove)
        {
                // Sequence counter passed by ref through each FeatureHelpers call below. On
                // removal the configSections block is skipped, so the numbers reached differ from
                // those on activation.
                uint sequenceNum = 0;
                //For some reason, the app settings feature only gets installed on the first web application, but not the second.
                bool addAppSettings = trueToAddFalseToRemove || HybridProvider.FeatureIsInstalledOnOnlyOneWebApp("HybridProvider");

                //SectionGroup/Section  (configSections)
                if (trueToAddFalseToRemove)
                {
                    FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("appSettings", "configuration", ref sequenceNum), true);
                    FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("connectionStrings", "configuration", ref sequenceNum), true);
                    FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("membership", "configuration/system.web", ref sequenceNum), true);
                    FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("providers", "configuration/system.web/membership", ref sequenceNum), true);
                }

                //AppSettings 
                FeatureHelpers.BuildAppSetting("HybridProvider_RequiresQuestionAndAnswer", settings.RequireQuestionAndAnswer.ToString().ToLower(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_EnablePasswordRetrieval", settings.EnablePasswordRetrieval.ToString().ToLower(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_EnablePasswordReset", settings.EnablePasswordReset.ToString().ToLower(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_RequiresUniqueEmail", settings.RequireUniqueEmail.ToString().ToLower(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_MinRequiredPasswordLength", settings.MinPasswordLength.ToString(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_MinRequiredNonalphanumericCharacters", settings.MinPasswordAlphanumerics.ToString(), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_PasswordStrengthRegularExpression", settings.PasswordRegex, app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                // Domain and account are joined with one backslash, so ADDomain "CORP" and ADUser
                // "svc" give "CORP\svc". With the constructor defaults, both come from the current
                // process account.
                FeatureHelpers.BuildAppSetting("HybridProvider_ADDomainBlackslashUsername", string.Format("{0}\\{1}", settings.ADDomain, settings.ADUser), app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAppSetting("HybridProvider_ADPassword", settings.ADPassword, app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                // The application name setting takes ServerURL, which defaults to the first site
                // URL found by GetAllSites.
                FeatureHelpers.BuildAppSetting("HybridProvider_ApplicationName", settings.ServerURL, app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);

                //ConnectionStrings  (connectionStrings)
                FeatureHelpers.BuildConnectionString("HybridProvider_SQLServer", settings.SQLConnectionString, app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildConnectionString("HybridProvider_ADServer", settings.ADConnectionString, app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);

                //SafeControl (SafeControls)
                FeatureHelpers.BuildAssembly("Catalyst.SharePoint.Utilities, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0", app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                FeatureHelpers.BuildAssembly("Catalyst.SharePoint.Authentication, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0", app, trueToAddFalseToRemove, ref sequenceNum, addAppSettings);
                // Unlike the other entries, this assembly always gets false as its last argument
                // instead of addAppSettings.
                FeatureHelpers.BuildAssembly("Catalyst.SharePoint.Web, Version=2.0.0.0, Culture=neutral, PublicKeyToken=695a890c7040b3c0", app, trueToAddFalseToRemove, ref sequenceNum, false);

                //Membership defaultProvider attribute (configuration/system.web)
                FeatureHelpers.AddOrRemoveMod(app, "defaultProvider", "configuration/system.web/membership", "HybridProvider", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref sequenceNum, trueToAddFalseToRemove, addAppSettings);

                //Add providers
                FeatureHelpers.AddOrRemoveMod(app, "add[@name='HybridProvider']", "configuration/system.web/membership/providers", "<add name=\"HybridProvider\" type=\"Catalyst.SharePoint.Authentication.HybridProvider\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref sequenceNum, trueToAddFalseToRemove, addAppSettings);

                // These three modifications are built once, before the branch, so the add and
                // remove paths use the same objects: mode Forms, login page /UserLogin.aspx, and a
                // timeout of 1440 minutes, which is one day.
                SPWebConfigModification mode_mod = FeatureHelpers.BuildModification("mode", "configuration/system.web/authentication", "Forms", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref sequenceNum);
                SPWebConfigModification loginURL_mod = FeatureHelpers.BuildModification("loginUrl", "configuration/system.web/authentication/forms", "/UserLogin.aspx", SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute, ref sequenceNum);
                SPWebConfigModification timeout_mod = FeatureHelpers.BuildModification("timeout", "configuration/system.web/authentication/forms", "1440",SPWebConfigModification.SPWebConfigModificationType.EnsureAttribute,  ref sequenceNum);

                if (trueToAddFalseToRemove)
                {
                    FeatureHelpers.AddMod(app, FeatureHelpers.CreateSection("forms", "configuration/system.web/authentication", ref sequenceNum), false);
                    FeatureHelpers.AddMod(app, mode_mod, false);
                    FeatureHelpers.AddMod(app, loginURL_mod, false);
                    FeatureHelpers.AddMod(app, timeout_mod, false);
                }
                else
                {
                    // Removal runs in the reverse of the add order: timeout, loginUrl, mode, then
                    // the forms section. The section built here takes a sequence number after the
                    // three attributes, whereas on activation it takes one before them.
                    FeatureHelpers.RemoveMod(app, timeout_mod, false);
                    FeatureHelpers.RemoveMod(app, loginURL_mod,false);
                    FeatureHelpers.RemoveMod(app, mode_mod,false);
                    FeatureHelpers.RemoveMod(app, FeatureHelpers.CreateSection("forms", "configuration/system.web/authentication", ref sequenceNum), false);
                }

                //Add people picker wild cards
                FeatureHelpers.AddOrRemoveMod(app, "add[@key='HybridProvider']", "configuration/SharePoint/PeoplePickerWildcards", "<add key=\"HybridProvider\" value=\"%\" />", SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref sequenceNum, trueToAddFalseToRemove, addAppSettings);

                FeatureHelpers.ApplyMods(app);
        }

        private HybridProviderSettings GetSettings(bool trueIsAddFalseIsDelete)
        {
            //Read settings from temp file saved from management page
            HybridProviderSettings settings = new HybridProviderSettings();
            // StreamReader throws if the file is absent, so both activation and deactivation fail
            // here without it. Only the underlying stream is handed to XmlSerializer.
            using (StreamReader reader = new StreamReader(@"C:\HybridProviderSettings.xml"))
            {
                settings = HybridProviderSettings.DeserializeSettings(reader.BaseStream);
            }
            // After activation the file is kept when InstallHybridProfiler is set and deleted
            // otherwise. Deactivation always deletes it, so a later deactivation needs a freshly
            // written file.
            if (trueIsAddFalseIsDelete)
            {
                if (!settings.InstallHybridProfiler)
                    File.Delete(@"C:\HybridProviderSettings.xml");
            }
            else
                File.Delete(@"C:\HybridProviderSettings.xml");
            return settings;        
        }

        private void UpdateAdministrator(SPWebApplication app, bool trueToAddFalseToRemove)
        {
            foreach (SPSite site in app.Sites)
            {
                // Replaces the owner of each site collection, and the secondary contact too when
                // one is set. The lookup opens its own SPSite by ID rather than using the
                // enumerated one.
                site.Owner = GetNewUserFromExistingUser(site.ID, site.Owner.ID,trueToAddFalseToRemove);
                if (site.SecondaryContact != null)
                    site.SecondaryContact = GetNewUserFromExistingUser(site.ID, site.SecondaryContact.ID, trueToAddFalseToRemove);
            }
        }

        private SPUser GetNewUserFromExistingUser(Guid siteId, int userId, bool trueToAddFalseToRemove)
        {
            using (SPSite site = new SPSite(siteId))
            {
                site.AllowUnsafeUpdates = true;
                using (SPWeb web = site.RootWeb)
                {
                    web.AllowUnsafeUpdates = true;
                    SPUser user = web.SiteUsers.GetByID(userId);
                    string loginName = string.Empty;
                    if (trueToAddFalseToRemove)
                    {                        
                        // Builds the provider login by removing the process account's domain name
                        // and any backslash. With UserDomainName "CORP", "CORP\jdoe" becomes
                        // "hybridprovider:jdoe".
                        loginName = string.Format(@"{0}:{1}", "hybridprovider", user.LoginName.Replace(System.Environment.UserDomainName, string.Empty).Replace(@"\",string.Empty));
                        try
                        {
                            // The account is looked up first and added only when the lookup
                            // returns null. The catch repeats the add and reads the account again,
                            // covering a lookup that throws instead.
                            SPUser toReturn = web.SiteUsers[loginName];
                            if (toReturn == null)
                            {
                                web.SiteUsers.Add(loginName, user.Email, user.Name, string.Format("Added via Hybrid Provider Feature on {0}.", DateTime.Now));
                                web.Update();
                                toReturn = web.SiteUsers[loginName];
                            }
                            return toReturn;
                        }
                        catch
                        {
                            web.SiteUsers.Add(loginName, user.Email, user.Name, string.Format("Added via Hybrid Provider Feature on {0}.", DateTime.Now));
                            web.Update();
                            return web.SiteUsers[loginName];
                        }
                    }
                    else
                    {
                        // Reverse mapping using the process account's domain:
                        // "hybridprovider:jdoe" becomes "CORP\jdoe". The Windows user is only
                        // looked up here and is never added.
                        loginName = string.Format(@"{0}\{1}", System.Environment.UserDomainName, user.LoginName.Replace("hybridprovider:",string.Empty));
                        return web.SiteUsers[loginName];
                    }
                }
            }
        }
    }
}
