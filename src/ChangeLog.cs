using System;
using System.Collections;
using System.IO;
using System.Windows.Forms;

namespace WAUMod {
	internal struct AddonInfo {
		public string Name;
		public VersionNumber OldVersion;
		public VersionNumber NewVersion;
	}

	internal static class ChangeLog {
		/// <summary>
		/// Guards Addons in AddAddon, ClearAddons and changelog creation, so the list does not
		/// change while it is written out.
		/// </summary>
		private static object oLock = new object();

		public static void AddAddon(string Name, VersionNumber Old, VersionNumber New) {
			AddonInfo newAddon;
			newAddon.Name = Name;
			newAddon.OldVersion = Old;
			newAddon.NewVersion = New;
			lock (oLock) {
				ChangeLog.Addons.Add(newAddon);
			}
		}

		public static ArrayList Addons = new ArrayList();

		public static void ClearAddons() {
			lock (oLock) {
				ChangeLog.Addons.Clear();
			}
		}

		public static void CreateChangeLog(string fileName) {
			try {
				lock (oLock) {
					CreateChangeLog_L(fileName);
				}
			} catch (Exception ex) {
				// Any failure reading changelogs or writing the file is only logged; the caller
				// sees no error.
				Program.LogDbg(ex.ToString());
			}
		}

		// Changelog returned is structured line-by-line with each line an entry from the changelog.
		// Note: null is returned in result if the file could not be found.
		public static string[] GetChangeLogInfo(AddonInfo Addon) {
			string path = Path.Combine(WowEnvironment.GetAddonDirectory(Addon.Name), string.Format("Changelog-{1}-r{0}.txt", Addon.NewVersion, Addon.Name));
			if (!File.Exists(path)) return null;

			string contents = File.ReadAllText(path);
			// Get rid of carriage-returns
			contents = contents.Replace("\r", "\n");
			// With CRLF line ends every line break becomes "\r", so each line is an entry; with LF
			// only blank lines split entries.
			contents = contents.Replace("\n\n", "\r");
			if (contents.IndexOf("r" + string.Format("{0}", Addon.OldVersion.Major)) >= 0) {
				// get rid of everything older than newest version
				string newContent = contents.Substring(0, contents.IndexOf("r" + string.Format("{0}", Addon.OldVersion.Major)) - 1);
				return newContent.Split('\r');
			}
			return contents.Split('\r');
		}

		private static void CreateChangeLog_L(string fileName) {
			string Template = "<html><head></head><body><h1><center>Changelog</center></h1><p /><p />%Content%</body></html>";
			string AddonTemplate = "<hr /><h3>%AddonName% - Changes from %OldRev% to %NewRev%</h3>";
			string ChangeLogTemplate = "<p />";
			string AddonHtml = "";

			foreach (AddonInfo Info in ChangeLog.Addons) {
				// Only AddOns for which a newer version was downloaded get an entry.
				if (Info.NewVersion.Major > Info.OldVersion.Major) {
					string ChangesHtml = AddonTemplate.Replace("%AddonName%", Info.Name);
					ChangesHtml = ChangesHtml.Replace("%OldRev%", string.Format("{0}", Info.OldVersion.Major));
					ChangesHtml = ChangesHtml.Replace("%NewRev%", string.Format("{0}", Info.NewVersion.Major));
					AddonHtml += ChangesHtml;

					ChangesHtml = string.Empty;
					string rev = string.Empty;
					string ulTemplate = string.Empty;
					string[] changeLog = GetChangeLogInfo(Info);
					// Split always yields at least one element, so changeLog[0] exists; a file
					// opening with an XML declaration is left out.
					if (changeLog != null && changeLog[0].IndexOf("<?xml version=") < 0) {
						foreach (string data in changeLog) {
							// Skips the dashed separators, blank lines, indented path lines and
							// "Changed paths:" header of svn log output.
							if (data.Trim('-').Trim() == "" || data == "" || data.StartsWith("   ", StringComparison.Ordinal) || data == "Changed paths:") {
								continue;
							}

							if (data.IndexOf(" | ") >= 0) {
								uint num;
								// For "r123 | user | ...", IndexOf("|") is 5, so length 3 takes
								// "123"; only such lines open a new revision.
								if (data[0] == 'r' && UInt32.TryParse(data.Substring(1, data.IndexOf("|") - 2).Trim(), out num)) {
									// Before a new revision starts, the changes gathered so far
									// are closed into the previous revision's list.
									if (ulTemplate != "") {

										rev = rev + ulTemplate.Replace("%Changes%", ChangesHtml);
										ChangesHtml = string.Empty;
									}
									ulTemplate = "<ul><li>" + data + "</li>%Changes%</ul>";
									continue;
								}
							}
							ChangesHtml = ChangesHtml + "<li>" + data + "</li>";
						}

						// Note: This is actually a result of concatinating all the revisions, putting the newest first.
						// A nested list is created with each revision being a list item, and changes to that revision being nested in that revision as unordered lists.
						// add in the last list of changes at the end
						rev = rev + ulTemplate.Replace("%Changes%", ChangesHtml) + ChangeLogTemplate;

						AddonHtml += rev;

						ulTemplate = string.Empty;
					}
				}
			}
			Template = Template.Replace("%Content%", AddonHtml);
			File.WriteAllText(fileName, Template);
		}
	}

}
