/*
 * Runs whole inclinometric surveys through the hosted app against the simulated Brain, then checks
 * what the database stored. Tube seeds sites, a tube with its run code and any earlier surveys on
 * the UI thread before a test navigates. Options and Begin walk the connect list, the options page
 * and the start of a run, while Until polls the screen as time passes. Field and Number read
 * labelled values from the text screen, and Bar samples one pixel of the rendered depth gauge.
 * RingReads toggles the simulated probe's ring flag, which Dispose clears because
 * SimulatedBrain.Current outlives each test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Brain.Data;
using SkiaSharp;
using Xunit;
using zalnotec.BLE;
using static Brain.InclinometricTest;

namespace Brain.Tests
{
    public class SurveyTests : HostTest
    {
        /// <summary>Sites S1 and S2, and on S1 a vertical 3 m tube, step 1 m, with that run code.</summary>
        void Tube(string name, int run, params InclinometricTest[] surveys) => phone.Ui.Invoke(() =>
        {
            // Executed on the UI thread through phone.Ui.Invoke, so every record exists before the
            // test's first command.
            foreach (string s in new[] { "S1", "S2" }) new Site(s, "", double.NaN, double.NaN, "").Create();
            // Length 3 and StepLength 1 give three depth steps, which the tests see as -3, -2 and
            // -1.
            new Tube2("S1", name, "") { Run = run, Length = 3, StepLength = 1 }.Create();
            // Each given survey becomes a stored Test on S1 under this tube, so a new survey finds
            // its number already taken.
            foreach (InclinometricTest t in surveys) new Test("S1", name, t).Create();
        });

        /// <summary>
        /// Builds an earlier survey holding a single reading of the given run at the given depth;
        /// only the first value varies with a, the others are fixed.
        /// </summary>
        static InclinometricTest Stored(int number, RUN run, double depth, double a)
        {
            InclinometricTest t = new InclinometricTest { Number = number, Length = 3, StepLength = 1, Runs = new[] { run } };
            t.Read.Add(new READ { Run = run, Depth = depth, Values = new double[] { a, -500, 18, 40, 12 } });
            return t;
        }

        /// <summary>Polls the screen (bounded) until it shows text.</summary>
        string Until(string text, double seconds = 5)
        {
            // The deadline is taken once, so the whole poll is bounded by seconds, not each wait.
            DateTime end = DateTime.Now.AddSeconds(seconds);
            string s = phone.Screen();
            // Each pass asserts the deadline first, failing with the last screen in the message,
            // then waits 0.1 s and reads the screen again; a screen that already shows text
            // returns at once.
            for (; !s.Contains(text); s = Run("wait 0.1")) Assert.True(DateTime.Now < end, "no " + text + " in\n" + s);
            return s;
        }

        /// <summary>
        /// Matches one whole line such as a word, the name, any text without a colon (like " (tap)"
        /// or " (disabled)"), then ": " and the captured value. With no such line the failed
        /// match's group value is "", so a missing label and an empty value look the same.
        /// </summary>
        static string Field(string screen, string name) => Regex.Match(screen, "^\\w+ " + name + "[^:]*: (.*)$", RegexOptions.Multiline).Groups[1].Value;

        /// <summary>
        /// Parses with the invariant culture, so a signed value such as "+1000.50" reads as 1000.5
        /// whatever the machine's locale.
        /// </summary>
        static double Number(string screen, string name) => double.Parse(Field(screen, name), CultureInfo.InvariantCulture);

        /// <summary>From the connect list: connects the simulated Brain, the system page's arrow, the options.</summary>
        string Options()
        {
            // Waits for the scan to list a unit before tapping it, then for the toolbar arrow of
            // the system page before tapping that.
            Until("unitId");
            Run("tap unitId");
            Until("toolbar: ➔");
            return Run("tap ➔");
        }

        /// <summary>Confirms the options, starts the run, dismisses the wait alert and ends the wait with Read.</summary>
        string Begin(string run, string wait = "10 MINUTES")
        {
            // Run takes several commands and returns the screen after the last; the alert shown
            // after choosing the run must name the wait time.
            Assert.Contains(wait, Run("tap CONFIRM", "tap " + run));
            // OK closes the alert and tapping bRead ends the wait, so the reading page is returned
            // ready to read.
            return Run("answer OK", "tap bRead");
        }

        /// <summary>Whether the depth gauge paints the current bar (first run column) at depth d of the 3 m tube.</summary>
        bool Bar(double d)
        {
            // The gauge is rendered to a PNG in the test folder and decoded with SkiaSharp.
            string file = Path.Combine(folder, "sketch.png");
            Run("png dmSketch " + file);
            using (SKBitmap b = SKBitmap.Decode(file))
            {
                float w = b.Width * 2 / 9f;
                // x is a third of the width plus 1.6 times 2/9 of it, about 0.69 of the width; y
                // is 0.05 + 0.3·d of the height, so depths 0 to 3 m span 5% to 95%, and d = 2.75
                // gives 0.875. The pixel must equal the bar colour exactly.
                return b.GetPixel((int)(b.Width / 3f + w * 1.6f), (int)(b.Height * (0.05 + 0.3 * d))) == new SKColor(0, 122, 204);
            }
        }

        /// <summary>T-REX readings, each after the probe has left a ring and entered the next one.</summary>
        void RingReads(int n)
        {
            for (int i = 0; i < n; i++)
            {
                // With InRing false the page seeks the next ring and disables bRead; setting it
                // true enables READ again.
                SimulatedBrain.Current.InRing = false;
                Until("bRead (disabled): SEEKING");
                SimulatedBrain.Current.InRing = true;
                Until("bRead: READ");
                Run("tap bRead");
            }
        }

        public override void Dispose()
        {
            // The ring state set by RingReads is cleared before the base cleanup, since the
            // simulated Brain is shared with later tests.
            SimulatedBrain.Current.InRing = null;
            base.Dispose();
        }

        [Fact]
        public void SurveyOfA2DTubeIsStoredWithItsNote()
        {
            Tube("T2D", 0);
            // From Start the first row is chosen twice to reach the connect list.
            Assert.Contains("== pageConnectList", Run("tap START", "tap iInclinometricTest", "row 0", "row 0"));
            // With no stored survey the proposed test number is 0.
            Assert.Contains("edtTestNumber = 0", Options());
            Begin("A1B1");
            Until("bRead: READ");
            Run("wait 1.2");                                        // the wait is over: its timer ends
            // Begin's tap only ended the wait; each read here shows the depth that follows, down
            // to -0 after the last.
            foreach (string depth in new[] { "-2", "-1", "-0" }) Assert.Equal(depth, Field(Run("tap bRead"), "lDeep"));
            // Saving the A1B1 run and choosing A3B3 starts the second run, which begins again at
            // -3 behind its own wait.
            Run("tap bSave", "tap A3B3");
            Until("bRead: 09:5");                                   // the new run's wait counts down
            string s = Run("tap bRead");                            // and is ended
            Assert.Equal("-3", Field(s, "lDeep"));
            foreach (string depth in new[] { "-2", "-1", "-0" }) s = Run("tap bRead");
            // After the three depths the save button offers to save the whole test.
            Assert.Contains("bSave: SAVE TEST", s);
            Assert.Contains("== pageTestEnd", Run("tap bSave", "set eNote first survey", "tap bNext"));
            Assert.Contains("A1+A3", Run("tap bData"));
            Assert.Contains("== Start", Run("back", "tap bEnd"));

            // Exactly one test is stored, number 0, and its reference is -1 because no earlier
            // survey existed.
            Test t = Assert.Single(DataBase.Get().getTests("S1", "T2D"));
            Assert.Equal(0, t.Number);
            Assert.Equal(-1, t.ReferenceNumber);
            InclinometricTest it = new InclinometricTest(t.Data);
            Assert.Equal("first survey", it.Note);
            foreach (RUN r in new[] { RUN.A1B1, RUN.A3B3 })
                Assert.Equal(new[] { -3.0, -2, -1 }, it.Read.Where(x => x.Run == r).Select(x => x.Depth));
            // Every reading is stable, and its first two values fall in the narrow ranges the
            // simulated probe gives.
            Assert.All(it.Read, x => { Assert.Equal(READ.STATUS.STABLE, x.Status); Assert.InRange(x.Values[0], 1234, 1235); Assert.InRange(x.Values[1], -988, -987); });
            // The device, probe, unit, amplitude and position saved with the survey must equal
            // these values from the simulation.
            Assert.Equal(("20200037", "1.5", 22.0, "A123456", new DateTime(2023, 1, 1), 26, 20000.0, 45.5, 11.25),
                (it.Brain.Serial, it.Brain.Firmware, it.Brain.Temperature, it.Probe.Serial, it.Probe.Calibration, (int)it.ValueUnit.Value, it.Amplitude, it.Latitude, it.Longitude));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void SecondSurveyRefusesAUsedNumberAndKeepsTheFirstAsReference()
        {
            // Seeds survey 0 with one A1B1 reading of 1000.5 at -3.
            Tube("T2D", 0, Stored(0, RUN.A1B1, -3, 1000.5));
            // The tube's list shows the stored survey as number 0; the next row command selects
            // it, and it ends up as the reference.
            Assert.Contains("row 0: 0 |", Run("tap START", "tap iInclinometricTest", "row 0", "row 0"));
            Run("row 0");
            // Since 0 is taken, the next number, 1, is proposed.
            Assert.Contains("edtTestNumber = 1", Options());
            // Confirming a used number raises an alert, and OK returns to the options page instead
            // of starting.
            Assert.Contains("ALREADY EXISTS", Run("set edtTestNumber 0", "tap CONFIRM"));
            Assert.Contains("== pageInclinometricReadOptions", Run("answer OK"));
            Run("set edtTestNumber 1");
            // The reference reading at -3 shows signed with two decimals: 1000.5 becomes
            // "+1000.50".
            Assert.Equal("+1000.50", Field(Begin("A1B1"), "lRefA"));
            Until("bRead: READ");
            // The reference holds no reading at -2, so the field is empty there.
            Assert.Equal("", Field(Run("tap bRead"), "lRefA"));
            // Reads -2 and -1 and saves the run; SAVE AND EXIT then goes to the note page without
            // a second run.
            Run("tap bRead", "tap bRead", "tap bSave");
            Assert.Contains("== pageInclinometricTestNote", Run("tap SAVE AND EXIT"));
            Run("tap bNext");

            Test t = DataBase.Get().getTests("S1", "T2D").Single(x => x.Number == 1);
            // The new survey records survey 0 as its reference and keeps its three readings.
            Assert.Equal(0, t.ReferenceNumber);
            Assert.Equal(3, new InclinometricTest(t.Data).Read.Count);
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void ReadingPageStepsBackTakesTheBrainAndVolumeKeysAndSumsOppositeRuns()
        {
            Tube("T2D", 0);
            Run("tap START", "tap iInclinometricTest", "row 0", "row 0");
            Options();
            Begin("A1B1");
            Until("bRead: READ");
            // The Brain's own button takes the -3 reading, as bRead would.
            Run("press");
            Until("lDeep: -2");
            Assert.True(Bar(2.75) && !Bar(0.5));  // end to head: the bar rises from the bottom
            // The volume key reads -2 and moves on to -1; bBack then steps back to -2.
            Assert.Equal("-1", Field(Run("volume"), "lDeep"));
            Assert.Equal("-2", Field(Run("tap bBack"), "lDeep"));
            // Re-reading -2 and then reading -1 completes the run's three depths, after which
            // bRead is disabled.
            Run("tap bRead");
            Assert.Contains("bRead (disabled)", Run("tap bRead"));
            // s is the screen after the A3B3 reading at -3, whose lReadA and lChkA are compared
            // below.
            string s = Run("tap bSave", "tap A3B3", "tap bRead");
            Assert.Contains("A1+A3", Run("tap bData"));
            // Breaking off from the reading page and answering YES leads to the note page.
            Assert.Contains("== pageInclinometricTestNote", Run("back", "tap bBreak", "answer YES"));
            Run("volume", "tap bNext");                             // the left page takes no reading

            InclinometricTest it = new InclinometricTest(DataBase.Get().getTests("S1", "T2D").Single().Data);
            // Only the A1B1 depths are stored, once each: the repeated -2 replaced the earlier
            // reading, and the unsaved A3B3 reading is absent.
            Assert.Equal(new[] { -3.0, -2, -1 }, it.Read.Select(x => x.Depth));
            Assert.InRange(Number(s, "lChkA") - Number(s, "lReadA") - it.Read[0].Values[0], -0.02, 0.02);  // A3 plus A1 at that depth
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void SpiralometricSurveyOffersNoReferenceAndRunsDownThenUp()
        {
            // Run code 3 with a stored survey 0, so the new survey becomes number 1.
            Tube("TSP", 3, Stored(0, RUN.SPIRALOMETRIC_DOWN, -1, 1));
            Assert.Contains("== pageConnectList", Run("tap START", "tap iInclinometricTest", "row 0", "row 0"));
            // The options page shows no direction label for this run code.
            Assert.DoesNotContain("lDirection", Options());
            Begin("SPIRALOMETRIC DOWN");
            // Waits until a live signed value is displayed before any depth is read.
            Until("lReadA (tap): +");
            Assert.True(Bar(0.25) && !Bar(2.75));  // head to end: the bar grows from the top
            // Down runs start at -1 and each read shows the next depth deeper; at -3 the depth
            // stays, so the third read takes the bottom.
            foreach (string depth in new[] { "-2", "-3", "-3" }) Assert.Equal(depth, Field(Run("tap bRead"), "lDeep"));
            // The UP run starts at the bottom, -3.
            string s = Run("tap bSave", "tap SPIRALOMETRIC UP");
            Assert.Equal("-3", Field(s, "lDeep"));
            Assert.NotEqual("", Field(s, "lRefA"));  // the down run's reading at this depth
            Run("tap bRead", "tap bRead", "tap bRead");
            Assert.Contains("== pageTestEnd", Run("tap bRead", "tap bSave", "tap bNext"));

            InclinometricTest it = new InclinometricTest(DataBase.Get().getTests("S1", "TSP").Single(x => x.Number == 1).Data);
            // Readings are stored in run order: down from -1 to -3, then up from -3 to -1.
            Assert.Equal(new[] { -1.0, -2, -3, -3, -2, -1 }, it.Read.Select(x => x.Depth));
            Assert.Equal(new[] { RUN.SPIRALOMETRIC_DOWN, RUN.SPIRALOMETRIC_UP }, it.Read.Select(x => x.Run).Distinct());
            // Spiralometric readings carry four values each, all stable.
            Assert.All(it.Read, x => { Assert.Equal(4, x.Values.Length); Assert.Equal(READ.STATUS.STABLE, x.Status); });
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void TrexSurveyReadsOnlyWhenTheProbeEntersARing()
        {
            // Run code 4 offers the T-REX runs, which wait 30 minutes.
            Tube("TTX", 4);
            Run("tap START", "tap iInclinometricTest", "row 0", "row 0");
            Options();
            Begin("T-REX UP", "30 MINUTES");
            // Three ring entries read the UP run at -3, -2 and -1.
            RingReads(3);
            Assert.Contains("bRead (disabled)", Run("tap T-REX DOWN"));  // still in the ring just read
            RingReads(3);
            Assert.Contains("bBack (disabled)", phone.Screen());   // the finished run takes no undo
            Assert.DoesNotContain("alert", Run("tap bSave", "set eNote trex", "wait 6"));   // no probe-lost alert from the left page
            Assert.Contains("== pageTestEnd", Run("tap bNext"));

            InclinometricTest it = new InclinometricTest(DataBase.Get().getTests("S1", "TTX").Single().Data);
            // UP reads from -3 to -1 and DOWN reads back from -1 to -3; every reading carries six
            // values.
            Assert.Equal(new[] { -3.0, -2, -1, -1, -2, -3 }, it.Read.Select(x => x.Depth));
            Assert.Equal(new[] { RUN.TREX_UP, RUN.TREX_DOWN }, it.Read.Select(x => x.Run).Distinct());
            Assert.All(it.Read, x => { Assert.Equal(6, x.Values.Length); Assert.InRange(x.Values[0], 12.3, 12.4); });
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void LeavingEarlyStoresTheRunsReadSoFarOrNothing()
        {
            Tube("TTX", 4);
            Run("tap START", "tap iInclinometricTest", "row 0", "row 0");
            Options();
            // Confirming and leaving at once still stores a survey, number 0, with no readings.
            Assert.Contains("== pageInclinometricTestNote", Run("tap CONFIRM", "tap SAVE AND EXIT"));
            Assert.Contains("== pageConnectList", Run("tap bNext", "tap bEnd", "tap START", "tap iInclinometricTest", "row 0", "row 0", "row 0"));
            // Survey 0 being stored, 1 is proposed.
            Assert.Contains("edtTestNumber = 1", Options());
            Begin("T-REX UP", "30 MINUTES");
            RingReads(3);
            // Three T-REX readings, then SAVE AND EXIT stores survey 1.
            Assert.Contains("== pageInclinometricTestNote", Run("tap SAVE AND EXIT"));
            Run("tap bNext", "tap bEnd", "tap START", "tap iInclinometricTest", "row 0", "row 0", "row 1");
            Options();
            // A third survey is started but broken off with NO, which returns to Start without
            // storing it.
            Assert.Contains("== Start", Run("tap CONFIRM", "tap T-REX UP", "answer OK", "tap bBreak", "answer NO"));

            // Only surveys 0 and 1 exist, holding 0 and 3 readings.
            var reads = DataBase.Get().getTests("S1", "TTX").OrderBy(x => x.Number).Select(x => new InclinometricTest(x.Data).Read.Count);
            Assert.Equal(new[] { 0, 3 }, reads);
            Assert.Empty(phone.Exceptions);
        }
    }
}
