/*
 * Supplies translated text to XAML as a markup extension: Text holds a resource key, and
 * ProvideValue looks it up in a resource set chosen by platform and language and returns it
 * upper-cased. The cached language and ResourceManager are static, so all instances share them.
 * They are rebuilt whenever a new instance is constructed, and at lookup time when
 * Settings.Language no longer matches the cached language.
 */
using System;
using System.Resources;
using Brain.Helpers;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Reflection;

namespace Brain
{
    [ContentProperty("Text")]
    public class TranslateExtension : IMarkupExtension<string>
    {
        static Settings.LANGUAGE language;

        private static ResourceManager ResMgr = null;

        /// <summary>
        /// Returns early when the language matches the cached one, unless forced. The resource name
        /// is assembled from platform and language: Android with Italian gives
        /// Brain.Droid.Generic_it, and Android with English gives Brain.Droid.Generic.
        /// </summary>
        private static void getResource(bool force = false)
        {
            if(!force && language == Settings.Language)
            {
                return;
            }
            language = Settings.Language;

            string platform;

            switch (Device.RuntimePlatform)
            {
                case Device.Android: platform = "Droid"; break;
                case Device.iOS: platform = "IOS"; break;
                case Device.UWP: platform = "UWP"; break;
                default: platform = "Unknown"; break;
            }

            string language_str;
            switch (language)
            {
                case Settings.LANGUAGE.ENGLISH: language_str = ""; break;
                case Settings.LANGUAGE.ITALIAN: language_str = "_it"; break;
                default: language_str = ""; break;
            }

            string resource_name = "Brain." + platform + ".Generic" + language_str;

            ResMgr = new ResourceManager(resource_name, typeof(TranslateExtension).GetTypeInfo().Assembly);
        }

        public TranslateExtension()
        {
            getResource(true);
        }

        public string Text { get; set; }

        /// <summary>
        /// A null key returns an empty string. A missing key or any exception from the lookup falls
        /// back to the key itself, and either way the result is upper-cased using the current
        /// culture.
        /// </summary>
        public string MyGetString(string id)
        {
            if (id == null)
            {
                return string.Empty;
            }
            getResource();

            string ret = null;

            if (ret == null)
            {
                try
                {
                    ret = ResMgr.GetString(id);
                }
                catch (Exception)
                {
                }
            }

            if (ret == null)
            {
                ret = id;
            }

            ret = ret.ToUpper();

            return ret;
        }

        public string ProvideValue(IServiceProvider serviceProvider)
        {
            return MyGetString(Text);
        }

        object IMarkupExtension.ProvideValue(IServiceProvider serviceProvider)
        {
            return ProvideValue(serviceProvider);
        }
    }
}
