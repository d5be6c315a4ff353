// Stand-ins for Xam.Plugin.SimpleAudioPlayer and Xam.Plugins.Vibrate (phone hardware): nothing audible or felt.
using System;
using System.IO;

namespace Plugin.SimpleAudioPlayer.Abstractions
{
    public interface ISimpleAudioPlayer
    {
        bool Load(Stream audioStream);
        void Play();
    }
}

namespace Plugin.SimpleAudioPlayer
{
    using Plugin.SimpleAudioPlayer.Abstractions;

    public static class CrossSimpleAudioPlayer
    {
        /// <summary>
        /// A new silent player on each get, where the plug-in's Current is one shared player.
        /// </summary>
        public static ISimpleAudioPlayer Current => new SilentPlayer();
    }

    class SilentPlayer : ISimpleAudioPlayer
    {
        bool loaded;
        public bool Load(Stream audioStream) => loaded = audioStream != null;
        public void Play() { }
    }
}

namespace Plugin.Vibrate.Abstractions
{
    public interface IVibrate
    {
        void Vibration(TimeSpan? duration = null);
    }
}

namespace Plugin.Vibrate
{
    public static class CrossVibrate
    {
        public static Abstractions.IVibrate Current { get; } = new NoVibration();
    }

    class NoVibration : Abstractions.IVibrate
    {
        public void Vibration(TimeSpan? duration = null) { }
    }
}
