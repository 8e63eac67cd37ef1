// =====================================================================================================
// Name: GetIconClass.cs
// Desc: The shell's large icon for a path, such as a folder, that has no file to take an icon from.
// =====================================================================================================

using System.Runtime.InteropServices;

namespace BraraRia
{
    /// <summary>
    /// Turns a path into a managed Icon through the Windows shell call SHGetFileInfo.
    /// </summary>
    public static class GetIconClass
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_LARGEICON = 0x0;

        /// <summary>
        /// The sequential Unicode layout has to match the shell's wide-character SHFILEINFO with
        /// its 260 and 80 character buffers, because Marshal.SizeOf of this struct is passed as the
        /// buffer size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        // =================================================================================================
        //! The large icon the shell shows for the path.
        // =================================================================================================
        public static System.Drawing.Icon GetLargeIcon(string path)
        {
            var info = new SHFILEINFO();
            // SHGFI_ICON asks the shell to fill hIcon; SHGFI_LARGEICON is zero, so OR-ing it in
            // keeps the default large size.
            SHGetFileInfo(path, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_LARGEICON);
            // Icon.FromHandle does not take ownership of the handle, so the icon is cloned into
            // one the caller owns before the shell's handle is destroyed.
            var icon = (System.Drawing.Icon)System.Drawing.Icon.FromHandle(info.hIcon).Clone();
            // SHGFI_ICON hands the caller a handle that must be released; the clone stays valid
            // after this.
            DestroyIcon(info.hIcon);
            return icon;
        }
    }
}
