// Stand-in glue: how the plug-in stand-ins below reach the headless host's console.
using System;

namespace Plugins
{
    public static class Host
    {
        /// <summary>Asks the person at the host a question (a file path); null means cancelled.</summary>
        public static Func<string, string> Ask = prompt => null;

        /// <summary>The folder the app keeps its files in, as the phone's app data folder.</summary>
        public static string DataFolder
        {
            get
            {
                string folder = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "Brain");
                System.IO.Directory.CreateDirectory(folder);
                return folder;
            }
        }
    }
}
