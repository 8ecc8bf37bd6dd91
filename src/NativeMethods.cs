using System;
using System.IO;
using System.Runtime.InteropServices;

namespace WAUMod
{
    /// <summary>
    /// Calls into the Windows shell.
    /// </summary>
    internal static class NativeMethods
    {
        private const UInt32 FO_DELETE = 0x0003;
        private const UInt16 FOF_SILENT = 0x0004;
        private const UInt16 FOF_NOCONFIRMATION = 0x0010;
        private const UInt16 FOF_ALLOWUNDO = 0x0040;
        private const UInt16 FOF_NOERRORUI = 0x0400;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;
            public UInt32 wFunc;
            public String pFrom;
            public String pTo;
            public UInt16 fFlags;
            [MarshalAs(UnmanagedType.Bool)]
            public Boolean fAnyOperationsAborted;
            public IntPtr hNameMappings;
            public String lpszProgressTitle;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern Int32 SHFileOperation(ref SHFILEOPSTRUCT lpFileOp);

        /// <summary>
        /// Moves a file or directory into the recycle bin, with no confirmation and no UI.
        /// </summary>
        public static void SendToRecycleBin(String path)
        {
            SHFILEOPSTRUCT fileOp = new SHFILEOPSTRUCT();
            fileOp.wFunc = FO_DELETE;
            // pFrom is a list that ends with an empty name
            fileOp.pFrom = path + '\0';
            fileOp.fFlags = FOF_ALLOWUNDO | FOF_NOCONFIRMATION | FOF_SILENT | FOF_NOERRORUI;

            Int32 result = SHFileOperation(ref fileOp);
            if (result != 0)
                throw new IOException(String.Format("Could not move {0} to the recycle bin (error {1}).", path, result));
        }
    }
}
