using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

// The program keeps its settings and caches in static members: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WAUMod.Tests
{
    /// <summary>
    /// A World of Warcraft folder and a files server feed in a temporary folder, with the settings pointed at them.
    /// </summary>
    internal class WowFolder : IDisposable
    {
        /// <summary>
        /// Each instance gets its own root, so runs never share files.
        /// </summary>
        public readonly String Root = Path.Combine(Path.GetTempPath(), "WAUModTest-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Counts the feeds written, so each feed gets a new file name and a new URL.
        /// </summary>
        private Int32 _feeds = 0;

        public WowFolder()
        {
            Directory.CreateDirectory(AddonsDirectory);
            Directory.CreateDirectory(ServerDirectory);
            Properties.Settings.Default.WowInstallDirectory = Root;
            // These settings are static and other tests change them, so every folder starts from
            // the same values.
            Properties.Settings.Default.UseRecycleBin = false;
            Properties.Settings.Default.UnpackAddons = true;
            // Called only after WowInstallDirectory is set, so the program takes up this root.
            WowEnvironment.WowInstallDirChanged();
            WriteFeed();
        }

        public String AddonsDirectory
        {
            get { return Path.Combine(Root, "Interface", "Addons"); }
        }

        public String ServerDirectory
        {
            get { return Path.Combine(Root, "server"); }
        }

        /// <summary>
        /// Writes files under the add-ons folder, or, with a zip name, into a zip of the files server.
        /// </summary>
        public void Write(String zipName, params String[] namesAndContents)
        {
            // Arguments come in pairs of path and content; an odd count throws on the missing
            // content. Paths use "/", and a name ending in "/" becomes a zip folder entry.
            if (zipName == null)
            {
                for (Int32 i = 0; i < namesAndContents.Length; i += 2)
                {
                    String path = Path.Combine(AddonsDirectory, namesAndContents[i]);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    File.WriteAllText(path, namesAndContents[i + 1]);
                }
                return;
            }

            using (ZipOutputStream zip = new ZipOutputStream(File.Create(Path.Combine(ServerDirectory, zipName))))
                for (Int32 i = 0; i < namesAndContents.Length; i += 2)
                {
                    zip.PutNextEntry(new ZipEntry(namesAndContents[i]));
                    Byte[] content = Encoding.UTF8.GetBytes(namesAndContents[i + 1]);
                    zip.Write(content, 0, content.Length);
                }
        }

        /// <summary>
        /// Writes a new feed of the zips named NAME-rREV.zip in the server folder, and points FilesServerUrl at it.
        /// </summary>
        public void WriteFeed()
        {
            StringBuilder items = new StringBuilder();
            foreach (String zip in Directory.GetFiles(ServerDirectory, "*.zip"))
            {
                String name = Path.GetFileNameWithoutExtension(zip);
                // For "Pack-r10", the title is "Pack" and the version is "10". Every zip must
                // carry "-r", or Substring throws on -1.
                Int32 rev = name.LastIndexOf("-r");
                items.AppendFormat("<item><title>{0}</title><version>{1}</version><enclosure url=\"{2}\" length=\"{3}\" type=\"application/zip\" /></item>",
                    name.Substring(0, rev), name.Substring(rev + 2), new Uri(zip).AbsoluteUri, new FileInfo(zip).Length);
            }
            String feed = Path.Combine(Root, "feed" + (++_feeds) + ".xml");
            File.WriteAllText(feed, "<rss version=\"2.0\"><channel><title>Test</title>" + items + "</channel></rss>");
            Properties.Settings.Default.FilesServerUrl = new Uri(feed).AbsoluteUri;
        }

        /// <summary>
        /// Starts the program with the arguments; returns its exit code, and what it printed in output.
        /// </summary>
        public Int32 Run(out String output, params String[] args)
        {
            TextWriter console = Console.Out;
            StringWriter printed = new StringWriter();
            Console.SetOut(printed);
            try
            {
                return Program.Main(args);
            }
            finally
            {
                Console.SetOut(console);
                output = printed.ToString();
            }
        }

        public void Dispose()
        {
            // Removes everything the test made: add-ons, server, feeds, trash and backups.
            Directory.Delete(Root, true);
        }
    }
}
