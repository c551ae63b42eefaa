/*
 * Builds web.config modifications tagged with one owner and adds or removes them on a web
 * application, and optionally also on central administration. The Build helpers format an XPath
 * name and an XML value for app settings, connection strings and safe controls, then pass them to
 * AddOrRemoveMod. A caller-held sequence counter is passed by ref and advanced once per
 * modification, so the order of calls sets the sequence numbers. ApplyMods then asks both the
 * content and administration services to apply their pending modifications.
 */
using System;
using System.Collections.Generic;
using System.Security;
using Microsoft.SharePoint.Administration;

namespace Catalyst.SharePoint.Authentication
{
    public static class FeatureHelpers
    {
        /// <summary>
        /// Every modification built here gets this owner, which is what ClearMods and RemoveMod
        /// match on.
        /// </summary>
        private const string ModificationOwner = "HybridProvider";

        public static void ClearMods(SPWebApplication app)
        {
            // Clears only the given application's list, not central administration's.
            RemoveMatching(app, mod => mod.Owner == ModificationOwner);
        }

        public static SPWebApplication GetCentralAdminWebApp(SPWebApplication app)
        {
            return SPAdministrationWebApplication.Local;
        }

        public static void AddMod(SPWebApplication app, SPWebConfigModification mod, bool includeCentralAdmin)
        {
            // The same modification object goes into both lists.
            app.WebConfigModifications.Add(mod);
            if (includeCentralAdmin)
                GetCentralAdminWebApp(app).WebConfigModifications.Add(mod);
        }

        public static void RemoveMod(SPWebApplication app, SPWebConfigModification mod, bool includeCentralAdmin)
        {
            // Matching ignores Value and Sequence, so a rebuilt mod removes the stored one even if
            // its value differs, e.g. name add[@key='Mode'] under configuration/appSettings
            // matches whatever value was saved.
            Predicate<SPWebConfigModification> match = m => m.Name == mod.Name && m.Path == mod.Path && m.Owner == mod.Owner;
            RemoveMatching(app, match);
            if (includeCentralAdmin)
                RemoveMatching(GetCentralAdminWebApp(app), match);
        }

        public static SPWebConfigModification CreateSection(string name, string path, ref uint sequenceNum)
        {
            // EnsureSection carries no XML value, only the section name and path.
            return BuildModification(name, path, string.Empty, SPWebConfigModification.SPWebConfigModificationType.EnsureSection, ref sequenceNum);
        }

        public static SPWebConfigModification BuildModification(string name, string path, string value, SPWebConfigModification.SPWebConfigModificationType type, ref uint sequenceNum)
        {
            SPWebConfigModification mod = new SPWebConfigModification(name, path);
            mod.Owner = ModificationOwner;
            // Post-increment: with the counter at 5 this mod gets Sequence 5 and the caller's
            // counter becomes 6.
            mod.Sequence = sequenceNum++;
            mod.Type = type;
            mod.Value = value;
            return mod;
        }

        public static void BuildAppSetting(string key, string value, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequenceNum, bool includeCentralAdmin)
        {
            // Example: key Mode and value a&b give the name add[@key='Mode'] and the value <add
            // key="Mode" value="a&amp;b" />.
            AddOrRemoveMod(app, string.Format("add[@key='{0}']", key), "configuration/appSettings",
                string.Format("<add key=\"{0}\" value=\"{1}\" />", SecurityElement.Escape(key), SecurityElement.Escape(value)),
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref sequenceNum, trueToAddFalseToRemove, includeCentralAdmin);
        }

        public static void BuildConnectionString(string name, string connectionString, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequenceNum, bool includeCentralAdmin)
        {
            AddOrRemoveMod(app, string.Format("add[@name='{0}']", name), "configuration/connectionStrings",
                string.Format("<add name=\"{0}\" connectionString=\"{1}\" />", SecurityElement.Escape(name), SecurityElement.Escape(connectionString)),
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref sequenceNum, trueToAddFalseToRemove, includeCentralAdmin);
        }

        public static void BuildAssembly(string assembly, SPWebApplication app, bool trueToAddFalseToRemove, ref uint sequenceNum, bool includeCentralAdmin)
        {
            // Namespace is the text before the first comma, e.g. "Foo.Bar, Culture=neutral" gives
            // "Foo.Bar"; a name with no comma is used whole.
            string nameSpace = assembly.Split(',')[0];
            AddOrRemoveMod(app, string.Format("SafeControl[@Assembly='{0}'][@Namespace='{1}'][@TypeName='*'][@Safe='True']", assembly, nameSpace), "configuration/SharePoint/SafeControls",
                string.Format("<SafeControl Assembly=\"{0}\" Namespace=\"{1}\" TypeName=\"*\" Safe=\"True\" />", SecurityElement.Escape(assembly), SecurityElement.Escape(nameSpace)),
                SPWebConfigModification.SPWebConfigModificationType.EnsureChildNode, ref sequenceNum, trueToAddFalseToRemove, includeCentralAdmin);
        }

        public static void AddOrRemoveMod(SPWebApplication app, string name, string path, string value, SPWebConfigModification.SPWebConfigModificationType type, ref uint sequenceNum, bool trueToAddFalseToRemove, bool includeCentralAdmin)
        {
            // A sequence number is consumed even when the call only removes.
            SPWebConfigModification mod = BuildModification(name, path, value, type, ref sequenceNum);
            if (trueToAddFalseToRemove)
                AddMod(app, mod, includeCentralAdmin);
            else
                RemoveMod(app, mod, includeCentralAdmin);
        }

        public static void ApplyMods(SPWebApplication app)
        {
            // Both services are applied so that modifications added to central administration are
            // included.
            SPWebService.ContentService.ApplyWebConfigModifications();
            SPWebService.AdministrationService.ApplyWebConfigModifications();
        }

        private static void RemoveMatching(SPWebApplication app, Predicate<SPWebConfigModification> match)
        {
            // Matches are copied into a new list first, because removing items while enumerating
            // the live collection would throw.
            foreach (SPWebConfigModification mod in new List<SPWebConfigModification>(app.WebConfigModifications).FindAll(match))
                app.WebConfigModifications.Remove(mod);
        }
    }
}
