/*
 * Tests the browse pages, the share export and survey deletion on the headless phone. Surveys with
 * predictable reads are built in memory and stored under site S1. Row commands then reach them
 * through the start, site, tube and survey lists. Screens are checked by their label text. Graphs
 * are checked by saving a canvas to PNG and looking for colours. Exports are checked by reading
 * the file the sharing service writes into the exports folder. Phone output is captured so the
 * browser-open line can be checked.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Brain.Data;
using Brain.Helpers;
using SkiaSharp;
using Xamarin.Forms;
using Xunit;
using READ = Brain.InclinometricTest.READ;
using RUN = Brain.InclinometricTest.RUN;

namespace Brain.Tests
{
    public class BrowseTests : HostTest
    {
        /// <summary>
        /// Replaces the phone's discarded output so tests can read the lines the host prints, such
        /// as the browser opening an exported file.
        /// </summary>
        readonly StringWriter output = new StringWriter();

        public BrowseTests() { phone.Out = output; }

        /// <summary>A survey as the reading pages store it: 3 steps of 1, A1B1/A3B3 reads {A,B,T,H,V}, spiral {A,T,H,V}, TREX {mm,mVA,mVB,T,H,V}.</summary>
        static InclinometricTest Survey(int n, params RUN[] runs)
        {
            // Every survey has three one-metre steps and a master temperature of 20, which the
            // Fahrenheit export writes as 68.00.
            var t = new InclinometricTest { Number = n, Length = 3, StepLength = 1, Type = InclinometricTest.TYPE.VERTICAL, DepthUnit = InclinometricTest.DEPTHUNIT.METER, ValueUnit = BrainDevice.Sensor.UNITSV2[26], Amplitude = 20000, Direction = InclinometricTest.DIRECTION.HEAD_TO_END, Runs = runs };
            t.Brain.Temperature = 20;
            foreach (RUN r in runs)
                for (int s = 1; s <= 3; s++)
                {
                    // A grows with survey number and step, and A3B3 reads are the negatives of
                    // A1B1. For example, survey 1 at step 3 gives A = 1000 + 100·1·3 = 1300 and B
                    // = 650. Depth is stored negative, from -1 to -3.
                    double a = (r == RUN.A3B3 ? -1 : 1) * (1000 + 100 * n * s);
                    t.Read.Add(new READ { Run = r, Depth = -s, Status = READ.STATUS.STABLE, Values =
                        r == RUN.SPIRALOMETRIC_DOWN || r == RUN.SPIRALOMETRIC_UP ? new[] { 10.0 * s + (int)r, 21.5, 40, 3.6 }
                        : r == RUN.TREX_UP || r == RUN.TREX_DOWN ? new[] { 100.0 * s + (int)r, 5000, 5010, 21.5, 40, 3.6 }
                        : new[] { a, a / 2, 21.5, 40, 3.6 } });
                }
            return t;
        }

        static void Store(string tube, params InclinometricTest[] surveys)
        {
            // S1 is created only on the first call, so later calls add tubes to the same site.
            if (DataBase.Get().Sites.Count == 0) new Site("S1", "", double.NaN, double.NaN, "").Create();
            new Tube2("S1", tube, "").Create();
            // Each survey references the number before it. Survey 1 refers to survey 0, and survey
            // 0 refers to -1, which no stored survey has.
            foreach (var s in surveys) new Test("S1", tube, s) { ReferenceNumber = s.Number - 1 }.Create();
        }

        /// <summary>Shares the survey on tube run code <paramref name="run"/> in the mode; returns the exported file's text.</summary>
        string Share(int run, Settings.EXPORT_MODE mode, InclinometricTest it)
        {
            iSHARING sharing = DependencyService.Get<iSHARING>();
            sharing.setMode(mode);
            // The call runs on the phone's UI thread. The tube's Run code is the value the tests
            // vary to reach the C-run, spiral and T-REX exports.
            phone.Ui.Invoke(() => sharing.Share(new Site("S1", "", double.NaN, double.NaN, ""), new Tube2("S1", "T1", "") { Run = run }, new Test("S1", "T1", it), null));
            string file = Directory.GetFiles(Path.Combine(DataBase.Folder, "exports")).Single(), text = File.ReadAllText(file);
            // Deleting the file leaves the exports folder empty, so the next Share's Single()
            // finds only its own file.
            File.Delete(file);
            return text;
        }

        /// <summary>
        /// Path of the export for survey 1 of tube T1 on S1.
        /// </summary>
        string Export(string ext) => Path.Combine(DataBase.Folder, "exports", "S1_T1_1." + ext);

        /// <summary>Saves canvas N of the page and reads it back.</summary>
        SKBitmap Picture(int canvas)
        {
            string file = Path.Combine(folder, canvas + ".png");
            // The host's png command saves the numbered canvas of the current page to the file.
            Run($"png {canvas} {file}");
            return SKBitmap.Decode(file);
        }

        /// <summary>Whether any pixel of canvas N has the colour.</summary>
        bool Shows(int canvas, SKColor colour)
        {
            using (var b = Picture(canvas))
                return b.Pixels.Contains(colour);
        }

        [Fact]
        public void BrowseShowsTheTableAndTheGraphsAgainstTheReference()
        {
            Store("T1", Survey(0, RUN.A1B1, RUN.A3B3), Survey(1, RUN.A1B1, RUN.A3B3));
            // The two "row 0" commands choose site S1 and then tube T1, which shows the survey
            // list.
            string list = Run("tap START", "tap iBrowseReadings", "row 0", "row 0");
            Assert.Contains("row 0: 0 |", list);
            Assert.Contains("row 1: 1 |", list);
            Assert.DoesNotContain("button", list);

            string table = Run("row 1");
            Assert.Contains("tabs: *A1A3* | B1B3 | Polar | Linear", table);
            // For survey 1, A1 at depths 1 and 3 is 1100 and 1300. The B1B3 tab then shows B at
            // step 3 as 1300 / 2 = 650.
            foreach (string v in new[] { "-1.00", "-3.00", "+1100.00", "+1300.00", "-1100.00", "+0.00" }) Assert.Contains("label: " + v + "\n", table);
            Assert.Contains("label: +650.00\n", Run("tap B1B3"));

            // Curves in the graph colour; the reference found, so no red ABSOLUTE on the linear graph.
            Assert.True(Shows(0, SKColors.Fuchsia));
            Assert.True(Shows(1, SKColors.Fuchsia));
            Assert.False(Shows(1, SKColors.Red));
            using (var b = Picture(0))   // the polar path starts one increment out: the centre shows the 90° head line
                Assert.Equal(SKColors.Blue, b.GetPixel(b.Width / 2, b.Height / 2));
            // Survey 0 refers to -1, which is not found, so its linear graph draws the red
            // ABSOLUTE mark.
            Run("back", "row 0");
            Assert.True(Shows(1, SKColors.Red));

            // A horizontal survey: C2 shows the reading's first value, as C1 does.
            var h = Survey(1, RUN.C1, RUN.C2);
            h.Type = InclinometricTest.TYPE.HORIZONTAL;
            Store("TH", h);
            // Backs out to the tube list, where row 1 opens tube TH and row 0 opens its only
            // survey.
            Run("back", "back", "back", "row 0", "row 1", "row 0");
            string c2 = Run("tap C2");
            // C2 reads are not negated, so step 2 of survey 1 gives 1000 + 100·2 = 1200.
            Assert.Contains("label: +1200.00\n", c2);
            Assert.Contains("label: +2400.00\n", c2);
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void ShareExportsTheSurveyInTheModeChosenInSettings()
        {
            Store("T1", Survey(0, RUN.A1B1, RUN.A3B3), Survey(1, RUN.A1B1, RUN.A3B3));
            Run("tap START", "tap iBrowseReadings", "row 0", "row 0", "rowtap 1 SHARE");
            // The default mode writes XML. The reference is 0 because Store sets it to the survey
            // number minus one.
            var test = XDocument.Load(Export("xml")).Root.Element("test");
            Assert.Equal("0", test.Attribute("reference").Value);
            // The A3B3 step at depth 2 holds -(1000 + 100·1·2) = -1200 and B = -600. Temperature,
            // H and V are kept as read.
            var step = test.Elements("run").Single(r => r.Attribute("type").Value == "A3B3").Elements("step").Single(s => s.Attribute("depth").Value == "2.00");
            Assert.Equal("-1200.00 -600.00 21.5 40.0 3.6", string.Join(" ", new[] { "A", "B", "T", "H", "V" }.Select(a => step.Attribute(a).Value)));
            Assert.Contains("browser opens " + new Uri(Export("xml")), output.ToString());

            // Picking export mode 1 in settings makes the next share write the .txt file instead.
            Run("back", "back", "back", "tap iSettings", "pick pExportMode 1", "back", "tap iBrowseReadings", "row 0", "row 0", "rowtap 1 SHARE");
            string[] lines = File.ReadAllText(Export("txt")).Split("\r\n");
            Assert.Equal(new[] { "T1", "2" }, lines.Take(2));
            // The depth-2 row lists A1 1200, A3 -1200, B1 600 and B3 -600.
            Assert.Contains("2 1200.00000 -1200.00000 600.00000 -600.00000 -32768 -32768 -32768 -32768", lines);
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void DeleteRemovesTheSurveyOnlyAfterYes()
        {
            Store("T1", Survey(0, RUN.A1B1, RUN.A3B3), Survey(1, RUN.A1B1, RUN.A3B3));
            // DELETE only asks for confirmation, and answering NO must keep both surveys.
            Assert.Contains("alert: WARNING", Run("tap START", "tap iBrowseReadings", "row 0", "row 0", "action 0 DELETE"));
            Run("answer NO");
            Assert.Equal(2, DataBase.Get().getTests("S1", "T1").Count);
            string list = Run("action 0 DELETE", "answer YES");
            Assert.Contains("row 0: 1 |", list);
            Assert.DoesNotContain("row 1", list);
            Assert.Equal(new[] { 1 }, DataBase.Get().getTests("S1", "T1").Select(t => t.Number));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void SpiralSurveysShowNoGraphsAndTrexOnlyTheLinearOne()
        {
            Store("SP", Survey(0, RUN.SPIRALOMETRIC_DOWN, RUN.SPIRALOMETRIC_UP));
            Store("TX", Survey(0, RUN.TREX_UP, RUN.TREX_DOWN));
            string spiral = Run("tap START", "tap iBrowseReadings", "row 0", "row 0", "row 0");
            // A spiral survey gets a single tab and no graph tabs.
            Assert.Contains("tabs: *SPIR*\n", spiral);
            Assert.Contains("label: +36.00\n", spiral);
            string trex = Run("back", "back", "row 1", "row 0");
            Assert.Contains("tabs: *TREX* | Linear\n", trex);
            Assert.Contains("label: +308.00\n", trex);
            Assert.True(Shows(0, SKColors.Fuchsia) && Shows(0, SKColors.BlueViolet));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void ExportsKeepUnitsDepthsAndFahrenheitForEachSurveyKind()
        {
            // With Fahrenheit, a read of 21.5 °C is written as 70.7 and the master temperature of
            // 20 °C as 68.00.
            Settings.TemperatureMode = Settings.TEMPERATURE_MODE.FAHRENHEIT;
            InclinometricTest Feet(params RUN[] runs) { var t = Survey(1, runs); t.DepthUnit = InclinometricTest.DEPTHUNIT.FEET; return t; }
            string Step(string xml, string run, string depth, params string[] labels)
            {
                var root = XDocument.Parse(xml).Root;
                var step = root.Descendants("run").Single(r => r.Attribute("type").Value == run).Elements("step").Single(s => s.Attribute("depth").Value == depth);
                // Returns the root's depth unit, the master temperature and the named attributes
                // of one step. A missing attribute leaves nothing after its "=".
                return root.Attribute("unit").Value + " " + root.Element("master").Attribute("T").Value + " " + string.Join(" ", labels.Select(a => a + "=" + step.Attribute(a)?.Value));
            }

            var c = Feet(RUN.C1, RUN.C2);
            c.Type = InclinometricTest.TYPE.HORIZONTAL;
            // Feet depths make the unit "ft". The C2 values 1200 and 600 at step 2 stay as read,
            // since only temperature is converted.
            Assert.Equal("ft 68.00 A=1200.00 B=600.00 T=70.7 H=40.0 V=3.6", Step(Share(0, Settings.EXPORT_MODE.XML, c), "C2", "2.00", "A", "B", "T", "H", "V"));
            string[] lines = Share(0, Settings.EXPORT_MODE.ARCHIMEDE, c).Split("\r\n");
            Assert.Equal(new[] { "20000.00", "100", "100", "M", "3", "1 1100.00000 1100.00000 550.00000 550.00000 -32768 -32768 -32768 -32768" }, lines.Skip(9).Take(6));

            var spiral = Feet(RUN.SPIRALOMETRIC_DOWN, RUN.SPIRALOMETRIC_UP);
            Assert.Equal("ft 68.00 A=26.00 T=70.7 H=40.0 V=3.6", Step(Share(3, Settings.EXPORT_MODE.XML, spiral), "SPIRALOMETRIC_UP", "2.00", "A", "T", "H", "V"));
            // The spiral ARCHIMEDE export is a step count followed by one depth and value pair per
            // step.
            Assert.Equal("\r\n3\r\n1.00 0.00\r\n2.00 10.00\r\n3.00 30.00\r\n", Share(3, Settings.EXPORT_MODE.ARCHIMEDE, spiral));
            spiral.Read.RemoveAll(x => x.Run == RUN.SPIRALOMETRIC_UP && x.Depth == -2);   // only the down read at 2
            Assert.Equal("\r\n3\r\n1.00 0.00\r\n2.00 9.50\r\n3.00 29.50\r\n", Share(3, Settings.EXPORT_MODE.ARCHIMEDE, spiral));

            // T-REX tubes (run codes 4 and 5) export XML whatever the mode.
            var trex = Feet(RUN.TREX_UP, RUN.TREX_DOWN);
            // Even with ARCHIMEDE chosen, run code 4 produces XML that Step can parse. Here mm at
            // depth 3 is 100·3 plus the run's enum code.
            Assert.Equal("ft 68.00 mm=308.0 mVA=5000.0 mVB=5010.0 T=70.7 H=40.0 V=3.6", Step(Share(4, Settings.EXPORT_MODE.ARCHIMEDE, trex), "TREX_DOWN", "3.00", "mm", "mVA", "mVB", "T", "H", "V"));
            Assert.Empty(phone.Exceptions);
        }
    }
}
