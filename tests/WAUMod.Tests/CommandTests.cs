/*
 * Runs each command end to end through Program.Main against a throwaway folder built by WowFolder,
 * then checks the exit code, the printed text and the files left behind. Server zips are written
 * first, and WriteFeed is called afterwards so the feed lists them. Each feed gets a new file
 * name, so the FilesServerUrl setting changes and WowAceFilesServer.FilesLookup reads the feed
 * again instead of keeping its cached lookup. Each test disposes its WowFolder, which deletes the
 * whole temporary tree.
 */
using System;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace WAUMod.Tests
{
    /// <summary>
    /// Each command of the program, started through Program.Main.
    /// </summary>
    public class CommandTests
    {
        /// <summary>
        /// Log entries run newest first, and r1 is the revision installed before the update test
        /// moves Foo from 1 to 3, so only the r3 and r2 text should appear in the changelog.
        /// </summary>
        private const String CHANGELOG_R3 =
            "------------------------------------------------------------------------\r\n" +
            "r3 | bob | 2007-01-03 | 1 line\r\n\r\nThird change\r\n" +
            "------------------------------------------------------------------------\r\n" +
            "r2 | alice | 2007-01-02 | 1 line\r\n\r\nSecond change\r\n" +
            "------------------------------------------------------------------------\r\n" +
            "r1 | alice | 2007-01-01 | 1 line\r\n\r\nFirst version\r\n" +
            "------------------------------------------------------------------------\r\n";

        /// <summary>
        /// Put in front of the item XML that the backup test writes into each add-on's .source
        /// file.
        /// </summary>
        private const String SOURCE_DECLARATION = "<?xml version=\"1.0\" encoding=\"utf-8\"?>";

        private static void WritePackageZip(WowFolder wow, String zipName)
        {
            // The "Pack/" name with empty content adds a directory entry ahead of the files inside
            // it.
            wow.Write(zipName, "Pack/", "", "Pack/Pack.toc", "## Title: Pack", "Pack/.wau", "@Sub\r\nOther\r\n",
                "Pack/Sub/Sub.toc", "sub", "Pack/Other/Other.toc", "other");
        }

        [Fact]
        public void WithoutCommandOrWowFolderExitsNonZero()
        {
            using (WowFolder wow = new WowFolder())
            {
                String output;
                // Both a run with no arguments and a run with an unknown command name are expected
                // to give exit code 1.
                Assert.Equal(1, wow.Run(out output));
                Assert.Equal(1, wow.Run(out output, "frobnicate"));

                // The folder named here is never created, so check has no install to work on and
                // must fail.
                Properties.Settings.Default.WowInstallDirectory = Path.Combine(wow.Root, "missing");
                Assert.Equal(1, wow.Run(out output, "check"));
            }
        }

        [Fact]
        public void SetChangesTheSetting()
        {
            using (WowFolder wow = new WowFolder())
            {
                String output;
                // The value is given as text, and "False" is expected to become a Boolean setting;
                // an unknown setting name returns 1.
                Assert.Equal(0, wow.Run(out output, "set", "UnpackAddons", "False"));
                Assert.False(Properties.Settings.Default.UnpackAddons);
                Assert.Equal(1, wow.Run(out output, "set", "NoSuchSetting", "1"));
            }
        }

        [Fact]
        public void CheckListsRevisionsSourcesAndPackages()
        {
            using (WowFolder wow = new WowFolder())
            {
                wow.Write("Foo-r3.zip", "Foo/Foo.toc", "foo");
                wow.WriteFeed();
                // The changelog name gives Foo an installed revision of 12 while the feed offers
                // 3. Pack_Sub carries a .Pack tag file.
                wow.Write(null, "Foo/Changelog-Foo-r12.txt", "", "Pack/.wau", "@Sub", "Pack_Sub/.Pack", "");

                String output;
                Assert.Equal(0, wow.Run(out output, "check"));
                // The columns are name, installed revision, server revision and source. Pack has
                // neither a changelog nor a feed entry, so both revisions print as "-", the text
                // of NO_VERSION.
                Assert.Contains("Foo\t12\t3\tno source", output);
                Assert.Contains("Pack\t-\t-\tno source", output);
                Assert.Contains("Pack_Sub\t-\t-\tno source\tpart of Pack", output);
            }
        }

        [Fact]
        public void UpdateInstallsUnpacksThenUpdatesWithChangelog()
        {
            using (WowFolder wow = new WowFolder())
            {
                wow.Write("Foo-r1.zip", "Foo/Foo.toc", "foo", "Foo/Old.lua", "old");
                WritePackageZip(wow, "Pack-r10.zip");
                wow.WriteFeed();

                String output;
                // Missing is not in the feed, yet the run still returns 0.
                Assert.Equal(0, wow.Run(out output, "update", "Foo", "Pack", "Missing"));
                Assert.True(File.Exists(Path.Combine(wow.AddonsDirectory, "Foo", "Old.lua")));
                Assert.True(File.Exists(Path.Combine(wow.AddonsDirectory, "Pack_Sub", ".Pack")));
                Assert.True(File.Exists(Path.Combine(wow.AddonsDirectory, "Other", "Other.toc")));
                Assert.False(Directory.Exists(Path.Combine(wow.AddonsDirectory, "Pack", "Sub")));
                // Pack has no changelog file, yet its revision 10 is expected to be recorded from
                // the feed item.
                Assert.Equal("10", WowEnvironment.GetAddonRevision("Pack").ToString());

                // Deleting the r1 zip leaves only one "Foo" item, because FilesLookup keys on
                // title and a later item with the same title replaces an earlier one.
                File.Delete(Path.Combine(wow.ServerDirectory, "Foo-r1.zip"));
                wow.Write("Foo-r3.zip", "Foo/Foo.toc", "foo", "Foo/Changelog-Foo-r3.txt", CHANGELOG_R3);
                wow.WriteFeed();
                Assert.Equal(0, wow.Run(out output, "update", "Foo", "Pack"));
                // Old.lua is missing from r3, and it must be gone after the update, so the folder
                // is replaced rather than merged.
                Assert.False(File.Exists(Path.Combine(wow.AddonsDirectory, "Foo", "Old.lua")));
                Assert.True(File.Exists(Path.Combine(wow.AddonsDirectory, "Pack_Sub", "Sub.toc")));
                Assert.Contains("Pack_Sub", output);

                // Only Foo rose; its new revisions come newest first, without the one installed before
                String html = File.ReadAllText(Path.Combine(FileSystem.TempDirectory, "changelog.html"));
                // Revisions in the heading run from the installed one to the new one.
                Assert.Contains("Foo - Changes from 1 to 3", html);
                Assert.DoesNotContain("Pack -", html);
                Assert.DoesNotContain("First version", html);
                Assert.True(html.IndexOf("Third change") < html.IndexOf("Second change"));
            }
        }

        [Fact]
        public void UninstallRepacksThePackageAndRemovesIt()
        {
            using (WowFolder wow = new WowFolder())
            {
                WritePackageZip(wow, "Pack-r10.zip");
                wow.WriteFeed();
                String output;
                wow.Run(out output, "update", "Pack");

                // After uninstall, Addons holds no folders: Pack, Pack_Sub and also Other are
                // removed, and the output names Pack_Sub as it is packed back.
                Assert.Equal(0, wow.Run(out output, "uninstall", "Pack"));
                Assert.Contains("Pack_Sub", output);
                Assert.Empty(Directory.GetDirectories(wow.AddonsDirectory));
            }
        }

        [Fact]
        public void UninstallWithRecycleBinMovesTheFolderIntoTheRecycleFolder()
        {
            using (WowFolder wow = new WowFolder())
            {
                String dataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
                // Points XDG_DATA_HOME into the test folder so the recycle bin lands in
                // data/Trash/files, the freedesktop trash layout. The finally block restores the
                // old value for later tests.
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(wow.Root, "data"));
                try
                {
                    wow.Write(null, "Foo/Foo.toc", "foo");
                    // The next WowFolder constructor resets UseRecycleBin to false.
                    Properties.Settings.Default.UseRecycleBin = true;

                    String output;
                    Assert.Equal(0, wow.Run(out output, "uninstall", "Foo"));
                    Assert.False(Directory.Exists(Path.Combine(wow.AddonsDirectory, "Foo")));
                    Assert.True(File.Exists(Path.Combine(wow.Root, "data", "Trash", "files", "Foo", "Foo.toc")));
                }
                finally
                {
                    Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
                }
            }
        }

        [Fact]
        public void ValidateTagsTheUnpackedAddons()
        {
            using (WowFolder wow = new WowFolder())
            {
                // Pack_Sub starts with no .Pack tag file.
                wow.Write(null, "Pack/Pack.toc", "pack", "Pack/.wau", "@Sub", "Pack_Sub/Sub.toc", "sub");

                String output;
                Assert.Equal(0, wow.Run(out output, "validate", "Pack"));
                // Validate is expected to write the tag with the same text as Pack/Pack.toc.
                Assert.Equal("pack", File.ReadAllText(Path.Combine(wow.AddonsDirectory, "Pack_Sub", ".Pack")));
            }
        }

        [Fact]
        public void BackupKeepsTheNewestBackups()
        {
            using (WowFolder wow = new WowFolder())
            {
                String output;
                for (Int32 i = 0; i < 12; i++)
                {
                    // Foo's version is rewritten to i on each pass, while Bar has no version.
                    wow.Write(null, "Foo/.source", SOURCE_DECLARATION + "<item><title>Foo</title><version>" + i + "</version></item>",
                        "Bar/.source", SOURCE_DECLARATION + "<item><title>Bar</title></item>");
                    Assert.Equal(0, wow.Run(out output, "backup"));
                }

                String backups = Path.Combine(wow.Root, "WauBackups");
                // Twelve runs leave only eleven files, backup000 to backup010. backup000 is the
                // newest and holds Foo at version 11, from the last pass.
                Assert.Equal(11, Directory.GetFiles(backups).Length);
                Assert.True(File.Exists(Path.Combine(backups, "backup010.xml.gz")));
                XmlDocument newest = new XmlDocument();
                using (Stream gz = new GZipInputStream(File.OpenRead(Path.Combine(backups, "backup000.xml.gz"))))
                    newest.Load(gz);
                Assert.Equal(2, newest.SelectNodes("/wau/item").Count);
                Assert.Equal("11", newest.SelectSingleNode("/wau/item[title='Foo']/version").InnerText);
            }
        }

        [Fact]
        public void BackupSvZipsTheAccountFolder()
        {
            using (WowFolder wow = new WowFolder())
            {
                String account = Path.Combine(wow.Root, "WTF", "Account", "ME", "SavedVariables");
                Directory.CreateDirectory(account);
                File.WriteAllText(Path.Combine(account, "Foo.lua"), "x");

                String output;
                Assert.Equal(0, wow.Run(out output, "backup-sv"));
                // Entry paths are expected to be relative to WTF/Account.
                using (ZipFile zip = new ZipFile(Path.Combine(wow.Root, "WTF", "account-backup.zip")))
                    Assert.NotNull(zip.GetEntry("ME/SavedVariables/Foo.lua"));
            }
        }

        [Fact]
        public void CleanSvKeepsSavedVariablesAndInstalledAddons()
        {
            using (WowFolder wow = new WowFolder())
            {
                wow.Write(null, "Foo/Foo.toc", "foo");
                String account = Path.Combine(wow.Root, "WTF", "Account", "ME", "SavedVariables");
                Directory.CreateDirectory(account);
                foreach (String name in new String[] { "Foo.lua", "Foo.lua.bak", "SavedVariables.lua", "Gone.lua", "Gone.lua.bak", "Gone.txt" })
                    File.WriteAllText(Path.Combine(account, name), "x");

                String output;
                Assert.Equal(0, wow.Run(out output, "clean-sv"));
                // Directory.GetFiles gives no fixed order, so the names are sorted before
                // comparing.
                String[] kept = Array.ConvertAll(Directory.GetFiles(account), Path.GetFileName);
                Array.Sort(kept, StringComparer.Ordinal);
                // Foo is installed, so its files stay. SavedVariables.lua stays too. Gone.lua and
                // its .bak are removed, but Gone.txt survives because it is not a .lua file.
                Assert.Equal(new String[] { "Foo.lua", "Foo.lua.bak", "Gone.txt", "SavedVariables.lua" }, kept);
            }
        }
    }
}
