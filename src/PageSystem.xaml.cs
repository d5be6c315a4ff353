using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using SkiaSharp;
using System;
using System.Globalization;
using System.Timers;
using System.Threading.Tasks;
using Com.Talrano.Java.Android.Packet;
using Com.Talrano.Java.Android.Utility;
using Xamarin.Forms.Internals;
using Brain.Database;
using Plugin.DeviceInfo;
using Brain.Classes;
using Plugin.Settings;

namespace Brain
{
    public partial class PageSystem : ContentPage
    {
        public PageSystem()
        {
            InitializeComponent();

            // The extra top padding is applied only when the safe-area option is turned on.
            if (CrossSettings.Current.GetValueOrDefault(Settings.KeyGeneral_UseAppAreaSafe, false))
                slMain.Padding = new Thickness(8, 18, 8, 0);
            else
                slMain.Padding = new Thickness(8, 0, 8, 0);

            if (CrossSettings.Current.GetValueOrDefault(Settings.KeyGeneral_UseScrollableUI, false) == true)
            {
                slBrain.IsVisible = false;
                slProbe.IsVisible = false;
                // In scroll mode the station and probe sections are hidden and the system view is
                // chosen through scroll mode.
                SetScrollMode("SYSTEM");
            }
            else if (CrossSettings.Current.GetValueOrDefault(Settings.KeyGeneral_UseScrollableUI, true) == false)
            {
                SetFixedMode();
            }

            // Avvia le routine sempre a 1 secondo
            Task.Run(() => UpdateGageResults());

        }

        private void InitializeComponent()
        {
            Title = Translate("titSystem");
            Padding = new Thickness(20, 20, 20, 0);

            // Stazione
            slBrain = new StackLayout { Orientation = StackOrientation.Vertical };
            slBrain.Children.Add(new Label { Text = "BRAIN", Style = GetStyle("sgSystemSectionLabelStyle") });

            lBrainSerial = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainSerial", lBrainSerial));

            lBrainTemperature = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainTemperature", lBrainTemperature));

            lBrainHumidity = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainHumidity", lBrainHumidity));

            lBrainFirmwareVersion = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainFirmwareVersion", lBrainFirmwareVersion));

            lBrainBatteryType = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainBatteryType", lBrainBatteryType));

            lBrainBatteryValue = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainBatteryValue", lBrainBatteryValue));

            lBrainProbeSupply = CreateValueLabel();
            slBrain.Children.Add(CreateRow("txtBrainProbeSupplyValue", lBrainProbeSupply));

            lBrainBlueTooth = CreateValueLabel();
            var slBlueTooth = CreateRow("txtBrainBlueTooth", lBrainBlueTooth);
            slBlueTooth.IsVisible = Device.RuntimePlatform == Device.Android || Device.RuntimePlatform == Device.UWP;
            slBrain.Children.Add(slBlueTooth);

            // Probe
            slProbe = new StackLayout { Orientation = StackOrientation.Vertical };
            slProbe.Children.Add(CreateSectionLabel("txtProbe"));

            lProbeSerial = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeSerial", lProbeSerial));

            lProbeTemperature = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeTemperature", lProbeTemperature));

            lProbeHumidity = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeHumidity", lProbeHumidity));

            lProbeFirmwareVersion = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeFirmwareVersion", lProbeFirmwareVersion));

            lProbeHardwareVersion = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeHardwareVersion", lProbeHardwareVersion));

            lProbeSupply = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeSupply", lProbeSupply));

            lProbeCalibrationDate = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeCalibrationDate", lProbeCalibrationDate));

            lProbeUnit = CreateValueLabel();
            slProbe.Children.Add(CreateRow("txtProbeUnit", lProbeUnit));

            slBrain.Children.Add(slProbe);

            var slContent = new StackLayout { Orientation = StackOrientation.Vertical };
            slContent.Children.Add(slBrain);

            // Telefono
            slContent.Children.Add(CreateSectionLabel("txtDevice"));

            lDevicePlatform = CreateValueLabel();
            slContent.Children.Add(CreateRow("txtDevicePlatform", lDevicePlatform));

            lDeviceVersion = CreateValueLabel();
            slContent.Children.Add(CreateRow("txtDeviceVersion", lDeviceVersion));

            lDeviceManufacturer = CreateValueLabel();
            slContent.Children.Add(CreateRow("txtDeviceManufacturer", lDeviceManufacturer));

            lDeviceModel = CreateValueLabel();
            slContent.Children.Add(CreateRow("txtDeviceModel", lDeviceModel));

            lDeviceType = CreateValueLabel();
            slContent.Children.Add(CreateRow("txtDeviceType", lDeviceType));

            // App
            slContent.Children.Add(CreateSectionLabel("txtApp"));

            lAppVersion = CreateValueLabel();
            var tapAppVersion = new TapGestureRecognizer();
            tapAppVersion.Tapped += TapGestureRecognizer_Tapped;
            lAppVersion.GestureRecognizers.Add(tapAppVersion);
            slContent.Children.Add(CreateRow("txtAppVersion", lAppVersion));

            bTalraNo = new Button { Text = "TalraNo", IsVisible = false };
            bTalraNo.Clicked += bTalraNo_Clicked;
            slContent.Children.Add(bTalraNo);

            Content = new ScrollView { Content = slContent };
        }

        private static string Translate(string key)
        {
            // Uses the translate markup extension directly so that captions built in code match
            // those declared in XAML; it is called without a service provider.
            return ((IMarkupExtension<string>)new TranslateExtension { Text = key }).ProvideValue(null);
        }

        private static Style GetStyle(string key)
        {
            // Throws if the style key is missing from the application resources.
            return (Style)Application.Current.Resources[key];
        }

        private static Label CreateSectionLabel(string key)
        {
            return new Label { Text = Translate(key), Style = GetStyle("sgSystemSectionLabelStyle") };
        }

        private static Label CreateValueLabel()
        {
            return new Label { Style = GetStyle("sgSystemLabelStyle") };
        }

        private static StackLayout CreateRow(string captionKey, Label valueLabel)
        {
            var row = new StackLayout { Orientation = StackOrientation.Horizontal };
            row.Children.Add(new Label { Text = Translate(captionKey), Style = GetStyle("sgSystemLabelStyle") });
            row.Children.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Polls the station, then the probe, then phone and app details, about once per second;
        /// each pass waits for both requests before the one-second delay starts.
        /// </summary>
        private async void UpdateGageResults()
        {
            // The loop has no exit condition and keeps polling for as long as the process lives,
            // even after the page is closed.
            while (true)
            {
                // Informazioni dalla stazione
                if (SingletonBrainCommunication.GetInstance().deviceAndroidObj != null)
                {
                    if (SingletonBrainCommunication.GetInstance().deviceAndroidObj.IsDevicePaired)
                    {
                        if (SingletonBrainCommunication.GetInstance().deviceAndroidObj.IsDeviceConnected)
                        {
                            // When the station is connected but returns no report, the labels keep
                            // their last values instead of being reset to "---".
                            var brainReport = await SingletonBrainCommunication.GetInstance().deviceAndroidObj.RequestBrainSystemInfo();

                            if (brainReport != null)
                            {
                                double dBatt=0;
                                // The firmware may report the voltage with a comma decimal
                                // separator; replacing it and parsing with the invariant culture
                                // gives the same result on any phone locale, e.g. "3,72" becomes
                                // 3.72.
                                if (!double.TryParse(brainReport.batteryValue.Replace(",","."), NumberStyles.Float, CultureInfo.InvariantCulture, out dBatt))
                                    dBatt = 0;

                                // A failed parse and a true zero both end here and are shown and
                                // stored as -9.9 V, so a reading of -9.9 means no usable value
                                // rather than an empty battery.
                                if (dBatt == 0.0)
                                    dBatt = -9.9;

                                // The loop runs off the UI thread, so every label change is posted
                                // to the main thread; writing the labels directly from here would
                                // touch views from a background thread.
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    lBrainSerial.Text = brainReport.serialNumber;
                                    lBrainTemperature.Text = brainReport.temperature + " °C";
                                    lBrainHumidity.Text = brainReport.humidity + " %";
                                    lBrainFirmwareVersion.Text = brainReport.firmwareVersion;
                                    lBrainBatteryType.Text = brainReport.batteryType;
                                    lBrainBatteryValue.Text = dBatt + " V";
                                    lBrainProbeSupply.Text = brainReport.probeSupply;
                                });

                                // Adatta la grafica
                                SingletonBrainCommunication.GetInstance().deviceAndroidObj.BatteryLevel = dBatt;
                                SingletonBrainCommunication.GetInstance().deviceAndroidObj.ProbeSupply= brainReport.probeSupply;
                            }
                        }
                    }
                    else
                    {
                        // A station that is present but unpaired is shown the same way as a
                        // missing one: every field reads "---".
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            lBrainSerial.Text = "---";
                            lBrainTemperature.Text = "---";
                            lBrainHumidity.Text = "---";
                            lBrainFirmwareVersion.Text = "---";
                            lBrainBatteryType.Text = "---";
                            lBrainBatteryValue.Text = "---";
                            lBrainProbeSupply.Text = "---";
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lBrainSerial.Text = "---";
                        lBrainTemperature.Text = "---";
                        lBrainHumidity.Text = "---";
                        lBrainFirmwareVersion.Text = "---";
                        lBrainBatteryType.Text = "---";
                        lBrainBatteryValue.Text = "---";
                        lBrainProbeSupply.Text = "---";
                    });
                }

                // Informazioni dalla probe
                if (SingletonBrainCommunication.GetInstance().probeAndroidObj != null)
                {
                    if (SingletonBrainCommunication.GetInstance().probeAndroidObj.IsDevicePaired)
                    {
                        if (SingletonBrainCommunication.GetInstance().probeAndroidObj.IsDeviceConnected)
                        {
                            var probeReport = await SingletonBrainCommunication.GetInstance().probeAndroidObj.RequestProbeSystemInfo();

                            if (probeReport != null)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    lProbeSerial.Text = probeReport.serialNumber;
                                    lProbeTemperature.Text = probeReport.temperature + " °C";
                                    lProbeHumidity.Text = probeReport.humidity + " %";
                                    lProbeFirmwareVersion.Text = probeReport.firmwareVersion;
                                    lProbeHardwareVersion.Text = probeReport.hardwareVersion;
                                    lProbeSupply.Text = probeReport.probeSupply;
                                    lProbeCalibrationDate.Text = probeReport.calibrationDate;
                                    lProbeUnit.Text = probeReport.probeUnit;
                                });
                            }
                        }
                    }
                    else
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            lProbeSerial.Text = "---";
                            lProbeTemperature.Text = "---";
                            lProbeHumidity.Text = "---";
                            lProbeFirmwareVersion.Text = "---";
                            lProbeHardwareVersion.Text = "---";
                            lProbeSupply.Text = "---";
                            lProbeCalibrationDate.Text = "---";
                            lProbeUnit.Text = "---";
                        });
                    }
                }
                else
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lProbeSerial.Text = "---";
                        lProbeTemperature.Text = "---";
                        lProbeHumidity.Text = "---";
                        lProbeFirmwareVersion.Text = "---";
                        lProbeHardwareVersion.Text = "---";
                        lProbeSupply.Text = "---";
                        lProbeCalibrationDate.Text = "---";
                        lProbeUnit.Text = "---";
                    });
                }

                // Info telefono
                Device.BeginInvokeOnMainThread(() =>
                {
                    lDevicePlatform.Text = CrossDeviceInfo.Current.Platform.ToString();
                    lDeviceVersion.Text = CrossDeviceInfo.Current.Version;
                    lDeviceManufacturer.Text = CrossDeviceInfo.Current.Manufacturer;
                    lDeviceModel.Text = CrossDeviceInfo.Current.Model;
                    lDeviceType.Text = CrossDeviceInfo.Current.DeviceType.ToString();

                    lAppVersion.Text = AppVersion.Release;

                    // Abilita il developer
                    bTalraNo.IsVisible = CrossSettings.Current.GetValueOrDefault(Settings.KeyGeneral_EnableDeveloper,false);
                });

                // Attendi 1s
                await Task.Delay(1000);
            }
        }

        private async void bTalraNo_Clicked(object sender, EventArgs e)
        {
            await Navigation.PushModalAsync(new PageTalraNo());
        }

        /// <summary>
        /// Tapping the app version plays a sound and then closes the top modal page.
        /// </summary>
        private async void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            await Task.Run(async () =>
            {
                SingletonAudioPlayer.GetInstance().PlaySimpleFat();

                await Navigation.PopModalAsync();
            });
        }
    }
}
