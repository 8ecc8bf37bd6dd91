using System;
using System.Collections.Generic;
using System.IO;

namespace WAUMod {
	/// <summary>
	/// Moves the sub-addon folders listed in an addon's list file out to folders beside the addon,
	/// and back again.
	/// </summary>
	class PseudoBatchFiles : IDisposable {

		public const string WAU_FILE_LIST_NAME_NEW = ".wau";
		public const string WAU_FILE_LIST_NAME_OLD = "filelist.wau";

		private List<DirectoryInfo> _files = new List<DirectoryInfo>();
		private string _addonDirName;
		private DirectoryInfo _dir;
		private TextWriter _feedback;

		/// <summary>
		/// Any failure is swallowed, leaving SubAddons empty or partly filled.
		/// </summary>
		public PseudoBatchFiles(string addonDir, TextWriter feedback) {
			try {
				_feedback = feedback;
				_addonDirName = addonDir;
				_dir = new DirectoryInfo(WowEnvironment.GetAddonDirectory(addonDir));
				string[] list = null;

				// ".wau" takes precedence over "filelist.wau"; with neither, no sub-addons are
				// known.
				string fileListName = GetFileListName(addonDir);
				if (fileListName != null) {
					list = File.ReadAllLines(fileListName);

					foreach (string file in list) {
						if (file.Length > 0) {
							_files.Add(new DirectoryInfo(Path.Combine(_dir.FullName, file)));
						}
					}
				}

			} catch (Exception) {

			}
		}

		public List<DirectoryInfo> SubAddons {
			get { return _files; }
		}

		public void Dispose() {
		}

		public static string GetFileListName(string addonDir) {
			DirectoryInfo _dir = new DirectoryInfo(WowEnvironment.GetAddonDirectory(addonDir));
			string newListFile = Path.Combine(_dir.FullName, WAU_FILE_LIST_NAME_NEW);
			if (File.Exists(newListFile)) return newListFile;
			string oldListFile = Path.Combine(_dir.FullName, WAU_FILE_LIST_NAME_OLD);
			if (File.Exists(oldListFile)) return oldListFile;
			return null;
		}

		public List<string> Install() {
			List<string> result = new List<string>();
			foreach (DirectoryInfo file in _files) {
				try {
					DirectoryInfo newFile = file;

					string processedFilename = ProcessInstallLocationName(_dir.Name, newFile.Name);
					DirectoryInfo destination = new DirectoryInfo(Path.Combine(_dir.Parent.FullName, processedFilename));

					// Names differ only when the entry holds an '@': for addon "Foo",
					// "@-Auctioneer" goes to "Foo_-Auctioneer", while the extracted folder is
					// "-Auctioneer".
					if (newFile.Name != destination.Name) {
						// different name (renamed AddOn), need to remove the @ from destination now.
						newFile = new DirectoryInfo(Path.Combine(_dir.FullName, newFile.Name.Replace("@", "")));
					}

					// Do not extract into an umanaged directory.
					if (FileSystem.IsSvnWorkingCopy(destination.FullName)) continue;

					if (!destination.Exists) {
						// dir doesn't exist, remove bits and replace with new folder
						newFile.MoveTo(destination.FullName);
						// Refresh so that Exists below sees the moved folder.
						destination.Refresh();
					} else {
						// directory already exists, just delete the bits.
						FileSystem.DeleteDirectory(newFile.FullName);
					}

					// If the destination directory is not a svn working copy and does not contain a dotmodule, then create one.
					FileInfo mod = new FileInfo(Path.Combine(destination.FullName, "." + _dir.Name));
					if (destination.Exists && !mod.Exists && !FileSystem.IsSvnWorkingCopy(destination.FullName)) {
						// The marker is a copy of the parent's .toc, named "." plus the parent's
						// name.
						File.Copy(Path.Combine(_dir.FullName, _dir.Name + ".toc"), mod.FullName);
					}

					// Folders skipped as svn working copies or failing with an exception are left
					// out of the result.
					result.Add(destination.Name);
				} catch (Exception) {

				}
			}
			return result;
		}

		public void ReapplyTags() {
			DirectoryInfo newFile = null;
			foreach (DirectoryInfo file in _files) {
				try {
					newFile = file;

					string processedFilename = ProcessInstallLocationName(_dir.Name, newFile.Name);
					DirectoryInfo destination =
						new DirectoryInfo(Path.Combine(_dir.Parent.FullName, processedFilename));

					// Need to remove the @ from destination now.
					if (newFile.Name != destination.Name) {
						// Strips only the first character, so this assumes the '@' leads the entry
						// name.
						newFile = new DirectoryInfo(Path.Combine(_dir.FullName,
						                                                       newFile.Name.Substring(1)));
					}

					// If the destination directory is not a svn working copy and does not contain a dotmodule, then create one.
					FileInfo mod = new FileInfo(Path.Combine(destination.FullName, "." + _dir.Name));
					if (destination.Exists && !mod.Exists && !FileSystem.IsSvnWorkingCopy(destination.FullName) && _dir.Name != "Blizzard_Addons") {
						File.Copy(Path.Combine(_dir.FullName, _dir.Name + ".toc"), mod.FullName);
					}
				} catch (Exception ex) {
					WAUMod.Program.LogDbg(ex.ToString());
				}
			}
		}

		public List<string> Uninstall(object oLock) {
			DirectoryInfo oldFile = null;
			List<string> result = new List<string>();
			foreach (DirectoryInfo file in _files) {
				try {
					oldFile = file;

					string processedFilename = ProcessInstallLocationName(_dir.Name, oldFile.Name);
					DirectoryInfo destination = new DirectoryInfo(Path.Combine(_dir.Parent.FullName, processedFilename));

					// Need to remove the @ from destination now.
					if (oldFile.Name != destination.Name) {
						oldFile = new DirectoryInfo(Path.Combine(_dir.FullName, oldFile.Name.Substring(1)));
					}

					// Do not uninstall an umanaged directory.
					if (destination.Exists && !FileSystem.IsSvnWorkingCopy(destination.FullName)) {
						// Added before the move, so a folder whose move fails is still reported.
						result.Add(destination.Name);

						// Without pack support the folder is moved back into the parent under its
						// stripped name, reversing Install.
						if (!WowEnvironment.SupportsPackOperation(WowEnvironment.PackOperation.PACK, destination.Name)) {
							destination.MoveTo(oldFile.FullName);
						} else {
							WowEnvironment.UninstallAddon(destination.Name, _feedback, result, oLock);
						}
					}
				} catch (Exception ex) {
					WAUMod.Program.LogDbg(ex.ToString());
				}
			}

			return result;
		}

		// The way the "@" is being used in WAU sub addons
		//
		// @ Will replace with "ParentName_". For example:  "@-Auctioneer" becomes "ParentName_-Auctioneer".
		private static string ProcessInstallLocationName(string addonName, string subaddonName) {
			string processedName = subaddonName;
			// Handle inserting parent addon name into  addon name
			processedName = processedName.Replace("@", addonName + "_");

			return processedName;
		}

	}
}
