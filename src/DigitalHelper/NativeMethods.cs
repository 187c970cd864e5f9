/*
 * Gets the shell icon for a file extension through SHGetFileInfo and turns icons into WPF images.
 * With SHGFI_USEFILEATTRIBUTES the path need not exist, so only the extension matters. The native
 * handle is cloned into a managed Icon and then destroyed, so the caller owns every Icon returned.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Solredex.CC.DigitalHelper
{
    /// <summary>
    /// 系统图标
    /// </summary>
    public static class NativeMethods
    {
        private const uint SHGFI_ICON = 0x100;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x10;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x80;

        /// <summary>
        /// Unicode layout with fixed 260- and 80-character buffers matches the native SHFILEINFOW
        /// structure, whose size is passed as cbFileInfo.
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
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// 取扩展名（如 .txt）对应的系统图标
        /// </summary>
        public static Icon GetFileIcon(string extension)
        {
            // Normalises the input: "txt" and ".txt" both become ".txt", and null or empty becomes
            // "file".
            string path = string.IsNullOrEmpty(extension) ? "file" : (extension.StartsWith(".") ? extension : "." + extension);
            SHFILEINFO info = new SHFILEINFO();
            SHGetFileInfo(path, FILE_ATTRIBUTE_NORMAL, ref info, (uint)Marshal.SizeOf(info), SHGFI_ICON | SHGFI_USEFILEATTRIBUTES);
            // A zero handle means the shell gave no icon; a clone of the generic application icon
            // is returned instead.
            if (info.hIcon == IntPtr.Zero)
            {
                return (Icon)SystemIcons.Application.Clone();
            }
            // Icon.FromHandle does not own the handle, so the icon is cloned before DestroyIcon
            // releases the native one.
            Icon icon = (Icon)Icon.FromHandle(info.hIcon).Clone();
            DestroyIcon(info.hIcon);
            return icon;
        }

        /// <summary>
        /// 图标转为 WPF 图片
        /// </summary>
        public static BitmapSource IconToBitmapSource(Icon icon)
        {
            // Keeps the icon's own size and is frozen so it can be shared across threads; the Icon
            // must not be disposed before this call.
            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
    }
}
