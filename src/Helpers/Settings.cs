/*
 * Reads and writes persistent app preferences through the CrossSettings store, and holds fixed
 * temperature and humidity limits. Enum settings are saved as small integers and mapped back on
 * read, so an unknown stored number falls back to a default member. Numeric and boolean settings
 * carry their own defaults, which apply until a value is written. After ClearEverything, every
 * getter returns its default again.
 */
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace Brain.Helpers
{
  /// <summary>
  /// This is the Settings static class that can be used in your Core solution or in any
  /// of your client applications. All settings are laid out the same exact way with getters
  /// and setters. 
  /// </summary>
  public static class Settings
  {
    /// <summary>
    /// Fetched on every access rather than cached, so each getter and setter goes through
    /// CrossSettings.Current.
    /// </summary>
    private static ISettings AppSettings
    {
      get
      {
        return CrossSettings.Current;
      }
    }

    /// <summary>
    /// Clears the whole settings store; SystemBrainSw is unaffected because it is read from the
    /// assembly, not from the store.
    /// </summary>
    public static void ClearEverything()
    {
        AppSettings.Clear();
    }
    
    /// <summary>
    /// The app's software version, shown in the debug title.
    /// </summary>
    public static string SystemBrainSw
    {
        get { return typeof(Settings).Assembly.GetName().Version.ToString(); }
    }

    /// <summary>
    /// Stored codes do not follow member order: ITALIAN is saved as 1 and ENGLISH as 0.
    /// </summary>
    public enum LANGUAGE
    {
        ITALIAN,
        ENGLISH
    }

    public enum EXPORT_MODE
    {
        XML,
        ARCHIMEDE
    }

    public enum TEMPERATURE_MODE
    {
        CELSIUS,
        FAHRENHEIT
    }

    public enum DISPLAY_MODE
    {
        TEMPLATE1,
        TEMPLATE2,
        TEMPLATE3
    }

    public static LANGUAGE Language
    {
        get 
        {
            // The default 0 means English on a fresh install, and any stored number other than 1
            // also reads as English.
            int mode = AppSettings.GetValueOrDefault<int>("Language", 0);

            if (mode == 1) return LANGUAGE.ITALIAN;
            return LANGUAGE.ENGLISH;

        }
        set
        {
            switch (value)
            {
                case LANGUAGE.ITALIAN:
                    {
                        AppSettings.AddOrUpdateValue<int>("Language", 1);
                        break;
                    }
                case LANGUAGE.ENGLISH:
                    {
                        AppSettings.AddOrUpdateValue<int>("Language", 0);
                        break;
                    }
            }            
        }
    }

    public static EXPORT_MODE ExportMode
    {
        get
        {
            // A stored 1 reads as ARCHIMEDE; 0, an unset key or any other number reads as XML.
            int mode = AppSettings.GetValueOrDefault<int>("ExportMode", 0);

            if(mode == 1) return EXPORT_MODE.ARCHIMEDE;
            return EXPORT_MODE.XML;

        }
        set
        {
            switch (value)
            {
                case EXPORT_MODE.ARCHIMEDE:
                    {
                        AppSettings.AddOrUpdateValue<int>("ExportMode", 1);
                        break;
                    }
                // The default branch also handles XML, so the setter only ever writes 0 or 1.
                default:
                    {
                        AppSettings.AddOrUpdateValue<int>("ExportMode", 0);
                        break;
                    }
            }
        }
    }

    public static TEMPERATURE_MODE TemperatureMode
    {
        get
        {
            // A stored 1 reads as Fahrenheit; anything else, including no stored value, reads as
            // Celsius.
            int mode = AppSettings.GetValueOrDefault<int>("TemperatureMode", 0);

            if (mode == 1) return TEMPERATURE_MODE.FAHRENHEIT;
            return TEMPERATURE_MODE.CELSIUS;

        }
        set
        {
            switch (value)
            {
                case TEMPERATURE_MODE.CELSIUS:
                    {
                        AppSettings.AddOrUpdateValue<int>("TemperatureMode", 0);
                        break;
                    }
                case TEMPERATURE_MODE.FAHRENHEIT:
                    {
                        AppSettings.AddOrUpdateValue<int>("TemperatureMode", 1);
                        break;
                    }
            }
        }
    }

    public static DISPLAY_MODE DisplayMode
    {
        get
        {
            // Codes 0, 1 and 2 follow the enum order; any other stored number, for example 5,
            // reads as TEMPLATE1.
            int mode = AppSettings.GetValueOrDefault<int>("DisplayMode", 0);

            switch(mode)
            {
                case 1: return DISPLAY_MODE.TEMPLATE2;
                case 2: return DISPLAY_MODE.TEMPLATE3;
            }

            return DISPLAY_MODE.TEMPLATE1;

        }
        set
        {
            switch (value)
            {
                case DISPLAY_MODE.TEMPLATE1:
                    {
                        AppSettings.AddOrUpdateValue<int>("DisplayMode", 0);
                        break;
                    }
                case DISPLAY_MODE.TEMPLATE2:
                    {
                        AppSettings.AddOrUpdateValue<int>("DisplayMode", 1);
                        break;
                    }
                case DISPLAY_MODE.TEMPLATE3:
                    {
                        AppSettings.AddOrUpdateValue<int>("DisplayMode", 2);
                        break;
                    }
            }
        }
    }

    public static int TimeoutBrain
    {
        get
        {
            // The default 10 applies until a value is written, and the setter stores whatever it
            // is given without a range check.
            return AppSettings.GetValueOrDefault<int>("TimeoutBrain", 10);
        }
        set
        {
            AppSettings.AddOrUpdateValue<int>("TimeoutBrain", value);
        }
    }

    /// <summary>
    /// Each notification switch defaults to on until a value is saved under its own key.
    /// </summary>
    public static bool NotifyBrainTemperature
    {
        get
        {
            return AppSettings.GetValueOrDefault<bool>("NotifyBrainTemperature", true);
        }
        set
        {
            AppSettings.AddOrUpdateValue<bool>("NotifyBrainTemperature", value);
        }
    }
        public static bool NotifyBrainHumidity
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>("NotifyBrainHumidity", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>("NotifyBrainHumidity", value);
            }
        }
        public static bool NotifySensorTemperature
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>("NotifySensorTemperature", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>("NotifySensorTemperature", value);
            }
        }
        public static bool NotifySensorHumidity
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>("NotifySensorHumidity", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>("NotifySensorHumidity", value);
            }
        }

        // return the notify expiry settings 
        public static bool NotifySensorExpiry
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>("NotifySensorExpiry", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>("NotifySensorExpiry", value);
            }
        }

        // return the notify measure stability settings 
        public static bool NotifyMeasureStability
        {
            get
            {
                return AppSettings.GetValueOrDefault<bool>("NotifyMeasureStability", true);
            }
            set
            {
                AppSettings.AddOrUpdateValue<bool>("NotifyMeasureStability", value);
            }
        }

        /// <summary>
        /// Fixed limits, never written to the store. There are three brain temperature ranges by
        /// suffix: -15 to 65 for ALKALINE and NIMH, and -25 to 65 for LISOCI2.
        /// </summary>
        public static readonly double BrainTemperatureMaxALKALINE = 65;
        public static readonly double BrainTemperatureMinALKALINE = -15;

        public static readonly double BrainTemperatureMaxNIMH = 65;
        public static readonly double BrainTemperatureMinNIMH = -15;

        public static readonly double BrainTemperatureMaxLISOCI2 = 65;
        public static readonly double BrainTemperatureMinLISOCI2 = -25;

        /// <summary>
        /// Humidity limits are 10 to 85 for both brain and sensor; the sensor temperature range is
        /// -25 to 65.
        /// </summary>
        public static readonly double BrainHumidityMax = 85;
        public static readonly double BrainHumidityMin = 10;

        public static readonly double SensorTemperatureMax = 65;
        public static readonly double SensorTemperatureMin = -25;

        public static readonly double SensorHumidityMax = 85;
        public static readonly double SensorHumidityMin = 10;

        // return the measure threshold (in dgrees) for bearings stabilization 
        public static double MeasureStability
        {
            get
            {
                // Defaults to 0.0045 until set. The Spiralometric and TREX variants use their own
                // keys with a default of 0.03, so each threshold is stored separately.
                return AppSettings.GetValueOrDefault<double>("MeasureStability", (0.0045));
            }
            set
            {
                AppSettings.AddOrUpdateValue<double>("MeasureStability", value);
            }
        }

        // return the measure stability reads (in times) for bearings stabilization 
        public static int MeasureStabilityReadings
        {
            get
            {
                // Each readings count defaults to 5 and is stored under its own key, independent
                // of the matching threshold.
                return AppSettings.GetValueOrDefault<int>("MeasureStabilityReadings", (5));
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>("MeasureStabilityReadings", value);
            }
        }

        // return the measure threshold (in dgrees) for bearings stabilization 
        public static double MeasureStabilitySpiralometric
        {
            get
            {
                return AppSettings.GetValueOrDefault<double>("MeasureStabilitySpiralometric", (0.03));
            }
            set
            {
                AppSettings.AddOrUpdateValue<double>("MeasureStabilitySpiralometric", value);
            }
        }

        // return the measure stability reads (in times) for bearings stabilization 
        public static int MeasureStabilityReadingsSpiralometric
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>("MeasureStabilityReadingsSpiralometric", (5));
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>("MeasureStabilityReadingsSpiralometric", value);
            }
        }

        // return the measure threshold (in dgrees) for bearings stabilization 
        public static double MeasureStabilityTREX
        {
            get
            {
                return AppSettings.GetValueOrDefault<double>("MeasureStabilityTREX", (0.03));
            }
            set
            {
                AppSettings.AddOrUpdateValue<double>("MeasureStabilityTREX", value);
            }
        }

        // return the measure stability reads (in times) for bearings stabilization 
        public static int MeasureStabilityReadingsTREX
        {
            get
            {
                return AppSettings.GetValueOrDefault<int>("MeasureStabilityReadingsTREX", (5));
            }
            set
            {
                AppSettings.AddOrUpdateValue<int>("MeasureStabilityReadingsTREX", value);
            }
        }
    }
}
