/*
 * Runs one command-line command and turns its outcome into an exit code: 1 for usage errors, a
 * missing World of Warcraft folder or any exception, 0 otherwise. Main checks the command, makes
 * sure the game folder is known except for "set", then dispatches to a handler. The uninstall and
 * update handlers share one list and one lock object with the WowEnvironment calls they make; once
 * the command ends, WriteList prints the names gathered in that list. Settings are read and saved
 * through Properties.Settings.Default.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;

namespace WAUMod
{
    /// <summary>
    /// The start of WAUMod: WAUMod.exe COMMAND [ARGS]
    /// </summary>
    internal static class Program
    {
        private const String USAGE =
            "Usage: WAUMod.exe COMMAND [ARGS]\n" +
            "  set NAME VALUE     sets WowInstallDirectory, UseRecycleBin, UnpackAddons or FilesServerUrl\n" +
            "  check              lists the installed add-ons and their revisions\n" +
            "  update NAME...     installs or updates add-ons from the files server\n" +
            "  uninstall NAME...  uninstalls add-ons\n" +
            "  validate NAME...   reapplies the tags of the add-ons that packages unpacked\n" +
            "  backup             backs up the add-on configuration\n" +
            "  backup-sv          backs up the SavedVariables\n" +
            "  clean-sv           removes the SavedVariables of add-ons that are not installed";

        /// <summary>
        /// Each entry has its own case in the switch in Main, so a name accepted here always
        /// reaches a handler.
        /// </summary>
        private static readonly List<String> COMMANDS = new List<String>(new String[] {
            "set", "check", "update", "uninstall", "validate", "backup", "backup-sv", "clean-sv" });

        internal static Int32 Main(String[] args)
        {
            TextWriter feedback = Console.Out;
            // List.Contains compares case-sensitively, so "Check" or "UPDATE" gets the usage text
            // and exit code 1.
            if (args.Length == 0 || !COMMANDS.Contains(args[0]))
            {
                Console.Error.WriteLine(USAGE);
                return 1;
            }

            try
            {
                // "set" skips the folder lookup so that WowInstallDirectory can be given before
                // the folder is found.
                if (args[0] != "set" && !FindWowDirectory(feedback))
                    return 1;

                // The arguments after the command; "set" reads args directly instead.
                List<String> names = new List<String>(args);
                names.RemoveAt(0);
                // Filled by the uninstall and update calls it is passed to, then printed under a
                // heading by WriteList.
                List<String> list = new List<String>();
                Object oLock = new Object();

                switch (args[0])
                {
                    case "set":
                        SetSetting(args[1], args[2], feedback);
                        break;
                    case "check":
                        Check(feedback);
                        break;
                    case "update":
                        Update(names, feedback, list, oLock);
                        break;
                    case "uninstall":
                        foreach (String name in names)
                            WowEnvironment.UninstallAddon(name, feedback, list, oLock);
                        WriteList("Also uninstalled:", list, feedback);
                        break;
                    case "validate":
                        foreach (String name in names)
                        {
                            WowEnvironment.ValidatePackage(name, feedback);
                            feedback.WriteLine("Validated {0}.", name);
                        }
                        break;
                    case "backup":
                        feedback.WriteLine("Backup written to {0}", WowEnvironment.BackupAddonConfiguration());
                        break;
                    case "backup-sv":
                        feedback.WriteLine("Backup written to {0}", WowEnvironment.BackupSavedVariables(feedback).FullName);
                        break;
                    case "clean-sv":
                        WowEnvironment.CleanSavedVariables(feedback);
                        break;
                }
                // Also reached when update skipped names that are not on the files server, since
                // those only print an error.
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("Error: {0}", e.Message);
                return 1;
            }
        }

        /// <summary>
        /// Writes a debug message to standard error.
        /// </summary>
        internal static void LogDbg(String message)
        {
            Console.Error.WriteLine(message);
        }

        /// <summary>
        /// Makes sure that the World of Warcraft folder is known, taking it from the registry when the setting lacks it.
        /// </summary>
        private static Boolean FindWowDirectory(TextWriter feedback)
        {
            // A folder from the saved setting wins; the install folder is only looked up when that
            // check fails.
            if (WowEnvironment.WowDirectoryExists())
                return true;

            String installFolder = WowEnvironment.GetInstallFolder();
            if (!String.IsNullOrEmpty(installFolder) && Directory.Exists(installFolder))
            {
                // Saved so later runs find the folder through the setting, then
                // WowInstallDirChanged is called after the save, in the same order SetSetting
                // uses.
                Properties.Settings.Default.WowInstallDirectory = installFolder;
                Properties.Settings.Default.Save();
                WowEnvironment.WowInstallDirChanged();
                feedback.WriteLine("World of Warcraft found in {0}", installFolder);
                return true;
            }

            Console.Error.WriteLine("World of Warcraft was not found: run 'set WowInstallDirectory DIR' first.");
            return false;
        }

        private static void SetSetting(String name, String value, TextWriter feedback)
        {
            SettingsProperty setting = Properties.Settings.Default.Properties[name];
            if (setting == null)
                throw new ArgumentException("Unknown setting " + name);

            // The text is converted to the setting's own type with the invariant culture; for
            // example "True" becomes a Boolean for UseRecycleBin, and text that cannot be
            // converted throws, which Main reports.
            Properties.Settings.Default[name] = Convert.ChangeType(value, setting.PropertyType, CultureInfo.InvariantCulture);
            Properties.Settings.Default.Save();
            // Called for every setting name, not only WowInstallDirectory.
            WowEnvironment.WowInstallDirChanged();
            feedback.WriteLine("{0} = {1}", name, Properties.Settings.Default[name]);
        }

        private static void Check(TextWriter feedback)
        {
            feedback.WriteLine("Add-on\tInstalled\tServer\tSource");
            String[] addonDirs = Directory.GetDirectories(WowEnvironment.AddonsDirectory);
            // Sorted ignoring case, so "bagnon" and "Bagnon_Forever" list in the same order
            // whatever their capitals.
            Array.Sort(addonDirs, StringComparer.OrdinalIgnoreCase);
            foreach (String addonDir in addonDirs)
            {
                String name = Path.GetFileName(addonDir);
                rssAddonItem item;
                // Reading FilesLookup loads the server feed when it is first used; add-ons missing
                // from it show "-".
                String serverRevision = WowAceFilesServer.FilesLookup.TryGetValue(name, out item) ?
                    WowAceFilesServer.GetAddonRevision(item).ToString() : "-";
                String package = WowEnvironment.PartOfPackage(name);

                // Substring(1) drops the dot of the package extension, so a package "Ace2.toc"
                // prints "part of toc".
                feedback.WriteLine("{0}\t{1}\t{2}\t{3}{4}", name, WowEnvironment.GetAddonRevision(name), serverRevision,
                    WowEnvironment.GetAddonItem(name) != null ? "source" : "no source",
                    package != null ? "\tpart of " + Path.GetExtension(package).Substring(1) : "");
            }
        }

        private static void Update(List<String> names, TextWriter feedback, List<String> list, Object oLock)
        {
            // Cleared first so the changelog covers only the add-ons of this run.
            ChangeLog.ClearAddons();
            foreach (String name in names)
            {
                rssAddonItem item;
                if (!WowAceFilesServer.FilesLookup.TryGetValue(name, out item))
                {
                    Console.Error.WriteLine("Error: {0} is not on the files server.", name);
                    continue;
                }

                feedback.WriteLine("Updating {0}...", name);
                // Read before the download and install so the changelog gets the old revision.
                VersionNumber before = WowEnvironment.GetAddonRevision(name);
                String zipFile = WowAceFilesServer.DownloadAddon(item);

                if (WowEnvironment.IsInstalled(name))
                {
                    List<String> zipEntries = new List<String>();
                    // The ZIP is opened only to read its entry names and is closed before
                    // RepackAddon and InstallAddon run.
                    using (ZipFile zf = new ZipFile(zipFile))
                        foreach (ZipEntry entry in zf)
                            zipEntries.Add(entry.Name);
                    WowEnvironment.RepackAddon(name, feedback, list, zipEntries, oLock);
                }

                // Runs for new and installed add-ons alike; only installed ones are repacked
                // first.
                WowEnvironment.InstallAddon(zipFile, name, item, feedback, list, oLock);
                VersionNumber after = WowEnvironment.GetAddonRevision(name);
                ChangeLog.AddAddon(name, before, after);
                feedback.WriteLine("{0}: {1} -> {2}", name, before, after);
            }

            // The changelog is written even when every name was skipped.
            String changeLogFile = Path.Combine(FileSystem.TempDirectory, "changelog.html");
            ChangeLog.CreateChangeLog(changeLogFile);
            feedback.WriteLine("Changelog written to {0}", changeLogFile);
            WriteList("Also changed:", list, feedback);
        }

        private static void WriteList(String title, List<String> list, TextWriter feedback)
        {
            // An empty list prints nothing, not even the title.
            if (list.Count == 0)
                return;
            feedback.WriteLine(title);
            foreach (String name in list)
                feedback.WriteLine("\t{0}", name);
        }
    }
}
