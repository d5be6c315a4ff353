// Stand-in for Xam.Plugins.Settings (phone preferences): values kept in a file of the app's data folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        T GetValueOrDefault<T>(string key, T defaultValue);
        bool AddOrUpdateValue<T>(string key, T value);
        void Clear();
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new FileSettings();
    }

    class FileSettings : ISettings
    {
        static string File => Path.Combine(Plugins.Host.DataFolder, "settings.txt");

        Dictionary<string, string> Load()
        {
            if (!System.IO.File.Exists(File)) return new Dictionary<string, string>();
            return System.IO.File.ReadAllLines(File).Select(l => l.Split('=', 2)).Where(p => p.Length == 2).ToDictionary(p => p[0], p => p[1]);
        }

        public T GetValueOrDefault<T>(string key, T defaultValue)
        {
            lock (this)
            {
                // Reads the whole file on each call and turns its text back with
                // Convert.ChangeType under the invariant culture, not from phone preferences.
                return Load().TryGetValue(key, out string v) ? (T)Convert.ChangeType(v, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            }
        }

        public bool AddOrUpdateValue<T>(string key, T value)
        {
            lock (this)
            {
                var values = Load();
                values[key] = Convert.ToString(value, CultureInfo.InvariantCulture);
                System.IO.File.WriteAllLines(File, values.Select(p => p.Key + "=" + p.Value));
                return true;
            }
        }

        public void Clear()
        {
            lock (this) System.IO.File.Delete(File);
        }
    }
}
