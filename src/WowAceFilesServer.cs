using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using System.Xml.Serialization;

namespace WAUMod
{
    /// <summary>
    /// The client of the add-on files server: its RSS feed of add-ons and their ZIP files.
    /// </summary>
    internal static class WowAceFilesServer
    {
        private static SortedDictionary<String, rssAddonItem> _FilesLookup = null;
        private static String _FilesLookupUrl = null;
        private static Object oFilesLock = new Object();

        /// <summary>
        /// The add-ons of the files server by title, read once from the feed at the FilesServerUrl setting.
        /// </summary>
        public static SortedDictionary<String, rssAddonItem> FilesLookup
        {
            get
            {
                lock (oFilesLock)
                {
                    String url = Properties.Settings.Default.FilesServerUrl;
                    if (_FilesLookup == null || _FilesLookupUrl != url)
                    {
                        SortedDictionary<String, rssAddonItem> lookup = new SortedDictionary<String, rssAddonItem>();
                        rss feed;
                        using (XmlReader feedReader = XmlReader.Create(url))
                            feed = (rss)(new XmlSerializer(typeof(rss)).Deserialize(feedReader));

                        if (feed.channel != null && feed.channel.item != null)
                            foreach (rssAddonItem item in feed.channel.item)
                                lookup[item.title] = item;

                        _FilesLookup = lookup;
                        _FilesLookupUrl = url;
                    }
                    return _FilesLookup;
                }
            }
        }

        /// <summary>
        /// The revision of the add-on on the server.
        /// </summary>
        internal static VersionNumber GetAddonRevision(rssAddonItem item)
        {
            if (String.IsNullOrEmpty(item.version))
                return VersionNumber.NO_VERSION;
            return VersionNumber.Parse(item.version);
        }

        /// <summary>
        /// Reads the item that an add-on source node holds.
        /// </summary>
        internal static rssAddonItem GetItemFromSource(XmlNode addonSource)
        {
            using (XmlReader sourceReader = new XmlNodeReader(addonSource))
                return (rssAddonItem)(new XmlSerializer(typeof(rssAddonItem)).Deserialize(sourceReader));
        }

        /// <summary>
        /// Downloads the ZIP file of the item into the temporary directory.
        /// </summary>
        /// <returns>The path of the downloaded file</returns>
        internal static String DownloadAddon(rssAddonItem item)
        {
            Uri zipUrl = new Uri(item.enclosure.url);
            String zipFile = Path.Combine(FileSystem.TempDirectory, Path.GetFileName(zipUrl.LocalPath));
            using (WebClient client = new WebClient())
                client.DownloadFile(zipUrl, zipFile);
            return zipFile;
        }
    }
}
