/*
 * Turns the Windows shell's icon for a file name into a WPF ImageSource: SHGetFileInfo supplies an
 * icon handle, CreateBitmapSourceFromHIcon copies it into a BitmapSource, and the handle is then
 * destroyed.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Common.IconHandling
{
    public static class IconHelper
    {
        public enum IconSize
        {
            Large = 0,
            Small = 1
        }

        public static ImageSource GetFileIconImageSource(string name)
        {
            var icon = GetFileIconImage(name, IconSize.Small, false);
            return icon;
        }

        private static ImageSource GetFileIconImage(string name, IconSize size, bool linkOverlay)
        {
            var shfi = new Shell32.SHFILEINFO();
            // With SHGFI_USEFILEATTRIBUTES the shell treats the name as a normal file and need not
            // find it on disk, so a name such as report.pdf yields the generic icon for that
            // extension.
            uint flags = Shell32.SHGFI_ICON | Shell32.SHGFI_USEFILEATTRIBUTES;

            if (linkOverlay)
                flags += Shell32.SHGFI_LINKOVERLAY;

            /* Check the size specified for return. */
            if (IconSize.Small == size)
                flags += Shell32.SHGFI_SMALLICON; /* include the small icon flag */
            Shell32.SHGetFileInfo(name, Shell32.FILE_ATTRIBUTE_NORMAL, ref shfi, (uint)Marshal.SizeOf(shfi), flags);

            BitmapSource source = Imaging.CreateBitmapSourceFromHIcon(
                            shfi.hIcon,
                            Int32Rect.Empty,
                            BitmapSizeOptions.FromEmptyOptions());
            User32.DestroyIcon(shfi.hIcon); // Cleanup

            return source;
        }
    }
}
