/*
 * Holds the product's brand strings, icons and images as static state and swaps the application's
 * localized string resources. The static constructor sets the names, loads icons and images from
 * pack resources, loads the visuals dictionary and subscribes SetLanguage to the language-change
 * event. SetLanguage loads a strings dictionary for the chosen culture and substitutes the brand
 * tokens in it. It then replaces the application's merged dictionaries with that dictionary plus
 * the visuals, updates the thread cultures and raises the language-changed event. Calling Init,
 * which has no body, is enough to make the static constructor run.
 */
using System;
using System.Collections;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using Common.Logger;
using static Common.Systems.Configuration;
using System.Windows.Controls;

namespace DrariZo
{
    static class Branding
    {
        public static string ErrorReportEmail { get; private set; }

        public static string SoftwareName { get; private set; }

        public static string BrandName { get; private set; }

        public static string OnlineHelp { get; private set; }

        public static readonly System.Drawing.Icon MainIcon;

        public static readonly System.Drawing.Icon WarningIcon;

        public static readonly System.Drawing.Icon ErrorIcon;

        public static readonly BitmapImage LogoImg;

        public static readonly BitmapImage WizardFinishLogo;

        static Branding()
        {
            // Subscribing here means every later ChangeLanguage event reloads the string resources
            // through the parameterless overload.
            CommonEvents.ChangeLanguage += SetLanguage;
            ErrorReportEmail = "support@backup-vendor.example";
            SoftwareName = "RendaNex";
            BrandName = "Garsalix";
            OnlineHelp = "http://www.backup-vendor.example/help";
            // Each icon is read through CreateIcon from a pack resource in the application
            // assembly.
            MainIcon = CreateIcon("pack://application:,,,/Resources/Branding/Garsalix/blue.ico");
            WarningIcon = CreateIcon("pack://application:,,,/Resources/Branding/Garsalix/orange.ico");
            ErrorIcon = CreateIcon("pack://application:,,,/Resources/Branding/Garsalix/red.ico");
            LogoImg = new BitmapImage(new Uri("pack://application:,,,/Resources/Branding/Garsalix/logo-small.png"));
            WizardFinishLogo = new BitmapImage(new Uri("pack://application:,,,/Resources/Branding/Garsalix/48px.png"));
            // Loaded once and kept, so each SetLanguage call can add the same visuals dictionary
            // back after it clears the merged dictionaries.
            visuals =
                (ResourceDictionary)
                System.Windows.Application.LoadComponent(
                    new Uri("/Resources/Branding/Garsalix/GarsalixVisual.xaml", UriKind.RelativeOrAbsolute));
        }

        public static void SetLanguage()
        {
            // An empty argument makes the other overload fall back to the user's saved language
            // choice.
            SetLanguage("");
        }

        private static readonly ResourceDictionary visuals;

        public static void SetLanguage(string lang)
        {
            string currentUILang = string.IsNullOrEmpty(lang) ? Common.Systems.Configuration.CurrentUserConfiguration.PersonalSettings.UserSelectedLanguage : lang;
            
            // Worked example: an empty setting gives "en-US", and a two-letter value such as "fi"
            // becomes "fi-fi", so the file looked up is UIStrings_fi-fi.xaml.
            if (string.IsNullOrEmpty(currentUILang)) currentUILang = "en-US";
            if (currentUILang.Length == 2) currentUILang = currentUILang + "-" + currentUILang;
            string stringsFile = string.Format("Localization/Languages/UIStrings_{0}.xaml", currentUILang);
            
            try
            {
                // The strings dictionary is loaded from the Common assembly by a relative
                // component URI; if the file is missing or its markup is bad, this throws before
                // anything below runs, so the catch is reached with the application's resources
                // unchanged.
                var dictionary = (ResourceDictionary)System.Windows.Application.LoadComponent(new Uri("/Common;component/" + stringsFile, UriKind.Relative));

                // The entries are copied first, so the dictionary can be changed while they are
                // walked.
                var entries = new DictionaryEntry[dictionary.Count];
                dictionary.CopyTo(entries, 0);
                foreach (DictionaryEntry value in entries)
                {
                    // Only values that contain a placeholder are rewritten, with %%BRAND%%
                    // replaced by BrandName and %%SOFTWARE%% by SoftwareName.
                    if (value.Value.ToString().Contains("%%BRAND%%") || value.Value.ToString().Contains("%%SOFTWARE%%"))
                    {
                        var translation = value.Value.ToString().Replace("%%BRAND%%", BrandName).Replace("%%SOFTWARE%%", SoftwareName);
                        dictionary[value.Key] = translation;
                    }
                }

                // All merged dictionaries are removed, including the previous language and the
                // visuals, so repeated language changes don't stack. The strings go in first and
                // the visuals after, and in WPF a later merged dictionary wins when both define
                // the same key.
                if (System.Windows.Application.Current.Resources.MergedDictionaries.Count > 0)
                {
                    System.Windows.Application.Current.Resources.MergedDictionaries.Clear();
                }
                System.Windows.Application.Current.Resources.MergedDictionaries.Add(dictionary);

                System.Windows.Application.Current.Resources.MergedDictionaries.Add(visuals);
                
                // Thread cultures come from the saved user culture, not from the lang argument,
                // and only the calling thread is changed.
                Thread.CurrentThread.CurrentCulture = Common.Systems.Configuration.CurrentUserConfiguration.PersonalSettings.UserCulture;
                Thread.CurrentThread.CurrentUICulture = Common.Systems.Configuration.CurrentUserConfiguration.PersonalSettings.UserCulture;
                
                // Raised last, so listeners read the new strings and culture.
                CommonEvents.FireLanguageChanged();
            }
            catch (Exception ex)
            {
                // Any failure is only logged; the application keeps whatever resources it had at
                // that point.
                Common.Logger.LogWriter.LogEntry("Could not initialize language:" + ex, LogDetailLevel.Error);
            }
        }


        private static ImageSource _imageSource;
        /// <summary>
        /// Built from MainIcon's handle on the first read and cached, so later reads return the
        /// same ImageSource.
        /// </summary>
        public static ImageSource MainWindowIcon
        {
            get { return _imageSource ?? (_imageSource = Imaging.CreateBitmapSourceFromHIcon(MainIcon.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions())); }
        }


        private static Icon CreateIcon(string pathToIcon)
        {
            // The resource stream is disposed when the using block ends, after the Icon has been
            // constructed from it.
            using (var strm = System.Windows.Application.GetResourceStream(new Uri(pathToIcon)).Stream)
            {
                var icon = new Icon(strm);
                return icon;
            }
        }

        internal static void Init()
        {
        }
    }


}
