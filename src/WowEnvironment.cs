/*
 * Keeps the game's add-on folder in step with the add-on sources. It finds the Interface\Addons,
 * backup and WTF folders from the configured install directory. It installs add-ons from ZIP
 * files, repacks and uninstalls them, reads their recorded source and revision, and writes
 * rotating backups. Each add-on folder holds a .source file with its XML-serialized rssAddonItem
 * and a ziplist.wau listing the ZIP entries it came from, and repack reads these back to decide
 * what to delete. Deserialized items are cached per add-on name in a dictionary guarded by
 * oLookLock. Public wrappers lock on the addonName instance and call the private underscored
 * implementations, which add to caller-supplied lists only while holding the caller's oLock.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System.Xml.Serialization;
using System.Threading;
using ICSharpCode.SharpZipLib.GZip;

namespace WAUMod
{
    internal static class WowEnvironment
    {
        /**** Constants *****/
        private const String ADDON_SOURCE_INFO_FILE = ".source";
        /// <summary>
        /// Marker names, used as directory names inside Addons. A folder called just ".nounpack" or
        /// ".nopack" turns that operation off for every add-on, and "Name.nounpack" or
        /// "Name.nopack" turns it off for the add-on "Name" alone; see SupportsPackOperation.
        /// </summary>
        private const String NOPACK_TRAILER = ".nopack";
        private const String NOUNPACK_TRAILER = ".nounpack";
        /// <summary>
        /// Inventory written into each installed add-on folder, one ZIP entry name per line, so
        /// _RepackAddon can later delete exactly the files the archive put there.
        /// </summary>
        private const String ZIP_INVENTORY_FILE = "ziplist.wau";

        /**** Storage Properties *****/
        private static String _AddonsDirectory = null;
        private static String _BackupDirectory = null;

        public static String AddonsDirectory
        {
            get
            {
                // Only null triggers the rebuild to "<install>\Interface\Addons"; an empty string
                // set through the setter is kept and returned as it is.
                if (_AddonsDirectory == null)
                    AddonsDirectory = Path.Combine(Path.Combine(Properties.Settings.Default.WowInstallDirectory, "Interface"), "Addons");
                return _AddonsDirectory;
            }
            set
            {
                _AddonsDirectory = value;
                // Clearing the add-on path also clears the backup path, so both are rebuilt from
                // WowInstallDirectory on their next read; WowInstallDirChanged relies on this.
                if (String.IsNullOrEmpty(_AddonsDirectory))
                    BackupDirectory = null;
            }
        }

        public static String BackupDirectory
        {
            get
            {
                // Unlike AddonsDirectory, both null and empty trigger the rebuild to
                // "<install>\WauBackups".
                if (String.IsNullOrEmpty(_BackupDirectory))
                    _BackupDirectory = Path.Combine(Properties.Settings.Default.WowInstallDirectory, "WauBackups");
                return _BackupDirectory;
            }
            set
            {
                _BackupDirectory = value;
            }
        }

        private static FileInfo _LastBackupFile = null;

        public static FileInfo LastBackupFile
        {
            get
            {
                // Always the path of backup000.xml.gz, the slot BackupAddonConfiguration writes
                // into. It is built on the first read and then kept.
                if (_LastBackupFile == null)
                    _LastBackupFile = new FileInfo(Path.Combine(BackupDirectory, String.Format("backup{0:000}.xml.gz", 0)));
                return _LastBackupFile;
            }
            set
            { }
        }

        /// <summary>
        /// Sets the local details of a source file.
        /// </summary>
        /// <param name="s">The addon source location</param>
        /// <param name="i">The addon source information</param>
        internal static void SetLocalAddonSource(String s, rssAddonItem i)
        {
            // The LocalLookup getter takes the same lock again. Monitor locks are reentrant, so
            // the nested acquire on this thread does not block.
            lock (oLookLock)
            {
                LocalLookup[s] = i;
            }
        }

        #region Performance Features - Non-Thread Safe
        /// <summary>
        /// A lookup of the objects scanned locally to prevent alternative operating systems from having horrific performance.
        /// </summary>
        private static SortedDictionary<String, rssAddonItem> _LocalLookup = new SortedDictionary<String, rssAddonItem>();

        /// <summary>
        /// The getter hands back the shared dictionary itself, not a copy, so code that reads or
        /// changes its contents holds oLookLock around that use, as GetAddonItem and
        /// SetLocalAddonSource do.
        /// </summary>
        private static SortedDictionary<String, rssAddonItem> LocalLookup
        {
            get
            {
                SortedDictionary<String, rssAddonItem> _LocalLookupCopy;

                lock(oLookLock)
                {
                    _LocalLookupCopy = _LocalLookup;
                }

                return _LocalLookupCopy;
            }
            set
            {
                lock(oLookLock)
                {
                    _LocalLookup = value;
                }
            }
        }

        /// <summary>
        /// An XML Reader Settings for fast access to inner due to the expected tree structure.
        /// </summary>
        private static XmlReaderSettings _xmlReaderSettings = new XmlReaderSettings();

        /// <summary>
        /// Runs once before the class is first used. Fragment conformance lets a reader accept
        /// input with several top-level elements and no single root, while whitespace and comments
        /// are skipped.
        /// </summary>
        static WowEnvironment()
        {
            _xmlReaderSettings.ConformanceLevel = ConformanceLevel.Fragment;
            _xmlReaderSettings.IgnoreWhitespace = true;
            _xmlReaderSettings.IgnoreComments = true;
        }

        /// <summary>
        /// The max number of backups
        /// </summary>
        private static Int32 MAX_BACKUPS_TO_KEEP = 10;

        /// <summary>
        /// Backups the entire addon configuration.
        /// </summary>
        internal static String BackupAddonConfiguration()
        {
            // Collects every add-on's .source text into one buffer. Add-on folders without a
            // .source file are skipped silently.
            String[] addonDirs = Directory.GetDirectories(WowEnvironment.AddonsDirectory);
            StringBuilder backupObject = new StringBuilder();

            String configFile;
            foreach (String addonFolder in addonDirs)
            {
                configFile = Path.Combine(addonFolder, ADDON_SOURCE_INFO_FILE);
                // Strips a leading XML declaration so the fragments can be concatenated under one
                // root. For example "<?xml version=\"1.0\"?><item>…</item>" becomes
                // "<item>…</item>".
                if (File.Exists(configFile))
                    backupObject.Append(Regex.Replace(File.ReadAllText(configFile), @"^<\?xml[^>]*\?>", ""));
            }

            #region Backup File Rotation
            // Rotation shifts each backupNNN file up by one number to free backup000. With 000
            // through 009 present, the count is 10, so backup010 is deleted and the count drops to
            // 9. The loop then moves 009→010 down to 000→001, and a new 000 is written, leaving
            // files 000 through 010 after the run.
            String basef = WowEnvironment.BackupDirectory;
            FileSystem.EnsureDirExists(WowEnvironment.BackupDirectory);
            Int32 numBackupsExist = 0;
            // update "numBackupsExist" to refect the number of backups in the folder
            foreach (String name in Directory.GetFiles(basef, "backup???.xml.gz"))
                numBackupsExist++;

            // if there are more than 10 we delete the files after backup 10
            // if there are 9 or less, we will leave them
            if (numBackupsExist >= MAX_BACKUPS_TO_KEEP)
            {
                String backupName = String.Format("backup{0:000}.xml.gz", MAX_BACKUPS_TO_KEEP);
                File.Delete(Path.Combine(basef, backupName));
                numBackupsExist = MAX_BACKUPS_TO_KEEP - 1;
            }

            // Counting down from the highest number means each target name has already been
            // vacated before a file is moved into it. Counting up would make the moves collide.
            for (Int32 i = numBackupsExist; i >= 0; i--)
            {
                String name1 = String.Format("backup{0:000}.xml.gz", i);
                String name2 = String.Format("backup{0:000}.xml.gz", i + 1);
                if (File.Exists(Path.Combine(basef, name1)))
                {
                    File.Move(Path.Combine(basef, name1), Path.Combine(basef, name2));
                }
            }

            // We at last have blank space for the new backup file
            {
                String name = String.Format("backup{0:000}.xml.gz", 0);
                // Clears the slot in case the move loop left it in place; File.Delete does not
                // throw for a missing file.
                File.Delete(Path.Combine(basef, name));
                StreamWriter sw = new System.IO.StreamWriter(Path.Combine(basef, name));
                GZipOutputStream backupFileCompress = new GZipOutputStream(sw.BaseStream);

                // Disposing the XML writer closes the gzip stream beneath it, which completes the
                // compressed file before its path is returned.
                using (XmlWriter xr = new XmlTextWriter(backupFileCompress, Encoding.UTF8))
                {
                    xr.WriteStartDocument();
                    xr.WriteStartElement("wau");
                    // WriteRaw inserts the stripped .source fragments unescaped, so they appear as
                    // child elements of the single wau root.
                    xr.WriteRaw(backupObject.ToString());
                    xr.WriteEndElement();
                    xr.WriteEndDocument();
                }

                return Path.Combine(basef, name);
            }

            #endregion
        }

        internal static String GetAddonDirectory(String addonName)
        {
            return Path.Combine(AddonsDirectory, addonName);
        }

        internal static rssAddonItem GetAddonItem(String addonName)
        {
            rssAddonItem theSource = null;
            lock (oLookLock)
            {
                // A cache hit returns at once, even when the cached value is null. A missing
                // add-on is therefore remembered as null until SetLocalAddonSource stores an item
                // for that name.
                if (LocalLookup.ContainsKey(addonName))
                    return LocalLookup[addonName];
            }

            String sourceDir = WowEnvironment.GetAddonDirectory(addonName);
            lock (addonName)
            {
                if (Directory.Exists(sourceDir))
                {
                    theSource = GetAddonObject(addonName);
                }
            }

            // Stores the result whether or not it is null, so the next call for this name skips
            // the disk.
            SetLocalAddonSource(addonName, theSource);
            return theSource;
        }

        private static rssAddonItem GetAddonObject(String addonName)
        {
            rssAddonItem theSource = null;
            String sourceDir = GetAddonDirectory(addonName);
            String addonXMLFile = Path.Combine(sourceDir, ADDON_SOURCE_INFO_FILE);
            try
            {
                // Returns null when .source is absent. Any deserialization or I/O error is logged
                // and also yields null, so callers cannot tell the two cases apart.
                if (File.Exists(addonXMLFile))
                {
                    lock (addonName)
                    {
                        XmlSerializer desItem = new XmlSerializer(typeof(rssAddonItem));
                        // rssAddonItem's XmlRoot is "item", so the file must hold a single <item>
                        // element for deserialization to succeed.
                        using (FileStream sourceReader = new FileStream(addonXMLFile, FileMode.Open))
                            theSource = (rssAddonItem)(desItem.Deserialize(sourceReader));
                    }
                }
            }
            catch (Exception e)
            {
                Program.LogDbg(e.ToString());
            }
            return theSource;
        }

        /// <summary>
        /// One shared serializer for rssAddonItem, used by SaveAddonSource so each save does not
        /// build a new one.
        /// </summary>
        private static XmlSerializer _serializerAddonItem = new XmlSerializer(typeof(rssAddonItem));

        /// <summary>
        /// Values are compared by equality in SupportsPackOperation, never combined as bit flags.
        /// </summary>
        internal enum PackOperation
        {
            UNPACK = 0x1,
            PACK = 0x2
        }
        #endregion
        #region Wow Descriptor & Validation
        /// <summary>
        /// Zips the account folder holding the SavedVariables into a backup file.
        /// </summary>
        internal static FileInfo BackupSavedVariables(TextWriter feedback)
        {
            DirectoryInfo wtfFolder = new DirectoryInfo(Path.Combine(Properties.Settings.Default.WowInstallDirectory, "WTF"));
            DirectoryInfo acctOnlyFolder = new DirectoryInfo(Path.Combine(wtfFolder.FullName, "Account"));

            FileInfo outputFile = new FileInfo(Path.Combine(wtfFolder.FullName, "account-backup.zip"));

            FastZip sharpZip = new FastZip();
            // Recursively zips WTF\Account, with its subfolders, into WTF\account-backup.zip next
            // to it and returns that file.
            sharpZip.CreateZip(outputFile.FullName, acctOnlyFolder.FullName, true, "");
            return outputFile;
        }

        /// <summary>
        /// Scans through all account-based saved variables and removes those of add-ons that are not installed
        /// </summary>
        internal static void CleanSavedVariables(TextWriter feedback)
        {
            DirectoryInfo AddonsFolder = new DirectoryInfo(WowEnvironment.AddonsDirectory);

            DirectoryInfo[] dirs = AddonsFolder.GetDirectories();
            List<String> validFolders = new List<String>(dirs.Length);
            foreach (DirectoryInfo i in dirs)
                validFolders.Add(i.Name);

            // Saved-variable files are matched to folder names, so adding "SavedVariables" keeps
            // files of that name from being treated as orphans.
            validFolders.Add("SavedVariables"); // This one doesn't count as an add-on.

            #region Meat of the method
            DirectoryInfo wtfFolder = new DirectoryInfo(Path.Combine(Properties.Settings.Default.WowInstallDirectory, "WTF"));
            DirectoryInfo acctOnlyFolder = new DirectoryInfo(Path.Combine(wtfFolder.FullName, "Account"));
            Int32 filesDeleted = 0;
            Int64 totalFileSize = 0;

            // Only subdirectories of Account are enumerated, at every depth, so files lying
            // directly in Account itself are never examined.
            foreach (DirectoryInfo di in acctOnlyFolder.GetDirectories("*", SearchOption.AllDirectories))
            {
                feedback.WriteLine("Checking {0}", di.FullName);
                foreach (FileInfo fi in di.GetFiles("*.*"))
                {
                    // Extensions are compared case-sensitively, so ".LUA" or ".Bak" files are left
                    // alone.
                    if (fi.Extension == ".lua" || fi.Extension == ".bak")
                    {
                        // Stripping the extension twice maps both "Foo.lua" and "Foo.lua.bak" to
                        // "Foo". The file is deleted unless an add-on folder of exactly that name,
                        // case included, exists.
                        if (!validFolders.Contains(Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(fi.Name))))
                        {
                            feedback.WriteLine(String.Format("\tRemoving: {0}", fi.Name));

                            totalFileSize += fi.Length;
                            filesDeleted++;

                            fi.Delete();
                        }
                    }
                }
            }
            feedback.WriteLine();
            feedback.WriteLine("Files Deleted: {0}  Total Size: {1} bytes", filesDeleted, totalFileSize);
            #endregion
        }
        #endregion

        #region Thread-Safe Access For Some Stuff
        /// <summary>
        /// Implementation of _GetAddonRevision
        /// </summary>
        /// <param name="addonName"></param>
        internal static VersionNumber GetAddonRevision(String addonName)
        {
            // Delegates to _GetAddonRevision, which never throws and falls back to
            // VersionNumber.NO_VERSION.
            lock (addonName)
            {
                return _GetAddonRevision(addonName);
            }
        }
        /// <summary>
        /// Only explicitly blocked out blocks can read/write from/to a path
        /// </summary>
        /// <param name="addonName"></param>
        /// <returns></returns>
        internal static XmlDocument GetAddonSource(String addonName)
        {
            lock (addonName)
            {
                XmlDocument theSource = new XmlDocument();
                // With no resolver, Load does not fetch external DTDs or entities named in the
                // file.
                theSource.XmlResolver = null;
                String sourceDir = WowEnvironment.GetAddonDirectory(addonName);
                String addonXMLFile = Path.Combine(sourceDir, ADDON_SOURCE_INFO_FILE);
                // When the folder or the .source file is missing, an empty XmlDocument with no
                // root element is returned rather than null.
                if (Directory.Exists(sourceDir) && File.Exists(addonXMLFile))
                    theSource.Load(addonXMLFile);
                return theSource;
            }
        }

        internal static String GetInstallFolder()
        {
            // Reads the machine-wide registry entry read-only. A missing key gives null, and a key
            // without InstallPath gives the empty-string default.
            RegistryKey wowKey = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Blizzard Entertainment\\World of Warcraft", false);
            if (wowKey != null)
                return wowKey.GetValue("InstallPath", "") as String;
            return null;
        }

        internal static void InstallAddon(String zipFile, String addonName, rssAddonItem addonSource, TextWriter feedback, ICollection<String> list, Object oLock)
        {
            lock (addonName)
            {
                _InstallAddon(zipFile, addonName, addonSource, feedback, list, oLock);
            }
        }

        internal static Boolean IsInstalled(String addonName)
        {
            lock (addonName)
            {
                // An add-on counts as installed when its folder under Addons exists; no file
                // inside it is checked.
                return Directory.Exists(WowEnvironment.GetAddonDirectory(addonName));
            }
        }

        internal static String ModulesFile(String addonName)
        {
            return Path.Combine(WowEnvironment.GetAddonDirectory(addonName), "modules.xml");
        }

        internal static String PartOfPackage(String p)
        {
            lock (p)
            {
                try
                {
                    // The ".*" pattern matches files whose names start with a dot. A file ".Foo"
                    // yields the name "Foo", and its path is returned if an add-on folder "Foo"
                    // exists. Otherwise, or on any error, the result is null.
                    String[] associatedExts = Directory.GetFiles(WowEnvironment.GetAddonDirectory(p), ".*");
                    foreach (String s in associatedExts)
                        if (WowEnvironment.IsInstalled(Path.GetExtension(s).Substring(1)))
                        {
                            Program.LogDbg("Part of package: " + associatedExts[0]);
                            return s;
                        }
                }
                catch (Exception e)
                {
                    Program.LogDbg(e.ToString());
                }
                return null;
            }
        }

        internal static void RepackAddon(String addonName, TextWriter feedback, ICollection<String> list, ICollection<String> zipfiles, Object oLock)
        {
            lock (addonName)
            {
                _RepackAddon(addonName, feedback, list, zipfiles, oLock);
            }
        }

        internal static void SaveAddonSource(rssAddonItem addonSource)
        {
            // The file is written into the folder named by addonSource.title, so title must match
            // the add-on folder name. This overload does not refresh the LocalLookup cache.
            using (XmlWriter xw = new XmlTextWriter(Path.Combine(WowEnvironment.GetAddonDirectory(addonSource.title), ADDON_SOURCE_INFO_FILE), Encoding.UTF8))
            {
                _serializerAddonItem.Serialize(xw, addonSource);
            }
        }

        internal static void SaveAddonSource(String addonName, XmlNode addonSource)
        {
            using (XmlWriter xw = new XmlTextWriter(Path.Combine(WowEnvironment.GetAddonDirectory(addonName), ADDON_SOURCE_INFO_FILE), Encoding.UTF8))
            {
                // Writes the node's XML verbatim, then converts it to an rssAddonItem so the cache
                // matches the file just written.
                xw.WriteRaw(addonSource.OuterXml);
            }
            rssAddonItem rai = WowAceFilesServer.GetItemFromSource(addonSource);
            WowEnvironment.SetLocalAddonSource(addonName, rai);
        }

        internal static Boolean SupportsPackOperation(PackOperation type, String addonName)
        {
            lock (addonName)
            {
                try
                {
                    // Without a file list for this add-on there is nothing to pack or unpack, so
                    // the result is false whatever the markers say.
                    Boolean hasLookup = PseudoBatchFiles.GetFileListName(addonName) != null;
                    // Unpacking is also off for every add-on when the UnpackAddons setting is
                    // false.
                    Boolean defaultNounpackOn = Directory.Exists(WowEnvironment.GetAddonDirectory(NOUNPACK_TRAILER)) ||
                        !Properties.Settings.Default.UnpackAddons;
                    Boolean addonHasNounpack = Directory.Exists(WowEnvironment.GetAddonDirectory(addonName + NOUNPACK_TRAILER));

                    Boolean defaultNopackOn = Directory.Exists(WowEnvironment.GetAddonDirectory(NOPACK_TRAILER));
                    Boolean addonHasNopack = Directory.Exists(WowEnvironment.GetAddonDirectory(addonName + NOPACK_TRAILER));

                    // Each operation checks only its own markers. For example, a "Foo.nopack"
                    // folder blocks PACK for Foo but leaves UNPACK allowed.
                    if (type == PackOperation.UNPACK)
                    {
                        // If a .nounpack exists, and the there is a corresponding lookup table
                        if (addonHasNounpack || defaultNounpackOn)
                            return false;
                    }
                    
                    if (type == PackOperation.PACK)
                    {
                        // If a .nopack exists, and the there is a corresponding lookup table
                        if (defaultNopackOn || addonHasNopack)
                            return false;
                    }
                    
                    return hasLookup;                            
                }
                catch (Exception e)
                {
                    Program.LogDbg(e.ToString());
                }
                // Reached only when the checks above throw; the error is logged and the operation
                // is reported unsupported.
                return false;
            }
        }

        internal static void UninstallAddon(String addonName, TextWriter feedback, ICollection<String> list, Object oLock)
        {
            lock (addonName)
            {
                _UninstallAddon(addonName, feedback, list, oLock);
            }
        }

        internal static void ValidatePackage(String addonName, TextWriter feedback)
        {
            lock (addonName)
            {
                // The PseudoBatchFiles instance is disposed as soon as ReapplyTags returns.
                using (PseudoBatchFiles pl = new PseudoBatchFiles(addonName, feedback))
                    pl.ReapplyTags();
            }
        }

        internal static Boolean WowDirectoryExists()
        {
            // Checks for an empty setting first, so an unconfigured install directory gives false.
            return (!String.IsNullOrEmpty(Properties.Settings.Default.WowInstallDirectory)) &&
                   Directory.Exists(Properties.Settings.Default.WowInstallDirectory);
        }

        internal static void WowInstallDirChanged()
        {
            // Setting null clears both cached paths, so the next reads rebuild them from the new
            // install directory.
            WowEnvironment.AddonsDirectory = null;
        }
        #endregion

        #region Private Meat & Potatoes
        private static VersionNumber _GetAddonRevision(String addonName)
        {
            try
            {
                String sourceDir = WowEnvironment.GetAddonDirectory(addonName);
                // Takes the highest of three candidates: NO_VERSION, the revision derived from the
                // .source item, and any revision found in changelog file names.
                VersionNumber vn = VersionNumber.NO_VERSION;

                if (Directory.Exists(sourceDir))
                {
                    // Fetch from the Add-On Source File
                    rssAddonItem addonItem = GetAddonObject(addonName);

                    if (addonItem != null)
                    {
                        VersionNumber vn2 = WowAceFilesServer.GetAddonRevision(addonItem);
                        if (vn2 > vn)
                            vn = vn2;
                    }

                    // Fetch from the changelog file itself
                    String[] changeLogs = Directory.GetFiles(WowEnvironment.GetAddonDirectory(addonName), "Changelog*.txt");
                    foreach (String changeLogLoop in changeLogs)
                    {
                        String filename = Path.GetFileName(changeLogLoop);
                        // Takes the digits and dots that directly follow an "r" and end in a
                        // digit. "Changelog-Foo-r1234.txt" gives 1234, and "Changelog-r2.1.txt"
                        // gives 2.1.
                        Match m = Regex.Match(filename, @"(?<=r)[\d\.]+\d");
                        if (m.Success)
                        {
                            VersionNumber vn3 = VersionNumber.Parse(m.ToString());
                            if (vn3 > vn)
                                vn = vn3;
                        }
                    }
                }
                return vn;
            }
            catch
            {
                // Any failure, including an unparsable changelog revision, makes the whole result
                // NO_VERSION.
                return VersionNumber.NO_VERSION;
            }
        }

        /// <remarks>
        /// Steps of the install.
        /// 1. Extracts ZIP
        /// 2. Validates it was extracted OK
        /// 3. Saves Source
        /// 4. Unpacks Addons
        /// 5. Set Revision Number
        /// </remarks>
        private static void _InstallAddon(String zipFile, String addonName, rssAddonItem addonSource, TextWriter feedback, ICollection<String> list, Object oLock)
        {
            try
            {
                //Step 1: Extract the ZIP
                using (new TextWriterMessageWrapper("\tExtracting ZIP file...", feedback))
                    FileSystem.UnzipAll(zipFile, WowEnvironment.AddonsDirectory);

                //Step 2: Validate that the request worked.
                if (!IsInstalled(addonName))
                    throw new FileNotFoundException();

                //Step 3: Save the addon source so we know where the Add-On is supposed to be/should have come from.
                SaveAddonSource(addonSource);

                // NOTE: We do not save the addon revision string as we know it only within the parent frame.
                //   We also do NOT yet know its timestamp from the source
                // NOTE: It is the responsibility of the update check to update the source with timestamp.
                #region Step 3a: Write Inventory File
                using (ZipFile zf = new ZipFile(zipFile))
                using (StreamWriter zfw = new StreamWriter(Path.Combine(WowEnvironment.GetAddonDirectory(addonName), ZIP_INVENTORY_FILE)))
                    foreach (ZipEntry zfItem in zf)
                    {
                        zfw.WriteLine(zfItem.Name);
                    }
                #endregion

                #region Step 4: Unpack the Addon
                WowAceFilesServer.GetAddonRevision(addonSource);
                // Unpacking runs only when a file list exists and no .nounpack marker or setting
                // forbids it.
                if (SupportsPackOperation(PackOperation.UNPACK, addonName))
                {
                    using (new TextWriterMessageWrapper("\t\tUnpacking Addon Contents...", feedback))
                    using (PseudoBatchFiles pl = new PseudoBatchFiles(addonName, feedback))
                    {
                        List<String> unpackedFiles = pl.Install();
                        // The caller's list is shared, so it is changed only under the caller's
                        // oLock. Only unpacked files that appear in WowAceFilesServer.FilesLookup
                        // are queued.
                        lock (oLock)
                        {
                            foreach (String unpackedFile in unpackedFiles)
                            {
                                if (WowAceFilesServer.FilesLookup.ContainsKey(unpackedFile))
                                {
                                    Program.LogDbg("Queuing: " + unpackedFile);
                                    list.Add(unpackedFile);
                                }
                            }
                        }
                    }

                    // Once the modules are unpacked into their own folders, the entries in
                    // modules.xml are cleared as well.
                    if (File.Exists(Path.Combine(WowEnvironment.GetAddonDirectory(addonName), "modules.xml")))
                    using (new TextWriterMessageWrapper("\tRemoving References To Unpacked Modules...", feedback))
                        WowEnvironment.EmptyXMLFileContents(ModulesFile(addonName));
                }
                #endregion
            }
            catch (Exception e)
            {
                // Any failure ends the install with "FAILED: " and the message on the feedback
                // writer; nothing is rethrown, and files already extracted remain.
                feedback.WriteLine("FAILED: " + e.Message);
            }
        }

        // Empty out a modules.xml if it exists, because if it has info in it, 
        // only the first file entered will load, as the rest will become children of the first.
        private static void EmptyXMLFileContents(String xmlFile)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                using (XmlReader loader = XmlReader.Create(xmlFile))
                    doc.Load(loader);

                XmlNode docInternals = doc.DocumentElement;

                // Removes every child of the root element but keeps the root. A root with two
                // child entries is written back as an empty root.
                while (docInternals.ChildNodes.Count > 0)
                    docInternals.RemoveChild(docInternals.FirstChild);

                // Overwrites the same file the document was read from; the reader is closed before
                // this point, so the file is free.
                using (XmlWriter loader = XmlWriter.Create(xmlFile))
                {
                    doc.WriteTo(loader);
                }
            }
            catch (Exception e)
            {
                Program.LogDbg(e.ToString());
            }
        }

        private static void _RepackAddon(String addonName, TextWriter feedback, ICollection<String> changedList, ICollection<String> filesInNewVersion, Object oLock)
        {
            // Packing happens first so the files it returns to the add-on folder are listed before
            // the cleanup below.
            if (WowEnvironment.SupportsPackOperation(PackOperation.PACK, addonName))
            {
                feedback.WriteLine("\t\tRepacking {0}...", addonName);
                List<String> changedFiles;
                using (PseudoBatchFiles pl = new PseudoBatchFiles(addonName, feedback))
                    changedFiles = pl.Uninstall(oLock);
                // Entries are added to the caller's list only under the caller's shared oLock.
                lock (oLock)
                {
                    foreach (String s in changedFiles)
                    {
                        changedList.Add(s);
                    }
                }
            }


            DirectoryInfo di = new DirectoryInfo(GetAddonDirectory(addonName));

            #region Sync Up Files to Generate List of Unsafe Files --> zipfiles
            // No need for pack operation as Uninstall only leaves files if Inverted Tag is Set for Pruning
            // NOTE: However do not generate the zipfiles list off of the list of uninstalled files 
            //   as we don't know what's going inside in this function
            string manifestPath = Path.Combine(di.FullName, ZIP_INVENTORY_FILE);
            // Without an inventory, no listed files are deleted, but .source is still removed
            // below.
            if (File.Exists(manifestPath))
            {
                List<String> items = new List<String>(File.ReadAllLines(manifestPath));
                // Each listed file is deleted unless the new version also ships it. Uninstall
                // passes EMPTY_LIST, so every listed file goes.
                foreach (String item in items)
                    if (!filesInNewVersion.Contains(item) && !item.EndsWith("/"))
                        File.Delete(Path.Combine(WowEnvironment.AddonsDirectory, item));

                #region Remove Empty Directories
                List<String> pathList = new List<String>();
                foreach (DirectoryInfo i in di.GetDirectories("*", SearchOption.AllDirectories)) pathList.Add(i.FullName);
                pathList.Sort();
                // Sorting and then reversing puts deeper paths before their parents: "Foo\a\b"
                // comes before "Foo\a". A parent emptied by deleting its child is then removed in
                // the same pass.
                pathList.Reverse();
                
                foreach (String path in pathList)
                    if (Directory.GetFileSystemEntries(path).Length == 0)
                        try
                        {
                            // A directory that cannot be removed is logged and skipped, so the
                            // rest of the pass still runs.
                            Directory.Delete(path);
                        }
                        catch (Exception e)
                        {
                            Program.LogDbg(e.ToString());
                        }
                #endregion

            }
            // Removing .source means the add-on no longer records where it came from.
            File.Delete(Path.Combine(di.FullName, ADDON_SOURCE_INFO_FILE));
            #endregion
        }

        private static void _UninstallAddon(String addonName, TextWriter feedback, ICollection<String> list, Object oLock)
        {
            try
            {
                // Repacks first so packed files return to their own folders, then
                // FileSystem.DeleteDirectory removes the add-on folder, either to the recycle bin
                // or by recursive delete, as UseRecycleBin says.
                feedback.WriteLine("\tUninstalling {0}...", addonName);

                // 1. Repack the Add-On if able to
                RepackAddon(addonName, feedback, list, EMPTY_LIST, oLock);

                // 2. Delete the Addon directory
                FileSystem.DeleteDirectory(WowEnvironment.GetAddonDirectory(addonName));
            }
            catch (Exception e)
            {
                // Errors from repacking or deletion are reported to the feedback writer and not
                // rethrown.
                feedback.WriteLine("FAILED" + e.Message);
            }
        }
        #endregion

        #region Empty String List
        /// <summary>
        /// Passed as the "files in new version" set when uninstalling, so no inventory entry is
        /// kept.
        /// </summary>
        static List<String> EMPTY_LIST = new List<string>(0);
        #endregion

        #region Cache Environment
        /// <summary>
        /// Guards the LocalLookup cache. It is taken by SetLocalAddonSource, by the LocalLookup
        /// accessors and by the cache check in GetAddonItem.
        /// </summary>
        static object oLookLock = new object();
        #endregion
    }
}
