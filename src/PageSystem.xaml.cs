/*
 * Builds in code a scrolling page that lists readings from a connected Brain and its probe,
 * followed by phone and app details. OnAppearing starts a background loop that posts label updates
 * to the main thread about once per second. OnDisappearing clears the shared running flag to stop
 * that loop. A pass counter makes sure only the newest loop keeps going when the page appears
 * again. Labels for a missing Brain or probe show "---", and the toolbar item and the hidden
 * button both open the write page for the current device.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System;
using System.Threading.Tasks;
using Plugin.DeviceInfo;

namespace Brain
{
    public partial class PageSystem : ContentPage
    {
        /// <summary>
        /// Cleared to end the refresh loop; set again each time the page appears.
        /// </summary>
        public static bool running = false;
        /// <summary>
        /// Read afresh on each loop pass and again inside each posted update, so a device assigned
        /// later shows up on the next pass.
        /// </summary>
        public BrainDevice device;
        /// <summary>
        /// Counts appearances; each loop keeps the number it was started with and stops once this
        /// counter moves past it.
        /// </summary>
        private int passes = 0;

        /// <summary>
        /// slProbe is nested inside slBrain, so the probe rows follow the Brain rows in one block.
        /// </summary>
        private StackLayout slBrain, slProbe;
        private Label lBrainSerial, lBrainTemperature, lBrainHumidity, lBrainFirmwareVersion, lBrainBatteryType, lBrainBatteryValue, lBrainProbeSupply, lBrainBlueTooth;
        private Label lProbeSerial, lProbeTemperature, lProbeHumidity, lProbeFirmwareVersion, lProbeHardwareVersion, lProbeSupply, lProbeCalibrationDate, lProbeUnit;
        private Label lDevicePlatform, lDeviceVersion, lDeviceManufacturer, lDeviceModel, lDeviceType, lAppVersion;
        /// <summary>
        /// Never made visible here; it shares its click handler with the toolbar item.
        /// </summary>
        private Button bTalraNo;

        /// <summary>
        /// device is null when nothing is connected. From the system flow (system true) the toolbar
        /// arrow opens the Brain's configuration; in a survey the caller hooks it.
        /// </summary>
        public PageSystem(BrainDevice device, bool system)
        {
            this.device = device;
            InitializeComponent();
            Brain.Visual.Utilities.fixTitleBar(this);
            if (system && device != null)
            {
                // Hooks only the first toolbar item, and only when a device exists, so without a
                // device this handler is not attached.
                ToolbarItems[0].Clicked += bTalraNo_Clicked;
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Avvia le routine sempre a 1 secondo
            running = true;
            // Example: the first appearance starts loop 1. If the page disappears and reappears
            // within the one-second wait, running is true again and passes becomes 2. Loop 1 then
            // wakes, sees 1 != 2 and exits, leaving a single loop.
            int pass = ++passes;
            // Runs on the thread pool, so the loop must post every label change to the main
            // thread.
            Task.Run(() => UpdateGageResults(pass));
        }

        protected override void OnDisappearing()
        {
            // Cleared before the base call; the loop notices only after its current one-second
            // wait ends.
            running = false;
            base.OnDisappearing();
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
            // Resolves a localized string through TranslateExtension with no service provider.
            return new TranslateExtension { Text = key }.ProvideValue(null);
        }

        private static Style GetStyle(string key)
        {
            // The cast fails if the resource entry is not a Style.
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
            // The caption comes first and the value label second, on one horizontal line.
            row.Children.Add(new Label { Text = Translate(captionKey), Style = GetStyle("sgSystemLabelStyle") });
            row.Children.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Shows the values the station and the probe already hold, then phone and app details,
        /// about once per second; each pass posts the label changes and then waits one second.
        /// </summary>
        private async void UpdateGageResults(int pass)
        {
            // The loop ends when running is cleared (the page is left or a caller clears it) or
            // when the page appears again and starts a newer one.
            while (running && pass == passes)
            {
                // Informazioni dalla stazione
                if (device != null)
                {
                    // The lambda reads device when it runs on the main thread, not when it is
                    // posted.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lBrainSerial.Text = device.Serial;
                        // Values are concatenated as they are, so their formatting comes from each
                        // value's ToString.
                        lBrainTemperature.Text = device.TemperatureValue + " °C";
                        lBrainHumidity.Text = device.HumidityValue + " %";
                        lBrainFirmwareVersion.Text = device.Version.ToString();
                        lBrainBatteryType.Text = device.BatteryType.ToString();
                        // Example: a BatteryValue of 3.7 and a BatteryPValue of 80 show "3.7 V (80
                        // %)".
                        lBrainBatteryValue.Text = device.BatteryValue + " V (" + device.BatteryPValue + " %)";
                        lBrainProbeSupply.Text = device.ProbeSupplyValue + " V";
                        lBrainBlueTooth.Text = device.BlueTooth;
                    });
                }
                else
                {
                    // Placeholders replace the Brain readings when nothing is connected.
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
                if (device != null && device.Probe != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        lProbeSerial.Text = device.Probe.Serial;
                        lProbeTemperature.Text = device.Probe.Temperature + " °C";
                        lProbeHumidity.Text = device.Probe.Humidity + " %";
                        lProbeFirmwareVersion.Text = device.Probe.Version.ToString();
                        lProbeHardwareVersion.Text = device.Probe.Hardware.ToString();
                        lProbeSupply.Text = device.Probe.Supply + " V";
                        // Formatted with the current culture's short date pattern.
                        lProbeCalibrationDate.Text = device.Probe.Calibration.ToShortDateString();
                        // Only the first channel's unit is shown; an empty channel list gives
                        // "---".
                        lProbeUnit.Text = device.Probe.Channels.Count > 0 ? device.Probe.Channels[0].Unit.Label : "---";
                    });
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
                    // Phone and app details are posted on every pass, whatever the device state.
                    lDevicePlatform.Text = CrossDeviceInfo.Current.Platform.ToString();
                    lDeviceVersion.Text = CrossDeviceInfo.Current.Version;
                    lDeviceManufacturer.Text = CrossDeviceInfo.Current.Manufacturer;
                    lDeviceModel.Text = CrossDeviceInfo.Current.Model;
                    lDeviceType.Text = CrossDeviceInfo.Current.Idiom.ToString();

                    lAppVersion.Text = CrossDeviceInfo.Current.AppVersion;
                });

                // Attendi 1s
                await Task.Delay(1000);
            }
        }

        /// <summary>
        /// An async void handler; it does nothing when no device is held.
        /// </summary>
        private async void bTalraNo_Clicked(object sender, EventArgs e)
        {
            if (device != null)
                await Navigation.PushAsync(new BrainWrite(device));
        }

        /// <summary>
        /// Tapping the app version plays a sound.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            // Plays whatever the shared player currently holds; nothing is loaded here.
            Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current.Play();
        }
    }
}
