/*
 * Builds the shared image set that the rest of the program reads from public static fields. The
 * static constructor runs once, the first time any member of the class is used. It fills each
 * field either from an image packed into the application's resources through a pack URI or from a
 * system icon handed back by ShellWrapper. All the assignments sit in one try block, so if any of
 * them throws, the exception is logged and every field after the failing line stays null, while
 * those before it keep their images. The fields are public and writable, so any code can replace
 * an icon after the constructor has run.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common.Logger;

namespace Common.IconHandling
{
    public static class CommonIcons
    {
        public static ImageSource Device;
        public static ImageSource DeviceAD;
        public static ImageSource DeviceWindows;
        public static ImageSource DeviceWindowsPhone;
        public static ImageSource DeviceAndroid;
        public static ImageSource DeviceIOS;
        public static ImageSource DeviceMacOS;
        public static ImageSource DeviceLinux;
        public static ImageSource FolderIcon;
        public static ImageSource FolderIconBlue;
        public static ImageSource FileIconDefault;
        public static ImageSource FileIconDoc;
        public static ImageSource FileIconPdf;
        public static ImageSource FileIconPpt;
        public static ImageSource FileIconXls;
        public static ImageSource HardDriveIcon;
        public static ImageSource TrashIcon;
        public static ImageSource NetworkHardDriveIcon;
        public static ImageSource DesktopIcon;
        public static ImageSource FavoritesIcon;
        public static ImageSource MyDocumentsIcon;
        public static ImageSource DefaultIcon;
        public static ImageSource MailIcon;
        public static ImageSource DiskIcon;
        public static ImageSource LockIcon;
        public static ImageSource IncludeIcon;
        public static ImageSource IncludeDisableIcon;
        public static ImageSource ExcludeIcon;
        public static ImageSource ExcludeDisableIcon;
        public static ImageSource EditIcon;
        public static ImageSource RemoveIcon;

        /// <summary>
        /// Runs on whichever thread first touches CommonIcons; the BitmapImage objects made here
        /// are not frozen, so as WPF dispatcher objects they stay bound to that thread.
        /// </summary>
        static CommonIcons()
        {
            try
            {
                Device = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/device.png"));
                DeviceAD = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/AD25x25.png"));
                DeviceWindows = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Windows25x25.png"));
                DeviceWindowsPhone = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/WindowsPhone25x25.png"));
                DeviceAndroid = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Android25x25.png"));
                DeviceIOS = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/iOS25x25.png"));
                DeviceMacOS = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/MacOS25x25.png"));
                DeviceLinux = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/DeviceLogo/Linux25x25.png"));
                // The folder, hard drive, trash, network drive, desktop, favorites, documents,
                // disk and default icons come from ShellWrapper rather than from packed files, so
                // they follow what the shell supplies for those types.
                FolderIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.Folder, true);
                FolderIconBlue = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/folder_icon.png"));
                FileIconDoc = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/restore_file_doc.png"));
                FileIconPdf = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/restore_file_pdf.png"));
                FileIconPpt = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/restore_file_ppt.png"));
                FileIconXls = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/restore_file_xls.png"));
                FileIconDefault = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/restore_file_default.png"));
                HardDriveIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.HardDrive, true);
                TrashIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.Trash, true);
                NetworkHardDriveIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.NetworkHardDrive, true);
                DesktopIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.Desktop, true);
                FavoritesIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.Favorites, true);
                MyDocumentsIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.MyDocuments, true);
                DiskIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.File, true);
                DefaultIcon = ShellWrapper.GetSystemIconImageSource(SystemIconType.Default, false);
                MailIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/mail.png"));
                LockIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/lock-disable.png"));
                IncludeIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/include.png"));
                ExcludeIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/exclude.png"));
                // IncludeDisableIcon gets no image, so code that shows it must cope with a null
                // ImageSource.
                IncludeDisableIcon = null;
                ExcludeDisableIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/exclude-disable.png"));
                EditIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/edit.png"));
                RemoveIcon = new BitmapImage(new Uri("pack://application:,,,/Resources/Images/remove.png"));
            }
            catch (Exception e)
            {
                // The whole exception, stack trace included, goes to the log at Important level,
                // and the catch does not rethrow, so a failure inside the try does not surface as
                // a type-initialization error.
                LogWriter.LogEntry("Exception in creating common icons: " + e, LogDetailLevel.Important);
            }
        }
    }
}
