/*
 * A Xamarin.Forms view for one inclinometric reading screen: a title built from site, tube and
 * run, up to two channel readings (A and B) with reference, checksum, unit and stability colour,
 * plus temperature, depth, a battery icon and a depth sketch. Callers push values through
 * write-only properties that write straight to XAML-named labels, so the constructor's
 * InitializeComponent must have run first. SetDeepthMeter stores run, depth and steps and
 * invalidates the canvas, whose paint handler passes them to the DepthMeter assigned through
 * DepthView. A tap on the view raises DecimalChanged.
 */
namespace Brain
{
    using SkiaSharp;
    using SkiaSharp.Views.Forms;
    using System;
    using System.Collections.Generic;
    using Xamarin.Forms;

    public partial class inclinometricReadTemplate2 : ContentView, iInclinometricReadTemplate
    {
        #region Private members

        /// <summary>
        /// Site
        /// </summary>
        private string mySite;

        /// <summary>
        /// Tube
        /// </summary>
        private string myTube;

        /// <summary>
        /// Run
        /// </summary>
        private string myRun;

        /// <summary>
        /// Depth Meter
        /// </summary>
        DepthMeter depthView;

        /// <summary>
        /// DepthMeter - Run
        /// </summary>
        private UInt16 dvRun;

        /// <summary>
        /// DepthMeter - Depth
        /// </summary>
        private double dvDepth;

        /// <summary>
        /// DepthMeter - Runs step
        /// </summary>
        private List<DepthMeter.RUN_STEP> dvRunsStep;
        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        public inclinometricReadTemplate2()
        {
            // Creates the XAML-named controls (lDepth, lReadA, lReadB and the rest), so it has to
            // come before any line that touches them.
            InitializeComponent();
            // Shrinks the depth label to 80% of its XAML size, e.g. 20 becomes 16.
            lDepth.FontSize = lDepth.FontSize * 0.8;
            mySite = string.Empty;
            myTube = string.Empty;
            myRun = string.Empty;
            depthView = null;
            dvRun = 0;
            // NaN marks that no depth has been supplied yet; the paint handler draws nothing until
            // SetDeepthMeter gives a real number.
            dvDepth = Double.NaN;
            dvRunsStep = null;
            // Reading labels get twice the platform's Large size on phones and three times it on
            // every other idiom.
            double fontFactor = (Device.Idiom == TargetIdiom.Phone) ? 2.0 : 3.0;
            lReadA.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * fontFactor;
            lReadB.FontSize = Device.GetNamedSize(NamedSize.Large, typeof(Label)) * fontFactor;
        }

        /// <summary>
        /// True hides both checksum rows, false shows them again.
        /// </summary>
        public bool HideChecksum { set { slChkA.IsVisible = slChkB.IsVisible = !value; } }

        /// <summary>
        /// Mono
        /// </summary>
        public bool Mono { 
            set
            {
                // True hides channel B's reference and reading rows; false shows them again, which
                // is also the only way back after the Run setter has hidden them.
                slRefB.IsVisible = slReadB.IsVisible = !value;
            } 
        }

        /// <summary>
        /// Site
        /// </summary>
        public string Site { set { mySite = value; lTitle.Text = mySite + " - " + myTube + " - " + myRun; } }

        /// <summary>
        /// Tube
        /// </summary>
        public string Tube { set { myTube = value; lTitle.Text = mySite + " - " + myTube + " - " + myRun; } }

        /// <summary>
        /// Run
        /// </summary>
        public InclinometricTest.RUN Run {
            set {
                string rName = InclinometricTest.RunName(value);
                // Only the two spiralometric runs hide channel B; any other run leaves the current
                // visibility as it is.
                switch (value)
                {
                    case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
                    {
                        slRefB.IsVisible = false;
                        slReadB.IsVisible = false;
                        break;
                    }
                    case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                    {
                        slRefB.IsVisible = false;
                        slReadB.IsVisible = false;
                        break;
                    }
                }
                myRun = rName; 
                // The title is rebuilt from all three stored parts, so Site, Tube and Run can be
                // set in any order; parts not yet set stay empty, e.g. only Site "S1" gives "S1 -
                // - ".
                lTitle.Text = mySite + " - " + myTube + " - " + myRun; 
            } 
        }

        /// <summary>
        /// Reference A
        /// </summary>
        public string ReferenceA { set { lRefA.Text = value; } }

        /// <summary>
        /// Checksum A
        /// </summary>
        public string ChecksumA { set { lChkA.Text = value; } }

        /// <summary>
        /// Stability A
        /// </summary>
        public bool StabilityA
        {
            set
            {
                Color c = value ? Color.Green : Color.LightBlue;
                // Assigns only when the colour differs, so repeated readings with unchanged
                // stability do not reassign TextColor; green means stable, light blue means not.
                if (lReadA.TextColor.ToString() != c.ToString())
                    lReadA.TextColor = c;
            }
        }

        /// <summary>
        /// Read A
        /// </summary>
        public string ReadA { set { lReadA.Text = value;  } }

        /// <summary>
        /// Reference B
        /// </summary>
        public string ReferenceB { set { lRefB.Text = value; } }

        /// <summary>
        /// Checksum B
        /// </summary>
        public string ChecksumB { set { lChkB.Text = value; } }

        /// <summary>
        /// Stability B
        /// </summary>
        public bool StabilityB
        {
            set
            {
                Color c = value ? Color.Green : Color.LightBlue;
                // Same rule as channel A: green when stable, light blue otherwise, assigned only
                // on change.
                if (lReadB.TextColor.ToString() != c.ToString())
                    lReadB.TextColor = c;
            }

        }

        /// <summary>
        /// Read B
        /// </summary>
        public string ReadB { set { lReadB.Text = value; } }

        /// <summary>
        /// Temperature
        /// </summary>
        public string Temperature { set { lTemperature.Text = value; } }

        /// <summary>
        /// Depth
        /// </summary>
        public string Depth { set { lDeep.Text = value; } }

        /// <summary>
        /// Unit A
        /// </summary>
        public string UnitA { set { lUnitA.Text = value; } }

        /// <summary>
        /// Unit B
        /// </summary>
        public string UnitB { set { lUnitB.Text = value; } }

        /// <summary>
        /// Unit Temperature
        /// </summary>
        public string UnitT { set { lTemperatureUnit.Text = value; } }   

        /// <summary>
        /// Unit Depth
        /// </summary>
        public string UnitD { set { lDeepUnit.Text = value; } }

        /// <summary>
        /// Depth meter
        /// </summary>
        public DepthMeter DepthView
        {
            // The only readable property here; the paint handler uses this meter for every redraw.
            get => depthView;
            set
            {
                depthView = value;
            }
        }

        /// <summary>
        /// Set depth meter
        /// </summary>
        /// <param name="dvRun">Run</param>
        /// <param name="dvDepth">Depth</param>
        /// <param name="dvRunsStep">Runs step</param>
        public void SetDeepthMeter(UInt16 dvRun, double dvDepth, List<DepthMeter.RUN_STEP> dvRunsStep = null)
        {
            // Overwrites the previous values; a null step list is allowed and is passed to Draw as
            // is.
            this.dvRun = dvRun;
            this.dvDepth = dvDepth;
            this.dvRunsStep = dvRunsStep;
            // Schedules a repaint, which runs SKCanvasView_PaintSurface with the values just
            // stored.
            dmSketch.InvalidateSurface();
        }

        /// <summary>
        /// Sketch paint event
        /// </summary>
        /// <param name="sender">Sender</param>
        /// <param name="e">Event argument</param>
        void SKCanvasView_PaintSurface(object sender, SkiaSharp.Views.Forms.SKPaintSurfaceEventArgs e)
        {
            // Skips drawing when no meter has been assigned or no depth has been set.
            if(depthView == null || Double.IsNaN(dvDepth))
            {
                return;
            }
            // Drawing itself is delegated to the meter, using the canvas surface from the event.
            depthView.Draw(e, dvRun, dvDepth, dvRunsStep);            
        }

        /// <summary>
        /// Decimal changed event handler
        /// </summary>
        public event EventHandler DecimalChanged;

        /// <summary>
        /// Battery level
        /// </summary>
        public byte Battery
        {
            set
            {
                // Maps the level to one of four icons: 0–24 gives ic_battery_0, 25–49
                // ic_battery_1, 50–74 ic_battery_2 and 75–255 ic_battery_3; e.g. 60 selects
                // ic_battery_2.png.
                if(value < 25)
                {
                    // Assigns Source only when the comparison with the chosen file name fails.
                    if (!iBattery.Source.Equals("ic_battery_0.png"))
                        iBattery.Source = "ic_battery_0.png";
                }
                else if (value < 50)
                {
                    if (!iBattery.Source.Equals("ic_battery_1.png"))
                        iBattery.Source = "ic_battery_1.png";
                }
                else if(value < 75)
                {
                    if (!iBattery.Source.Equals("ic_battery_2.png"))
                        iBattery.Source = "ic_battery_2.png";
                }
                else
                {
                    if (!iBattery.Source.Equals("ic_battery_3.png"))
                        iBattery.Source = "ic_battery_3.png";
                }
            }
        }
        void TapGestureRecognizer_Tapped(System.Object sender, System.EventArgs e)
        {
            // Raises the event with this view as sender and null event arguments, and only if
            // someone subscribed.
            DecimalChanged?.Invoke(this, null);
        }
    }
}
