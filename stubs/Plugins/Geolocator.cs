// Stand-in for Xam.Plugin.Geolocator (the phone's GPS): the position this machine is configured with
// in BRAIN_POSITION ("latitude,longitude", invariant culture), or none.
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using Plugin.Geolocator.Abstractions;

namespace Plugin.Geolocator.Abstractions
{
    public class Position
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public interface IGeolocator
    {
        double DesiredAccuracy { get; set; }
        bool IsGeolocationAvailable { get; }
        bool IsGeolocationEnabled { get; }
        Task<Position> GetLastKnownLocationAsync();
        Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false);
    }
}

namespace Plugin.Geolocator
{
    public static class CrossGeolocator
    {
        public static bool IsSupported => true;
        public static IGeolocator Current { get; } = new ConfiguredGeolocator();
    }

    class ConfiguredGeolocator : IGeolocator
    {
        /// <summary>
        /// Stored but never used for any position.
        /// </summary>
        public double DesiredAccuracy { get; set; }

        static Position Configured()
        {
            string[] p = (Environment.GetEnvironmentVariable("BRAIN_POSITION") ?? "").Split(',');
            if (p.Length == 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) && double.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double lon))
                return new Position { Latitude = lat, Longitude = lon };
            return null;
        }

        public bool IsGeolocationAvailable => Configured() != null;
        public bool IsGeolocationEnabled => Configured() != null;
        public Task<Position> GetLastKnownLocationAsync() => Task.FromResult(Configured());

        /// <summary>
        /// Timeout, token and includeHeading are ignored here: the configured position comes back
        /// at once, and without one the task fails at once with a TimeoutException.
        /// </summary>
        public Task<Position> GetPositionAsync(TimeSpan? timeout = null, CancellationToken? token = null, bool includeHeading = false)
        {
            Position p = Configured();
            return p != null ? Task.FromResult(p) : Task.FromException<Position>(new TimeoutException("no position"));
        }
    }
}
