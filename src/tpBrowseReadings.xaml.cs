/*
 * Shows one test's readings as a tabbed page of tables and SkiaSharp graphs, optionally relative
 * to a reference test. A constructor hands the test to setup, which groups the reads into one
 * TestReadViewItem row per depth, keeps only the table tabs that match the test's run layout and
 * stores both tests in fields. The paint handlers later turn those rows into GraphData,
 * subtracting reference rows found at the same depth, and draw a polar plan, a cumulative
 * magnitude-versus-depth curve or TREX profiles. Row text is formatted through the static
 * valueUnit, which setup sets before any row is built. Separate readers parse inclinometric and
 * TREX data from embedded resource files.
 */
using static Brain.BrainDevice.Sensor;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xamarin.Forms;

namespace Brain
{
    public partial class tpBrowseReadings : TabbedPage
    {
        /// <summary>
        /// One table row: the depth plus four A and four B readings, indexed by run. Position 0
        /// holds A1B1, C1, TREX up or spiralometric down; 1 holds A2B2, TREX down or spiralometric
        /// up; 2 holds A3B3 or C2; 3 holds A4B4. Every value starts as NaN, so a run with no read
        /// at this depth shows as an empty cell. Each number has a string twin formatted through
        /// the shared valueUnit.
        /// </summary>
        public class TestReadViewItem
        {
            /// <summary>
            /// NaN until getSortedViewItems assigns the depth of the reads grouped into this row.
            /// </summary>
            private double depth;
            private double[] a;
            private double[] b;

            public double Depth { get { return depth; } set { depth = value; } }
            /// <summary>
            /// Two decimals, so a stored depth of -12.5 shows as -12.50.
            /// </summary>
            public string sDepth { get { return depth.ToString("#0.00"); } }

            /// <summary>
            /// Formats one cell. NaN, which marks a missing run or a sum with a missing term, gives
            /// an empty string, and so does a unit that has not been set yet.
            /// </summary>
            private string V(double v)
            {
                if (double.IsNaN(v) || valueUnit == null)
                    return string.Empty;
                return valueUnit.Format(v, 20000, 0);
            }

            /// <summary>
            /// The indexed getters below read positions 0 to 3, so any array given to this setter
            /// must have at least four elements.
            /// </summary>
            public double[] A { get { return a; } set { a = value; } }
            public double A1 { get { return a[0]; } }
            public string sA1 { get { return V(A1); } }
            public double A2 { get { return a[1]; } }
            public string sA2 { get { return V(A2); } }
            public double A3 { get { return a[2]; } }
            public string sA3 { get { return V(A3); } }
            public double A4 { get { return a[3]; } }
            public string sA4 { get { return V(A4); } }
            /// <summary>
            /// Sum of the first and third readings. If either run is missing, the NaN carries
            /// through and sCA1A3 is blank. Example: A1 = 12 and A3 = -10 give 2.
            /// </summary>
            public double CA1A3 { get { return a[0] + a[2]; } }
            public string sCA1A3 { get { return V(CA1A3); } }
            public double CA2A4 { get { return a[1] + a[3]; } }
            public string sCA2A4 { get { return V(CA2A4); } }
            public double[] B { get { return b; } set { b = value; } }
            public double B1 { get { return b[0]; } }
            public string sB1 { get { return V(B1); } }
            public double B2 { get { return b[1]; } }
            public string sB2 { get { return V(B2); } }
            public double B3 { get { return b[2]; } }
            public string sB3 { get { return V(B3); } }
            public double B4 { get { return b[3]; } }
            public string sB4 { get { return V(B4); } }
            /// <summary>
            /// Same sums for the B readings, pairing position 0 with 2 and 1 with 3.
            /// </summary>
            public double CB1B3 { get { return b[0] + b[2]; } }
            public string sCB1B3 { get { return V(CB1B3); } }
            public double CB2B4 { get { return b[1] + b[3]; } }
            public string sCB2B4 { get { return V(CB2B4); } }

            /// <summary>
            /// Fills depth and all eight readings with NaN, so that only the runs actually found
            /// are shown.
            /// </summary>
            public TestReadViewItem()
            {
                depth = double.NaN;
                a = new double[4];
                for (int i = 0; i < a.Length; i++)
                    a[i] = double.NaN;
                b = new double[4];
                for (int i = 0; i < b.Length; i++)
                    b[i] = double.NaN;
            }
        }

        /// <summary>
        /// Unit used by every TestReadViewItem to format its values. Because it is static, it is
        /// shared by all instances of this page, and the last setup that found reads decides the
        /// format for the rows of every page.
        /// </summary>
        private static CFG_SENSOR_UNIT valueUnit;

        /// <summary>
        /// Rows of the test and of the reference, ordered by depth from largest to smallest as
        /// getSortedViewItems builds them. The graph builders walk both lists in step and rely on
        /// this order.
        /// </summary>
        private List<TestReadViewItem> testReadViewItems;
        private List<TestReadViewItem> testReferenceReadViewItems;

        /// <summary>
        /// Set by setup and read by the paint handlers, which therefore have to run after setup.
        /// </summary>
        private InclinometricTest test;
        private InclinometricTest testReference;

        /// <summary>
        /// Stroke width in pixels for graph lines and for every paint made by createPaint.
        /// </summary>
        private const int GRAPH_LINE_WIDTH = 4;

        /// <summary>
        /// Builds the manifest resource name for the current platform. Example: "INC_7.txt" on
        /// Android becomes "Brain.Droid.INC_7.txt". A platform not listed uses "Unknown".
        /// </summary>
        private string GetResFileName(string resFile)
        {
            string platform;

            switch (Device.RuntimePlatform)
            {
                case Device.Android:
                    platform = "Droid";
                    break;
                case Device.iOS:
                    platform = "IOS";
                    break;
                case Device.UWP:
                    platform = "UWP";
                    break;
                default:
                    platform = "Unknown";
                    break;
            }
            resFile = "Brain." + platform + "." + resFile;
            return resFile;
        }

        /// <summary>
        /// Parses an inclinometric reading file from an embedded resource into an
        /// InclinometricTest. The header is read by position. After it, every remaining line is a
        /// row of nine space-separated numbers: the depth followed by eight readings. A missing
        /// resource, a short line or an unparsable number ends in the catch and yields null, and so
        /// does an unknown run layout code.
        /// </summary>
        private InclinometricTest ReadTestDataInclin(string resFile)
        {
            InclinometricTest t = new InclinometricTest();
            string s;
            int which;
            int numScsn;
            resFile = GetResFileName(resFile);

            try
            {
                // The resource is looked up in the assembly that holds PageSystem. A missing name
                // gives a null stream, which makes the StreamReader constructor throw, so the
                // method returns null.
                using (var stream = typeof(PageSystem).GetTypeInfo().Assembly.GetManifestResourceStream(resFile))
                using (var reader = new StreamReader(stream))
                {
                    // The first header line is skipped and the second holds the test number.
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    t.Number = int.Parse(s);
                    // Seven more header lines are discarded. The eighth one read here is kept in s
                    // and parsed below as the amplitude.
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    // Readings of this format are always taken in the INCLINATIONMM2000 unit, and
                    // getSin later divides them by this Amplitude.
                    t.ValueUnit = new CFG_SENSOR_UNIT();
                    t.ValueUnit.Value = UNITS.INCLINATIONMM2000;
                    t.Amplitude = double.Parse(s);
                    // A zero here is skipped in favour of the following line. The chosen value is
                    // divided by 100 for StepLength, so 50 becomes 0.5, with the depth unit set to
                    // meters.
                    s = reader.ReadLine();
                    if (double.Parse(s) == 0)
                        s = reader.ReadLine();
                    t.StepLength = double.Parse(s) / 100.0;
                    t.DepthUnit = InclinometricTest.DEPTHUNIT.METER;
                    // One line is skipped. The next gives the test type, "B" for vertical and "M"
                    // for horizontal, with surrounding spaces trimmed; anything else gives NONE.
                    s = reader.ReadLine();
                    s = reader.ReadLine();
                    switch (s.Trim())
                    {
                        case "B":
                            t.Type = InclinometricTest.TYPE.VERTICAL;
                            break;
                        case "M":
                            t.Type = InclinometricTest.TYPE.HORIZONTAL;
                            break;
                        default:
                            t.Type = InclinometricTest.TYPE.NONE;
                            break;
                    }
                    // Run layout code. 1 means all four runs; 2 means runs 1 and 3 (C1 and C2 for
                    // a horizontal test); 3 means runs 2 and 4. Any other code returns null. The
                    // same code is kept in which to pick the columns of every data row.
                    s = reader.ReadLine();
                    switch (s.Trim())
                    {
                        case "1":
                            t.Runs = new InclinometricTest.RUN[4];
                            t.Runs[0] = InclinometricTest.RUN.A1B1;
                            t.Runs[1] = InclinometricTest.RUN.A2B2;
                            t.Runs[2] = InclinometricTest.RUN.A3B3;
                            t.Runs[3] = InclinometricTest.RUN.A4B4;
                            break;
                        case "2":
                            t.Runs = new InclinometricTest.RUN[2];
                            if (t.Type == InclinometricTest.TYPE.HORIZONTAL)
                            {
                                t.Runs[0] = InclinometricTest.RUN.C1;
                                t.Runs[1] = InclinometricTest.RUN.C2;
                            }
                            else
                            {
                                t.Runs[0] = InclinometricTest.RUN.A1B1;
                                t.Runs[1] = InclinometricTest.RUN.A3B3;
                            }
                            break;
                        case "3":
                            t.Runs = new InclinometricTest.RUN[2];
                            t.Runs[0] = InclinometricTest.RUN.A2B2;
                            t.Runs[1] = InclinometricTest.RUN.A4B4;
                            break;
                        default:
                            return null;
                    }
                    which = int.Parse(s);
                    s = reader.ReadLine();
                    // Number of steps. Length is this count times StepLength, e.g. 40 steps of 0.5
                    // give 20.
                    numScsn = int.Parse(s);
                    t.Length = numScsn * t.StepLength;
                    t.Read = new List<InclinometricTest.READ>();
                    // Each remaining line is one depth. Decimal commas become points and fields
                    // are split on single spaces. Two spaces in a row create an empty field, which
                    // fails parsing and turns the whole load into null.
                    while ((s = reader.ReadLine()) != null)
                    {
                        s = s.Replace(',', '.');
                        string[] values = s.Split(" ".ToCharArray());
                        double[] v = new double[9];
                        for (int i = 0; i < 9; i++)
                            v[i] = double.Parse(values[i]);
                        // The stored depth is negated, e.g. 12.5 becomes -12.5. The graphs negate
                        // it again to place it below the top of the plot.
                        v[0] = -v[0];
                        // Code 1 or 2: columns 1 and 3 form run 1 (or C1), and columns 2 and 4
                        // form run 3 (or C2). Each READ keeps the A-side value in Values[0] and
                        // the B-side value in Values[1].
                        if (which == 1 || which == 2)
                        {
                            InclinometricTest.READ read = new InclinometricTest.READ();
                            if (t.Type == InclinometricTest.TYPE.HORIZONTAL)
                                read.Run = InclinometricTest.RUN.C1;
                            else
                                read.Run = InclinometricTest.RUN.A1B1;
                            read.Depth = v[0];
                            read.Values[0] = v[1];
                            read.Values[1] = v[3];
                            t.Read.Add(read);
                            read = new InclinometricTest.READ();
                            if (t.Type == InclinometricTest.TYPE.HORIZONTAL)
                                read.Run = InclinometricTest.RUN.C2;
                            else
                                read.Run = InclinometricTest.RUN.A3B3;
                            read.Depth = v[0];
                            read.Values[0] = v[2];
                            read.Values[1] = v[4];
                            t.Read.Add(read);
                        }
                        // Code 1 or 3: columns 5 and 7 form run 2, and columns 6 and 8 form run 4.
                        if (which == 1 || which == 3)
                        {
                            InclinometricTest.READ read = new InclinometricTest.READ();
                            read.Run = InclinometricTest.RUN.A2B2;
                            read.Depth = v[0];
                            read.Values[0] = v[5];
                            read.Values[1] = v[7];
                            t.Read.Add(read);
                            read = new InclinometricTest.READ();
                            read.Run = InclinometricTest.RUN.A4B4;
                            read.Depth = v[0];
                            read.Values[0] = v[6];
                            read.Values[1] = v[8];
                            t.Read.Add(read);
                        }
                    }
                    // This format carries no azimuth, so it is set to zero, which draws the polar
                    // reference line toward the 0 N spoke.
                    t.Azimuth = 0;
                }
            }
            catch (Exception)
            {
                return null;
            }
            return t;
        }

        /// <summary>
        /// Returns the number made of the trailing decimal digits of s. It returns 0 when s is null
        /// or ends in a non-digit. Example: "TEST042" gives 42. A run of digits too long for an int
        /// makes int.Parse throw.
        /// </summary>
        private int ExtractNumber(string s)
        {
            string n = "";
            if (s == null)
                return 0;
            for (int i = s.Length - 1; i >= 0; i--)
            {
                if (s[i] < '0' || s[i] > '9')
                    break;
                n = s[i] + n;
            }
            if (n.Length > 0)
                return int.Parse(n);
            else
                return 0;
        }

        /// <summary>
        /// Parses a TREX comma-separated export into a vertical test with an up run and a down run.
        /// Only lines with exactly three fields count. A line whose first field is empty names the
        /// section that governs the lines after it. Any exception, including a missing resource,
        /// returns null.
        /// </summary>
        private InclinometricTest ReadTestDataTREX(string resFile)
        {
            InclinometricTest t = new InclinometricTest();
            resFile = GetResFileName(resFile);
            t.Type = InclinometricTest.TYPE.VERTICAL;
            t.ValueUnit = BrainDevice.Sensor.UNITSV2[BrainDevice.Sensor.UNITS.SPIRALOMETRIC];
            t.DepthUnit = InclinometricTest.DEPTHUNIT.METER;
            t.Runs = new InclinometricTest.RUN[2];
            t.Runs[0] = InclinometricTest.RUN.TREX_UP;
            t.Runs[1] = InclinometricTest.RUN.TREX_DOWN;
            t.Read = new List<InclinometricTest.READ>();
            try
            {
                using (var stream = typeof(PageSystem).GetTypeInfo().Assembly.GetManifestResourceStream(resFile))
                using (var reader = new StreamReader(stream))
                {
                    string section = "";

                    while (true)
                    {
                        string line = reader.ReadLine();
                        if (line == null)
                            break;
                        // Splits on commas only, so a value that itself contains a comma changes
                        // the field count and the line is ignored.
                        string[] values = line.Split(",".ToCharArray());
                        if (values.Length != 3)
                            continue;
                        for (int i = 0; i < values.Length; i++)
                            values[i] = values[i].Trim();
                        // Section header: the second and third fields are joined, e.g. ",TUBE,"
                        // sets the section to "TUBE".
                        if (values[0].Length == 0)
                        {
                            section = values[1] + values[2];
                            continue;
                        }
                        switch (section)
                        {
                            case "TEST":
                                switch (values[0])
                                {
                                    case "Name":
                                        t.Number = ExtractNumber(values[1]);
                                        break;
                                    // Length uses the StepLength known at this point. The TUBE
                                    // section with Step Length therefore has to come earlier in
                                    // the file for Length to be right.
                                    case "Step Done":
                                        t.Length = int.Parse(values[1]) * t.StepLength;
                                        break;
                                }
                                break;
                            case "TUBE":
                                switch (values[0])
                                {
                                    case "Step Length":
                                        t.StepLength = double.Parse(values[1]);
                                        break;
                                }
                                break;
                            // Only data rows whose depth text starts with '-' are taken, so header
                            // rows inside this section are ignored. Each row gives two reads at
                            // the same depth: the second field for the up run and the third for
                            // the down run.
                            case "TEST DATA":
                                if (values[0].StartsWith("-"))
                                {
                                    // Parsed as float, so the depth keeps only single precision
                                    // before it is stored.
                                    float depth = float.Parse(values[0]);
                                    InclinometricTest.READ read = new InclinometricTest.READ();
                                    read.Run = InclinometricTest.RUN.TREX_UP;
                                    read.Depth = depth;
                                    read.Direction = InclinometricTest.DIRECTION.END_TO_HEAD;
                                    read.Values[0] = float.Parse(values[1]);
                                    t.Read.Add(read);

                                    read = new InclinometricTest.READ();
                                    read.Run = InclinometricTest.RUN.TREX_DOWN;
                                    read.Depth = depth;
                                    read.Direction = InclinometricTest.DIRECTION.HEAD_TO_END;
                                    read.Values[0] = float.Parse(values[2]);
                                    t.Read.Add(read);
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            return t;
        }

        /// <summary>
        /// Chooses the reader by a case-insensitive prefix of the resource name, "INC_" or "TREX_".
        /// Any other name gives null.
        /// </summary>
        private InclinometricTest ReadTestData(string resFile)
        {
            if (resFile.ToUpper().StartsWith("INC_"))
                return ReadTestDataInclin(resFile);
            else
            if (resFile.ToUpper().StartsWith("TREX_"))
                return ReadTestDataTREX(resFile);
            else
                return null;
        }

        /// <summary>
        /// Groups a test's reads into one row per depth. Reads are sorted by depth, largest first,
        /// then by run. Consecutive reads with exactly equal depth fill the same row, and a new
        /// depth closes the previous row. Example: A1B1 and A3B3 at -0.5 and A1B1 at -1.0 give two
        /// rows, -0.5 then -1.0. A null test gives an empty list.
        /// </summary>
        private List<TestReadViewItem> getSortedViewItems(InclinometricTest test)
        {
            List<TestReadViewItem> result = new List<TestReadViewItem>();
            if (test != null)
            {
                List<InclinometricTest.READ> reads = test.Read.OrderByDescending(x => x.Depth).ThenBy(x => x.Run).ToList();
                TestReadViewItem item = null;
                double d = double.NaN;
                foreach (InclinometricTest.READ read in reads)
                {
                    // d starts as NaN, which never equals a depth. item is still null at that
                    // point, so nothing is added before the first row exists.
                    if (read.Depth != d && item != null)
                    {
                        result.Add(item);
                        item = null;
                    }
                    d = read.Depth;
                    if (item == null)
                    {
                        item = new TestReadViewItem();
                        item.Depth = read.Depth;
                    }
                    // Maps each run to its positions in the row. When the same run appears twice
                    // at one depth, the later read overwrites the earlier one. C, TREX and
                    // spiralometric runs set only A values and leave B as NaN.
                    switch (read.Run)
                    {
                        case InclinometricTest.RUN.C1:
                            item.A[0] = read.Values[0];
                            break;
                        case InclinometricTest.RUN.A1B1:
                            item.A[0] = read.Values[0];
                            item.B[0] = read.Values[1];
                            break;
                        case InclinometricTest.RUN.A2B2:
                            item.A[1] = read.Values[0];
                            item.B[1] = read.Values[1];
                            break;
                        case InclinometricTest.RUN.C2:
                            item.A[2] = read.Values[0];
                            break;
                        case InclinometricTest.RUN.A3B3:
                            item.A[2] = read.Values[0];
                            item.B[2] = read.Values[1];
                            break;
                        case InclinometricTest.RUN.A4B4:
                            item.A[3] = read.Values[0];
                            item.B[3] = read.Values[1];
                            break;
                        case InclinometricTest.RUN.TREX_UP:
                            item.A[0] = read.Values[0];
                            break;
                        case InclinometricTest.RUN.TREX_DOWN:
                            item.A[1] = read.Values[0];
                            break;
                        case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
                            item.A[0] = read.Values[0];
                            break;
                        case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                            item.A[1] = read.Values[0];
                            break;
                    }
                }
                // The last row is never closed by a depth change, so it is added here.
                if (item != null)
                    result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Builds the page from stored tests. Every table header label gets the site, tube and time
        /// of the test, and the stored data are converted to InclinometricTest objects before
        /// setup.
        /// </summary>
        public tpBrowseReadings(Data.Test test, Data.Test testReference)
        {
            InitializeComponent();
            lblTestA1A3.Text = lblTestA2A4.Text = lblTestB1B3.Text = lblTestB2B4.Text =
                lblTestC1.Text = lblTestC2.Text = lblTestSPIR.Text = lblTestTREX.Text =
                test.Site + " " + test.Tube + " " + test.When.ToString();

            setup(test.Data == null ? null : new InclinometricTest(test.Data), testReference == null ? null : new InclinometricTest(testReference.Data));
        }

        /// <summary>
        /// Takes already-built tests and goes straight to setup.
        /// </summary>
        public tpBrowseReadings(string site, string tube, InclinometricTest test, InclinometricTest testReference)
        {
            InitializeComponent();
            setup(test, testReference);
        }

        /// <summary>
        /// Prepares the page for one test. Spiralometric tests lose the polar and linear graph
        /// tabs, and TREX tests lose the polar tab. When the test has reads, valueUnit is set first
        /// and then the test and reference rows are built. Each layout block below matches a
        /// different run sequence, so at most one of them adds its tables and removes the other
        /// table tabs.
        /// </summary>
        private void setup(InclinometricTest test, InclinometricTest testReference)
        {
            this.test = test;

            if (test != null)
            {
                if (test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN || test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_UP)
                {
                    Children.Remove(tpPolar);
                    Children.Remove(tpLinear);
                }

                if (test.Runs[0] == InclinometricTest.RUN.TREX_UP || test.Runs[0] == InclinometricTest.RUN.TREX_DOWN)
                {
                    Children.Remove(tpPolar);
                }

                if (test.Read != null)
                {
                    // Must come before the rows are built, because every row formats its strings
                    // through this shared unit.
                    valueUnit = test.ValueUnit;
                    testReadViewItems = getSortedViewItems(test);
                    if (testReference != null)
                        testReferenceReadViewItems = getSortedViewItems(testReference);
                    else
                        testReferenceReadViewItems = null;
                }
            }

            // Horizontal layout C1, C2: only the C1 and C2 tables.
            if (test.Runs.Length == 2 && test.Runs[0] == InclinometricTest.RUN.C1 && test.Runs[1] == InclinometricTest.RUN.C2)
            {
                tbTableStackLayoutC1.Children.Add(new InclinometricReadTable_C1(testReadViewItems));
                tbTableStackLayoutC2.Children.Add(new InclinometricReadTable_C2(testReadViewItems));
                Children.Remove(tpTableA1A3);
                Children.Remove(tpTableB1B3);
                Children.Remove(tpTableA2A4);
                Children.Remove(tpTableB2B4);
                Children.Remove(tpTableSPIR);
                Children.Remove(tpTableTREX);
            }

            // Runs 1 and 3: the A and B tables of that pair.
            if (test.Runs.Length == 2 && test.Runs[0] == InclinometricTest.RUN.A1B1 && test.Runs[1] == InclinometricTest.RUN.A3B3)
            {
                tbTableStackLayoutA1A3.Children.Add(new InclinometricReadTable_A1A3(testReadViewItems));
                tbTableStackLayoutB1B3.Children.Add(new InclinometricReadTable_B1B3(testReadViewItems));
                Children.Remove(tpTableC1);
                Children.Remove(tpTableC2);
                Children.Remove(tpTableA2A4);
                Children.Remove(tpTableB2B4);
                Children.Remove(tpTableSPIR);
                Children.Remove(tpTableTREX);
            }

            // Runs 2 and 4: the A and B tables of that pair.
            if (test.Runs.Length == 2 && test.Runs[0] == InclinometricTest.RUN.A2B2 && test.Runs[1] == InclinometricTest.RUN.A4B4)
            {
                tbTableStackLayoutA2A4.Children.Add(new InclinometricReadTable_A2A4(testReadViewItems));
                tbTableStackLayoutB2B4.Children.Add(new InclinometricReadTable_B2B4(testReadViewItems));
                Children.Remove(tpTableC1);
                Children.Remove(tpTableC2);
                Children.Remove(tpTableA1A3);
                Children.Remove(tpTableB1B3);
                Children.Remove(tpTableSPIR);
                Children.Remove(tpTableTREX);
            }

            // All four runs: both pairs of A and B tables.
            if (test.Runs.Length == 4 &&
                (test.Runs[0] == InclinometricTest.RUN.A1B1 &&
                test.Runs[1] == InclinometricTest.RUN.A2B2 &&
                test.Runs[2] == InclinometricTest.RUN.A3B3 &&
                test.Runs[3] == InclinometricTest.RUN.A4B4))
            {
                tbTableStackLayoutA1A3.Children.Add(new InclinometricReadTable_A1A3(testReadViewItems));
                tbTableStackLayoutB1B3.Children.Add(new InclinometricReadTable_B1B3(testReadViewItems));
                tbTableStackLayoutA2A4.Children.Add(new InclinometricReadTable_A2A4(testReadViewItems));
                tbTableStackLayoutB2B4.Children.Add(new InclinometricReadTable_B2B4(testReadViewItems));
                Children.Remove(tpTableC1);
                Children.Remove(tpTableC2);
                Children.Remove(tpTableSPIR);
                Children.Remove(tpTableTREX);
            }

            // Spiralometric down and up, in this order.
            if (test.Runs.Length == 2 &&
                (test.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN &&
                test.Runs[1] == InclinometricTest.RUN.SPIRALOMETRIC_UP))
            {
                tbTableStackLayoutSPIR.Children.Add(new InclinometricReadTable_SPIR(testReadViewItems));

                Children.Remove(tpTableC1);
                Children.Remove(tpTableC2);
                Children.Remove(tpTableA1A3);
                Children.Remove(tpTableB1B3);
                Children.Remove(tpTableA2A4);
                Children.Remove(tpTableB2B4);
                Children.Remove(tpTableTREX);
            }

            // TREX up and down in this order, which is the order ReadTestDataTREX sets.
            if (test.Runs.Length == 2 &&
                (test.Runs[0] == InclinometricTest.RUN.TREX_UP &&
                test.Runs[1] == InclinometricTest.RUN.TREX_DOWN))
            {
                tbTableStackLayoutTREX.Children.Add(new InclinometricReadTable_TREX(testReadViewItems));

                Children.Remove(tpTableC1);
                Children.Remove(tpTableC2);
                Children.Remove(tpTableA1A3);
                Children.Remove(tpTableB1B3);
                Children.Remove(tpTableA2A4);
                Children.Remove(tpTableB2B4);
                Children.Remove(tpTableSPIR);
            }

            // Stored last. The graph builders read it to choose between relative and absolute
            // values.
            this.testReference = testReference;
        }

        /// <summary>
        /// Colours of the rulers, of the two data series and of the polar reference lines at the
        /// azimuth (red) and at the azimuth plus 90 (blue).
        /// </summary>
        SKColor skcBackGround = SKColors.White;
        SKColor skcRulers = SKColors.Black;
        SKColor skcRulersLight = SKColors.Gray;
        SKColor skcGraph1 = SKColors.Fuchsia;
        SKColor skcGraph2 = SKColors.BlueViolet;
        SKColor skcHead0 = SKColors.Red;
        SKColor skcHead90 = SKColors.Blue;

        /// <summary>
        /// Returns a new anti-aliased stroke paint of GRAPH_LINE_WIDTH in the given colour. Callers
        /// change its style or text size as they need.
        /// </summary>
        private SKPaint createPaint(SKColor color)
        {
            SKPaint ret = new SKPaint();
            ret.StrokeWidth = GRAPH_LINE_WIDTH;
            ret.Color = color;
            ret.IsAntialias = true;
            ret.Style = SKPaintStyle.Stroke;

            return ret;
        }

        private static int Min(int x, int y)
        {
            return x < y ? x : y;
        }

        private void drawText(SKCanvas canvas, string text, float x, float y, SKPaint paint, float direction)
        {
            SKPaintStyle oldStyle = paint.Style;
            paint.Style = SKPaintStyle.StrokeAndFill;
            if (direction != 0)
            {
                SKPath path = new SKPath();
                SKPoint[] points = new SKPoint[2];
                points[0] = new SKPoint(x, y);
                double d = direction * Math.PI / 180;
                points[1] = new SKPoint((float)(points[0].X + 1000 * Math.Cos(d)), (float)(points[0].Y + 1000 * Math.Sin(d)));
                path.AddPoly(points, true);
                canvas.DrawTextOnPath(text, path, 0, 0, paint);
            }
            else
            {
                canvas.DrawText(text, x, y, paint);
            }

            paint.Style = oldStyle;
        }

        /// <summary>
        /// Margin around the plot: half the width of the digit 8 at the current text size.
        /// </summary>
        private float graphBorder(SKPaint skpRulers)
        {
            return skpRulers.MeasureText("8") / 2;
        }

        /// <summary>
        /// Plot area inside the view. The left margin fits six wide letters for the depth labels.
        /// The bottom leaves room for rotated value labels, measured on formatValue with '#'
        /// replaced by '8'. offset removes a band from the height; the modulus view passes its top
        /// band.
        /// </summary>
        private SKRect graphRectangle(SKPaintSurfaceEventArgs e, SKPaint skpRulers, GraphData gd, float offset)
        {
            SKRect rect = new SKRect();
            float w = e.Info.Width;
            float h = e.Info.Height - offset;
            float border = graphBorder(skpRulers);
            rect.Top = border;
            rect.Left = skpRulers.MeasureText("WWWWWW") + border;
            rect.Right = w - border;
            rect.Bottom = h - skpRulers.MeasureText(gd.formatValue.Replace('#', '8')) - border;
            return rect;
        }

        /// <summary>
        /// Builds the two TREX series, up in data[0] and down in data[1], with one item per row.
        /// With a reference, each row is paired with the reference row at the same depth within
        /// 0.001 and the reference values are subtracted. A row without a partner becomes NaN in
        /// both series, which shows as a gap. Without a reference, the absolute values are used.
        /// </summary>
        private GraphData getBrowseDataTrex()
        {
            GraphData gd = new GraphData();
            if (test != null)
            {
                gd.azimuth = (float)test.Azimuth;
                // Number of steps, truncated; e.g. Length 20 with StepLength 0.5 gives 40.
                gd.numProgSteps = (int)(test.Length / test.StepLength);
                gd.step = (float)test.StepLength;
                gd.reference = testReference != null ? testReference.Number.ToString() : null;

                gd.unitDepth = test.DepthUnit.ToString();
                gd.unitValue = test.ValueUnit.Label;
                gd.formatValue = test.ValueUnit.FormatString(20000, 0);
                // Meter and feet tests get fixed labels, and feet tests also show values in
                // inches. Other depth units keep the enum name and the unit's own label.
                switch (test.DepthUnit)
                {
                    case InclinometricTest.DEPTHUNIT.METER:
                        gd.formatDepth = "0.0";
                        gd.unitDepth = "m";
                        break;
                    case InclinometricTest.DEPTHUNIT.FEET:
                        gd.formatDepth = "0.0";
                        gd.unitValue = "in";
                        gd.unitDepth = "ft";
                        break;
                }

                int ib = 0;
                gd.graphItems = new GraphItem[testReadViewItems.Count];
                for (int i = 0; i < testReadViewItems.Count; i++)
                {
                    TestReadViewItem triCurrent = testReadViewItems[i];
                    double[] d = new double[2];
                    bool valid = false;

                    if (triCurrent != null)
                    {
                        d[0] = triCurrent.A[0];
                        d[1] = triCurrent.A[1];
                        if (testReferenceReadViewItems != null)
                        {
                            // Both lists are ordered by depth, largest first, so the reference
                            // cursor only moves forward and each skipped row is skipped once for
                            // the whole loop. Example: a current depth of -1.0 with reference rows
                            // -0.5 and -1.0005 skips -0.5 and matches -1.0005, since they differ
                            // by 0.0005.
                            while (ib < testReferenceReadViewItems.Count && testReferenceReadViewItems[ib].Depth > triCurrent.Depth)
                                ib++;
                            if (ib < testReferenceReadViewItems.Count)
                            {
                                TestReadViewItem triReference = testReferenceReadViewItems[ib];

                                if (Math.Abs(triCurrent.Depth - triReference.Depth) < 0.001)
                                {
                                    d[0] -= triReference.A[0];
                                    d[1] -= triReference.A[1];
                                    valid = true;
                                }
                            }
                        }
                        else
                        {
                            valid = true;
                        }
                    }
                    // Every row gets an item, valid or not, so item indices stay equal to row
                    // indices.
                    gd.graphItems[i] = new GraphItem();
                    gd.graphItems[i].depth = (float)triCurrent.Depth;
                    gd.graphItems[i].data = new float[2];
                    if (valid)
                    {
                        gd.graphItems[i].data[0] = (float)d[0];
                        gd.graphItems[i].data[1] = (float)d[1];
                    }
                    else 
                    {
                        gd.graphItems[i].data[0] = gd.graphItems[i].data[1] = float.NaN;
                    }
                }
            }
            return gd;
        }

        /// <summary>
        /// Sets every element of a to NaN.
        /// </summary>
        private void makeAllNaN(double[] a)
        {
            for (int i=0;i<a.Length;i++)
            {
                a[i] = double.NaN;
            }
        }

        /// <summary>
        /// Turns a tangent into the sine of the same angle, t / sqrt(1 + t²). Example: 0.75 gives
        /// 0.75 / 1.25 = 0.6.
        /// </summary>
        private double tan2sin(double t)
        {
            return t / Math.Sqrt(1 + t * t);
        }

        /// <summary>
        /// Converts readings to sines of inclination according to the unit. Degree readings go
        /// through Math.Sin, and tangent units go through tan2sin after dividing by 1000 or 12.
        /// Sine readings are unchanged, MRAD uses a fixed factor, and MM2000 is divided by alpha.
        /// For a unit not listed, the result stays all zeros. NaN readings stay NaN.
        /// </summary>
        private double[] getSin(double[] values, CFG_SENSOR_UNIT unit, double alpha)
        {
            double[] s = new double[values.Length];

            switch (unit.Value)
            {
                case UNITS.INCLINATIONMRAD:
                {
                    double factor = 5e-05;
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = values[i] * factor;
                    }
                }
                    break;
                case UNITS.INCLINATIONSIN:
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = values[i];
                    }
                }
                    break;
                case UNITS.INCLINATIONDEGREE:
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = Math.Sin(values[i] * Math.PI / 180);
                    }
                }
                    break;
                case UNITS.INCLINATIONTAN:
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = tan2sin(values[i] / 1000.0);
                    }
                }
                    break;
                case UNITS.INCLINATIONINVERSETAN:
                {
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = tan2sin(values[i] / 12.0);
                    }
                }
                    break;
                // alpha is the test amplitude. Example: with alpha 25000, a reading of 500 gives
                // 0.02. A zero amplitude gives infinite or NaN values.
                case UNITS.INCLINATIONMM2000:
                {
                    double factor = 1.0 / alpha;
                    for (int i = 0; i < s.Length; i++)
                    {
                        s[i] = values[i] * factor;
                    }
                }
                    break;
            }
            return s;
        }

        /// <summary>
        /// Builds the x and y increments of each row for the polar and modulus graphs. Readings are
        /// turned into sines, and the reference row at the same depth is subtracted when a
        /// reference exists. The opposed runs of each pair are then differenced and halved. A row
        /// with no reference partner, or a run layout other than pair 1-3, pair 2-4 or all four
        /// runs, yields NaN.
        /// </summary>
        private GraphData getBrowseDataInclinometric()
        {
            GraphData gd;

            gd = new GraphData();
            if (test != null)
            {
                gd.azimuth = (float)test.Azimuth;
                gd.numProgSteps = (int)(test.Length / test.StepLength);
                gd.step = (float)test.StepLength;
                gd.reference = testReference != null ? testReference.Number.ToString() : null;

                gd.unitDepth = test.DepthUnit.ToString();
                gd.unitValue = test.ValueUnit.Label;
                gd.formatValue = test.ValueUnit.FormatString(20000, 0);
                switch (test.DepthUnit)
                {
                    case InclinometricTest.DEPTHUNIT.METER:
                        gd.formatDepth = "0.0";
                        gd.unitDepth = "m";
                        break;
                    case InclinometricTest.DEPTHUNIT.FEET:
                        gd.formatDepth = "0.0";
                        gd.unitValue = "in";
                        gd.unitDepth = "ft";
                        break;
                }

                // One bit per run position: 1 for run 1 or C1, 2 for run 2, 4 for run 3 or C2, 8
                // for run 4. So 5 means the 1-3 pair, 10 the 2-4 pair and 15 all four runs.
                uint mask = 0;
                foreach (InclinometricTest.RUN r in test.Runs)
                {
                    switch (r)
                    {
                        case InclinometricTest.RUN.C1:
                        case InclinometricTest.RUN.A1B1:
                            mask |= 1;
                            break;
                        case InclinometricTest.RUN.A2B2:
                            mask |= 2;
                            break;
                        case InclinometricTest.RUN.A3B3:
                        case InclinometricTest.RUN.C2:
                            mask |= 4;
                            break;
                        case InclinometricTest.RUN.A4B4:
                            mask |= 8;
                            break;
                    }
                }
                gd.graphItems = new GraphItem[testReadViewItems.Count];

                int ib = 0;
                for (int i = 0; i < testReadViewItems.Count; i++)
                {
                    TestReadViewItem triCurrent = testReadViewItems[i];
                    double[] a = null;
                    double[] b = null;
                    double[] aR = null;
                    double[] bR = null;
                    bool valid = false;

                    if (triCurrent != null)
                    {
                        a = getSin(triCurrent.A, test.ValueUnit, test.Amplitude);
                        b = getSin(triCurrent.B, test.ValueUnit, test.Amplitude);
                        if (testReferenceReadViewItems != null)
                        {
                            // Same forward-only reference cursor as in getBrowseDataTrex. It
                            // relies on both lists being sorted by depth from largest to smallest.
                            while (ib < testReferenceReadViewItems.Count && testReferenceReadViewItems[ib].Depth> triCurrent.Depth)
                                ib++;
                            if (ib < testReferenceReadViewItems.Count)
                            {
                                TestReadViewItem triReference = testReferenceReadViewItems[ib];

                                if (Math.Abs(triCurrent.Depth - triReference.Depth) < 0.001)
                                {
                                    // The reference is converted with its own unit and amplitude,
                                    // so tests recorded in different units can still be compared.
                                    aR = getSin(triReference.A, testReference.ValueUnit, testReference.Amplitude);
                                    bR = getSin(triReference.B, testReference.ValueUnit, testReference.Amplitude);
                                    for (int j = 0; j < 4; j++)
                                    {
                                        a[j] -= aR[j];
                                        b[j] -= bR[j];
                                    }
                                    valid = true;
                                }
                            }
                        }
                        else
                        {
                            valid = true;
                        }
                    }
                    gd.graphItems[i] = new GraphItem();
					gd.graphItems[i].depth = (float)triCurrent.Depth;
                    gd.graphItems[i].data = new float[2];
                    if (valid)
                    {
                        // Difference of opposed runs with the sign reversed. Example: a[0] = 0.03
                        // and a[2] = -0.01 give -0.04, and halving gives an increment of -0.02.
                        // For C runs the B values are NaN, so the B differences are NaN too.
                        double dA1A3 = -(a[0] - a[2]);
                        double dA2A4 = -(a[1] - a[3]);
                        double dB1B3 = -(b[0] - b[2]);
                        double dB2B4 = -(b[1] - b[3]);
						double incx, incy;

                        // Pair 1-3 gives x from B and y from A; pair 2-4 gives x from A and y from
                        // B. With all four runs, the 1-3 pair is used when both of its differences
                        // are finite, and the 2-4 pair otherwise.
                        switch (mask)
                        {
                            case 5:
                                incx = dB1B3 / 2;
                                incy = dA1A3 / 2;
                                break;
                            case 10:
                                incx = dA2A4 / 2;
                                incy = dB2B4 / 2;
                                break;
                            case 15:
                                if (isValid(dA1A3) && isValid(dB1B3))
                                {
                                    incx = dB1B3 / 2;
                                    incy = dA1A3 / 2;
                                }
                                else
                                {
                                    incx = dA2A4 / 2;
                                    incy = dB2B4 / 2;
                                }
                                break;
                            default:
                                incx = double.NaN;
                                incy = double.NaN;
                                break;
                        }
                        // For a finite non-zero value, (1/incx)*incx evaluates to 1, so the stored
                        // value is incx up to rounding and NaN stays NaN. Zero is handled apart
                        // because 1/0 times 0 is NaN.
                        gd.graphItems[i].data[0] = (float)  ((incx == 0) ? 0 : (incx / Math.Sqrt((1 / incx) * incx)));
                        gd.graphItems[i].data[1] = (float) ((incy == 0) ? 0 : (incy / Math.Sqrt((1 / incy) * incy)));
                    }
                    else
                    {
                        gd.graphItems[i].data[0] = gd.graphItems[i].data[1] = float.NaN;
                    }
                }
            }
            return gd;
        }

        /// <summary>
        /// Writes a red message centred in the view. The text is padded with two spaces on each
        /// side. Its size starts at a tenth of the height and shrinks by 10% until the text fits
        /// the width or the size drops to 8 or below. Example: a height of 400 starts at 40, then
        /// 36, then 32.4, and so on.
        /// </summary>
        private void drawFault(SKPaintSurfaceEventArgs e, string s)
        {
            SKCanvas canvas = e.Surface.Canvas;
            SKPaint skpFault = createPaint(SKColors.Red);
            skpFault.Style = SKPaintStyle.StrokeAndFill;
            int w = e.Info.Width;
            int h = e.Info.Height;
            skpFault.TextSize = h / 10;
            s = "  " + s + "  ";
            while (skpFault.TextSize > 8)
            {
                if (skpFault.MeasureText(s) < w)
                    break;
                skpFault.TextSize = skpFault.TextSize * 0.9f;
            }
            canvas.DrawText(s, (w - skpFault.MeasureText(s)) / 2, h / 2f, skpFault);
        }

        /// <summary>
        /// Tick mark length: half the x-height of the ruler font.
        /// </summary>
        private float tickLength(SKPaint skpRulers)
        {
            return skpRulers.FontMetrics.XHeight / 2;
        }

        /// <summary>
        /// Draws the TREX profiles, with depth growing downward on the y axis and value on the x
        /// axis. The up and down series are two coloured polylines with a legend. A set with no
        /// values shows a no-data message instead.
        /// </summary>
        private void drawTREX_V(SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(skcBackGround);


            GraphData g = getBrowseDataTrex();
                
            int w = e.Info.Width;
            int h = e.Info.Height;
            // Text size and legend spacing scale with the smaller side of the view; e.g. 900 by
            // 600 gives 20 pixels.
            int dim = Min(w, h) / 30;
            SKPaint skpRulers = createPaint(skcRulers);
            skpRulers.TextSize = dim;
            SKRect rect = graphRectangle(e, skpRulers, g, 0);
            skpRulers.Style = SKPaintStyle.Stroke;

            float min = g.getMin();
            float max = g.getMax();
            if (float.IsNaN(min))
            {
                drawFault(e, "NO DATA AVAILABLE");
                return;
            }
            // A range of 1 or less is widened to a window 1 wide centred on the data, and then 10%
            // of the range is added on each side. Example: 2.2 to 2.6 becomes 1.9 to 2.9, then 1.8
            // to 3.0.
            float r = max - min;
            if (r <= 1)
            {
                r = (max + min) / 2;
                max = r + 0.5f;
                min = r - 0.5f;
                r = 1;
            }

            r /= 10;

            max += r;
            min -= r;

            canvas.DrawRect(rect, skpRulers);

            // The depth axis runs from 0 at the top to one step beyond the last step at the
            // bottom; e.g. 40 steps of 0.5 give 20.5.
            float lastDepth = (g.numProgSteps + 1) * g.step;

            // Depths are stored negative, so points are placed with the negated depth and the
            // labels print the negated tick.
            Linear firstY = new Linear(0, rect.Top, lastDepth, rect.Bottom);
            Ticks firstT = new Ticks(0, lastDepth);

            // A short tick on both sides of the plot at every step depth.
            for (int i = 1; i <= g.numProgSteps; i++)
            {
                float progY = firstY.linearize(i * g.step);
                canvas.DrawLine(rect.Left, progY, rect.Left + tickLength(skpRulers), progY, skpRulers);
                canvas.DrawLine(rect.Right, progY, rect.Right - tickLength(skpRulers), progY, skpRulers);
            }

            // Full-width grid lines at round depths. The zero line gets no number because the unit
            // label is written there below.
            for (int i = 0; ; i++)
            {
                r = firstT.getTick(i);
                if (r > lastDepth)
                    break;
                float line = firstY.linearize(r);
                canvas.DrawLine(rect.Left, line, rect.Right, line, skpRulers);
                if (i > 0)
                    drawText(canvas, (-r).ToString(" 0.0"), 2, line + skpRulers.FontMetrics.XHeight, skpRulers, 0);
            }

            drawText(canvas, g.unitDepth, 2, firstY.linearize(0) + skpRulers.FontMetrics.XHeight, skpRulers, 0);
            
            Linear firstX = new Linear(min, rect.Left, max, rect.Right);
            firstT = new Ticks(min, max);
            
            // Value ticks on the top and bottom edges, with labels rotated to read upward from the
            // bottom of the view.
            for (int i = 0; ; i++)
            {
                r = firstT.getTick(i);
                if (r > max)
                    break;
                float line = firstX.linearize(r);
                canvas.DrawLine(line, rect.Top, line, rect.Top + tickLength(skpRulers), skpRulers);
                canvas.DrawLine(line, rect.Bottom, line, rect.Bottom - tickLength(skpRulers), skpRulers);
                drawText(canvas, r.ToString("  0.0"), line + skpRulers.FontMetrics.XHeight / 2, h - 2, skpRulers, 270);
            }

            drawText(canvas, g.unitValue, rect.Left + skpRulers.FontMetrics.XHeight / 2, h - 2, skpRulers, 270);

            SKPaint skpGraph1 = createPaint(skcGraph1);
            SKPaint skpGraph2 = createPaint(skcGraph2);
            skpGraph1.Style = skpGraph2.Style = SKPaintStyle.StrokeAndFill;
            skpGraph1.TextSize = skpGraph2.TextSize = dim;
            skpRulers.Style = SKPaintStyle.StrokeAndFill;

            // Legend at the lower left: one colour swatch and name per series, then the reference
            // test number, or a red ABSOLUTE when no reference is set.
            float legendY = h - 4 - 2 * dim;
            float x0 = 2;
            float x = 2 + dim * 1.5f;
            SKRect swatch = new SKRect(x0 + 2, legendY - 2, x0 + dim - 2, legendY - dim + 2);

            canvas.DrawRect(swatch, skpGraph1);
            canvas.DrawText("UP", x, legendY, skpGraph1);
            
            swatch.Offset(0, dim);
            legendY += dim;
            
            canvas.DrawRect(swatch, skpGraph2);
            canvas.DrawText("DOWN", x, legendY, skpGraph2);
            legendY += dim;

            if (g.reference != null)
            {
                canvas.DrawText("Ref: " + g.reference, x, legendY, skpRulers);
            }
            else
            {
                skpRulers.Color = SKColors.Red;
                // g.reference is null in this branch, and concatenating null adds nothing, so the
                // text is just ABSOLUTE.
                canvas.DrawText("ABSOLUTE" + g.reference, x0 + 2, legendY, skpRulers);
                skpRulers.Color = skcRulers;
            }
            skpGraph1.StrokeWidth = GRAPH_LINE_WIDTH;
            skpGraph2.StrokeWidth = GRAPH_LINE_WIDTH;

            // Draws series 0 (up) and then series 1 (down). A segment is drawn only when both of
            // its ends are valid, so a NaN point removes the segments on both sides of it.
            for (int i = 0; i < 2; i++)
            {
                SKPaint skp = i == 0 ? skpGraph1 : skpGraph2;
                float py = float.NaN;
                float px = float.NaN;

                for (int j = 0; j < g.graphItems.Length; j++)
                {
                    float cy = firstY.linearize(-g.graphItems[j].depth);
                    float cx = firstX.linearize(g.graphItems[j].data[i]);
                    if (!float.IsNaN(py) && !float.IsNaN(cy) && !float.IsNaN(px) && !float.IsNaN(cx))
                    {
                        canvas.DrawLine(px, py, cx, cy, skp);
                    }
                    py = cy;
                    px = cx;
                }
            }
        }

        private void drawTREX(SKPaintSurfaceEventArgs e)
        {
            drawTREX_V(e);
        }

        /// <summary>
        /// True when both values are finite numbers.
        /// </summary>
        private static bool areValid(float x, float y)
        {
            return !float.IsNaN(x) && !float.IsNaN(y) && !float.IsInfinity(x) && !float.IsInfinity(y);
        }

        private static bool isValid(float x)
        {
            return !float.IsNaN(x) && !float.IsInfinity(x);
        }

        private static bool isValid(double x)
        {
            return !double.IsNaN(x) && !double.IsInfinity(x);
        }

        /// <summary>
        /// Text directions in degrees, in the form drawText takes.
        /// </summary>
        private enum Direction : int
        {
            RIGHT = 0,
            UP = 90,
            LEFT = 180,
            DOWN = 270

        }

        /// <summary>
        /// Draws a radius of length r from (x, y) at a degrees clockwise from straight up, the same
        /// convention as the compass spokes. The y offset is subtracted because screen y grows
        /// downward.
        /// </summary>
        private void drawInclinometricPolarRef(SKCanvas canvas, float x, float y, float r, float a, SKColor c)
        {
            SKPaint skp = new SKPaint();
            skp.Color = c;
            skp.Style = SKPaintStyle.Stroke;
            skp.StrokeWidth = GRAPH_LINE_WIDTH;
            float dx = (float)(Math.Sin(a * 0.01745329238474369) * r);
            float dy = (float)(Math.Cos(a * 0.01745329238474369) * r);
            canvas.DrawLine(x, y, x + dx, y - dy, skp);
        }

        /// <summary>
        /// Read by every loop of the polar and modulus graphs to choose its direction. Returning
        /// true makes them walk from the last step back to the first.
        /// </summary>
        private bool reverseRun() { return true; }

        /// <summary>
        /// Draws the plan view. The x and y increments of the rows are summed from the deepest step
        /// upward, and the running total is drawn as a path from the centre. The path is rotated by
        /// the azimuth and drawn over a compass with 30-degree spokes and rings.
        /// </summary>
        private void drawInclinometricPolar(SKPaintSurfaceEventArgs e)
        {
            GraphData g = getBrowseDataInclinometric();
            // Scales a sine increment to a displacement over one step: the step length times 1000
            // for meters (millimetres) or times 12 for feet (inches). Example: a step of 0.5 m
            // gives 500, so an increment of 0.002 is 1 mm.
            float Unit = (float)(test.StepLength * (test.DepthUnit == InclinometricTest.DEPTHUNIT.METER ? 1000 : 12));
            SKCanvas canvas = e.Surface.Canvas;
            canvas.Clear(skcBackGround);

            int w = e.Info.Width;
            int h = e.Info.Height;
            int dim = Min(w, h) / 30;
            SKPaint skpRulers = createPaint(skcRulers);
            SKPaint skpRulersLight = createPaint(skcRulersLight);
            skpRulersLight.Style = SKPaintStyle.Stroke;
            skpRulers.TextSize = dim;
            SKPaint skp = createPaint(skcGraph1);
            skpRulers.Style = SKPaintStyle.Stroke;

            // The first pass only sizes the plot. ii becomes the first index found valid while
            // walking down from the last step. The pass stops at the first invalid row after that,
            // so only the unbroken valid block is measured. maxR2 holds the largest squared
            // distance of the running total from the centre.
            int ii = -1;
            float accx = 0;
            float accy = 0;
            float maxR2 = 0;
            for (int i = reverseRun() ? g.numProgSteps - 1 : 0; i >= 0 && i < g.numProgSteps; i = reverseRun() ? i - 1 : i + 1)
            {
                float x0Val = i < g.graphItems.Length ? g.graphItems[i].data[0] : float.NaN;
                float x1Val = i < g.graphItems.Length ? g.graphItems[i].data[1] : float.NaN;
                if (areValid(x0Val, x1Val))
                {
                    if (ii < i)
                        ii = i;
                    accx += x0Val;
                    accy += x1Val;
                    float dist = accx * accx + accy * accy;
                    if (dist > maxR2)
                        maxR2 = dist;
                }
                else
                    if (ii >= 0)
                    break;
            }
            maxR2 = (float)Math.Sqrt(maxR2) * Unit;

            // No valid row, or a distance that is not finite, shows the no-data message.
            if (ii < 0 || float.IsNaN(maxR2) || float.IsInfinity(maxR2))
            {
                drawFault(e, "NO DATA AVAILABLE");
                return;
            }

            if (maxR2 == 0)
            {
                maxR2 = 1;
            }
            // Ring spacing is the largest 1, 2 or 5 times a power of ten not above a third of the
            // radius. Example: a radius of 14 gives a third of 4.67. Scale 10 is too big, 10/2 = 5
            // still is, and 10/5 = 2 fits, so the rings are 2 apart and the outer one is at 14.
            float tickV = maxR2 / 3;
            float scale = 1;
            while (scale < tickV) scale *= 10;
            while (scale > tickV)
            {
                if (scale / 2 <= tickV)
                {
                    scale /= 2;
                    break;
                }
                if (scale / 5 <= tickV)
                {
                    scale /= 5;
                    break;
                }
                scale /= 10;
            }

            tickV = 0;
            while (tickV < maxR2)
                tickV += scale;

            // Radius in pixels, leaving room for the spoke labels. f converts the value of the
            // outer ring to this radius.
            float R = Min(w, h) * 0.48f - skpRulers.MeasureText("8888");
            // The centre of the view, in portrait and in landscape.
            float x0 = (float)(w / 2);
            float y0 = (float)(h / 2);
            float f = R / tickV;
            
            // Spokes every 30 degrees, with labels moved outward by the cap height. Labels on the
            // left half are shifted left by their width, and those at the top and bottom are
            // centred.
            for (int i = 0; i < 360; i += 30)
            {
                float dx = (float)(Math.Sin(i * 0.01745329238474369) * R);
                float dy = (float)(Math.Cos(i * 0.01745329238474369) * R);
                canvas.DrawLine(x0, y0, x0 + dx, y0 - dy, skpRulersLight);
                float k = (R + skpRulers.FontMetrics.CapHeight) / R;
                dx *= k;
                dy *= k;
                float labelWidth = skpRulers.MeasureText(i.ToString());
                float capHeight = skpRulers.FontMetrics.CapHeight;
                if (Math.Sin(i * 0.01745329238474369) < -0.001)
                {
                    dx -= labelWidth;
                }
                else
                    if (Math.Sin(i * 0.01745329238474369) < 0.001)
                {
                    dx -= labelWidth / 2;
                }
                dy -= capHeight / 3;

                drawText(canvas, i + (i == 0 ? " N" : ""), x0 + dx, y0 - dy, skpRulers, 0);

            }

            // Reference lines: red at the azimuth and blue 90 degrees further on.
            drawInclinometricPolarRef(canvas, x0, y0, R, g.azimuth, skcHead0);
            drawInclinometricPolarRef(canvas, x0, y0, R, g.azimuth + 90, skcHead90);

            // Rings at every scale step up to the first one that reaches maxR2. Only the outermost
            // label gets the unit.
            tickV = 0;
            while (tickV < maxR2)
            {
                tickV += scale;
                float v = tickV * f;
                canvas.DrawCircle(x0, y0, v, skpRulersLight);
                string s = tickV.ToString(g.formatValue);
                if (tickV >= maxR2)
                    s = s + " " + g.unitValue;
                drawText(canvas, s, x0 + skpRulers.TextSize, y0 - v + skpRulers.TextSize / 2, skpRulers, 0);
            }
            // Each increment is rotated by the azimuth. y is negated first because screen y grows
            // downward; with azimuth 0, a positive y increment therefore moves the path up.
            float sinAz = (float)Math.Sin(Math.PI / 180 * g.azimuth);
            float cosAz = (float)Math.Cos(Math.PI / 180 * g.azimuth);
            float pX = x0;
            float pY = y0;
            bool first = true;

            skp.StrokeWidth = GRAPH_LINE_WIDTH;
            // Unlike the first pass, this loop does not stop at an invalid row. It skips the row
            // and keeps adding later rows to the same path.
            for (int i = reverseRun() ? g.numProgSteps - 1 : 0; i >= 0 && i < g.numProgSteps; i = reverseRun() ? i - 1 : i + 1)
            {
                // Unit is applied per increment here, and f then turns the rotated sum into
                // pixels.
                float x0Val = i < g.graphItems.Length ? g.graphItems[i].data[0] * Unit : float.NaN;
                float x1Val = i < g.graphItems.Length ? -g.graphItems[i].data[1] * Unit : float.NaN;
                if (areValid(x0Val, x1Val))
                {
                    accx = pX + (x0Val * cosAz - x1Val * sinAz) * f;
                    accy = pY + (x0Val * sinAz + x1Val * cosAz) * f;
                    // The first valid point only starts the path; every point moves the pen, so
                    // each increment is summed into the drawn path.
                    if (!first)
                    {
                        canvas.DrawLine(pX, pY, accx, accy, skp);
                    }
                    pX = accx;
                    pY = accy;
                    first = false;
                }
            }
            skp.StrokeWidth = 1;
        }

        /// <summary>
        /// Draws the cumulative magnitude against depth. The x and y increments are summed from the
        /// deepest valid step upward, and sqrt(x² + y²) scaled by Unit is plotted for each row. A
        /// missing component counts as zero here, so a row is used when either of its values is
        /// finite.
        /// </summary>
        private void drawInclinometricModulusV(SKPaintSurfaceEventArgs e)
        {
            GraphData g = getBrowseDataInclinometric();
            float Unit = (float)(test.StepLength * (test.DepthUnit == InclinometricTest.DEPTHUNIT.METER ? 1000 : 12));
            SKCanvas canvas = e.Surface.Canvas;
            // A band of a twentieth of the height is kept at the top by shifting the canvas.
            // graphRectangle gets the same band as offset so the plot still fits.
            int visualizedA = e.Info.Height / 20;
            int visualizedH = e.Info.Height - visualizedA;
            canvas.Translate(0, visualizedA);
            canvas.Clear(skcBackGround);


            int w = e.Info.Width;
            int h = visualizedH;
            int dim = Min(w, h) / 30;
            SKPaint skpRulers = createPaint(skcRulers);
            skpRulers.TextSize = dim;
            SKPaint skp = createPaint(skcGraph1);
            SKRect rect = graphRectangle(e, skpRulers, g, visualizedA);
            skpRulers.Style = SKPaintStyle.Stroke;

            // The first pass finds the largest magnitude over the unbroken block of valid rows
            // from the bottom, as in drawInclinometricPolar.
            int ii = -1;
            float accH = 0;
            float accC = 0;
            float maxC2 = 0;
            for (int i = reverseRun() ? g.numProgSteps - 1 : 0; i >= 0 && i < g.numProgSteps; i = reverseRun() ? i - 1 : i + 1)
            {
                float ch = i < g.graphItems.Length ? g.graphItems[i].data[0] : float.NaN;
                float cv = i < g.graphItems.Length ? g.graphItems[i].data[1] : float.NaN;
                if (isValid(ch) || isValid(cv))
                {
                    if( ii < i )
                        ii = i;
                    if (isValid(ch))
                        accH += ch;
                    if (isValid(cv))
                        accC += cv;
                    float dist = accH * accH + accC * accC;
                    if (dist > maxC2)
                        maxC2 = dist;
                }else
                    if(ii>=0)
                        break;
            }
            maxC2 = (float)Math.Sqrt(maxC2) * Unit;

            if (ii < 0 || !isValid(maxC2))
            {
                drawFault(e, "NO DATA AVAILABLE");
                return;
            }

            // 10% headroom keeps the curve off the right edge. A zero maximum becomes 1 so that
            // the axis does not have zero length.
            maxC2 = maxC2 * 1.1f;
            if (maxC2 == 0)
            {
                maxC2 = 1;
            }
            canvas.DrawRect(rect, skpRulers);

            // Same depth axis as the TREX graph: 0 at the top down to one step past the last step.
            float lastDepth = (g.numProgSteps + 1) * g.step;

            Linear firstY = new Linear(0, rect.Top, lastDepth, rect.Bottom);
            Ticks firstT = new Ticks(0, lastDepth);

            for (int i = 1; i <= g.numProgSteps; i++)
            {
                accH = firstY.linearize(i * g.step);
                canvas.DrawLine(rect.Left, accH, rect.Left + tickLength(skpRulers), accH, skpRulers);
                canvas.DrawLine(rect.Right, accH, rect.Right - tickLength(skpRulers), accH, skpRulers);
            }

            for (int i = 0; ; i++)
            {
                float fTickV = firstT.getTick(i);
                if (fTickV > lastDepth)
                    break;
                accH = firstY.linearize(fTickV);
                canvas.DrawLine(rect.Left, accH, rect.Right, accH, skpRulers);
                if (i > 0)
                    drawText(canvas, (-fTickV).ToString(g.formatDepth), 2, accH + skpRulers.FontMetrics.XHeight/2, skpRulers, 0);
            }

            accH = firstY.linearize(0);
            drawText(canvas, g.unitDepth, 2, accH + skpRulers.FontMetrics.XHeight, skpRulers, 0);
            
            // Value axis from zero to the padded maximum. The zero tick gets the unit label
            // instead of a number.
            Linear firstX = new Linear(0, rect.Left, maxC2, rect.Right);
            firstT = new Ticks(0, maxC2);
            
            for (int i = 0; ; i++)
            {
                float fTickV = firstT.getTick(i);
                if (fTickV > maxC2)
                    break;
                accC = firstX.linearize(fTickV);
                canvas.DrawLine(accC, rect.Top, accC, rect.Bottom, skpRulers);
                if (i > 0)
                    drawText(canvas, fTickV.ToString(g.formatValue), accC + skpRulers.FontMetrics.XHeight / 2, h - 2, skpRulers, 270);
            }

            accC = firstX.linearize(0);
            drawText(canvas, g.unitValue, accC + skpRulers.FontMetrics.XHeight / 2, h - 2, skpRulers, 270);

            accH = accC = 0;
            // The curve starts at zero magnitude at the depth of row ii. At ii itself only the
            // depth is recorded. Each later valid row draws a segment from the previous point to
            // its running total, and rows beyond a gap are still added.
            float firstDepth = firstY.linearize(-g.graphItems[reverseRun() ? ii : 0].depth);
            float firstModulus = firstX.linearize(0);
            float oldDepth = 0;
            float oldModulus = 0;

            skp.StrokeWidth = GRAPH_LINE_WIDTH;
            for (int i = reverseRun() ? g.numProgSteps - 1 : 0; i >= 0 && i < g.numProgSteps; i = reverseRun() ? i - 1 : i + 1)
            {
                float ch = i < g.graphItems.Length ? g.graphItems[i].data[0] : float.NaN;
                float cv = i < g.graphItems.Length ? g.graphItems[i].data[1] : float.NaN;
                if (isValid(ch) || isValid(cv))
                {
                    if (!isValid(ch))
                        ch = 0;
                    if (!isValid(cv))
                        cv = 0;

                    accH += ch;
                    accC += cv;
                    oldDepth = firstDepth;
                    firstDepth = firstY.linearize(-g.graphItems[i].depth);
                    if( reverseRun() ? (i != ii) : (i != 0) )
                    {
                        oldModulus = firstModulus;
                        firstModulus = firstX.linearize((float)Math.Sqrt(accH * accH + accC * accC) * Unit);
                        canvas.DrawLine(oldModulus, oldDepth, firstModulus, firstDepth, skp);
                    }
                }
            }

            // Legend: the reference number, or a red ABSOLUTE when the graph shows raw values.
            skpRulers.Style = SKPaintStyle.StrokeAndFill;
            float legendY = h - 4 - dim;
            float x0 = 2;
            if (g.reference != null)
            {
                canvas.DrawText("Ref: " + g.reference, x0, legendY, skpRulers);
            }
            else
            {
                skpRulers.Color = SKColors.Red;
                canvas.DrawText("ABSOLUTE" + g.reference, x0, legendY, skpRulers);
                skpRulers.Color = skcRulers;
            }
            legendY -= dim;
        }

        private void drawInclinometricModulus(SKPaintSurfaceEventArgs e)
        {
            drawInclinometricModulusV(e);
        }

        /// <summary>
        /// Paint handler of the polar view; it always draws the plan graph.
        /// </summary>
        void OnInclinometricPolarPainting(object sender, SKPaintSurfaceEventArgs e)
        {
            drawInclinometricPolar(e);
        }

        /// <summary>
        /// Chooses the graph by the first run. Spiralometric runs match no case, so nothing is
        /// painted for them; setup removes the tpPolar and tpLinear tabs for such tests.
        /// </summary>
        void OnInclinometricPainting(object sender, SKPaintSurfaceEventArgs e)
        {
            switch (test.Runs[0])
            {
                case InclinometricTest.RUN.A1B1:
                case InclinometricTest.RUN.A3B3:
                case InclinometricTest.RUN.A2B2:
                case InclinometricTest.RUN.A4B4:
                case InclinometricTest.RUN.C1:
                case InclinometricTest.RUN.C2:
                    drawInclinometricModulus(e);
                    break;
                case InclinometricTest.RUN.TREX_UP:
                case InclinometricTest.RUN.TREX_DOWN:
                    drawTREX(e);
                    break;
            }
        }

        /// <summary>
        /// One plotted row: its depth, as stored (negative), and two values. These are the x and y
        /// increments for inclinometric tests, or the up and down values for TREX.
        /// </summary>
        private class GraphItem
        {
            public float depth;
			public float[] data;

			public GraphItem()
			{
				data = new float[2];
			}
		}

		/// <summary>
		/// What the drawing methods need from a test: the step count and length, the rows, the
		/// reference number, the axis labels and number formats, and the azimuth.
		/// </summary>
		private class GraphData
		{
            public int numProgSteps;
            public float step;
            public GraphItem[] graphItems;
            public string reference;
            public string unitDepth;
            public string unitValue;
            public string formatDepth = " 0.0";
            public string formatValue = "  0.0";
            public float azimuth;

            /// <summary>
            /// Depth reached by the step times the number of items.
            /// </summary>
            private float getMaxDepth()
            {
                return step * graphItems.Length;
            }

            /// <summary>
            /// The negated comparison lets the NaN starting value be replaced by the first value
            /// compared. With no items, the result stays NaN.
            /// </summary>
            public float getMax()
            {
                float retVal = float.NaN;
                foreach (GraphItem gi in graphItems)
                {
                    if (gi == null)
                        continue;
                    foreach (float f in gi.data)
                    {
                        if (!(f <= retVal))
                            retVal = f;
                    }
                }
                return retVal;
            }

            /// <summary>
            /// Same approach as getMax, with the comparison reversed.
            /// </summary>
            public float getMin()
            {
                float retVal = float.NaN;
                foreach (GraphItem gi in graphItems)
                {
                    if (gi == null)
                        continue;
                    foreach (float f in gi.data)
                    {
                        if (!(f >= retVal))
                            retVal = f;
                    }
                }
                return retVal;
            }
        }

        /// <summary>
        /// Straight-line map taking x0 to y0 and x1 to y1, used to turn depths and values into
        /// pixels. Example: Linear(0, 10, 20, 410) has slope 20 and offset 10, so 5 maps to 110.
        /// Equal x0 and x1 divide by zero.
        /// </summary>
        private class Linear
        {
            private float A;
            private float B;
            public Linear(float x0, float y0, float x1, float y1)
            {
                A = (y1 - y0) / (x1 - x0);
                B = -x0 * A + y0;
            }

            public float linearize(float x)
            {
                return A * x + B;
            }
        }

        /// <summary>
        /// Picks round tick positions for an axis from min to max. The step is the largest 1, 2 or
        /// 5 times a power of ten not above a fifth of the range. The first tick is the first
        /// multiple of that step at or above min. Callers take ticks until one passes max.
        /// </summary>
        public class Ticks
        {
            private float tickStart;
            private float tickStep;

            public Ticks(float min, float max)
            {
                // Example: a range of 0 to 23 gives a fifth of 4.6. The step grows from 1 to 10;
                // 10/2 = 5 is still above 4.6, and 10/5 = 2 fits, so the ticks are 2 apart. A zero
                // range uses 1.
                float f = (max - min) / 5;
                if (f == 0)
                {
                    f = 1;
                }
                tickStep = 1;
                while (tickStep < f)
                    tickStep *= 10;
                while (tickStep > f)
                {
                    if (tickStep / 2 <= f)
                    {
                        tickStep /= 2;
                        break;
                    }
                    if (tickStep / 5 <= f)
                    {
                        tickStep /= 5;
                        break;
                    }
                    tickStep /= 10;
                }
                // tickStart moves from 0 toward min in powers of ten, from the first power of ten
                // at or above |min| down to the tick step, and is then aligned with the step
                // itself. Example: min -7 and max 23 give step 5. A move of 10 would pass -7, so
                // none is made, and -5 is the last step at or above -7, so the ticks are -5, 0, 5
                // and so on.
                tickStart = 0;
                f = 1;
                for (float symMax = Math.Abs(min); f < symMax; f *= 10)
                {
                }
                for (; f > tickStep; f /= 10)
                {
                    if (tickStart >= min)
                    {
                        while (tickStart - f > min)
                            tickStart -= f;
                    }
                    else
                    {
                        while (tickStart + f < min)
                            tickStart += f;
                    }
                }
                if (tickStart > min)
                {
                    while (tickStart - tickStep >= min)
                        tickStart -= tickStep;
                }
                else
                {
                    while (tickStart < min)
                        tickStart += tickStep;
                }
            }

            /// <summary>
            /// Tick number which, counting from the first. There is no upper bound; callers stop at
            /// the end of the axis.
            /// </summary>
            public float getTick(int which)
            {
                return tickStart + which * tickStep;
            }
        }
    }
}
