/*
 * Runs one probe reading session on a Xamarin.Forms page: it waits out a TIMEOUT-second settling
 * period, then shows live readings and steps through the configured runs one depth at a time. The
 * device's readings notification drives UpdateRead, which refreshes the labels and raises range
 * alerts. After the wait, UpdateRead feeds the values to the nested RING state machine, which
 * decides whether bRead may take a reading. A one-second timer draws the countdown and warns when
 * notifications stop. Each accepted read appends a READ to test.Read and advances
 * test.Status.Step; when the next step no longer fits in test.Length, the run goes into RunDone
 * and either a run selection page opens or saving becomes possible. Static running,
 * lastTimeDataReceived and lostMessageShown are shared with the timer and the notification
 * handler, and the dv* fields carry state to the depth sketch.
 */
namespace Brain
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    using Plugin.Geolocator;
    using Plugin.Geolocator.Abstractions;
    using Plugin.SimpleAudioPlayer.Abstractions;
    using Plugin.Media;
    using Plugin.Media.Abstractions;
    using SkiaSharp.Views.Forms;

    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageInclinometricReadTREX : ContentPage
    {

        /// <summary>
        /// Seconds without a readings notification after which the timer shows the probe-lost
        /// alert, once per loss.
        /// </summary>
        readonly int LOST_SECONDS = 5;
        /// <summary>
        /// Static, so it is shared by every instance of the page. Leaving for the save, browse or
        /// break paths clears it, which makes the timer callback return false and stop; Init and
        /// OnAppearing set it again.
        /// </summary>
        public static bool running;
        private string site;
        private string tube;
        /// <summary>
        /// When this is 1, Next ends the session after the first finished run instead of offering
        /// the remaining runs. Init sets 2 as the default.
        /// </summary>
        private int runMode;
        private InclinometricTest test;
        private InclinometricTest referenceTest;
        /// <summary>
        /// Built only by the parameterised constructor; while it is null, the paint handler draws
        /// nothing.
        /// </summary>
        private DepthMeter depthView;

        private BrainDevice device;
        private Plugin.Geolocator.Abstractions.Position position;

        private TranslateExtension te;

        /// <summary>
        /// Values cycled by the tap handlers and passed to Unit.Format for the A, B and mm
        /// channels.
        /// </summary>
        int lessDecimalsA;
        int lessDecimalsB;
        int lessDecimalsmm;

        BUTTONS_COLOR buttons_color;

        RING ring;

        ISimpleAudioPlayer player;

        /// <summary>
        /// Settling wait in seconds, 30 minutes.
        /// </summary>
        const int TIMEOUT = 1800;

        /// <summary>
        /// Leaves test, device and depthView unset, so OnAppearing starts no timer and the sketch
        /// stays blank.
        /// </summary>
        public pageInclinometricReadTREX()
        {
            InitializeComponent();
            // Marks the start of the settling wait, which both the timer countdown and UpdateRead
            // measure from; bRead_Clicked moves it back to skip the wait.
            this.Start = DateTime.Now;
            lDepth.FontSize = lDepth.FontSize * 0.8;
            // Init must run before the assignments below because it resets site, tube, test,
            // device and runMode to defaults; calling it afterwards would wipe the caller's
            // values.
            Init();
        }

        public pageInclinometricReadTREX(BrainDevice device, string site, string tube, int runMode, InclinometricTest test, InclinometricTest.RUN firstRun, InclinometricTest referenceTest)
        {
            InitializeComponent();
            this.Start = DateTime.Now;
            lDepth.FontSize = lDepth.FontSize * 0.8;
            Init();

            this.device = device;
            this.site = site;
            this.tube = tube;
            this.runMode = runMode;
            this.test = test;
            this.referenceTest = referenceTest;

            // Sets the chosen run before Update reads it for the title and the sketch index.
            if (test != null && test.Status != null)
            {
                test.Status.CurrentRun = firstRun;
            }

            // END_TO_HEAD fills from the bottom and HEAD_TO_END from the top. Run_Selected applies
            // the same mapping when the direction changes.
            depthView = new DepthMeter(
                test.Direction==InclinometricTest.DIRECTION.END_TO_HEAD 
                ? DepthMeter.MODE.BOTTOM 
                : DepthMeter.MODE.TOP,
                test.DepthUnit == InclinometricTest.DEPTHUNIT.FEET
                ? DepthMeter.UNIT.FEET
                : DepthMeter.UNIT.METER,
                 0,
                 test.Length,
                 test.StepLength,
                 (ushort) test.Runs.Length);
            // Fills the labels and sketch data from test.Status and then calls UpdateRead, which
            // returns early until the wait alert has been acknowledged.
            Update();
            if (device != null)
            {
                // From here on, each readings notification refreshes lastTimeDataReceived and
                // schedules UpdateRead on the UI thread.
                device.Notify += new BrainDevice.NotifyHandler(Device_Notify);
            }

            // The read label is scaled to twice the Large size on phones and three times on other
            // idioms.
            double factor = Device.Idiom == TargetIdiom.Phone ? 2 : 3;
            
            lRead.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * factor;
            
            //Button
            buttons_color.SetIsButtonEnabled(bSave, false);
            // Save stays disabled until Next reports that no further run remains; back stays
            // disabled until the first read is taken.
            buttons_color.SetIsButtonEnabled(bBack, false);
        }

        /// <summary>
        /// Resets every piece of session state to a default; the constructors call it right after
        /// InitializeComponent.
        /// </summary>
        private void Init()
        {
            // Set ten minutes in the past so the 120-second spacing in UpdateRead does not hold
            // back the first low-battery alert.
            lastBatteryLow = DateTime.Now.AddMinutes(-10);
            // With MaxValue, DateTime.Now minus this value is negative, so the probe-lost check in
            // the timer cannot fire before the first notification arrives.
            lastTimeDataReceived = DateTime.MaxValue;
            lostMessageShown = false;
            running = true;
            te = new TranslateExtension();
            // RING's status field starts at its default value, SEEKING, because its own Init is
            // not called by the constructor.
            ring = new RING(te, new Stability(Brain.Helpers.Settings.NotifyMeasureStability, 40, Brain.Helpers.Settings.MeasureStabilityTREX, Brain.Helpers.Settings.MeasureStabilityReadingsTREX));
            position = null;
            site = string.Empty;
            tube = string.Empty;
            runMode = 2;
            test = null;
            referenceTest = null;
            device = null;
            dvRun = 0;
            dvDepth = double.NaN;
            dvRunsStep = null;

            // Location is fetched only where the plugin is supported and available; the call is
            // not awaited, so position fills in later.
            if ((CrossGeolocator.IsSupported) && (CrossGeolocator.Current.IsGeolocationAvailable))
            {
                GetCurrentLocation();
            }

            // Needs the page content created by InitializeComponent, which is why it comes at the
            // end of Init.
            buttons_color = new BUTTONS_COLOR(Content);
        }

        /// <summary>
        /// Runs as async void alongside page start-up. Any exception is swallowed and leaves
        /// position null, in which case bSave_Clicked stores no coordinates.
        /// </summary>
        private async void GetCurrentLocation()
        {
            try
            {
                var locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 1000;

                // A cached fix is used as is and ends the lookup early.
                position = await locator.GetLastKnownLocationAsync();

                if (position != null)
                {
                    //got a cahced position, so let's use it.
                    return;
                }

                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                {
                    //not available or enabled
                    return;
                }

                // Asks for a fresh fix with a 20-second timeout, no cancellation token and heading
                // included.
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);

            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the embedded resource name for the platform's assembly folder, for example
        /// "ring-sound.mp3" on Android becomes "Brain.Droid.ring-sound.mp3".
        /// </summary>
        private string GetResFileName(string resFile)
        {
            string s;

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    s = "Droid";
                    break;

                case Device.iOS:
                    s = "iOS";
                    break;

                case Device.UWP:
                    s = "UWP";
                    break;

                default:
                    s = "Unknown";
                    break;
            }

            resFile = "Brain." + s + "." + resFile;
            return resFile;
        }

        /// <summary>
        /// One-second UI timer. After the wait ends it keeps running only to watch for probe loss,
        /// until the page is left; OnAppearing starts it again.
        /// </summary>
        private void Timer()
        {
            // Lets OnAppearing tell that a timer is already running, so it does not start a second
            // one.
            timerOn = true;
            Device.StartTimer(TimeSpan.FromSeconds(1), () =>
            {
                // Returning false ends Device.StartTimer; timerOn is cleared so the next
                // OnAppearing restarts the timer.
                if (!running)
                {
                    timerOn = false;
                    return false;
                }

                // Skips a tick while the previous one is still inside its body.
                if (servingTimer)
                    return true;

                try
                {
                    servingTimer = true;

                    // Not checked while UpdateRead is running. Returning here also pauses the
                    // countdown display while the probe is silent. For example, with the last
                    // notification at 10:00:00, a tick at 10:00:06 sees 6 > 5 seconds.
                    if ((DateTime.Now - lastTimeDataReceived).TotalSeconds > LOST_SECONDS && !updatingRead)
                    {
                        if (!lostMessageShown)
                        {
                            // The alert is discarded rather than awaited so the tick does not
                            // block; Device_Notify clears lostMessageShown, so a later loss alerts
                            // again.
                            _ = DisplayAlert(te.MyGetString("msgWarning"),
                                    te.MyGetString("msgProbeLost"),
                                    te.MyGetString("msgOk"));
                            lostMessageShown = true;
                        }

                        return true;
                    }

                    // Once the wait has ended, ticks only watch for probe loss.
                    if (timerStopped)
                        return true;

                    TimeSpan timeSpan;

                    // Remaining time is TIMEOUT minus elapsed, for example 95.4 s elapsed leaves
                    // 1704.6 s, shown as "28:24".
                    timeSpan = (DateTime.Now - Start);
                    timeSpan = TimeSpan.FromSeconds(TIMEOUT - timeSpan.TotalSeconds);
                    if (timeSpan.TotalSeconds <= 0)
                    {
                        // One call when the wait ends switches bRead from the countdown to the
                        // ring state without waiting for the next notification.
                        UpdateRead();
                        timerStopped = true;
                        return true;
                    }

                    string strTime = timeSpan.Minutes.ToString("00") + ":" + timeSpan.Seconds.ToString("00");

                    // Writes the text only when it changes, to avoid a redundant UI update every
                    // second.
                    if (!bRead.Text.Equals(strTime))
                    {
                        bRead.Text = strTime;
                    }

                    return true;
                }
                finally
                {
                    servingTimer = false;
                }
            });
        }

        /// <summary>
        /// On first display, the wait alert is awaited, then WaitAlertDisplayed is set and the
        /// timer starts; UpdateRead does nothing before that flag is set. Start is not reset here,
        /// so time spent in the alert counts toward the wait. Returning from a pushed page, where
        /// the cleared running flag stopped the timer, starts it again.
        /// </summary>
        protected override async void OnAppearing()
        {
            running = true;
            if (test !=null && !test.Status.WaitAlertDisplayed)
            {
                await DisplayAlert(te.MyGetString("msgWarning"),
                        te.MyGetString("msg30MWait"),
                        te.MyGetString("msgOk"));
                test.Status.WaitAlertDisplayed = true;
                Timer();
            }
            else if (test != null && !timerOn)
            {
                Timer();
            }

        }

        /// <summary>
        /// Returns the depth of the current step as a negative number, or NaN without a test.
        /// Example with StepLength 0.5 and Length 20: HEAD_TO_END step 0 gives (0+1)*0.5 = 0.5, so
        /// -0.5; END_TO_HEAD step 3 gives 20 - 1.5 = 18.5, so -18.5.
        /// </summary>
        private double Depth()
        {
            if (test == null)
                return double.NaN;

            double step = test.Status.Step;
            if (test.Direction == InclinometricTest.DIRECTION.HEAD_TO_END)
                step += 1;

            double depth = step * test.StepLength;

            if (test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD)
                depth = test.Length - depth;

            return -depth;
        }

        /// <summary>
        /// Shows the label of the first mm channel in brackets, or an empty string when there is no
        /// such channel or no device.
        /// </summary>
        private string Unit()
        {
            if (device == null || device.Probe.Channels == null)
                return string.Empty;

            int i = device.Probe.GetChannel4Unit("mm");
            if (i < 0)
                return string.Empty;

            return "[" + device.Probe.Channels[i].Unit.Label + "]";
        }

        /// <summary>
        /// Rebuilds title, depth, back button, reference value, sketch data and temperature unit
        /// from test.Status, then refreshes the readings; needs test to be set.
        /// </summary>
        private void Update()
        {
            lTitle.Text = site + " - " + tube + " - " + InclinometricTest.RunName(test.Status.CurrentRun);

            lDeep.Text = Depth().ToString();
            switch (test.DepthUnit)
            {
                case InclinometricTest.DEPTHUNIT.METER:
                    lDeepUnit.Text = te.MyGetString("pMeters");
                    break;
                case InclinometricTest.DEPTHUNIT.FEET:
                    lDeepUnit.Text = te.MyGetString("pFeet");
                    break;
            }

            // A finished run takes no undo.
            buttons_color.SetIsButtonEnabled(bBack, test.Status.Step > 0 && !test.Status.RunDone.Contains(test.Status.CurrentRun));

            lUnit.Text = Unit();
            lRef.Text = Reference();

            // Gives the sketch one entry per finished run, holding the depths of that run's reads;
            // reads with NaN depth are skipped.
            List < DepthMeter.RUN_STEP > runsStep= new List<DepthMeter.RUN_STEP>();
            foreach ( InclinometricTest.RUN r in test.Status.RunDone)
            {
                List<double> steps = new List<double>();
                foreach(InclinometricTest.READ read in test.Read)
                {
                    if(read.Run == r && !double.IsNaN(read.Depth))
                    {
                        steps.Add(read.Depth);
                    }
                }

                // The run's position in test.Runs; if the run is not in that array, the index ends
                // at Runs.Length.
                ushort index = 0;
                foreach(InclinometricTest.RUN testRun in test.Runs)
                {
                    if (testRun == r)
                        break;
                    index++;
                }

                // Every finished run is drawn in the mode of the current direction, not the
                // direction it was read in.
                DepthMeter.RUN_STEP run_Step = new DepthMeter.RUN_STEP(index, 
                    r.ToString(),
                    test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD
                        ? DepthMeter.MODE.BOTTOM
                        : DepthMeter.MODE.TOP,
                    steps);
                runsStep.Add(run_Step);
            }

            ushort r_index = 0;
            foreach (InclinometricTest.RUN r in test.Runs)
            {
                if (r == test.Status.CurrentRun)
                    break;
                r_index++;
            }
            // The sketch state is read by SKCanvasView_PaintSurface, and InvalidateSurface below
            // makes it repaint.
            dvRun = r_index;
            dvDepth = Depth();
            dvRunsStep = runsStep;
            dmSketch.InvalidateSurface();

            // The label follows the same setting that FormatReadT uses to convert the value.
            string unit = "°C";
            if (Brain.Helpers.Settings.TemperatureMode == Brain.Helpers.Settings.TEMPERATURE_MODE.FAHRENHEIT)
            {
                unit = "°F";
            }
            
            lTemperatureUnit.Text = unit;

            UpdateRead();
        }


        /// <summary>
        /// Returns the runs of test.Runs, in that order, that are not yet in RunDone. For example,
        /// Runs [A, B, C] with RunDone [B] gives [A, C].
        /// </summary>
        InclinometricTest.RUN[] getNextRuns()
        {
            List<InclinometricTest.RUN> RunsTodo = new List<InclinometricTest.RUN>();
            for (int i = 0; i < test.Runs.Length; ++i)
            {
                int j;
                for (j = 0; j < test.Status.RunDone.Count; ++j)
                {
                    if (test.Status.RunDone[j] == test.Runs[i])
                        break;
                }

                if (j == test.Status.RunDone.Count)
                {
                    RunsTodo.Add(test.Runs[i]);
                }
            }

            return RunsTodo.ToArray();
        }

        // last param = available runs
        private async void selectNextRun(InclinometricTest.RUN[] remainingRuns)
        {
            pageInclinometricReadRunSelection pirt = new pageInclinometricReadRunSelection(remainingRuns);
            pirt.Selected += new pageInclinometricReadRunSelection.InclinometricReadRunSelectedHandler(Run_Selected);
            await Navigation.PushModalAsync(pirt);
        }
        
        /// <summary>
        /// Picking "save and exit" (NONE) in the selection page goes straight to save. Any other run starts again at
        /// step 0.
        /// </summary>
        private void Run_Selected(object sender, pageInclinometricReadRunSelection.InclinometricReadRunSelectedEventArgs e)
        {
            if (e.Run == InclinometricTest.RUN.NONE)
            {
                bSave_Clicked(null, null);
                return;
            }
            // The new run starts again at step 0.
            test.Status.CurrentRun = e.Run;
            test.Status.Step = 0;

            // Down runs read from head to end and up runs the other way; any other run keeps the
            // previous direction.
            if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_DOWN || e.Run == InclinometricTest.RUN.TREX_DOWN )
                test.Direction = InclinometricTest.DIRECTION.HEAD_TO_END;

            if (e.Run == InclinometricTest.RUN.SPIRALOMETRIC_UP || e.Run == InclinometricTest.RUN.TREX_UP )
                test.Direction = InclinometricTest.DIRECTION.END_TO_HEAD;

            // The same DepthMeter is reused, so only its fill mode changes.
            depthView.Mode = test.Direction == InclinometricTest.DIRECTION.END_TO_HEAD ? DepthMeter.MODE.BOTTOM : DepthMeter.MODE.TOP;
            Console.WriteLine(depthView.Mode);
            Update();
        }

        /// <summary>
        /// Sets the same sketch state that Update sets and requests a repaint.
        /// </summary>
        public void SetDeepthMeter(ushort dvRun, double dvDepth, List<DepthMeter.RUN_STEP> dvRunsStep = null)
        {
            this.dvRun = dvRun;
            this.dvDepth = dvDepth;
            this.dvRunsStep = dvRunsStep;
            dmSketch.InvalidateSurface();
        }

        /// <summary>
        /// Nothing is drawn until Update has given dvDepth a number, since Init leaves it NaN.
        /// </summary>
        void SKCanvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            if (depthView == null || double.IsNaN(dvDepth))
                return;

            Console.WriteLine(depthView.Mode);
            depthView.Draw(e, dvRun, dvDepth, dvRunsStep);
        }

        /// <summary>
        /// Finds the first reference read with the same run and a depth equal to Depth() under ==,
        /// so depths must match exactly. Values[0] is the mm reading, as Next stores values in the
        /// order mm, mV A, mV B, temperature, humidity, voltage.
        /// </summary>
        private string Reference()
        {
            if (referenceTest == null)
                return string.Empty;

            foreach (InclinometricTest.READ referenceRead in referenceTest.Read)
            {
                if (test.Status.CurrentRun == referenceRead.Run && referenceRead.Depth == Depth())
                {
                    return referenceRead.Values[0].ToString();
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Reads the first mV channel; the second one is read with occurrence index 1 in
        /// GetReadmVB.
        /// </summary>
        private double GetReadmVA()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

            return device.Probe.GetRead4Unit("mV", 0);
        }

        /// <summary>
        /// Formats with that channel's own unit and amplitude, less lessDecimalsA decimals; empty
        /// when the channel is missing.
        /// </summary>
        private string FormatReadmVA(double v)
        {
            if (device == null || device.Probe.Channels == null)
                return string.Empty;

            int index = device.Probe.GetChannel4Unit("mV", 0);
            if (index < 0)
                return string.Empty;

            return device.Probe.Channels[index].Unit.Format(v, device.Probe.Channels[index].Amplitude, lessDecimalsA);
        }

        private double GetReadmVB()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

            return device.Probe.GetRead4Unit("mV", 1);
        }

        private string FormatReadmVB(double v)
        {
            if (device == null || device.Probe.Channels == null)
                return string.Empty;

            int index = device.Probe.GetChannel4Unit("mV", 1);
            if (index < 0)
                return string.Empty;

            return device.Probe.Channels[index].Unit.Format(v, device.Probe.Channels[index].Amplitude, lessDecimalsB);  
        }

        private double GetReadmm()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

             return device.Probe.GetRead4Unit("mm", 0);
        }

        private string FormatReadmm(double v)
        {
            if (device == null || device.Probe.Channels == null)
                return string.Empty;

            int index = device.Probe.GetChannel4Unit("mm", 0);
            if (index < 0)
                return string.Empty;

            return device.Probe.Channels[index].Unit.Format(v, device.Probe.Channels[index].Amplitude, lessDecimalsmm);
        }


        private double GetReadT()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

            return device.Probe.GetRead4Unit("°C");
        }

        /// <summary>
        /// The value is converted only for display here; the sensor range check in UpdateRead uses
        /// the unconverted reading.
        /// </summary>
        private string FormatReadT(double v)
        {
            if (device == null || device.Probe.Channels == null)
                return string.Empty;

            int index = device.Probe.GetChannel4Unit("°C");
            if (index < 0)
                return string.Empty;

            if (Brain.Helpers.Settings.TemperatureMode == Brain.Helpers.Settings.TEMPERATURE_MODE.FAHRENHEIT)
            {
                // Celsius to Fahrenheit, for example 25 becomes 77.
                v = (v * 1.8) + 32;
            }

            // Formatted with a fixed amplitude argument and no decimals removed.
            return device.Probe.Channels[index].Unit.Format(v, 20000, 0);
        }

        private double GetReadH()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

            return device.Probe.GetRead4Unit("%/RH");
        }

        /// <summary>
        /// A channel whose Index is 14 takes priority over a lookup by the "Volt" unit.
        /// </summary>
        private double GetReadV()
        {
            if (device == null || device.Probe.Channels == null)
                return double.NaN;

            foreach (var channel in device.Probe.Channels)
                if (channel.Index == 14)
                    return channel.Value;

            return device.Probe.GetRead4Unit("Volt");
        }

        /// <summary>
        /// Picks one of four icons by percentage band: below 25, below 50, below 75, and the rest;
        /// for example 60 shows ic_battery_2.
        /// </summary>
        public byte Battery
        {
            set
            {
                if (value < 25)
                {
                    if (!iBattery.Source.Equals("ic_battery_0.png"))
                    {
                        iBattery.Source = "ic_battery_0.png";
                    }
                }
                else if (value < 50)
                {
                    if (!iBattery.Source.Equals("ic_battery_1.png"))
                    {
                        iBattery.Source = "ic_battery_1.png";
                    }
                }
                else if (value < 75)
                {
                    if (!iBattery.Source.Equals("ic_battery_2.png"))
                    {
                        iBattery.Source = "ic_battery_2.png";
                    }
                }
                else
                {
                    if (!iBattery.Source.Equals("ic_battery_3.png"))
                    {
                        iBattery.Source = "ic_battery_3.png";
                    }
                }
            }
        }


        /// <summary>
        /// Static, like running, so these survive the page being rebuilt and are shared with
        /// Device_Notify.
        /// </summary>
        static DateTime lastTimeDataReceived;
        static bool lostMessageShown;

        /// <summary>
        /// Start of the settling wait. servingTimer guards against overlapping ticks, timerStopped
        /// marks the end of the countdown, and timerOn records that a timer is running.
        /// </summary>
        DateTime Start;
        bool servingTimer;
        bool timerStopped;
        bool timerOn;

        /// <summary>
        /// Sketch state: current run index, current depth and the finished runs' depths.
        /// </summary>
        ushort dvRun;
        double dvDepth;
        List<DepthMeter.RUN_STEP> dvRunsStep;

        /// <summary>
        /// Stays true across awaited alerts in UpdateRead, so notifications arriving meanwhile are
        /// dropped and the timer's lost check is skipped.
        /// </summary>
        bool updatingRead;

        /// <summary>
        /// Refreshes the values and alerts on every call; after the wait, it also advances the ring
        /// state and sets bRead's enabled state, colour and text.
        /// </summary>
        private async void UpdateRead()
        {
            // Does nothing until the wait alert has been acknowledged.
            if (updatingRead || !test.Status.WaitAlertDisplayed)
                return;

            try
            {
                updatingRead = true;
                double mVA = GetReadmVA();
                double mVB = GetReadmVB();
                double mm = GetReadmm();

                lmVA.Text = FormatReadmVA(mVA);
                lmVB.Text = FormatReadmVB(mVB);
                lRead.Text = FormatReadmm(mm);

                double tempP = GetReadT();

                // The range checks repeat on every notification while a value stays out of range,
                // and each alert is awaited before the next check.
                if (Brain.Helpers.Settings.NotifySensorTemperature && !double.IsNaN(tempP) )
                {
                    if (tempP < Brain.Helpers.Settings.SensorTemperatureMin || tempP > Brain.Helpers.Settings.SensorTemperatureMax)
                    {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgSensorTemperatureWarning"), te.MyGetString("msgOk"));
                    }
                }

                lTemperature.Text = FormatReadT(tempP);

                double hP = GetReadH();
                if (Brain.Helpers.Settings.NotifySensorHumidity && !double.IsNaN(hP))
                {
                    if (hP < Brain.Helpers.Settings.SensorHumidityMin || hP > Brain.Helpers.Settings.SensorHumidityMax)
                    {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgSensorHuidityWarning"), te.MyGetString("msgOk"));
                    }
                }

                double temp = device != null ? device.TemperatureValue : double.NaN;
                if (Brain.Helpers.Settings.NotifyBrainTemperature && !double.IsNaN(temp))
                {
                    if (temp < device.TemperatureMin || temp > device.TemperatureMax)
                    {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainTemperatureWarning"), te.MyGetString("msgOk"));
                    }
                }

                double h = device != null ? device.HumidityValue : double.NaN;
                if (Brain.Helpers.Settings.NotifyBrainHumidity && !double.IsNaN(h))
                {
                    if (h < Brain.Helpers.Settings.BrainHumidityMin || h > Brain.Helpers.Settings.BrainHumidityMax)
                    {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainHumidityWarning"), te.MyGetString("msgOk"));
                    }
                }

                // Zero when there is no device, and a zero reading never raises the low-battery
                // alert.
                byte bat = device != null ? device.BatteryPValue : (byte)0;
                Battery = bat;

                if(bat != 0 && bat < 25)
                {
                    // Shows the low-battery alert at most once every 120 seconds.
                    if((DateTime.Now - lastBatteryLow).TotalSeconds > 120)
                    {
                        await DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgBrainBatteryLow"), te.MyGetString("msgOk"));
                        lastBatteryLow = DateTime.Now;
                    }
                }


                // During the wait the ring is not evaluated, and bRead keeps the countdown text
                // set by the timer.
                if ((DateTime.Now - Start).TotalSeconds < TIMEOUT)
                    return;

                // Each call also adds the mm value to the stability window, so each notification
                // after the wait adds one sample.
                RING.STATUS s = ring.Status(mm, mVA, mVB);
                Xamarin.Forms.Color color = BUTTONS_COLOR.COLOR_DISABLED;
                // Checks that the next step still fits. With StepLength 0.5 and Length 20, step 39
                // gives 20 <= 20 and is allowed; step 40 gives 20.5 and the button turns off.
                if (((test.StepLength * (test.Status.Step + 1))) <= test.Length)
                {
                    switch (s)
                    {
                        case RING.STATUS.FOUND: color = BUTTONS_COLOR.COLOR_INSTABLE; break;
                        case RING.STATUS.STABLE: color = BUTTONS_COLOR.COLOR_STABLE; break;
                    }
                }

                // Only FOUND and STABLE allow a read; SEEKING and WAITING_OUT do not.
                buttons_color.SetIsButtonEnabled(bRead, (s == RING.STATUS.STABLE || s == RING.STATUS.FOUND) && ((test.StepLength * (test.Status.Step + 1))) <= test.Length);
                
                if (bRead.BackgroundColor.ToString() != color.ToString())
                {
                    bRead.BackgroundColor = color;
                }

                if ((test.StepLength * (test.Status.Step + 1)) <= test.Length)
                {
                    if (!bRead.Text.Equals(ring.RingReadString(s)))
                    {
                        bRead.Text = ring.RingReadString(s);
                    }

                    // FOUND and STABLE share the same status text, so going from STABLE back to
                    // FOUND changes no text and plays no sound; the alert fires on the way in from
                    // SEEKING or WAITING_OUT.
                    if (!lRingStatus.Text.Equals(ring.RingStatusString(s)))
                    {
                        if (s == RING.STATUS.FOUND)
                        {
                            try
                            {
                                var vibrator = Plugin.Vibrate.CrossVibrate.Current;
                                vibrator.Vibration(TimeSpan.FromMilliseconds(500));
                                vibrator.Vibration(TimeSpan.FromMilliseconds(500));

                                Assembly assembly = typeof(App).GetTypeInfo().Assembly;
                                // Playback failures, such as a missing resource stream, are
                                // swallowed so they cannot stop the display update.
                                Stream audioStream = assembly.GetManifestResourceStream(GetResFileName("ring-sound.mp3"));
                                player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
                                player.Load(audioStream);
                                player.Play();
                            }
                            catch (Exception e)
                            {
                            }
                        
                        }

                        lRingStatus.Text = ring.RingStatusString(s);
                    }
                }
                else
                {
                    // With no step left, the read button and ring status are blanked.
                    if (!bRead.Text.Equals(string.Empty))
                    {
                        bRead.Text = string.Empty;
                    }

                    if (!lRingStatus.Text.Equals(string.Empty))
                    {
                        lRingStatus.Text = string.Empty;
                    }
                }

                // The read label uses the same colour as the button.
                if(lRead.TextColor.ToString() != color.ToString())
                {
                    lRead.TextColor = color;
                }

            }
            finally
            {
                updatingRead = false;
            }
        }

        private DateTime lastBatteryLow;
        
        /// <summary>
        /// Only the readings characteristic counts as a sign of life. The timestamp is updated here
        /// and the UI work is sent to the main thread.
        /// </summary>
        private void Device_Notify(object sender, BrainDevice.NotifyEventArgs e)
        {
            if (e.Characteristic.Equals(BrainDevice.BRAIN_UUID_READINGS_CHAR))
            {
                lastTimeDataReceived = DateTime.Now;
                lostMessageShown = false;
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateRead();
                });
            }
        }


        /// <summary>
        /// Removes the last READ in test.Read, whichever run it belongs to, and steps back one; it
        /// returns false at step 0.
        /// </summary>
        bool Back()
        {
            if(test.Status.Step > 0)
            {
                if (test.Read.Count > 0)
                {
                    test.Read.RemoveAt(test.Read.Count - 1);
                }

                test.Status.Step--;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Records the current step with the ring's last computed state, without adding a new
        /// sample, and then advances the step. It returns false when the session has no further run
        /// to take.
        /// </summary>
        bool Next()
        {
            InclinometricTest.READ read = new InclinometricTest.READ();
            read.Run = test.Status.CurrentRun;
            read.Direction = test.Direction;
            read.Depth = Depth();
            read.Status = ring.Status()==RING.STATUS.STABLE ? InclinometricTest.READ.STATUS.STABLE : InclinometricTest.READ.STATUS.INSTABLE;
            // This order is what Reference relies on when it reads Values[0] as the mm value.
            read.Values = new double[] { GetReadmm(), GetReadmVA(), GetReadmVB(), GetReadT(), GetReadH(), GetReadV() };

            test.Read.Add(read);

            test.Status.Step++;

            var vibrator=Plugin.Vibrate.CrossVibrate.Current;
            vibrator.Vibration(TimeSpan.FromSeconds(1));

            try
            {
                Assembly assembly = typeof(App).GetTypeInfo().Assembly;
                // Failures while loading or playing the sound are swallowed, so the read is still
                // recorded.
                Stream audioStream = assembly.GetManifestResourceStream(GetResFileName("Bing-sound.mp3"));
                player = Plugin.SimpleAudioPlayer.CrossSimpleAudioPlayer.Current;
                player.Load(audioStream);
                player.Play();
            }
            catch(Exception e)
            {

            }


            // Completes the run once the next step would go past the length. With Length 20 and
            // StepLength 0.5, step 40 gives 20.5 > 20, after 40 reads at depths 0.5 to 20.
            if ((test.StepLength * (test.Status.Step + 1)) > test.Length)
            {

                test.Status.RunDone.Add(test.Status.CurrentRun);
                if (runMode == 1)
                {
                    return false;
                }

                InclinometricTest.RUN[] nextRuns = getNextRuns();

                // Remaining runs open the selection page. Back is disabled because the finished
                // run takes no undo, and true is returned so the caller re-arms the ring.
                if (nextRuns.Length != 0)
                {
                    selectNextRun(nextRuns);
                    buttons_color.SetIsButtonEnabled(bBack, false);
                }
                else
                {
                    return false;
                }
            }
            else
            {
                buttons_color.SetIsButtonEnabled(bBack, true);
            }

            return true;
        }

        /// <summary>
        /// Tapping during the wait skips it: Start is moved to TIMEOUT + 1 seconds ago, so the next
        /// timer tick ends the countdown. No read is taken on that tap.
        /// </summary>
        private void bRead_Clicked(object sender, EventArgs e)
        {
            if ((DateTime.Now - Start).TotalSeconds < TIMEOUT)
            {
                this.Start = DateTime.Now.AddSeconds(-TIMEOUT - 1);
                UpdateRead();
                return;
            }

            // With no further run, reading is switched off and saving is switched on.
            if (Next() == false)
            {
                buttons_color.SetIsButtonEnabled(bRead, false);
                buttons_color.SetIsButtonEnabled(bSave, true);
                Update();
            }
            else
            {
                // WAITING_OUT keeps bRead disabled until both mV values leave the found window, so
                // the same ring cannot be read twice.
                ring.Read();
                Update();
            }
        }

        /// <summary>
        /// Copies the location, if one was found, and the device's condition into the test,
        /// disconnects the device and opens the note page. Clearing running stops the timer.
        /// </summary>
        private void bSave_Clicked(object sender, EventArgs e)
        {
            if (position != null)
            {
                test.Latitude = position.Latitude;
                test.Longitude = position.Longitude;
            }
            test.Brain.Temperature = device.TemperatureValue;
            test.Brain.Humidity = device.HumidityValue;
            test.Brain.BatteryValue = device.BatteryValue;
            test.Brain.ProbeSupplyValue = device.ProbeSupplyValue;

            BrainDevice.disconnectBrainDevice(device);

            pageInclinometricTestNote pitn = new pageInclinometricTestNote(site, tube, test, referenceTest);
            running = false;
            Navigation.PushAsync(pitn);
        }

        private void bBack_Clicked(object sender, EventArgs e)
        {
            Back();
            Update();
        }

        /// <summary>
        /// Clearing running stops the timer; OnAppearing restarts it on return.
        /// </summary>
        private void bData_Clicked(object sender, EventArgs e)
        {
            tpBrowseReadings tpbr = new tpBrowseReadings(site, tube, test, referenceTest);
            running = false;
            Navigation.PushAsync(tpbr);
        }

        /// <summary>
        /// Yes goes through the save path; No drops the session, disconnects the device and returns
        /// to the root page.
        /// </summary>
        private async void bBreak_Clicked(object sender, EventArgs e)
        {
            bool saveFirst = await DisplayAlert(te.MyGetString("msgWarning"),
                                                te.MyGetString("msgBreak"),
                                                te.MyGetString("msgYes"),
                                                te.MyGetString("msgNo"));

            if (saveFirst)
            {
                bSave_Clicked(null, null);
            }
            else
            {
                running = false;
                BrainDevice.disconnectBrainDevice(device);
                await Navigation.PopToRootAsync();
            }

        }

        /// <summary>
        /// Cycles the decimals removed from the mV A and B values through 0 to the unit's Decimals,
        /// for example 0, 1, 2, 0 when Decimals is 2.
        /// </summary>
        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (device == null || device.Probe.Channels == null)
                return;

            int i = device.Probe.GetChannel4Unit("mV");
            if(i != -1)
                lessDecimalsA = (lessDecimalsA + 1) % (device.Probe.Channels[i].Unit.Decimals+1);

            i = device.Probe.GetChannel4Unit("mV",1);
            if (i != -1)
                lessDecimalsB = (lessDecimalsB + 1) % (device.Probe.Channels[i].Unit.Decimals + 1);
        }

        /// <summary>
        /// Does the same for the mm value.
        /// </summary>
        private void TapGestureRecognizer_Tapped_1(object sender, EventArgs e)
        {
            if (device == null || device.Probe.Channels == null)
                return;


            int i = device.Probe.GetChannel4Unit("mm");
            if (i != -1)
                lessDecimalsmm = (lessDecimalsmm + 1) % (device.Probe.Channels[i].Unit.Decimals + 1);
        }

        /// <summary>
        /// Tracks the probe against a ring: SEEKING until both mV values are in the window, FOUND
        /// while they stay there, STABLE once the mm window is stable, and WAITING_OUT after a read
        /// until the probe leaves the window.
        /// </summary>
        private class RING
        {
            public enum STATUS { SEEKING, FOUND, STABLE, WAITING_OUT };

            private TranslateExtension te;
            private Stability stability;
            private STATUS status;

            void Init()
            {
                te = null;
                stability = null;
                status = STATUS.SEEKING;
            }


            public RING(TranslateExtension te, Stability stability)
            {
                this.te = te;
                this.stability = stability;
            }
            public void Read()
            {
                status = STATUS.WAITING_OUT;
            }

            public STATUS Status()
            {
                return status;
            }

            /// <summary>
            /// The window is strictly between 1000 and 9000 on both mV channels. From WAITING_OUT
            /// the only exit is SEEKING, so after a read the probe must first leave the ring.
            /// </summary>
            public STATUS Status(double mm, double mVa, double mVb)
            {
                stability.Put(mm);
                bool found = mVa > 1000 && mVa < 9000 && mVb > 1000 && mVb < 9000;

                switch (status)
                { 
                    case STATUS.SEEKING:
                        {
                            if (found)
                            {
                                status = STATUS.FOUND;
                            }
                            break;
                        } 
                    case STATUS.FOUND:
                        {
                            if (!found)
                            { 
                                status = STATUS.SEEKING;
                            }
                            else if (stability.isStable())
                            { 
                                status = STATUS.STABLE;
                            }
                            break;
                        } 
                    case STATUS.STABLE: 
                        {
                            if (!found)
                            { 
                                status = STATUS.SEEKING;
                            }
                            else if (!stability.isStable())
                            { 
                                status = STATUS.FOUND;
                            }
                            break;
                        } 
                    case STATUS.WAITING_OUT: 
                        {
                            if (!found)
                                status = STATUS.SEEKING;
                            break;
                        }
                }

                return status;
            }

            /// <summary>
            /// Returns an empty string when te is null; FOUND and STABLE show the same text.
            /// </summary>
            public string RingStatusString(STATUS x)
            {
                string s = string.Empty;
                if (te == null)
                    return s;

                switch (x)
                {
                    case STATUS.SEEKING: s = te.MyGetString("txtRingStatusSeeking"); break;
                    case STATUS.FOUND: s = te.MyGetString("txtRingStatusFound"); break;
                    case STATUS.STABLE: s = te.MyGetString("txtRingStatusFound"); break;
                    case STATUS.WAITING_OUT: s = te.MyGetString("txtRingStatusWaitingOut"); break;
                }

                return s;
            }

            /// <summary>
            /// Gives the button caption for each state, again sharing the text between FOUND and
            /// STABLE.
            /// </summary>
            public string RingReadString(STATUS x)
            {
                string s = string.Empty;
                if (te == null)
                    return s;

                switch (x)
                {
                    case STATUS.SEEKING: s = te.MyGetString("txtRingStatusSeekingRead"); break;
                    case STATUS.FOUND: s = te.MyGetString("txtRingStatusFoundRead"); break;
                    case STATUS.STABLE: s = te.MyGetString("txtRingStatusFoundRead"); break;
                    case STATUS.WAITING_OUT: s = te.MyGetString("txtRingStatusWaitingOutRead"); break;
                }

                return s;
            }
        }
    }
}
