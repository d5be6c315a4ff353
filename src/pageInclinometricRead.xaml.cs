/*
 * Runs a page that takes probe readings at fixed depth steps along a tube, run after run, and
 * stores each reading in the test. Device notifications feed UpdateRead, which shows live channel
 * values, checksums against the paired run and stability, and raises sensor and battery alerts. A
 * one-second Timer counts down a ten-minute wait from Start, can switch to readings taken
 * automatically every DelaySeconds, and watches for a probe that has gone silent. Next appends a
 * READ and advances test.Status.Step, and Back undoes the last one; when a run reaches the tube
 * length, Save either offers the remaining runs or finishes the test. Update redraws the template
 * from test state and then calls UpdateRead, so it follows every change to Step, CurrentRun or
 * Read, while the static running flag ends the timer once the page hands off to another page.
 */
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System;
using System.IO;
using System.Reflection;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using Plugin.Geolocator.Abstractions;
using Plugin.Settings;
using Brain.Helpers;

namespace Brain {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageInclinometricRead : ContentPage {
        /// <summary>
        /// Static, so it is shared by every instance of this page. Init and OnAppearing set it;
        /// each handler that navigates away clears it, and the Timer callback stops itself on its
        /// next tick when it sees false.
        /// </summary>
        public static bool running = false;

        /// <summary>
        /// Number of seconds without a readings notification before the Timer shows the probe-lost
        /// alert.
        /// </summary>
        readonly int LOST_SECONDS = 5;

        string site;
        string tube;

        InclinometricTest test;
        InclinometricTest referenceTest;

        iInclinometricReadTemplate InclinometricReadTemplate;
        BrainDevice device;
        Position position;
        TranslateExtension te;
        Stability stabilityA;
        Stability stabilityB;

        /// <summary>
        /// Length of the wait counted from Start, in seconds: 10 * 60 = 600, which is ten minutes.
        /// Both Timer and UpdateRead compare elapsed time against it.
        /// </summary>
        private const int TIMEOUT = 10 * 60;

        /// <summary>
        /// Counts handed to Unit.Format for channels A and B.
        /// InclinometricReadTemplate_DecimalChanged cycles them.
        /// </summary>
        int lessDecimalsA, lessDecimalsB;

        /// <summary>
        /// Static and set to DateTime.MaxValue by Init, so until the first notification arrives,
        /// Now minus this value is negative and the probe-lost check in Timer cannot fire.
        /// </summary>
        static DateTime lastTimeDataReceived;
        /// <summary>
        /// Makes the probe-lost alert show once per silence; Device_Notify clears it when data
        /// comes back.
        /// </summary>
        static bool lostMessageShown = false;

        BUTTONS_COLOR buttons_color;
        Plugin.SimpleAudioPlayer.Abstractions.ISimpleAudioPlayer player;

        bool mono;

        /// <summary>
        /// Reference time for both countdowns. It is the start of the ten-minute wait, or the last
        /// automatic read while TimedRead is set. bRead_Clicked can move it into the past to end
        /// the wait early.
        /// </summary>
        DateTime Start;
        /// <summary>
        /// When true, Timer takes a reading each time test.Status.DelaySeconds have passed since
        /// Start, instead of waiting for a press.
        /// </summary>
        bool TimedRead;

        /// <summary>
        /// Fire-and-forget lookup. Position may arrive well after the page opens, so the save and
        /// finish paths only copy it into the test when it is not null. Any exception is swallowed
        /// and leaves position as it was.
        /// </summary>
        async void GetCurrentLocation() {
            try {
                IGeolocator locator = Plugin.Geolocator.CrossGeolocator.Current;
                locator.DesiredAccuracy = 1000;

                // A cached fix is taken as-is when one exists, which avoids waiting for a new one.
                position = await locator.GetLastKnownLocationAsync();
                if (position != null)
                    return;

                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                    return;

                // Only reached when there is no last known fix. It waits up to 20 seconds for a
                // fresh position.
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            } catch (Exception) {
            }
        }

        string GetResFileName(string resFile) {
            string os;
            switch (Device.RuntimePlatform) {
            case Device.Android:
                os = "Droid";
                break;
            case Device.iOS:
                os = "iOS";
                break;
            case Device.UWP:
                os = "UWP";
                break;
            default:
                os = "Unknown";
                break;
            }

            resFile = GetType().Namespace + "." + os + "." + resFile;

            return resFile;
        }

        /// <summary>
        /// Resets all per-page state. Both constructors call it right after InitializeComponent,
        /// because it looks up named controls in Content and changes button fonts.
        /// </summary>
        void Init() {
            lastTimeDataReceived = DateTime.MaxValue;
            lostMessageShown = false;

            running = true;

            te = new TranslateExtension();

            position = null;

            site = string.Empty;
            tube = string.Empty;

            test = null;
            referenceTest = null;

            InclinometricReadTemplate = null;
            device = null;

            TimedRead = false;

            mono = false;

            // The reading template is whatever view is named cwTemplate2, but only if it
            // implements iInclinometricReadTemplate. If it does not, the template stays null, and
            // Update and UpdateRead return early.
            ContentView cwtemplate = Content.FindByName<ContentView>("cwTemplate2");
            if (cwtemplate != null) {
                if (cwtemplate is iInclinometricReadTemplate) {
                    InclinometricReadTemplate = (iInclinometricReadTemplate)cwtemplate;
                }
            }

            if (Plugin.Geolocator.CrossGeolocator.IsSupported) {
                if (Plugin.Geolocator.CrossGeolocator.Current.IsGeolocationAvailable) {
                    GetCurrentLocation();
                }
            }

            // buttons
            //
            bRead.FontSize = bSave.FontSize * 1.5;

            // Audio signal On test end
            //
            System.Reflection.Assembly assembly = typeof(App).GetTypeInfo().Assembly;
            // Tries the platform-specific resource name first. If that is missing, it takes the
            // first embedded resource whose name ends with the file name.
            Stream audioStream = assembly.GetManifestResourceStream(GetResFileName("Bing-sound.mp3"));
            if (audioStream == null) {
                string[] resources = assembly.GetManifestResourceNames();
                foreach (string s in resources) {
                    if (s.EndsWith("Bing-sound.mp3")) {
                        audioStream = assembly.GetManifestResourceStream(s);
                        break;
                    }
                }
            }
            // The shared player is always assigned, but it is loaded only when the sound resource
            // was found. Next plays it after each reading.
            player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
            if (audioStream != null) {
                player.Load(audioStream);
            }
            //
            // Audio signal On test end

            buttons_color = new BUTTONS_COLOR(Content);
        }

        /// <summary>
        /// Parameterless form: no device or test is attached. Update therefore returns at once when
        /// no template exists.
        /// </summary>
        public pageInclinometricRead() {
            InitializeComponent();

            Init();

            Update();
        }

        /// <summary>
        /// Main entry point. It needs a connected device with at least two probe channels and a
        /// test whose Runs list is not empty, because the body indexes Channels[1] and Runs[0]
        /// directly.
        /// </summary>
        public pageInclinometricRead(
            BrainDevice device,
            string site,
            string tube,
            InclinometricTest test,
            InclinometricTest.RUN firstRun,
            InclinometricTest referenceTest
        ) {
            InitializeComponent();

            Init();

            this.device = device;
            this.site = site;
            this.tube = tube;
            this.test = test;
            this.referenceTest = referenceTest;
            // The back button is hidden so that leaving the page goes through Save, Break or the
            // data page, each of which sets running to false.
            NavigationPage.SetHasBackButton(this, false);

            // Stability
            //
            if (test.Runs[0] != InclinometricTest.RUN.SPIRALOMETRIC_DOWN
                && test.Runs[0] != InclinometricTest.RUN.SPIRALOMETRIC_UP) {
                // The default threshold is each channel's Amplitude. The switch below replaces it
                // with a fixed value for the four inclination units it lists.
                double channelStabilityA = device.Probe.Channels[0].Amplitude;
                double channelStabilityB = device.Probe.Channels[1].Amplitude;
                switch (device.Probe.Channels[0].Unit.Value) {
                case BrainDevice.Sensor.UNITS.INCLINATIONDEGREE: channelStabilityA = 30.0; channelStabilityB = 30.0; break; //°
                case BrainDevice.Sensor.UNITS.INCLINATIONSIN: channelStabilityA = 0.86; channelStabilityB = 0.86; break; //mm
                case BrainDevice.Sensor.UNITS.INCLINATIONTAN: channelStabilityA = 500.0; channelStabilityB = 500.0; break; // ADimA
                case BrainDevice.Sensor.UNITS.INCLINATIONINVERSETAN: channelStabilityA = 6.0; channelStabilityB = 6.0; break; // ADimL
                }
                // Each axis gets its own Stability tracker, built from the user's settings.
                // UpdateRead feeds it every live value through Put, and Next asks isStable to mark
                // the stored READ as STABLE or INSTABLE.
                stabilityA = new Stability(Settings.NotifyMeasureStability, channelStabilityA, Settings.MeasureStability, Settings.MeasureStabilityReadings);
                stabilityB = new Stability(Settings.NotifyMeasureStability, channelStabilityB, Settings.MeasureStability, Settings.MeasureStabilityReadings);
            } else {
                // Spiralometric tests use one channel, so only stabilityA is created. Every use of
                // stabilityB is reached only when mono is false or the run is not spiralometric.
                stabilityA = new Stability(Settings.NotifyMeasureStability, 10.0, Settings.MeasureStabilitySpiralometric, Settings.MeasureStabilityReadingsSpiralometric);
            }
            // Stability

            if (test != null && test.Status != null) {
                test.Status.CurrentRun = firstRun;
            }
            // The depth meter's origin follows the direction: END_TO_HEAD draws from the bottom
            // and HEAD_TO_END from the top. It gets one track per entry in test.Runs.
            InclinometricReadTemplate.DepthView = new DepthMeter(
                test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD ? DepthMeter.MODE.BOTTOM : DepthMeter.MODE.TOP,
                test.DepthUnit == InclinometricTest.DEPTHUNIT.FEET ? DepthMeter.UNIT.FEET : DepthMeter.UNIT.METER,
                0.0,
                test.Length,
                test.StepLength,
                (ushort)test.Runs.Length
            );
            InclinometricReadTemplate.DepthView.BackgroundColor = BackgroundColor;

            Update();

            if (device != null) {
                device.ButtonPressed += Device_ButtonPressed;
                device.Notify += Device_Notify;
            }

            buttons_color.SetIsButtonEnabled(bSave, false);
            buttons_color.SetIsButtonEnabled(bBack, false);

            InclinometricReadTemplate.DecimalChanged += InclinometricReadTemplate_DecimalChanged;

            // Single-channel mode applies when the second channel has a zero unit value or the
            // test is spiralometric. It hides channel B in the template and skips stabilityB in
            // Timer.
            mono = device.Probe.Channels[1].Unit.Value == 0
                    || test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN
                    || test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_UP;
            InclinometricReadTemplate.Mono = mono;

            // Spiralometric tests hide the checksum fields, although ChecksumA still pairs
            // SPIRALOMETRIC_DOWN with SPIRALOMETRIC_UP.
            InclinometricReadTemplate.HideChecksum = test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN
                                                        || test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_UP;
        }

        void Dispatcher_ButtonPressed(object sender, Brain.Dispatcher.ButtonPressedEventArgs e) {
            Device_ButtonPressed(this);
        }

        /// <summary>
        /// Each tap lowers the shown precision by one step, wrapping around. For example, with
        /// Decimals = 3 the count goes 0, 1, 2, 3, then back to 0.
        /// </summary>
        void InclinometricReadTemplate_DecimalChanged(object sender, EventArgs e) {
            lessDecimalsA = (lessDecimalsA + 1) % (device.Probe.Channels[0].Unit.Decimals + 1);
            lessDecimalsB = (lessDecimalsB + 1) % (device.Probe.Channels[1].Unit.Decimals + 1);
        }

        /// <summary>
        /// Set while a Timer tick is being handled. A tick that finds it set does nothing and keeps
        /// the timer alive.
        /// </summary>
        bool servingTimer;
        /// <summary>
        /// True while a started timer has not yet returned false. OnAppearing and Run_Selected
        /// check it so they never start a second timer.
        /// </summary>
        bool timerOn;
        void Timer() {
            timerOn = true;
            Device.StartTimer(TimeSpan.FromSeconds(1), () => {
                // A page that has been left ends its timer; OnAppearing starts it again.
                if (!running) {
                    timerOn = false;
                    return false;
                }

                // The tick body awaits nothing, so this guard only matters if a tick is entered
                // while another is still running.
                if (servingTimer) {
                    return true;
                }

                TimeSpan t;
                try {
                    servingTimer = true;

                    // The silence check is skipped while UpdateRead is busy, because that method
                    // can be waiting on its own alert. While the probe is silent, the tick stops
                    // here and no countdown advances.
                    TimeSpan lost = DateTime.Now - lastTimeDataReceived;
                    if (lost.TotalSeconds > LOST_SECONDS && !updatingRead) {
                        if (!lostMessageShown) {
                            DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgProbeLost"), te.MyGetString("msgOk"));
                            lostMessageShown = true;
                        }
                        return true;
                    }

                    // While Read is disabled, for example after a run has ended and before the
                    // next one is chosen, the timer keeps ticking but does nothing.
                    if (!buttons_color.GetIsButtonEnabled(bRead)) {
                        return true;
                    }

                    if (TimedRead) {
                        // Automatic reads pause while the run-selection page is open.
                        if (pageInclinometricReadRunSelection.running) {
                            return true;
                        }

                        double timerDelay = test.Status.DelaySeconds;

                        TimeSpan elapsed = DateTime.Now - Start;

                        // Remaining time of the delay. For example, with DelaySeconds 30 and 12
                        // seconds elapsed, t is 18 seconds and the button shows 00:18.
                        t = TimeSpan.FromSeconds(timerDelay - elapsed.TotalSeconds);

                        // When the delay runs out, Next stores a reading. If Next returns true,
                        // the delay restarts from now.
                        if (t.TotalSeconds <= 0) {
                            if (Next()) {
                                Start = DateTime.Now;
                                Update();
                            } else {
                                // Next returned false: every run is done, so the timer disables
                                // Read and Save and ends itself.
                                Update();

                                bRead.Text = te.MyGetString("btnRead");
                                buttons_color.SetIsButtonEnabled(bRead, false);
                                buttons_color.SetIsButtonEnabled(bSave, false);
                                timerOn = false;
                                return false;
                            }
                        }

                        string caption = t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
                        if (!bRead.Text.Equals(caption)) {
                            bRead.Text = caption;
                        }
                        return true;
                    }

                    // Not in timed mode: count down the ten-minute wait from Start.
                    double refractoryTime = TIMEOUT;

                    TimeSpan s = DateTime.Now - Start;

                    t = TimeSpan.FromSeconds(refractoryTime - s.TotalSeconds);

                    // The wait is over. In DELAY mode the timer switches to timed reads with a
                    // fresh Start and keeps running. Otherwise it sets the Wait caption, colours
                    // Read by stability once, and stops; from then on UpdateRead keeps the caption
                    // and colour current.
                    if (t.TotalSeconds <= 0) {
                        if (test.Status.DelayMode == InclinometricTest.STATUS.DELAY_MODE.DELAY) {
                            {
                                Start = DateTime.Now;
                                TimedRead = true;
                                return true;
                            }
                        }

                        string caption = te.MyGetString("btnWait");
                        if (!bRead.Text.Equals(caption)) {
                            bRead.Text = caption;
                        }

                        bool stableB = true;
                        if (!mono) {
                            stableB = stabilityB.isStable();
                        }

                        Color bkColor = stabilityA.isStable() & stableB ? BUTTONS_COLOR.COLOR_STABLE : BUTTONS_COLOR.COLOR_INSTABLE;
                        if (bRead.BackgroundColor.ToString() != bkColor.ToString()) {
                            bRead.BackgroundColor = bkColor;
                        }
                        timerOn = false;
                        return false;
                    }

                    string countDawn = t.Minutes.ToString("00") + ":" + t.Seconds.ToString("00");
                    if (!bRead.Text.Equals(countDawn)) {
                        bRead.Text = countDawn;
                    }
                    return true;
                } finally {
                    servingTimer = false;
                }
            });
        }

        /// <summary>
        /// On the first appearance for a test, a one-time warning about the ten-minute wait is
        /// shown. Read is enabled only after it is dismissed, and the countdown starts then. The
        /// flag is stored in test.Status, so it carries over to later pages that receive the same
        /// test.
        /// </summary>
        protected override async void OnAppearing() {
            running = true;
            // A press routed through the dispatcher acts like tapping Read, with the same enable
            // checks, while the page is shown.
            Brain.Dispatcher.ButtonPressed += Dispatcher_ButtonPressed;

            if (test != null) {
                if (!test.Status.WaitAlertDisplayed) {
                    await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msg10MWait"), te.MyGetString("msgOk"));
                    test.Status.WaitAlertDisplayed = true;
                    buttons_color.SetIsButtonEnabled(bRead, true);
                    Start = DateTime.Now;
                    Timer();
                } else if (!timerOn) {
                    Timer();
                }
            }

            base.OnAppearing();
        }

        /// <summary>
        /// Only the dispatcher subscription is undone here. The device event handlers stay
        /// attached, and the timer ends through the running flag.
        /// </summary>
        protected override void OnDisappearing() {
            Brain.Dispatcher.ButtonPressed -= Dispatcher_ButtonPressed;
            base.OnDisappearing();
        }

        /// <summary>
        /// Only notifications on the readings characteristic count as probe activity. Any other
        /// characteristic leaves the silence timer untouched.
        /// </summary>
        void Device_Notify(object sender, BrainDevice.NotifyEventArgs e) {
            if (e.Characteristic.Equals(BrainDevice.BRAIN_UUID_READINGS_CHAR)) {

                lastTimeDataReceived = DateTime.Now;
                lostMessageShown = false;

                // The notification may arrive off the UI thread, so the screen update is posted to
                // the main thread.
                Device.BeginInvokeOnMainThread(() => {
                    UpdateRead();
                });
            }
        }

        void Device_ButtonPressed(object sender) {
            // Hardware button presses go through the same checks as a tap, on the UI thread.
            Device.BeginInvokeOnMainThread(() => bRead_Clicked(null, null));
        }

        /// <summary>
        /// Returns the depth of the current step as a negative number, and it is NaN when there is
        /// no test. For example, HEAD_TO_END with Step 0 and StepLength 0.5 counts one step and
        /// gives -0.5. END_TO_HEAD with Length 30, Step 2 and StepLength 0.5 gives 30 - 1 = 29, so
        /// -29.
        /// </summary>
        double Depth() {
            if (test == null)
                return double.NaN;

            double step = test.Status.Step;
            if (test.Direction == InclinometricTest.DIRECTION.HEAD_TO_END)
                ++step;

            double depth = step * test.StepLength;
            if (test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD) {
                depth = test.Length - depth;
            }
            // Caps the depth at the tube length, so the deepest point never goes below -Length.
            if (depth > test.Length) {
                depth = test.Length;
            }

            return - depth;
        }

        /// <summary>
        /// Text for the reference field of one channel at the current depth, or an empty string
        /// when no matching reading exists.
        /// </summary>
        string Reference(int channel) {
            // Spiralometric runs have no reference test. They show channel 0 from this test's
            // opposite-direction run at the same depth, and the channel argument is not used.
            if (test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN || test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_UP) {
                InclinometricTest.RUN otherRun = InclinometricTest.RUN.SPIRALOMETRIC_UP;
                if (test.Status.CurrentRun == InclinometricTest.RUN.SPIRALOMETRIC_UP) {
                    otherRun = InclinometricTest.RUN.SPIRALOMETRIC_DOWN;
                }

                InclinometricTest.READ read = FindRead(otherRun, Depth());
                if (read != null && !double.IsNaN(read.Values[0])) {
                    return device.Probe.Channels[0].Unit.Format(read.Values[0], 20000.0, 0);
                }

                return string.Empty;
            }

            if (referenceTest == null)
                return string.Empty;

            foreach (InclinometricTest.READ read in referenceTest.Read) {
                // A match needs the same run and an exactly equal depth value. Both depths come
                // from Depth(), so the same step gives the same value.
                if (test.Status.CurrentRun == read.Run && read.Depth == Depth()) {
                    if (device == null || device.Probe.Channels == null) {
                        return read.Values[channel].ToString();
                    }

                    // If the device or its channel map is missing, the raw number is shown
                    // unformatted.
                    int ch = device.Probe.GetChannel4Unit(string.Empty, channel);
                    if (ch < 0) {
                        return read.Values[channel].ToString();
                    }

                    return device.Probe.Channels[ch].Unit.Format(read.Values[channel], 20000.0, 0);
                }
            }

            return string.Empty;
        }

        string ReferenceA() {
            return Reference(0);
        }

        string ReferenceB() {
            return Reference(1);
        }

        /// <summary>
        /// Linear search for the first stored read of the given run at exactly this depth. It
        /// returns null when the test or its list is missing, or when nothing matches.
        /// </summary>
        InclinometricTest.READ FindRead(InclinometricTest.RUN run, double depth) {
            if (test == null || test.Read == null) {
                return null;
            }

            foreach (InclinometricTest.READ read in test.Read) {
                if (read.Run == run && read.Depth == depth)
                    return read;
            }

            return null;
        }

        /// <summary>
        /// Last read found by ChecsumRead. It is reused while the requested depth stays the same,
        /// so repeated notifications at one step do not rescan test.Read.
        /// </summary>
        InclinometricTest.READ lastChecksumRead;
        /// <summary>
        /// Pairs each run with its opposite run (DOWN/UP, A1B1/A3B3, A2B2/A4B4, C1/C2) and looks up
        /// that run's read at the same depth. For any run outside these pairs, the previous cached
        /// value is returned as it is.
        /// </summary>
        InclinometricTest.READ ChecsumRead(InclinometricTest.RUN run, double depth) {
            if (lastChecksumRead != null && lastChecksumRead.Depth == depth) {
                return lastChecksumRead;
            }

            switch (run) {
            case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
                lastChecksumRead = FindRead(InclinometricTest.RUN.SPIRALOMETRIC_UP, depth);
                break;

            case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                lastChecksumRead = FindRead(InclinometricTest.RUN.SPIRALOMETRIC_DOWN, depth);
                break;

            case InclinometricTest.RUN.A1B1:
                lastChecksumRead = FindRead(InclinometricTest.RUN.A3B3, depth);
                break;

            case InclinometricTest.RUN.A3B3:
                lastChecksumRead = FindRead(InclinometricTest.RUN.A1B1, depth);
                break;

            case InclinometricTest.RUN.A2B2:
                lastChecksumRead = FindRead(InclinometricTest.RUN.A4B4, depth);
                break;

            case InclinometricTest.RUN.A4B4:
                lastChecksumRead = FindRead(InclinometricTest.RUN.A2B2, depth);
                break;

            case InclinometricTest.RUN.C1:
                lastChecksumRead = FindRead(InclinometricTest.RUN.C2, depth);
                break;

            case InclinometricTest.RUN.C2:
                lastChecksumRead = FindRead(InclinometricTest.RUN.C1, depth);
                break;
        }
            return lastChecksumRead;
        }

        string ChecksumA() {
            string rv = string.Empty;
            if (test == null)
                return rv;

            InclinometricTest.READ read = ChecsumRead(test.Status.CurrentRun, Depth());
            if (read == null)
                return rv;

            // The checksum is the live channel value plus the paired run's stored value at this
            // depth, formatted like a reading. For example, a live 120.5 and a stored -119.8 give
            // 0.7.
            rv = FormatReadA(GetReadA() + read.Values[0]);
            return rv;
        }

        string ChecksumB() {
            string rv = string.Empty;
            if (test == null)
                return rv;

            InclinometricTest.READ read = ChecsumRead(test.Status.CurrentRun, Depth());
            if (read == null)
                return rv;

            rv = FormatReadB(GetReadB() + read.Values[1]);
            return rv;
        }

        /// <summary>
        /// Live value of the first channel that GetRead4Unit finds for an empty unit name. It is
        /// NaN when no device or channel list exists.
        /// </summary>
        double GetReadA() {
            if (device == null || device.Probe.Channels == null) {
                return double.NaN;
            }

            return device.Probe.GetRead4Unit(string.Empty, 0);
        }

        double GetReadB() {
            if (device == null || device.Probe.Channels == null) {
                return double.NaN;
            }

            return device.Probe.GetRead4Unit(string.Empty, 1);
        }

        double GetReadT() {
            if (device == null || device.Probe.Channels == null) {
                return double.NaN;
            }

            // A channel whose Index is 12 wins. Otherwise the value falls back to the channel with
            // the °C unit. GetReadH and GetReadV below use the same rule with their own index and
            // unit.
            for (int i = 0; i < device.Probe.Channels.Count; ++i) {
                if (device.Probe.Channels[i].Index == 12)
                    return device.Probe.Channels[i].Value;
            }
            return device.Probe.GetRead4Unit("°C", 0);
        }

        double GetReadH() {
            if (device == null || device.Probe.Channels == null) {
                return double.NaN;
            }

            for (int i = 0; i < device.Probe.Channels.Count; ++i) {
                if (device.Probe.Channels[i].Index == 13)
                    return device.Probe.Channels[i].Value;
            }
            return device.Probe.GetRead4Unit("%/RH", 0);
        }

        double GetReadV() {
            if (device == null || device.Probe.Channels == null) {
                return double.NaN;
            }

            for (int i = 0; i < device.Probe.Channels.Count; ++i) {
                if (device.Probe.Channels[i].Index == 14)
                    return device.Probe.Channels[i].Value;
            }
            return device.Probe.GetRead4Unit("Volt", 0);
        }

        /// <summary>
        /// Formats a channel-A value with its own unit and amplitude, dropping lessDecimalsA
        /// decimals. It returns an empty string when the channel cannot be found.
        /// </summary>
        string FormatReadA(double v) {
            if (device == null || device.Probe.Channels == null) {
                return string.Empty;
            }

            int ch = device.Probe.GetChannel4Unit(string.Empty, 0);
            if (ch < 0) {
                return string.Empty;
            }

            return device.Probe.Channels[ch].Unit.Format(v, device.Probe.Channels[ch].Amplitude, lessDecimalsA);
        }

        string FormatReadB(double v) {
            if (device == null || device.Probe.Channels == null) {
                return string.Empty;
            }

            int ch = device.Probe.GetChannel4Unit(string.Empty, 1);
            if (ch < 0) {
                return string.Empty;
            }

            return device.Probe.Channels[ch].Unit.Format(v, device.Probe.Channels[ch].Amplitude, lessDecimalsB);
        }

        /// <summary>
        /// Temperature is converted only for display, when Fahrenheit is selected: 20 °C becomes 20
        /// * 1.8 + 32 = 68 °F. GetReadT and the stored readings stay in the probe's own unit.
        /// </summary>
        string FormatReadT(double v) {
            if (device == null || device.Probe.Channels == null) {
                return string.Empty;
            }

            int ch = device.Probe.GetChannel4Unit("°C", 0);
            if (ch < 0) {
                return string.Empty;
            }

            if (Settings.TemperatureMode == Settings.TEMPERATURE_MODE.FAHRENHEIT) {
                v = v * 1.8 + 32.0;
            }

            return device.Probe.Channels[ch].Unit.Format(v, 20000.0, 0);
        }

        /// <summary>
        /// Bracketed unit label for channel A. For the INCLINATIONMM2000 unit the label is built
        /// from the amplitude, for example "[2000Sinα]" when Amplitude is 2000.
        /// </summary>
        string UnitA() {
            if (device == null || device.Probe.Channels == null) {
                return string.Empty;
            }

            int ch = device.Probe.GetChannel4Unit(string.Empty, 0);
            if (ch < 0) {
                return string.Empty;
            }

            if (device.Probe.Channels[ch].Unit.Value == BrainDevice.Sensor.UNITS.INCLINATIONMM2000) {
                return "[" + device.Probe.Channels[ch].Amplitude.ToString() + "Sinα]";
            }

            return "[" + device.Probe.Channels[ch].Unit.Label + "]";
        }

        string UnitB() {
            if (device == null || device.Probe.Channels == null) {
                return string.Empty;
            }

            int ch = device.Probe.GetChannel4Unit(string.Empty, 1);
            if (ch < 0) {
                return string.Empty;
            }

            if (device.Probe.Channels[ch].Unit.Value == BrainDevice.Sensor.UNITS.INCLINATIONMM2000) {
                return "[" + device.Probe.Channels[ch].Amplitude.ToString() + "Sinα]";
            }

            return "[" + device.Probe.Channels[ch].Unit.Label + "]";
        }

        /// <summary>
        /// Set while UpdateRead is running, including while it awaits an alert. Notifications that
        /// arrive meanwhile are dropped, and the probe-lost check in Timer is suspended.
        /// </summary>
        bool updatingRead;
        async void UpdateRead() {
            if (updatingRead) {
                return;
            }

            // Nothing is shown until the ten-minute warning has been dismissed for this test.
            if (!test.Status.WaitAlertDisplayed) {
                return;
            }

            try {
                updatingRead = true;

                if (InclinometricReadTemplate == null) {
                    return;
                }

                // Read A channel
                //
                double readA = GetReadA();
                // Put adds the sample to the tracker and reports stability. It runs on every
                // notification, so the tracker follows the live stream and not only stored reads.
                bool stableA = stabilityA.Put(readA);
                InclinometricReadTemplate.ReadA = FormatReadA(readA);
                InclinometricReadTemplate.ChecksumA = ChecksumA();
                InclinometricReadTemplate.StabilityA = stableA;
                //
                // Read A channel.

                bool stableB = true;
                // Channel B is read only for non-spiralometric runs whose second channel has a
                // non-zero unit value. Otherwise stableB stays true, so it never holds back the
                // Read caption.
                if (
                    test.Status.CurrentRun != InclinometricTest.RUN.SPIRALOMETRIC_DOWN
                    && test.Status.CurrentRun != InclinometricTest.RUN.SPIRALOMETRIC_UP
                    && device.Probe.Channels[1].Unit.Value != 0
                ) {
                    // Read B channel.
                    //
                    double readB = GetReadB();
                    stableB = stabilityB.Put(readB);
                    InclinometricReadTemplate.ReadB = FormatReadB(readB);
                    InclinometricReadTemplate.ChecksumB = ChecksumB();
                    InclinometricReadTemplate.StabilityB = stableB;
                    //
                    // Read B channel.
                }

                // Read T channel.
                //
                double readT = GetReadT();
                // Each out-of-range check below awaits its alert before moving on. Because
                // updatingRead stays set during the wait, notifications are skipped until the user
                // dismisses it.
                if (Settings.NotifySensorTemperature && !double.IsNaN(readT)) {
                    if (readT < Settings.SensorTemperatureMin || readT > Settings.SensorTemperatureMax) {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgSensorTemperatureWarning"), te.MyGetString("msgOk"));
                    }
                }
                InclinometricReadTemplate.Temperature = FormatReadT(readT);
                //
                // Read T channel.

                // Read H channel.
                //
                double readH = GetReadH();
                if (Settings.NotifySensorHumidity && !double.IsNaN(readH)) {
                    if (readH < Settings.SensorHumidityMin || readH > Settings.SensorHumidityMax) {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgSensorHuidityWarning"), te.MyGetString("msgOk"));
                    }
                }
                // No visualized.
                //
                // Read H channel.

                // Brain T sensor.
                //
                double brainT = device != null ? device.TemperatureValue : double.NaN;
                if (Settings.NotifyBrainTemperature && !double.IsNaN(brainT)) {
                    if (brainT < device.TemperatureMin || brainT > device.TemperatureMax) {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainTemperatureWarning"), te.MyGetString("msgOk"));
                    }
                }
                // No visualized.
                //
                // Brain T sensor.

                // Brain H sensor.
                //
                double brainH = device != null ? device.HumidityValue : double.NaN;
                if (Settings.NotifyBrainHumidity && !double.IsNaN(brainH)) {
                    if (brainH < Settings.BrainHumidityMin || brainH > Settings.BrainHumidityMax) {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainHumidityWarning"), te.MyGetString("msgOk"));
                    }
                }
                // No visualized.
                //
                // Brain H sensor.

                // Brain Battery.
                //
                byte pBattery = device != null ? device.BatteryPValue : (byte)0;
                InclinometricReadTemplate.Battery = pBattery;
                // A zero percentage counts as no value, which includes the case of no device. Any
                // value from 1 to 24 raises the low-battery warning on every update.
                if (pBattery != 0 && pBattery < 25) {
                    await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainBatteryLow"), te.MyGetString("msgOk"));
                }
                //
                // Brain Battery.

                double countDawnSeconds = (DateTime.Now - Start).TotalSeconds;
                if (countDawnSeconds > TIMEOUT) {
                    string caption = stableA && stableB ? te.MyGetString("btnRead") : te.MyGetString("btnWait");
                    if (!bRead.Text.Equals(caption)) {
                        bRead.Text = caption;
                    }

                    if (buttons_color.GetIsButtonEnabled(bRead)) {
                        Color bkColor = stableA && stableB ? BUTTONS_COLOR.COLOR_STABLE : BUTTONS_COLOR.COLOR_INSTABLE;
                        if (bRead.BackgroundColor.ToString() != bkColor.ToString()) {
                            bRead.BackgroundColor = bkColor;
                        }
                    }
                }
            } finally {
                updatingRead = false;
            }
        }

        /// <summary>
        /// Copies the test state into the template: site, tube, run, references, depth, units and
        /// the depth meter. It then refreshes the live values. Back is enabled only after the first
        /// step of a run.
        /// </summary>
        void Update() {
            if (InclinometricReadTemplate == null)
                return;

            InclinometricReadTemplate.Site = site;
            InclinometricReadTemplate.Tube = tube;

            InclinometricReadTemplate.Run = test.Status.CurrentRun;

            InclinometricReadTemplate.ReferenceA = ReferenceA();
            InclinometricReadTemplate.ReferenceB = ReferenceB();

            InclinometricReadTemplate.Depth = Depth().ToString();

            buttons_color.SetIsButtonEnabled(bBack, test.Status.Step > 0);
            InclinometricReadTemplate.UnitA = UnitA();
            InclinometricReadTemplate.UnitB = UnitB();
            switch (test.DepthUnit) {
            case InclinometricTest.DEPTHUNIT.METER:
                InclinometricReadTemplate.UnitD = te.MyGetString("pMeters");
                break;
            case InclinometricTest.DEPTHUNIT.FEET:
                InclinometricReadTemplate.UnitD = te.MyGetString("pFeet");
                break;
            }

            // For each completed run, collects the depths it recorded and its position in
            // test.Runs. If the run is not in Runs, the position ends up equal to Runs.Length.
            List<DepthMeter.RUN_STEP> runsSteps = new List<DepthMeter.RUN_STEP>();
            foreach (InclinometricTest.RUN runDone in test.Status.RunDone) {
                List<double> stepsDone = new List<double>();
                foreach (InclinometricTest.READ singleRead in test.Read) {
                    if (singleRead.Run == runDone && !double.IsNaN(singleRead.Depth)) {
                        stepsDone.Add(singleRead.Depth);
                    }
                }
                ushort runPos = 0;
                foreach (InclinometricTest.RUN testRun in test.Runs) {
                    if (testRun == runDone) break;
                    ++runPos;
                }
                DepthMeter.RUN_STEP runStep = new DepthMeter.RUN_STEP(runPos, runDone.ToString(), test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD ? DepthMeter.MODE.BOTTOM : DepthMeter.MODE.TOP, stepsDone);
                runsSteps.Add(runStep);
            }
            // Index of the current run in test.Runs. The depth meter uses it to highlight the
            // active track.
            ushort currentRunPosition = 0;
            foreach (InclinometricTest.RUN testRun in test.Runs) {
                if (testRun == test.Status.CurrentRun) break;
                ++currentRunPosition;
            }
            InclinometricReadTemplate.SetDeepthMeter(currentRunPosition, Depth(), runsSteps);
            string tsymbols = "°C";
            switch (Settings.TemperatureMode) {
            case Settings.TEMPERATURE_MODE.CELSIUS:
                tsymbols = "°C";
                break;

            case Settings.TEMPERATURE_MODE.FAHRENHEIT:
                tsymbols = "°F";
                break;
            }
            InclinometricReadTemplate.UnitT = tsymbols;

            UpdateRead();
        }

        /// <summary>
        /// Returns the runs of test.Runs that are not yet in RunDone, in their original order. It
        /// is empty once every run is done.
        /// </summary>
        InclinometricTest.RUN[] getNextRuns() {
            List<InclinometricTest.RUN> remainingRuns = new List<InclinometricTest.RUN>();
            foreach (InclinometricTest.RUN run in test.Runs) {
                int j = 0;
                for (; j < test.Status.RunDone.Count; ++j) {
                    if (test.Status.RunDone[j] == run)
                        break;
                }
                if (j == test.Status.RunDone.Count)
                    remainingRuns.Add(run);
            }

            return remainingRuns.ToArray();
        }

        /// <summary>
        /// Opens run selection as a modal page. The choice comes back through Run_Selected, and
        /// while that page is open its static running flag blocks reads here.
        /// </summary>
        async void selectNextRun(InclinometricTest.RUN[] remainingRuns) {
            pageInclinometricReadRunSelection select = new pageInclinometricReadRunSelection(remainingRuns);
            select.Selected += Run_Selected;
            await Navigation.PushModalAsync(select);
        }

        /// <summary>
        /// Stores one reading at the current depth, advances the step, and signals with vibration
        /// and sound. It returns false only when this reading completed the last remaining run.
        /// </summary>
        bool Next() {
            double depth = Depth();

            InclinometricTest.READ read = new InclinometricTest.READ();
            read.Run = test.Status.CurrentRun;
            read.Direction = test.Direction;
            read.Depth = depth;

            // Spiralometric reads store four values: channel A, temperature, humidity and voltage.
            // All other runs store five, with channel B second, and need both axes stable to be
            // marked STABLE.
            switch (read.Run) {
            case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
            case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                read.Status = stabilityA.isStable() ? InclinometricTest.READ.STATUS.STABLE : InclinometricTest.READ.STATUS.INSTABLE;
                read.Values = new double[4] { GetReadA(), GetReadT(), GetReadH(), GetReadV() };
                break;

            default:
                read.Status = stabilityA.isStable() && stabilityB.isStable() ? InclinometricTest.READ.STATUS.STABLE : InclinometricTest.READ.STATUS.INSTABLE;
                read.Values = new double[5] { GetReadA(), GetReadB(), GetReadT(), GetReadH(), GetReadV() };
                break;
            }

            test.Read.Add(read);
            test.Status.Step++;

            Plugin.Vibrate.Abstractions.IVibrate vibrator = Plugin.Vibrate.CrossVibrate.Current;
            vibrator.Vibration(TimeSpan.FromSeconds(1));

            player.Play();

            // The run ends when one more step would pass the tube length. For example, with Length
            // 10 and StepLength 0.5, the run ends when Step reaches 20, after 20 reads from depth
            // -0.5 to -10 for HEAD_TO_END.
            if (test.StepLength * (test.Status.Step + 1) > test.Length) {
                {
                    buttons_color.SetIsButtonEnabled(bRead, false);
                    buttons_color.SetIsButtonEnabled(bSave, true);
                    test.Status.RunDone.Add(test.Status.CurrentRun);
                    // With other runs left, Next still returns true. Save stays enabled so the
                    // user can pick the next run, and Read stays disabled until one is chosen.
                    if(0 == getNextRuns().Length) {
                        bSave.Text = te.MyGetString("txtSave");
                        buttons_color.SetIsButtonEnabled(bSave, true);
                        return false;
                    }
                }
            } else {
                buttons_color.SetIsButtonEnabled(bSave, false);
                buttons_color.SetIsButtonEnabled(bBack, test.Status.Step == 0 ? false : true);
            }

            return true;
        }

        /// <summary>
        /// Undoes the last reading: it removes the newest entry in test.Read and steps back by one.
        /// It does nothing at step 0, so a finished run cannot be reopened through this method.
        /// </summary>
        bool Back() {
            if (test.Status.Step > 0) {
                if (test.Read.Count > 0) {
                    test.Read.RemoveAt(test.Read.Count - 1);
                }
                test.Status.Step--;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Handles the run-selection result. NONE finishes the test the same way as Save, but
        /// without storing device temperature, humidity or battery values.
        /// </summary>
        void Run_Selected(object sender, pageInclinometricReadRunSelection.InclinometricReadRunSelectedEventArgs e) {
            if (e.Run == InclinometricTest.RUN.NONE) {
                if (position != null) {
                    test.Latitude = position.Latitude;
                    test.Longitude = position.Longitude;
                }

                // The device is disconnected before the notes page opens, and clearing running
                // stops this page's timer on its next tick.
                BrainDevice.disconnectBrainDevice(device);

                pageInclinometricTestNote testNote = new pageInclinometricTestNote(site, tube, test, referenceTest);
                running = false;
                Navigation.PushAsync(testNote);
            } else {
                // A new run restarts the ten-minute wait from step 0, with the timer that counts it.
                Start = DateTime.Now;
                if (!timerOn) Timer();
                buttons_color.SetIsButtonEnabled(bSave, false);
                buttons_color.SetIsButtonEnabled(bRead, true);
                test.Status.CurrentRun = e.Run;
                test.Status.Step = 0;
                // The down runs force HEAD_TO_END and the up runs force END_TO_HEAD. Any other run
                // keeps the test's current direction.
                if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_DOWN || e.Run == InclinometricTest.RUN.TREX_DOWN) {
                    test.Direction = InclinometricTest.DIRECTION.HEAD_TO_END;
                }
                if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_UP || e.Run == InclinometricTest.RUN.TREX_UP) {
                    test.Direction = InclinometricTest.DIRECTION.END_TO_HEAD;
                }
                InclinometricReadTemplate.DepthView.Mode = test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD ? DepthMeter.MODE.BOTTOM : DepthMeter.MODE.TOP;

                Update();
            }
        }

        /// <summary>
        /// Also reached from the hardware button and the dispatcher, so the enable checks come
        /// first.
        /// </summary>
        void bRead_Clicked(object sender, EventArgs e) {
            if (!buttons_color.GetIsButtonEnabled(bRead))
                return;

            // Presses are ignored while run selection is open.
            if (pageInclinometricReadRunSelection.running) {
                return;
            }

            // A press during the ten-minute wait does not store anything. In DELAY mode it starts
            // timed reads now. Otherwise it moves Start back by TIMEOUT + 1 seconds, so the wait
            // counts as over on the next check.
            double countDawnSeconds = (DateTime.Now - Start).TotalSeconds;
            if (countDawnSeconds < TIMEOUT) {
                if (test.Status.DelayMode == InclinometricTest.STATUS.DELAY_MODE.DELAY) {
                    Start = DateTime.Now;
                    TimedRead = true;
                } else {
                    Start = DateTime.Now.AddSeconds(- TIMEOUT - 1.0);
                }
            } else {
                // After the wait, each press stores one reading and redraws. In DELAY mode, a
                // press while Start is less than ten minutes old restarts the delay countdown
                // instead.
                Next();

                Update();
            }
        }

        /// <summary>
        /// After a successful Back, Read is shown as unstable and enabled again, and Save is
        /// disabled, because the run is no longer complete.
        /// </summary>
        void bBack_Clicked(object sender, EventArgs e) {
            if (Back()) {
                if (bRead.BackgroundColor != BUTTONS_COLOR.COLOR_INSTABLE) {
                    bRead.BackgroundColor = BUTTONS_COLOR.COLOR_INSTABLE;
                }
                if (buttons_color.GetIsButtonEnabled(bRead) == false) {
                    buttons_color.SetIsButtonEnabled(bRead, true);
                }
                if (buttons_color.GetIsButtonEnabled(bSave) == true) {
                    buttons_color.SetIsButtonEnabled(bSave, false);
                }
            }

            Update();
        }

        /// <summary>
        /// Opens the readings browser. Clearing running stops the timer, and OnAppearing restarts
        /// it when this page is shown again.
        /// </summary>
        async void bData_Clicked(object sender, EventArgs e) {
            tpBrowseReadings inclinometricDataBrowse = new tpBrowseReadings(site, tube, test, referenceTest);
            running = false;
            await Navigation.PushAsync(inclinometricDataBrowse);
        }

        /// <summary>
        /// While runs remain, Save offers them for selection. Only when none remain does it store
        /// location and device state in the test, disconnect, and move on to the notes page.
        /// </summary>
        void bSave_Clicked(object sender, EventArgs e) {
            InclinometricTest.RUN[] nextRuns = getNextRuns();
            if(nextRuns.Length > 0) {
                selectNextRun(nextRuns);
                return;
            }

            if (position != null) {
                test.Latitude = position.Latitude;
                test.Longitude = position.Longitude;
            }

            test.Brain.Temperature = device.TemperatureValue;
            test.Brain.Humidity = device.HumidityValue;
            test.Brain.BatteryValue = device.BatteryValue;
            test.Brain.ProbeSupplyValue = device.ProbeSupplyValue;

            BrainDevice.disconnectBrainDevice(device);

            pageInclinometricTestNote testNote = new pageInclinometricTestNote(site, tube, test, referenceTest);
            running = false;
            Navigation.PushAsync(testNote);
        }

        /// <summary>
        /// Break asks whether to keep the partial test. Yes continues to the notes page with what
        /// has been read, No disconnects and returns to the root page, and a null result does
        /// nothing.
        /// </summary>
        async void bBreak_Clicked(object sender, EventArgs e) {
            string actionSheetResult = await DisplayActionSheet(
                te.MyGetString("msgBreak"),
                te.MyGetString("msgCancel"),
                null,
                te.MyGetString("msgYes"),
                te.MyGetString("msgNo")
            );
            if (actionSheetResult == null) {
                return;
            }

            if (actionSheetResult.Equals(te.MyGetString("msgYes"))) {
                if (position != null) {
                    test.Latitude = position.Latitude;
                    test.Longitude = position.Longitude;
                }

                BrainDevice.disconnectBrainDevice(device);

                pageInclinometricTestNote testNote = new pageInclinometricTestNote(site, tube, test, referenceTest);
                running = false;
                await Navigation.PushAsync(testNote);
                return;
            }

            if (actionSheetResult.Equals(te.MyGetString("msgNo"))) {
                running = false;

                BrainDevice.disconnectBrainDevice(device);

                await Navigation.PopToRootAsync();
            }
        }
    }
}
