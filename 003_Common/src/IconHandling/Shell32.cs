/*
 * Declares the shell32 SHGetFileInfo import, the flag constants a caller combines into its flags
 * argument, and the SHFILEINFO struct the call fills through ref.
 */
using System;
using System.Runtime.InteropServices;

namespace Common.IconHandling
{
    /// <summary>
    /// SHGetFileInfo: the shell's icon for a file name (Windows only).
    /// </summary>
    public static class Shell32
    {
        public const uint SHGFI_ICON = 0x000000100;
        public const uint SHGFI_LINKOVERLAY = 0x000008000;
        public const uint SHGFI_SMALLICON = 0x000000001;
        /// <summary>
        /// With this flag the shell uses the attributes argument, such as FILE_ATTRIBUTE_NORMAL,
        /// instead of reading the file, so the path need not exist.
        /// </summary>
        public const uint SHGFI_USEFILEATTRIBUTES = 0x000000010;
        public const uint FILE_ATTRIBUTE_NORMAL = 0x00000080;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            /// <summary>
            /// Fixed inline character buffers of 260 and 80, matching the native struct's layout.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string path, uint fileAttributes, ref SHFILEINFO fileInfo, uint fileInfoSize, uint flags);
    }
}
