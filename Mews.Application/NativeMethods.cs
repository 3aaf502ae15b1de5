/*
 * Declares the native calls for reading a file's shell icon. SHGetFileInfo fills an SHFILEINFO
 * with an icon handle, and that handle stays with the caller until it is handed to DestroyIcon.
 */
using System;
using System.Runtime.InteropServices;

namespace Mews.Application
{
    /// <summary>
    /// The device shell's file icons, from coredll.dll.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The values combine with OR into the last argument of SHGetFileInfo.
        /// </summary>
        [Flags]
        internal enum SHGFI : uint
        {
            SMALLICON = 0x1,
            USEFILEATTRIBUTES = 0x10,
            ICON = 0x100,
            LINKOVERLAY = 0x8000,
        }

        /// <summary>
        /// The sequential Unicode layout makes the struct match the native one field by field. Both
        /// strings are marshaled as inline character buffers of fixed size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        /// <summary>
        /// Returns IntPtr.Zero when the shell gives no icon.
        /// </summary>
        [DllImport("coredll.dll", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, SHGFI uFlags);

        [DllImport("coredll.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        internal static extern bool DestroyIcon(IntPtr hIcon);
    }
}
