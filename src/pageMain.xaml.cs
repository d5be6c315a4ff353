/*
 * Runs the app's two main workflows by chaining pages, with each handler storing what was chosen
 * in a field, pushing the next page and subscribing to that page's event. Starting a test goes
 * site, then tube, then an optional reference test, then device connection, the system page, the
 * read options and the run selection; R_Selected then opens a read page or the note page. Browsing
 * goes site, then tube, then test, and opens tpBrowseReadings with that test's reference. The
 * fields site, tube, testReference, device and runningTest are shared along the chain, and later
 * handlers rely on earlier ones having set them.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;

namespace Brain
{	
	public partial class Main : ContentPage
	{
        /// <summary>
        /// Set by P_Selected and reset to null each time one of the two workflow tiles is tapped.
        /// </summary>
        Data.Site				site;
        /// <summary>
        /// Set by T_Selected and cleared whenever a new site is chosen.
        /// </summary>
        Data.Tube2				tube;
        /// <summary>
        /// Reference test for the current workflow, or null when there is none or it was reset.
        /// </summary>
        Data.Test				testReference;
        /// <summary>
        /// Stays null if makeBrainDevice returns null, and in that case the workflow is abandoned.
        /// </summary>
        BrainDevice				device;
        /// <summary>
        /// Built by InclinometricReadOptionsSelected and used by R_Selected for each chosen run.
        /// </summary>
        InclinometricTest		runningTest;
        /// <summary>
        /// Null until GetCurrentLocation finds a position, and it stays null if every attempt
        /// fails.
        /// </summary>
        Position                position;

        /// <summary>
        /// Being async void, callers cannot await this method, so position fills in later. The last
        /// known location is tried first. A fresh fix, waited for up to 20 seconds, is requested
        /// only when no last position exists and geolocation is available and enabled. Any
        /// exception is swallowed, and position keeps whatever was assigned before it.
        /// </summary>
        async void GetCurrentLocation()
        {
            try
            {
                var locator = CrossGeolocator.Current;
                // The Geolocator plugin takes this in meters, so this asks for a coarse fix.
                locator.DesiredAccuracy = 1000;

                position= await locator.GetLastKnownLocationAsync();

                if (position != null)
                    return;

                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                    return;

                // A null cancellation token means the 20-second timeout is the only limit, and
                // true asks for heading as well.
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            }
            catch (Exception)
            { 
			}
        }

        public Main ()
		{
            position = null;
            InitializeComponent ();
            Brain.Visual.Utilities.fixTitleBar(this, null);
            site = null;
            tube = null;
            testReference = null;
            device = null;
            runningTest = null;
            if (CrossGeolocator.IsSupported)
            {
                if (!CrossGeolocator.Current.IsGeolocationAvailable)
                {
                    // Not awaited, so construction goes on and the location request still starts.
                    DisplayAlert("Warning", "Location access is not active. If you want to record position please turn it on.", "Close");
                }
                GetCurrentLocation();
            }
            // Each of the four image tiles gets its own recognizer that forwards the tap to the
            // matching click handler.
            TapGestureRecognizer tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) => 
            {
                OnInclinometricTestClicked(s, e);
            };
            iInclinometricTest.GestureRecognizers.Add(tapGestureRecognizer);
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                OnBroseReadingsClicked(s, e);
            };
            iBrowseReadings.GestureRecognizers.Add(tapGestureRecognizer);
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                OnConfigurationClicked(s, e);
            };
            iConfiguration.GestureRecognizers.Add(tapGestureRecognizer);
            tapGestureRecognizer = new TapGestureRecognizer();
            tapGestureRecognizer.Tapped += (s, e) =>
            {
                OnSettingsClicked(s, e);
            };
            iSettings.GestureRecognizers.Add(tapGestureRecognizer);
        }

        void R_Selected(object sender, pageInclinometricReadRunSelection.InclinometricReadRunSelectedEventArgs e)
        {
            // NONE ("save and exit") goes to the note page only if a survey was set up; otherwise
            // the tap is ignored.
            if (e.Run == InclinometricTest.RUN.NONE) 
            {
                if (runningTest != null) Navigation.PushAsync(new pageInclinometricTestNote(site.Name, tube.Name, runningTest, testReference == null ? null : new InclinometricTest(testReference.Data)));
                return;
            }
            // Down runs read head to end and up runs end to head. Any other run keeps the
            // direction chosen on the options page.
            if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_DOWN || e.Run == InclinometricTest.RUN.TREX_DOWN) runningTest.Direction = InclinometricTest.DIRECTION.HEAD_TO_END;
            if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_UP || e.Run == InclinometricTest.RUN.TREX_UP) runningTest.Direction = InclinometricTest.DIRECTION.END_TO_HEAD;
            if (e.Run == InclinometricTest.RUN.TREX_UP || e.Run == InclinometricTest.RUN.TREX_DOWN)
            {
                // A tube with Run 4 passes 2 to the TREX page, while Run 5, the other TREX case,
                // passes 1.
                Navigation.PushAsync(new pageInclinometricReadTREX(device, site.Name, tube.Name, tube.Run == 4 ? 2 : 1, runningTest, e.Run, testReference == null ? null : new InclinometricTest(testReference.Data)));
                return;
            }
            // A1B1 to A4B4, C1, C2 and the spiralometric runs all use the generic read page. Each
            // push receives a new InclinometricTest built from testReference.Data.
            Navigation.PushAsync(new pageInclinometricRead(device, site.Name, tube.Name, runningTest, e.Run, testReference == null ? null : new InclinometricTest(testReference.Data)));
        }

        /// <summary>
        /// Fills a new runningTest from the connected device, the selected tube and the chosen
        /// options. It then hands runningTest.Runs to the run selection page, whose Selected event
        /// leads to R_Selected.
        /// </summary>
        async void InclinometricReadOptionsSelected(object sender, pageInclinometricReadOptions.InclinometricReadOptionsSelectedEventArgs e)
        {
            runningTest = new InclinometricTest();
            // Device details are recorded only when a device is connected, and probe details only
            // when a probe is attached.
            if (device != null)
            {
                runningTest.Brain.Serial = device.Serial;
                runningTest.Brain.Firmware = device.Version.ToString();
                runningTest.Brain.Temperature = device.TemperatureValue;
                runningTest.Brain.Humidity = device.HumidityValue;
                runningTest.Brain.Battery = device.BatteryType.ToString();
                runningTest.Brain.BatteryValue = device.BatteryValue;
                runningTest.Brain.ProbeSupplyValue = device.ProbeSupplyValue;
                if (device.Probe != null)
                {
                    runningTest.Probe.Serial = device.Probe.Serial;
                    runningTest.Probe.Hardware = device.Probe.Hardware.ToString();
                    runningTest.Probe.Firmware = device.Probe.Version.ToString();
                    runningTest.Probe.Calibration = device.Probe.Calibration;
                }
            }
            runningTest.Number = e.TestNumber;
            runningTest.Length = tube.Length;
            runningTest.StepLength = tube.StepLength;
            runningTest.Azimuth = tube.Azimuth;
            // Only codes 0 and 1 are mapped, so any other type or unit code leaves the test's
            // default value.
            switch (tube.Type)
            {
                case 0: runningTest.Type = InclinometricTest.TYPE.VERTICAL; break;
                case 1: runningTest.Type = InclinometricTest.TYPE.HORIZONTAL; break;
            }
            switch (tube.Unit)
            {
                case 0: runningTest.DepthUnit = InclinometricTest.DEPTHUNIT.METER; break;
                case 1: runningTest.DepthUnit = InclinometricTest.DEPTHUNIT.FEET; break;
            }
            // Tube.Run picks the run set. For example, Run 2 gives all four A/B runs. Run 0 gives
            // A1B1 and A3B3 for type 0 and C1 and C2 for any other type. Runs 4 and 5 both give
            // the two TREX runs.
            switch (tube.Run)
            {
                case 0:
                    if (tube.Type == 0) runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.A1B1, InclinometricTest.RUN.A3B3 };
                    else runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.C1, InclinometricTest.RUN.C2 };
                    break;
                case 1: runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.A2B2, InclinometricTest.RUN.A4B4 }; break;
                case 2: runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.A1B1, InclinometricTest.RUN.A2B2, InclinometricTest.RUN.A3B3, InclinometricTest.RUN.A4B4 }; break;
                case 3: runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.SPIRALOMETRIC_DOWN, InclinometricTest.RUN.SPIRALOMETRIC_UP }; break;
                case 4: 
                case 5: runningTest.Runs = new InclinometricTest.RUN[] { InclinometricTest.RUN.TREX_UP, InclinometricTest.RUN.TREX_DOWN }; break;
            }
            // The value unit and amplitude come from the probe's first channel when one exists.
            // Otherwise they fall back to the INCLINATIONMRAD unit and 20000.
            runningTest.ValueUnit = device != null && device.Probe != null && device.Probe.Channels.Count > 0 ? device.Probe.Channels[0].Unit : BrainDevice.Sensor.UNITSV2[BrainDevice.Sensor.UNITS.INCLINATIONMRAD];
            runningTest.Amplitude = device != null && device.Probe != null && device.Probe.Channels.Count > 0 ? device.Probe.Channels[0].Amplitude : 20000;
            // R_Selected can later replace this direction for spiralometric and TREX runs.
            runningTest.Direction = e.Direction;
            runningTest.Status.DelayMode = e.Delay_mode;
            runningTest.Status.DelaySeconds = e.DelaySeconds;
            pageInclinometricReadRunSelection I = new pageInclinometricReadRunSelection(runningTest.Runs);
            I.Selected += R_Selected;
            await Navigation.PushAsync(I);
        }

        /// <summary>
        /// If makeBrainDevice returns null, an error is shown and the stack pops to the root, which
        /// ends the workflow. Otherwise the system page opens, and its first toolbar item continues
        /// the flow through Main_Clicked.
        /// </summary>
        async void D_DeviceConnected(object sender, pageConnectListItem.DeviceConnectedEventArgs e)
        {
            device = await BrainDevice.makeBrainDevice(e.Device);
            PageSystem p = new PageSystem(device, false);
            if (device != null)
            {
                p.ToolbarItems[0].Clicked += Main_Clicked;
            }
            else
            {
                TranslateExtension T = new TranslateExtension();
                await DisplayAlert(T.MyGetString("msgError"), T.MyGetString("msgBrainConnectError"), T.MyGetString("msgOk"));
                await Navigation.PopToRootAsync();
                return;
            }
            await Navigation.PushAsync(p);
        }

        /// <summary>
        /// Clears the static PageSystem.running flag before the read options page opens for the
        /// current site and tube.
        /// </summary>
        async void Main_Clicked(object sender, EventArgs e)
        {
            PageSystem.running = false;
            pageInclinometricReadOptions R = new pageInclinometricReadOptions(site, tube);
            R.Selected += InclinometricReadOptionsSelected;
            await Navigation.PushAsync(R);
        }

        async void Ps_Disappearing(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Only the browse source is acted on. The reference is the first stored test for this site
        /// and tube whose Number equals the selected test's ReferenceNumber, and it is null if none
        /// matches.
        /// </summary>
        async void Test_Selected(object sender, pageSelectTest.TestSelectedEventArgs e)
        {
            testReference = null;
            if (e.Source == pageSelectTest.SOURCE.BROWSE_READINGS)
            {
                Collection<Data.Test> testList = Data.DataBase.Get().getTests(site.Name, tube.Name);
                foreach (Data.Test t in testList)
                {
                    if (t.Number == e.Test.ReferenceNumber)
                    {
                        testReference = t;
                        break;
                    }
                }
                tpBrowseReadings r = new tpBrowseReadings(e.Test, testReference);
                await Navigation.PushAsync(r);
            }
        }

        async void ReferenceTest_Selected(object sender, pageSelectTestReference.TestSelectedEventArgs e)
        {
            testReference = e.Test;
            pageConnectList I = new pageConnectList(uint.MaxValue);
            I.DeviceConnected += D_DeviceConnected;
            await Navigation.PushAsync(I);
        }

        /// <summary>
        /// Spiralometric tubes, with Run 3, and tubes with no stored tests skip choosing a
        /// reference and go straight to device connection. testReference is cleared on that path so
        /// a reference from an earlier workflow is not carried over.
        /// </summary>
        async void T_Selected(object sender, pageSelectTube.TubeSelectedEventArgs e)
        {
            tube = e.Tube;
            if (e.Source == pageSelectTube.SOURCE.INCLINOMETRIC_TEST_START)
            {
                if (tube.Run != 3 && Data.DataBase.Get().getTests(site.Name, tube.Name).Count > 0)
                {
                    pageSelectTestReference T = new pageSelectTestReference(pageSelectTestReference.SOURCE.INCLINOMETRIC_TEST_REFERENCE_TEST_START, site, tube);
                    T.Selected += ReferenceTest_Selected;
                    await Navigation.PushAsync(T);
                }
                else
                {
                    testReference = null;
                    pageConnectList I = new pageConnectList(uint.MaxValue);
                    I.DeviceConnected += D_DeviceConnected;
                    await Navigation.PushAsync(I);
                }
            }
            if (e.Source == pageSelectTube.SOURCE.BROWSE_READINGS)
            {
                pageSelectTest T = new pageSelectTest(pageSelectTest.SOURCE.BROWSE_READINGS, site, tube);
                T.Selected += Test_Selected;
                await Navigation.PushAsync(T);
            }
        }

        /// <summary>
        /// The tube is cleared so one chosen for a previous site cannot be used with the new one.
        /// The source is passed on, so the tube page reports back to T_Selected with the same
        /// workflow.
        /// </summary>
        async void P_Selected(object sender, pageSelectSite.SiteSelectedEventArgs e)
        {
            site = e.Site;
            tube = null;
            if (e.Source == pageSelectSite.SOURCE.INCLINOMETRIC_TEST_START)
            {
                pageSelectTube T = new pageSelectTube(pageSelectTube.SOURCE.INCLINOMETRIC_TEST_START, site);
                T.Selected += T_Selected;
                await Navigation.PushAsync(T);
            }
            if (e.Source == pageSelectSite.SOURCE.BROWSE_READINGS)
            {
                pageSelectTube T = new pageSelectTube(pageSelectTube.SOURCE.BROWSE_READINGS, site);
                T.Selected += T_Selected;
                await Navigation.PushAsync(T);
            }
        }

        /// <summary>
        /// Site is cleared before selection starts, so neither workflow begins with the site from a
        /// previous run.
        /// </summary>
        async void OnInclinometricTestClicked(object sender, EventArgs e)
        {
            site = null;
            pageSelectSite P = new pageSelectSite(pageSelectSite.SOURCE.INCLINOMETRIC_TEST_START);
            P.Selected += P_Selected;
            await Navigation.PushAsync(P);
        }

        async void OnBroseReadingsClicked(object sender, EventArgs e)
        {
            site = null;
            pageSelectSite P = new pageSelectSite(pageSelectSite.SOURCE.BROWSE_READINGS);
            P.Selected += P_Selected;
            await Navigation.PushAsync(P);
        }

        async void OnConfigurationClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Configuration());
        }

        async void OnSettingsClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pageSettings());
        }

        void OnTestReadClicked(object sender, EventArgs e)
		{
        }
    }
}
