/*
 * Tests that settings survive a restart and that the chosen language changes the button texts and
 * the manual opened. Restart stops the phone, closes the database and starts again on the same
 * folder, so values must come back from stored settings. Stored codes are read straight from
 * CrossSettings to check what each picker writes.
 */
using System.IO;
using Brain.Data;
using Brain.Helpers;
using Plugin.Settings;
using Xunit;

namespace Brain.Tests
{
    public class SettingsTests : HostTest
    {
        /// <summary>
        /// Lines the host prints when the manual button opens the English or the Italian manual.
        /// </summary>
        const string EnglishManual = "browser opens https://www.vendor.example/products/";
        const string ItalianManual = "browser opens https://www.vendor.example/it/prodotti/";
        readonly StringWriter output = new StringWriter();

        public SettingsTests() => phone.Out = output;

        void Restart()
        {
            // Exceptions are checked before stopping, so any failure is tied to the session before
            // the restart.
            Assert.Empty(phone.Exceptions);
            phone.Stop();
            DataBase.Close();
            phone.Start(folder);
        }

        [Fact]
        public void SettingsAreKeptAndTheLanguageChangesTheTexts()
        {
            Run("tap MANUALS");
            Assert.Contains(EnglishManual, output.ToString());

            // The threshold is appended in the current culture's number format, and the assertion
            // below builds its expected text the same way.
            Run("tap START", "tap iSettings", "pick pLanguage ITALIANO", "set edtMeasureStabilityTREX " + 0.0125, "toggle cNotifySensorExpiry off");
            Restart();

            string start = phone.Screen();
            foreach (string text in new[] { "AVVIA", "SINCRONIZZA", "SISTEMA", "MANUALI" })
                Assert.Contains("button: " + text, start);
            string settings = Run("tap AVVIA", "tap iSettings");
            Assert.Contains("== pageSettings: IMPOSTAZIONI", settings);
            Assert.Contains("picker pLanguage = ITALIANO", settings);
            Assert.Contains("entry edtMeasureStabilityTREX = " + 0.0125, settings);
            Assert.Contains("switch cNotifySensorExpiry = off", settings);
            // The humidity switch was not touched, so it keeps its default of on.
            Assert.Contains("switch cNotifySensorHumidity = on", settings);

            // Clearing the capture means the next check sees only the manual opened after the
            // restart.
            output.GetStringBuilder().Clear();
            Run("back", "back", "tap MANUALI");
            Assert.Contains(ItalianManual, output.ToString());
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void AThresholdThatDoesNotParseLeavesTheStoredOne()
        {
            Run("tap START", "tap iSettings", "set edtMeasureStability " + 0.002, "set edtMeasureStability 0.00x");
            // "0.00x" does not parse, so the stored value stays 0.002 and the page shows it again
            // on return.
            Assert.Equal(0.002, Settings.MeasureStability);
            Assert.Contains("entry edtMeasureStability = " + 0.002, Run("back", "tap iSettings"));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void ChoicesAreStoredAsTheirCodes()
        {
            Run("tap START", "tap iSettings", "pick pExportMode ARCHIMEDE", "pick pTemplate 1", "pick pTemperatureUnit FAHRENHEIT", "pick pLanguage ITALIANO");
            // A default of -1 shows a key that was never written.
            int Code(string key) => CrossSettings.Current.GetValueOrDefault(key, -1);
            Assert.Equal(new[] { 1, 1, 1, 1 }, new[] { Code("ExportMode"), Code("DisplayMode"), Code("TemperatureMode"), Code("Language") });
            Run("pick pLanguage ENGLISH", "pick pTemplate 0");
            Assert.Equal(new[] { 0, 0 }, new[] { Code("Language"), Code("DisplayMode") });

            // Writes language code 2 directly. After the restart, the texts and the language
            // picker show English.
            CrossSettings.Current.AddOrUpdateValue("Language", 2);
            Restart();
            Assert.Contains("button: MANUALS", phone.Screen());
            Assert.Contains("picker pLanguage = ENGLISH", Run("tap START", "tap iSettings"));
            Assert.Empty(phone.Exceptions);
        }
    }
}
