// Stand-in for Xam.Plugin.DeviceInfo: describes this machine instead of a phone.
using System;
using System.Reflection;

namespace Plugin.DeviceInfo
{
    public enum Platform { Unknown, Android }
    public enum Idiom { Unknown, Phone }

    public class DeviceInfoImplementation
    {
        /// <summary>
        /// Platform and Idiom are fixed at Android and Phone here, whatever the host machine really
        /// is.
        /// </summary>
        public Platform Platform => Platform.Android;
        public string Version => Environment.OSVersion.VersionString;
        public string Manufacturer => Environment.OSVersion.Platform.ToString();
        public string Model => Environment.MachineName;
        public Idiom Idiom => Idiom.Phone;
        public string AppVersion => (Assembly.GetEntryAssembly() ?? Assembly.GetExecutingAssembly()).GetName().Version.ToString();
    }

    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }
}
