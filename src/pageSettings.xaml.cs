/*
 * Lets the user edit application settings: each picker, entry and switch is filled from the
 * current Settings value, then its change handler is attached so later edits are written straight
 * back to Settings. Pickers map list positions to enum values in both directions, so the order in
 * which items are added must match the index cases here and in each SelectedIndexChanged handler.
 * Numeric entries store a value only when their text parses, otherwise the previous setting stays.
 * Each change is written the moment it happens.
 */
using Brain.Helpers;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageSettings : ContentPage
    {
        public pageSettings()
        {
            InitializeComponent();

            // One TranslateExtension instance supplies the localized item texts for all pickers,
            // looked up by resource key.
            TranslateExtension translateExtension = new TranslateExtension();

            // language
            pLanguage.Items.Add(translateExtension.MyGetString("pEnglish"));
            pLanguage.Items.Add(translateExtension.MyGetString("pItalian"));

            // A Language value not covered by these cases leaves SelectedIndex at its default of
            // -1, so the picker shows no selection.
            switch (Settings.Language)
            {
                case Settings.LANGUAGE.ENGLISH:
                    pLanguage.SelectedIndex = 0;
                    break;
                case Settings.LANGUAGE.ITALIAN:
                    pLanguage.SelectedIndex = 1;
                    break;
            }

            // The handler is attached only after the initial index is set, so filling the picker
            // does not write the same value back to Settings; the same order is kept for every
            // control below.
            pLanguage.SelectedIndexChanged += PLanguage_SelectedIndexChanged;

            // Celsius/Fahrenheit
            pTemperatureUnit.Items.Add(translateExtension.MyGetString("pCelsius"));
            pTemperatureUnit.Items.Add(translateExtension.MyGetString("pFahreneit"));

            // Index 0 is Celsius and 1 Fahrenheit, matching the order the items were added above.
            switch (Settings.TemperatureMode)
            {
                case Settings.TEMPERATURE_MODE.CELSIUS:
                    pTemperatureUnit.SelectedIndex = 0;
                    break;
                case Settings.TEMPERATURE_MODE.FAHRENHEIT:
                    pTemperatureUnit.SelectedIndex = 1;
                    break;
            }

            pTemperatureUnit.SelectedIndexChanged += PTemperatureUnit_SelectedIndexChanged;

            // template
            pTemplate.Items.Add(translateExtension.MyGetString("pTemplate1"));
            pTemplate.Items.Add(translateExtension.MyGetString("pTemplate2"));

            // Positions follow the order of the added template items;
            // PTemplate_SelectedIndexChanged applies the same mapping in reverse.
            switch (Settings.DisplayMode)
            {
                case Settings.DISPLAY_MODE.TEMPLATE1:
                    pTemplate.SelectedIndex = 0;
                    break;
                case Settings.DISPLAY_MODE.TEMPLATE2:
                    pTemplate.SelectedIndex = 1;
                    break;
                case Settings.DISPLAY_MODE.TEMPLATE3:
                    pTemplate.SelectedIndex = 2;
                    break;
            }

            pTemplate.SelectedIndexChanged += PTemplate_SelectedIndexChanged;

            // export version
            pExportMode.Items.Add(translateExtension.MyGetString("pXML"));
            pExportMode.Items.Add(translateExtension.MyGetString("pArchimede"));

            // Export choices map to positions 0 and 1, the mapping
            // PExportMode_SelectedIndexChanged reverses.
            switch (Settings.ExportMode)
            {
                case Settings.EXPORT_MODE.XML:
                    pExportMode.SelectedIndex = 0;
                    break;
                case Settings.EXPORT_MODE.ARCHIMEDE:
                    pExportMode.SelectedIndex = 1;
                    break;
            }

            pExportMode.SelectedIndexChanged += PExportMode_SelectedIndexChanged;

            // Brain timeout
            edtTimeoutBrain.Text = Settings.TimeoutBrain.ToString();
            edtTimeoutBrain.TextChanged += EdtTimeoutBrain_TextChanged;

            // notify brain @ 64 : temperature
            cNotifyBrainTemperature.IsToggled = Settings.NotifyBrainTemperature;
            // Each switch shows its stored flag and writes the new state back on every toggle.
            cNotifyBrainTemperature.Toggled += CNotifyBrainTemperature_Toggled;

            // notify brain @ 64 : humidity
            cNotifyBrainHumidity.IsToggled = Settings.NotifyBrainHumidity;
            cNotifyBrainHumidity.Toggled += CNotifyBrainHumidity_Toggled;

            // notify sensor @ 76/89 : temperature
            cNotifySensorTemperature.IsToggled = Settings.NotifySensorTemperature;
            cNotifySensorTemperature.Toggled += CNotifySensorTemperature_Toggled;

            // notify sensor @ 76/89 : humidity
            cNotifySensorHumidity.IsToggled = Settings.NotifySensorHumidity;
            cNotifySensorHumidity.Toggled += CNotifySensorHumidity_Toggled;

            // notify sensor @ 76/89 : expiry
            cNotifySensorExpiry.IsToggled = Settings.NotifySensorExpiry;
            cNotifySensorExpiry.Toggled += CNotifySensorExpiry_Toggled;

            // measure is stable
            cNotifyMeasureStability.IsToggled = Settings.NotifyMeasureStability;
            cNotifyMeasureStability.Toggled += CNotifyMeasureStability_Toggled;

            // measure stability 64
            edtMeasureStability.Text = Settings.MeasureStability.ToString();
            // Stability thresholds are doubles while the readings counts are integers, so their
            // handlers parse with double and int respectively.
            edtMeasureStability.TextChanged += EdtMeasureStability_TextChanged;

            // measure stability readings 64
            edtMeasureStabilityReadings.Text = Settings.MeasureStabilityReadings.ToString();
            edtMeasureStabilityReadings.TextChanged += EdtMeasureStabilityReadings_TextChanged;

            // measure stability 76/89
            edtMeasureStabilitySpiralometric.Text = Settings.MeasureStabilitySpiralometric.ToString();
            edtMeasureStabilitySpiralometric.TextChanged += EdtMeasureStabilitySpiralometric_TextChanged;

            // measure stability readings 76/89
            edtMeasureStabilityReadingsSpiralometric.Text = Settings.MeasureStabilityReadingsSpiralometric.ToString();
            edtMeasureStabilityReadingsSpiralometric.TextChanged += EdtMeasureStabilityReadingsSpiralometric_TextChanged;

            // measure stability T-REX
            edtMeasureStabilityTREX.Text = Settings.MeasureStabilityTREX.ToString();
            edtMeasureStabilityTREX.TextChanged += EdtMeasureStabilityTREX_TextChanged;

            // measure stability readings T-REX
            edtMeasureStabilityReadingsTREX.Text = Settings.MeasureStabilityReadingsTREX.ToString();
            edtMeasureStabilityReadingsTREX.TextChanged += EdtMeasureStabilityReadingsTREX_TextChanged;

            

        }
               

        /// <summary>
        /// Runs on every keystroke: typing 120 stores 1, then 12, then 120; text that fails to
        /// parse, such as an empty box or 12a, is ignored and the last stored count stays.
        /// </summary>
        private void EdtMeasureStabilityReadingsTREX_TextChanged(object sender, TextChangedEventArgs e)
        {
            int v = 0;

            if (int.TryParse(edtMeasureStabilityReadingsTREX.Text, out v))
            {
                Settings.MeasureStabilityReadingsTREX = v;
            }
        }

        private void EdtMeasureStabilityTREX_TextChanged(object sender, TextChangedEventArgs e)
        {
            double v = 0.0;

            // Parsed with the current culture, so the decimal separator accepted follows the
            // device locale; a value typed with the other separator may fail and be ignored, or be
            // read differently.
            if (double.TryParse(edtMeasureStabilityTREX.Text, out v))
            {
                Settings.MeasureStabilityTREX = v;
            }
        }

        private void EdtMeasureStabilityReadingsSpiralometric_TextChanged(object sender, TextChangedEventArgs e)
        {
            int v = 0;

            if (int.TryParse(edtMeasureStabilityReadingsSpiralometric.Text, out v))
            {
                Settings.MeasureStabilityReadingsSpiralometric = v;
            }
        }

        private void EdtMeasureStabilitySpiralometric_TextChanged(object sender, TextChangedEventArgs e)
        {
            double v = 0.0;

            // Same rule as the T-REX threshold: only parseable text replaces the stored value.
            if (double.TryParse(edtMeasureStabilitySpiralometric.Text, out v))
            {
                Settings.MeasureStabilitySpiralometric = v;
            }
        }

        private void EdtMeasureStabilityReadings_TextChanged(object sender, TextChangedEventArgs e)
        {
            int v = 0;

            if (int.TryParse(edtMeasureStabilityReadings.Text, out v))
            {
                Settings.MeasureStabilityReadings = v;
            }
        }

        private void EdtMeasureStability_TextChanged(object sender, TextChangedEventArgs e)
        {
            double v = 0.0;

            if (double.TryParse(edtMeasureStability.Text, out v))
            {
                Settings.MeasureStability = v;
            }
        }


        /// <summary>
        /// Reads IsToggled from the switch rather than the event args; both carry the new state.
        /// </summary>
        private void CNotifyMeasureStability_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifyMeasureStability = cNotifyMeasureStability.IsToggled;
        }

        private void CNotifySensorExpiry_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifySensorExpiry = cNotifySensorExpiry.IsToggled;
        }

        private void CNotifySensorHumidity_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifySensorHumidity = cNotifySensorHumidity.IsToggled;
        }

        private void CNotifySensorTemperature_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifySensorTemperature = cNotifySensorTemperature.IsToggled;
        }

        private void CNotifyBrainHumidity_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifyBrainHumidity = cNotifyBrainHumidity.IsToggled;
        }

        private void CNotifyBrainTemperature_Toggled(object sender, ToggledEventArgs e)
        {
            Settings.NotifyBrainTemperature = cNotifyBrainTemperature.IsToggled;
        }

        private void EdtTimeoutBrain_TextChanged(object sender, TextChangedEventArgs e)
        {
            int v = 0;

            // Zero and negative numbers parse too and are stored; nothing here limits the range of
            // the timeout.
            if (int.TryParse(edtTimeoutBrain.Text, out v))
            {
                Settings.TimeoutBrain = v;
            }
        }

        private void PLanguage_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index -1, meaning no selection, matches no case and leaves Settings.Language
            // unchanged; the choice is only stored, and texts already on this page are not rebuilt
            // here.
            switch (pLanguage.SelectedIndex)
            {
                case 0:
                    Settings.Language = Settings.LANGUAGE.ENGLISH;
                    break;
                case 1:
                    Settings.Language = Settings.LANGUAGE.ITALIAN;
                    break;
            }
        }

        private void PExportMode_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Any index other than 0 or 1 leaves ExportMode as it was.
            switch (pExportMode.SelectedIndex)
            {
                case 0:
                    Settings.ExportMode = Settings.EXPORT_MODE.XML;
                    break;
                case 1:
                    Settings.ExportMode = Settings.EXPORT_MODE.ARCHIMEDE;
                    break;
            }
        }

        private void PTemplate_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Each index maps to one display template; any other index leaves DisplayMode
            // unchanged.
            switch(pTemplate.SelectedIndex)
            {
                case 0:
                    Settings.DisplayMode = Settings.DISPLAY_MODE.TEMPLATE1;
                    break;
                case 1:
                    Settings.DisplayMode = Settings.DISPLAY_MODE.TEMPLATE2;
                    break;
                case 2:
                    Settings.DisplayMode = Settings.DISPLAY_MODE.TEMPLATE3;
                    break;
            }
        }

        private void PTemperatureUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Index 0 stores Celsius and 1 Fahrenheit, the reverse of the constructor mapping.
            switch (pTemperatureUnit.SelectedIndex)
            {
                case 0:
                    Settings.TemperatureMode = Settings.TEMPERATURE_MODE.CELSIUS;
                    break;
                case 1:
                    Settings.TemperatureMode = Settings.TEMPERATURE_MODE.FAHRENHEIT;
                    break;                
            }
        }

    }
}
