using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using System.Reflection;

namespace WAUMod
{
    #region The Complicated File stuff
    // This is where it gets really complicated.  These classes are a whole level of complexity above what you would get with a simple
    // File.Move or Directory.Move.

    /// <summary>
    /// Features that have to do with the filesystem.
    /// </summary>
    internal static class FileSystem
    {
        /// <summary>
        /// Dictates the root Folder name that is appended beyond the system temp directory
        /// </summary>
        private const String TEMP_DIR_NAME = "WAUMod";

        /// <summary>
        /// Gets the location of where temporary files are supposed to be stored.
        /// </summary>
        public static String TempDirectory
        {
            // Every read creates the folder if it is missing, so callers can write into the temp
            // path straight away without checking for it.
            get
            {
                return EnsureDirExists(Path.Combine(Path.GetTempPath(), TEMP_DIR_NAME));
            }
        }

        /// <summary>
        /// Deletes a Directory, according to parameters specified in the Application Configuration
        /// </summary>
        public static void DeleteDirectory(String targetPath)
        {
            // With the recycle-bin setting on, the whole directory goes to the shell call, and the
            // attribute clearing and retries of ForceDeleteDirectory are never used.
            if (Properties.Settings.Default.UseRecycleBin)
            {
                NativeMethods.SendToRecycleBin(targetPath);
                return;
            }

            ForceDeleteDirectory(targetPath);
        }

        /// <summary>
        /// Ensures that a directory exists.  If it does not exist, and all parent folders, the directory is created
        /// </summary>
        /// <param name="addonPath"></param>
        /// <returns></returns>
        public static String EnsureDirExists(String addonPath)
        {
            // Directory.CreateDirectory also creates any missing parent folders. The path is
            // returned unchanged so a caller can use the call inline, as TempDirectory does.
            if (!Directory.Exists(addonPath))
                Directory.CreateDirectory(addonPath);

            return addonPath;
        }

        /// <summary>
        /// This is the lowest-level of directory deletion that can be done with the .NET Framework.
        /// It involves the deletion of all files, then the removal of all subdirectories, before deleting the root directory itself
        /// </summary>
        /// <param name="targetPath"></param>
        public static void ForceDeleteDirectory(String targetPath)
        {
            // Subdirectories are emptied and removed first, because the non-recursive
            // Directory.Delete below fails on any directory that still has content.
            foreach (String dirName in Directory.GetDirectories(targetPath))
                ForceDeleteDirectory(dirName);

            foreach (String fileName in Directory.GetFiles(targetPath))
            {
                // Attributes are reset first because File.Delete throws on a read-only file.
                File.SetAttributes(fileName, FileAttributes.Normal);
                File.Delete(fileName);
            }

            // There are at most five attempts (numTries 0 to 4), 100 ms apart, so about 400 ms of
            // waiting in all. The exception from the fifth attempt is rethrown to the caller.
            for (Int32 numTries = 0; ; ++numTries)
            {
                try
                {
                    Directory.Delete(targetPath);
                    break;
                }
                catch
                {
                    if (numTries >= 4)
                        throw;

                    Thread.Sleep(100);
                    continue;
                }
            }
        }

        /// <summary>
        /// Describes whether the directory corresponds to an Subversion working copy
        /// </summary>
        /// <param name="path"></param>
        /// <returns>True, if the directory has an immediate Subdirectory called .svn - False, if no directory by that name</returns>
        public static Boolean IsSvnWorkingCopy(String path)
        {
            // We'll check for the .svn directory - since there is no filename to actually look at
            return Directory.Exists(path) &&
                Directory.GetDirectories(path, ".svn", SearchOption.TopDirectoryOnly).Length > 0;
        }

        /// <summary>
        /// Unzips a ZIP file onto a local filesystem.
        /// </summary>
        /// <param name="zipFilePath"></param>
        /// <param name="destinationFolder"></param>
        internal static void UnzipAll(String zipFilePath, String destinationFolder)
        {
            // Try using the Sharp Zip lib.
            try
            {
                // An empty filter extracts every entry. CreateEmptyDirectories keeps directory
                // entries that have no files under them.
                FastZip unzip = new FastZip();
                unzip.CreateEmptyDirectories = true;
                unzip.ExtractZip(zipFilePath, destinationFolder, "");
            }
            catch
            {
                // A test proved that it had some troubles with some zip files, so this was added.
                Type shellObjectType = Type.GetTypeFromProgID("Shell.Application");
                // Any exception from SharpZipLib falls back to the Windows shell through
                // late-bound COM. Files already written by the first attempt stay in the
                // destination.
                Object shellObject = Activator.CreateInstance(shellObjectType);

                // The shell's NameSpace call opens both the ZIP file and the destination as Folder
                // objects.
                Object zipFolder = shellObjectType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shellObject, new Object[] { zipFilePath });
                Object extractFolder = shellObjectType.InvokeMember("NameSpace", BindingFlags.InvokeMethod, null, shellObject, new Object[] { destinationFolder });

                Type folderType = Type.GetTypeFromCLSID(new Guid("BBCBDE60-C3FF-11CE-8350-444553540000"));

                // The member is invoked through folderType rather than shellObjectType, because
                // zipFolder is a Folder object and not the Shell object.
                Object folderItems = folderType.InvokeMember("Items", BindingFlags.InvokeMethod, null, zipFolder, new object[] { });

                // Now extract the FolderItems items into another folder, say if you want to retrieve items from a zip file
                folderType.InvokeMember("CopyHere", BindingFlags.InvokeMethod, null, extractFolder, new Object[] {
					folderItems,
					// Passing small constants as enum values
					CopyHereOptions.NoProgressDlg
				});
            }
        }

        /// <summary>
        /// Options for how to unpack a ZIP file, if you are using Windows
        /// </summary>
        internal enum CopyHereOptions : int
        {
            /// <summary>
            /// skip displaying the Windows file name progress dialog box (a progress bar is still displayed).
            /// </summary>
            NoProgressDlg = 4,

            /// <summary>
            /// give the file a new name if a file with the same name already exists
            /// </summary>
            RenameIfExists = 8,

            /// <summary>
            /// respond with "yes to all" for any dialog box that is displayed
            /// </summary>
            YesToAll = 16,

            /// <summary>
            /// preserve undo information, if possible
            /// </summary>
            EnableUndo = 64,

            /// <summary>
            /// interpret wildcards in the source string, if present. If not present, the entire contents of the folder are copied
            /// </summary>
            WildcardOnly = 128,

            /// <summary>
            /// do not display a progress dialog box; a progress bar is not displayed either.
            /// </summary>
            NoProgressFiles = 256,

            /// <summary>
            /// do not automatically create the destination directory; prompt the user to create it
            /// </summary>
            NoConfirmDirCreate = 512,

            /// <summary>
            /// do not display a message box if an error occurs and report the error back to the calling process
            /// </summary>
            NoUIOnError = 1024,

            /// <summary>
            /// do not copy file security attributes (access control lists or ACLs)
            /// </summary>
            NoSecurityAttribs = 2048,

            /// <summary>
            /// only operate in the local directory. Do not operate recursively into subdirectoies
            /// </summary>
            TopDirOnly = 4096,

            /// <summary>
            /// do not copy connected files as a group; only copy the selected files
            /// </summary>
            NoConnectedFiles = 1024 + 8000 + 128 + 30
        }
    }

    #endregion
}
