/*
 * Turns a shell32.dll icon, chosen by SystemIconType index and size, into a WPF ImageSource: the
 * icon is extracted as a handle, drawn into a Bitmap, saved as PNG in memory and decoded back. Any
 * failure is logged and yields null.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common.Logger;

namespace Common.IconHandling
{
    internal static class ShellWrapper
    {
        [DllImport("Shell32.dll")]
        public static extern int ExtractIconEx(
            string libName,
            int iconIndex,
            IntPtr[] largeIcon,
            IntPtr[] smallIcon,
            int nIcons);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern int DestroyIcon(IntPtr hIcon);

        public static ImageSource GetSystemIconImageSource(SystemIconType iconNumber, bool isLarge)
        {
            try
            {
                Icon ico = GetSystemIcon(iconNumber, isLarge);
                if (ico != null)
                {
                    Bitmap bmp = ico.ToBitmap();
                    MemoryStream memory = new MemoryStream();

                    bmp.Save(memory, System.Drawing.Imaging.ImageFormat.Png);
                    // Rewinds after saving so the decoder reads the PNG from its first byte.
                    memory.Seek(0, SeekOrigin.Begin);

                    PngBitmapDecoder bitmapDecoder =
                        new PngBitmapDecoder(memory,
                            BitmapCreateOptions.None,
                            BitmapCacheOption.Default);

                    // The frame comes from the PNG bytes in memory, so the icon handle is no
                    // longer needed.
                    ReleaseIcon(ico);

                    return bitmapDecoder.Frames[0];
                }
            }
            catch (Exception ex)
            {
                ErrorHandler.Log("Exception in getting system icon imagesource", ex, ErrorLevel.Error);
            }

            // Reached when extraction returns no icon or any step throws.
            return null;
        }

        private static Icon GetSystemIcon(SystemIconType icon, bool isLarge)
        {
            IntPtr[] large = new IntPtr[1];
            IntPtr[] small = new IntPtr[1];

            // Asks for one icon at the index; both arrays receive a handle and the return is the
            // count extracted, so zero means no such icon.
            int iconsExtracted = ExtractIconEx("shell32.dll", (int)icon, large, small, 1);
            if (iconsExtracted > 0)
            {
                Icon ico = Icon.FromHandle((isLarge) ? large[0] : small[0]);
                return ico;
            }

            return null;
        }

        private static void ReleaseIcon(Icon ico)
        {
            DestroyIcon(ico.Handle);
        }
    }
}
