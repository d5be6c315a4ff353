/*
 * Turns a stored test, together with its site, tube and optional reference test, into export text
 * and passes that text to a subclass for delivery. The public Share picks the format. Tubes whose
 * Run is 4 or 5 always get XML. Other tubes use the mode stored by setMode, either the XML
 * document or the line-based TALRANO text. TALRANO builds CRLF-terminated lines through the nested
 * StringBuilder0D0A. When no text is produced, the subclass is never called. FixFileName is a
 * separate helper that swaps reserved file-name characters for underscores.
 */
using Brain.Data;
using Brain.Helpers;
using Plugin.DeviceInfo;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Xamarin.Forms;
using static Brain.InclinometricTest;
using static Brain.InclinometricTest.STATUS;
using static Brain.Helpers.Settings;

namespace Brain
{

    /// <summary>
    /// Subclasses implement only the five-argument Share, which delivers finished content. Callers
    /// are expected to call setMode first and then the four-argument Share, because the format
    /// choice reads the stored mode.
    /// </summary>
    public abstract class iSHARING
    {
        /// <summary>
        /// Read only by the public Share. A value other than XML or ARCHIMEDE leaves the content
        /// empty, so nothing is shared for non-TREX tubes.
        /// </summary>
        protected EXPORT_MODE mode;

        /// <summary>
        /// Called only by the public Share, and only with non-empty content. The site, tube, test
        /// and reference are the same objects the caller passed in.
        /// </summary>
        protected abstract void Share(Site s, Tube2 u, Test t, Test r,  string content);

        /// <summary>
        /// Every value except the test number and date comes from the parsed test data or from the
        /// site and tube. The reference test is parsed only so its number can be written. The
        /// result is the document's text form, with one inclinometric root holding the device,
        /// application, master, instrument and test elements in that order.
        /// </summary>
        private string XML(Site s, Tube2 u, Test t, Test r)
        {
            // Numbers are formatted with this format rather than the device culture, so decimals
            // always use a dot. For example, 1.5 becomes "1.50" and never "1,50".
            var nfi = new CultureInfo("en-US").NumberFormat;
            nfi.NumberDecimalSeparator = ".";

            InclinometricTest it = new InclinometricTest(t.Data);
            // Stays null when there is no reference test, and the reference attribute is then
            // written empty.
            InclinometricTest ir = null;

            if (r != null)
            {
                ir = new InclinometricTest(r.Data);
            }

            XDocument doc = new XDocument();

            var root = new XElement("inclinometric");
            root.SetAttributeValue("format_version", "1.0.0.0");
            root.SetAttributeValue("site", s.Name);
            root.SetAttributeValue("casing", u.Name);
            root.SetAttributeValue("latitude", it.Latitude);
            root.SetAttributeValue("longitude", it.Longitude);

            var siteDescription = new XElement("site_description", s.Description);
            root.Add(siteDescription);
            var tubeDescription = new XElement("tube_description", u.Description);
            root.Add(tubeDescription);
            // The type is decided from the first run alone, so Runs must hold at least one entry.
            // A TREX check after the spiralometric one would override it, but the two sets of runs
            // do not overlap.
            string value = "INCLINOMETRIC";
            if (it.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_UP || it.Runs[0] == InclinometricTest.RUN.SPIRALOMETRIC_DOWN)
            {
                value = "SPIRALOMETRIC";
            }
            if (it.Runs[0] == InclinometricTest.RUN.TREX_UP || it.Runs[0] == InclinometricTest.RUN.TREX_DOWN)
            {
                value = "TREX";
            }
            // The attribute named direction carries the test Type. A Type other than the two
            // listed leaves it empty, and the same applies to mode with Direction below.
            root.SetAttributeValue("type", value);
            value = string.Empty;
            switch (it.Type)
            {
                case InclinometricTest.TYPE.HORIZONTAL:
                    value = "horizontal"; break;
                case InclinometricTest.TYPE.VERTICAL:
                    value = "vertical"; break;
            }
            root.SetAttributeValue("direction", value);
            value = string.Empty;
            switch (it.Direction)
            {
                case InclinometricTest.DIRECTION.HEAD_TO_END:
                    value = "HEAD TO END"; break;
                case InclinometricTest.DIRECTION.END_TO_HEAD:
                    value = "END TO HEAD"; break;
            }
            root.SetAttributeValue("mode", value);
            value = string.Empty;
            // Builds a comma-separated list of run names, for example runs A1B1 then A3B3 give
            // "A1B1,A3B3". Only the six A/B/C runs add a name, so a test with only spiralometric
            // or TREX runs gets an empty list.
            foreach (var run in it.Runs)
            {
                if (!value.Equals(string.Empty))
                {
                    value += ",";
                }
                switch (run)
                {
                    case InclinometricTest.RUN.C1:
                        value += "C1"; break;
                    case InclinometricTest.RUN.C2:
                        value += "C2"; break;
                    case InclinometricTest.RUN.A1B1:
                        value += "A1B1"; break;
                    case InclinometricTest.RUN.A2B2:
                        value += "A2B2"; break;
                    case InclinometricTest.RUN.A3B3:
                        value += "A3B3"; break;
                    case InclinometricTest.RUN.A4B4:
                        value += "A4B4"; break;
                }
            }
            root.SetAttributeValue("runs", value);

            // Metres unless the test depth unit is FEET.
            value = "m";
            if (it.DepthUnit == InclinometricTest.DEPTHUNIT.FEET)
            {
                value = "ft";
            }
            root.SetAttributeValue("unit", value);
            // "#0.00" always gives two decimals and at least one integer digit, for example 0.5
            // becomes "0.50".
            root.SetAttributeValue("step", it.StepLength.ToString("#0.00", nfi));
            root.SetAttributeValue("length", it.Length.ToString("#0.00", nfi));
            root.SetAttributeValue("azimuth", it.Azimuth.ToString("#0.00", nfi));

            var device = new XElement("device");
            // These values describe the device doing the export, not the one that recorded the
            // test.
            device.SetAttributeValue("os", CrossDeviceInfo.Current.Platform + " " + CrossDeviceInfo.Current.Version);
            device.SetAttributeValue("manufacturer", CrossDeviceInfo.Current.Manufacturer);
            device.SetAttributeValue("model", CrossDeviceInfo.Current.Model);
            device.SetAttributeValue("type", CrossDeviceInfo.Current.Idiom);
            root.Add(device);

            var application = new XElement("application");
            application.SetAttributeValue("version", CrossDeviceInfo.Current.AppVersion);
            root.Add(application);

            var master = new XElement("master");
            master.SetAttributeValue("type", "brain");
            master.SetAttributeValue("serial", it.Brain.Serial);
            master.SetAttributeValue("firmware", it.Brain.Firmware);
            // The stored temperature is converted only when the global setting asks for
            // Fahrenheit. For example, 20 becomes 20 × 1.8 + 32 = 68, written "68.00".
            var temperature = it.Brain.Temperature;
            if(TemperatureMode == TEMPERATURE_MODE.FAHRENHEIT)
            {
                temperature = temperature * 1.8 + 32;
            }
            master.SetAttributeValue("T", temperature.ToString("0.00", nfi));
            master.SetAttributeValue("H", it.Brain.Humidity.ToString("0.0", nfi));
            master.SetAttributeValue("B", it.Brain.Battery);
            master.SetAttributeValue("V", it.Brain.BatteryValue.ToString("0.0", nfi));
            master.SetAttributeValue("P", it.Brain.ProbeSupplyValue.ToString("0.0", nfi));
            root.Add(master);
            var instrument = new XElement("instrument");
            instrument.SetAttributeValue("serial", it.Probe.Serial);
            instrument.SetAttributeValue("firmware", it.Probe.Firmware);
            instrument.SetAttributeValue("hardware", it.Probe.Hardware);
            instrument.SetAttributeValue("unit", it.ValueUnit.Label);
            // The factor is omitted entirely when the amplitude is NaN, rather than written as a
            // NaN value.
            if (!Double.IsNaN(it.Amplitude))
            {
                instrument.SetAttributeValue("factor", it.Amplitude);
            }
            instrument.SetAttributeValue("calibration", it.Probe.Calibration);
            root.Add(instrument);
            var test = new XElement("test");
            // The test number comes from the Test record, while the reference number is read from
            // the parsed reference data.
            test.SetAttributeValue("number", t.Number.ToString());
            value = string.Empty;
            if (ir != null)
            {
                value = ir.Number.ToString();
            }

            test.SetAttributeValue("reference", value);
            test.SetAttributeValue("date", t.When);
            // Stays "manual" for every delay mode except DELAY. With DelaySeconds 5, for example,
            // it becomes "delay 5 s".
            var delay = "manual";
            switch (it.Status.DelayMode)
            {
                case STATUS.DELAY_MODE.DELAY:
                    delay = "delay " + it.Status.DelaySeconds.ToString() + " s"; break;
            }
            test.SetAttributeValue("delay", delay);
            var notes = new XElement("notes", it.Note);
            test.Add(notes);

            // Sorting by run first makes each run's reads contiguous, so the loop below opens
            // exactly one run element per run. Within a run, the reads follow descending Depth.
            List<InclinometricTest.READ> reads = it.Read.OrderBy(x => x.Run).ThenByDescending(x => x.Depth).ToList();

            // NONE together with the null element forces the first read to open a run element.
            InclinometricTest.RUN currentRun = InclinometricTest.RUN.NONE;
            XElement runElement = null;
            int steps = 0;

            foreach (var read in reads)
            {
                // A new run element is opened when the run changes. The previous element is closed
                // with its step count and attached to the test, and the last one is closed after
                // the loop.
                if (runElement == null || currentRun != read.Run)
                {
                    if (runElement != null)
                    {
                        runElement.SetAttributeValue("steps", steps.ToString());
                        test.Add(runElement);
                    }
                    runElement = new XElement("run");
                    // Uses the enum name itself, unlike the runs attribute on the root, which uses
                    // the hand-written labels.
                    runElement.SetAttributeValue("type", read.Run.ToString());
                    steps = 0;
                    currentRun = read.Run;
                }
                XElement step = new XElement("step");
                
                steps++;
                // Step numbers restart at 1 in each run because steps is reset when a run element
                // opens.
                step.SetAttributeValue("number", steps.ToString());
                // The stored depth is negated, for example -2.5 is written "2.50".
                step.SetAttributeValue("depth", (-read.Depth).ToString("#0.00", nfi));

                // index walks Values in a fixed order: first the run-specific measurements, then
                // optional temperature, humidity and voltage. Each optional value is written only
                // if the array is long enough.
                int index = 0;
                string text;
                switch (read.Run)
                {
                    case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
                    case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                        if (index < read.Values.Length)
                        {
                            // Spiralometric reads give one measurement, A, formatted with the
                            // format string the value unit supplies for this amplitude.
                            text = read.Values[index++].ToString(it.ValueUnit.FormatString(it.Amplitude, 0), nfi);
                            step.SetAttributeValue("A", text);
                        }
                        break;
                    case InclinometricTest.RUN.TREX_UP:
                    case InclinometricTest.RUN.TREX_DOWN:
                        // TREX reads are assumed to hold at least three values (mm, mVA, mVB)
                        // once the first one is present. With only one or two values, the second
                        // or third index throws.
                        if (index < read.Values.Length)
                        {
                            // Each TREX value gets one decimal, for example 12.34 becomes "12.3".
                            text = read.Values[index++].ToString("0.0", nfi);
                            step.SetAttributeValue("mm", text);
                            text = read.Values[index++].ToString("0.0", nfi);
                            step.SetAttributeValue("mVA", text);
                            text = read.Values[index++].ToString("0.0", nfi);
                            step.SetAttributeValue("mVB", text);
                        }
                        break;
                    default:
                        // Other runs give up to two measurements, A and B, each written only when
                        // present.
                        if (read.Values.Length > index)
                        {
                            text = read.Values[index++].ToString(it.ValueUnit.FormatString(it.Amplitude, 0), nfi);
                            step.SetAttributeValue("A", text);
                        }
                        if (read.Values.Length > index)
                        {
                            text = read.Values[index++].ToString(it.ValueUnit.FormatString(it.Amplitude, 0), nfi);
                            step.SetAttributeValue("B", text);
                        }
                        break;
                }

                // Whatever follows the measurements is temperature, humidity and voltage, in that
                // order. For example, an A/B read with five values yields A, B, T, H and V, and
                // one with three values yields A, B and T.
                if (index < read.Values.Length)
                {
                    var readTemperature = read.Values[index++];
                    if(TemperatureMode == TEMPERATURE_MODE.FAHRENHEIT)
                    {
                        // Same conversion as the master temperature, applied per read when the
                        // global setting is Fahrenheit.
                        readTemperature = readTemperature * 1.8 + 32;
                    }
                    text = readTemperature.ToString("0.0", nfi);
                    step.SetAttributeValue("T", text);
                }
                if (index < read.Values.Length)
                {
                    text = read.Values[index++].ToString("0.0", nfi);
                    step.SetAttributeValue("H", text);
                }
                if (index < read.Values.Length)
                {
                    text = read.Values[index++].ToString("0.0", nfi);
                    step.SetAttributeValue("V", text);
                }

                // A status outside the four listed gives an empty S attribute.
                string status = string.Empty;
                switch (read.Status)
                {
                    case InclinometricTest.READ.STATUS.STABLE:
                        status = "S"; break;
                    case InclinometricTest.READ.STATUS.INSTABLE:
                        status = "I"; break;
                    case InclinometricTest.READ.STATUS.ERROR:
                        status = "E"; break;
                    case InclinometricTest.READ.STATUS.NORMAL:
                        status = "N"; break;
                }
                step.SetAttributeValue("S", status);
                runElement.Add(step);
            }
            // Closes the last run. With no reads, runElement is still null and the test element
            // holds only its notes.
            if (runElement != null)
            {
                runElement.SetAttributeValue("steps", steps.ToString());
                test.Add(runElement);
            }
            root.Add(test);
            doc.Add(root);
            return doc.ToString();
        }

        /// <summary>
        /// Produces one of two line-based layouts, chosen by the first run. Spiralometric tests
        /// give a blank line, a total length, and one "length cumulative" line per depth. A/B/C
        /// tests give a header block followed by one eight-column line per depth. Any other first
        /// run, such as TREX, leaves the builder empty, so the result is an empty string and
        /// nothing is shared.
        /// </summary>
        private string TALRANO(Site s, Tube2 u, Test t, Test r)
        {
            InclinometricTest it = new InclinometricTest(t.Data);

            StringBuilder0D0A sb = new StringBuilder0D0A();

            // Stays null until a case sets it. Each case sets it before any number is formatted.
            System.Globalization.NumberFormatInfo nfi = null;
            List<InclinometricTest.READ> reads;
            switch (it.Runs[0])
            {
                case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
                case InclinometricTest.RUN.SPIRALOMETRIC_UP:
                    // Linea vuota inizale,
                    sb.AppendLine();
                    // Lunghezza totale della sonda.
                    nfi = new CultureInfo("en-US").NumberFormat;
                    nfi.NumberDecimalSeparator = ".";
                    // The header value is step length times the number of depths read.
                    sb.AppendLine((it.StepLength * it.Read.Select(x => x.Depth).Distinct().Count()).ToString(nfi));
                    // Letture | Profondita
                    reads = it.Read.OrderByDescending(x => x.Depth).ThenBy(x => x.Run).ToList();

                    // These are declared outside the loop so their values persist between depths.
                    // If the try block throws partway through, the line is still written with
                    // whatever values were last assigned.
                    double length = Double.NaN;
                    double down = Double.NaN;

                    double mean = Double.NaN;
                    double first = Double.NaN;
                    double delta = Double.NaN;
                    double cumulative = Double.NaN;
                    // Running total carried from one depth line to the next through cumulative.
                    double sum = 0;

                    // i indexes reads, while n counts output lines, because the skip at the end of
                    // the body moves i past reads at the same depth. With StepLength 0.5, for
                    // example, the lengths written are 0.50, 1.00, 1.50 and so on.
                    for (int i = 0, n = 1; i < reads.Count; i++, n++)
                    {
                        try
                        {
                            length = n * it.StepLength;

                            double up = Double.NaN;
                            // Scans the same-depth block starting at i for the first
                            // SPIRALOMETRIC_UP read. The descending-depth sort keeps that block
                            // contiguous. A matching read with no values ends the search and
                            // leaves the value at NaN.
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.SPIRALOMETRIC_UP)
                                {
                                    if (reads[j].Values.Length == 0)
                                    {
                                        break;
                                    }

                                    up = reads[j].Values[0];
                                    break;
                                }
                            }

                            down = Double.NaN;
                            // Same scan for the SPIRALOMETRIC_DOWN read at this depth.
                            for (int k = i; k < reads.Count; k++)
                            {
                                if (!reads[k].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[k].Run == InclinometricTest.RUN.SPIRALOMETRIC_DOWN)
                                {
                                    if (reads[k].Values.Length == 0)
                                    {
                                        break;
                                    }

                                    down = reads[k].Values[0];
                                    break;
                                }
                            }

                            // When one run has no read at this depth, the other run's value stands
                            // in, so the mean is just that value. If there is no read at all, the
                            // mean becomes NaN.
                            if (Double.IsNaN(down))
                            {
                                down = up;
                            }
                            if (Double.IsNaN(up))
                            {
                                up = down;
                            }

                            mean = (up + down) / 2.0;

                            // first becomes the first mean that is not NaN, and every delta is
                            // measured from it.
                            if (Double.IsNaN(first))
                            {
                                first = mean;
                            }

                            delta = mean - first;
                            // The first line always prints 0, and each later line adds its delta
                            // to the previous total. For example, means 10, 12 and 11 give deltas
                            // 0, 2 and 1, and cumulative values 0, 2 and 3. A NaN mean makes
                            // cumulative NaN, and because sum carries it forward, every later
                            // total is NaN as well.
                            cumulative = 0;
                            if (i > 0)
                            {
                                cumulative = sum + delta;
                            }

                            sum = cumulative;
                        }
                        catch (Exception) { }

                        // Two decimals each, separated by a space, for example "1.50 2.00".
                        string line = length.ToString("0.00", nfi) + " " + cumulative.ToString("0.00", nfi);
                        sb.AppendLine(line);
                        // One line per depth: the other run's read at this depth is already in the mean.
                        while (i + 1 < reads.Count && reads[i + 1].Depth.Equals(reads[i].Depth)) i++;
                    }
                    break;

                // All six A/B/C runs share one layout, which opens with a fixed sequence of header
                // lines.
                case RUN.A1B1:
                case RUN.A3B3:
                case RUN.A2B2:
                case RUN.A4B4:
                case RUN.C1:
                case RUN.C2:
                    {
                        // Letturazioni
                        nfi = new CultureInfo("en-US").NumberFormat;
                        nfi.NumberDecimalSeparator = ".";

                        // Nome tubo
                        sb.AppendLine(u.Name);
                        // Numero stazione Il numero corrispondente+1
                        sb.AppendLine((it.Number + 1).ToString());
                        // data e ora
                        sb.AppendLine(it.Read.Count > 0 ? it.Read[0].When.ToString("dd.MM.yy HH:mm") : "  .  .     :");
                        // Nome Sito
                        sb.AppendLine(s.Name);
                        // coordinate non disponibili
                        sb.AppendLine("0.0 0.0");
                        // XPD non disponibile
                        sb.AppendLine("0.0");
                        sb.AppendLine("0.00 0.00");
                        // Razionale
                        sb.AppendLine("-1.00 -1.00");
                        // Tarratura factory
                        sb.AppendLine("0.00 0.00");
                        // Sensibilita
                        switch (it.ValueUnit.Value)
                        {
                            case BrainDevice.Sensor.UNITS.INCLINATIONMRAD:
                                // Digitale
                                sb.AppendLine("20000.00"); break;
                            case BrainDevice.Sensor.UNITS.INCLINATIONSIN:
                                // Sonda digitale
                                sb.AppendLine("1.00"); break;
                            default:
                                // Any other value unit writes the test amplitude, for example 2.5
                                // becomes "2.50". Millirad and sine units write fixed
                                // sensitivities instead.
                                sb.AppendLine(it.Amplitude.ToString("####0.00", nfi)); break;
                        }

                        // Zero (da persona esperta per l'utilizzo non disponibile)
                        if (it.Type != InclinometricTest.TYPE.HORIZONTAL)
                        {
                            // Horizontal tests skip this zero line, so their header has one line
                            // fewer.
                            sb.AppendLine("0.0");
                        }
                        // Lunghezza rotella
                        sb.AppendLine((u.StepLength * 100).ToString("0", nfi));
                        // Interasse rotella
                        sb.AppendLine((u.StepLength * 100).ToString("0", nfi));
                        // A | B
                        if (it.Type == InclinometricTest.TYPE.HORIZONTAL)
                        {
                            // M for horizontal tests, B for all other types.
                            sb.AppendLine("M");
                        }
                        else
                        {
                            sb.AppendLine("B");
                        }

                        // Numero Assi Misurati
                        int axes = 2;
                        // Four runs give 1. Two or three runs with A2B2 among the first two give
                        // 3. Anything else stays 2. For example, [A1B1, A2B2] gives 3 and [A1B1,
                        // A3B3] gives 2. The number is written only for non-horizontal tests.
                        if (it.Runs.Length == 4)
                        {
                            axes = 1;
                        }
                        else if (it.Runs.Length > 1)
                        {
                            if (it.Runs[0] == InclinometricTest.RUN.A2B2 || it.Runs[1] == InclinometricTest.RUN.A2B2)
                            {
                                axes = 3;
                            }
                        }

                        if (it.Type != InclinometricTest.TYPE.HORIZONTAL)
                        {
                            sb.AppendLine(axes.ToString());
                        }
                        // Records the highest read index reached by any run before a NaN depth is
                        // met. The count line is that index plus one, so runs with 10 and 12 reads
                        // give 12. With no reads at all, the line still says 1.
                        int maxIndex = 0;
                        for (int runIndex = 0; runIndex < it.Runs.Length; runIndex++)
                        {
                            List<InclinometricTest.READ> runReads = it.Read.Where(x => x.Run == it.Runs[runIndex]).OrderBy(x => x.Depth).ToList();
                            for (int k = 0; k < runReads.Count; k++)
                            {
                                if (Double.IsNaN(runReads[k].Depth))
                                {
                                    break;
                                }

                                if (k > maxIndex)
                                {
                                    maxIndex = k;
                                }
                            }
                        }

                        sb.AppendLine((maxIndex + 1).ToString());
                        // Letture | Profondita
                        reads = it.Read.OrderByDescending(x => x.Depth).ThenBy(x => x.Run).ToList();
                        for (int i = 0; i < reads.Count; )
                        {
                            // The depth is negated and written in general format, with no fixed
                            // number of decimals.
                            string line = (-reads[i].Depth).ToString(nfi) + " ";

                            // The columns are A1, A3, B1, B3, A2, A4, B2 and B4. A values come
                            // from Values[0] of the matching run and B values from Values[1]. C1
                            // is treated as A1B1 and C2 as A3B3. For example, a depth holding only
                            // A1B1 values [0.1, 0.2] gives "d 0.10000 -32768 0.20000 -32768 -32768
                            // -32768 -32768 -32768".
                            double a1 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A1B1 || reads[j].Run == InclinometricTest.RUN.C1)
                                {
                                    if (reads[j].Values.Length == 0)
                                    {
                                        break;
                                    }

                                    a1 = reads[j].Values[0];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(a1))
                            {
                                line += a1.ToString("0.00000", nfi);
                            }
                            else
                            {
                                // -32768 fills any column whose run has no read at this depth, or
                                // whose read has too few values.
                                line += "-32768";
                            }

                            line += " ";

                            double a3 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A3B3 || reads[j].Run == InclinometricTest.RUN.C2)
                                {
                                    if (reads[j].Values.Length == 0)
                                    {
                                        break;
                                    }

                                    a3 = reads[j].Values[0];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(a3))
                            {
                                line += a3.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double b1 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A1B1 || reads[j].Run == InclinometricTest.RUN.C1)
                                {
                                    // A B column needs at least two values, so a read holding only
                                    // its A value leaves B at the filler.
                                    if (reads[j].Values.Length <= 1)
                                    {
                                        break;
                                    }

                                    b1 = reads[j].Values[1];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(b1))
                            {
                                line += b1.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double b3 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A3B3 || reads[j].Run == InclinometricTest.RUN.C2)
                                {
                                    if (reads[j].Values.Length <= 1)
                                    {
                                        break;
                                    }    

                                    b3 = reads[j].Values[1];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(b3))
                            {
                                line += b3.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double a2 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                // A2 and A4, with their B partners, have no C-run equivalent, so
                                // only the A2B2 and A4B4 runs fill these columns.
                                if (reads[j].Run == InclinometricTest.RUN.A2B2)
                                {
                                    if (reads[j].Values.Length == 0)
                                    {
                                        break;
                                    }        

                                    a2 = reads[j].Values[0];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(a2))
                            {
                                line += a2.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double a4 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A4B4)
                                {
                                    if (reads[j].Values.Length == 0)
                                    {
                                        break;
                                    }

                                    a4 = reads[j].Values[0];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(a4))
                            {
                                line += a4.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double b2 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A2B2)
                                {
                                    if (reads[j].Values.Length <= 1)
                                    {
                                        break;
                                    }

                                    b2 = reads[j].Values[1];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(b2))
                            {
                                line += b2.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            line += " ";

                            double b4 = Double.NaN;
                            for (int j = i; j < reads.Count; j++)
                            {
                                if (!reads[j].Depth.Equals(reads[i].Depth))
                                {
                                    break;
                                }

                                if (reads[j].Run == InclinometricTest.RUN.A4B4)
                                {
                                    if (reads[j].Values.Length <= 1)
                                    {
                                        break;
                                    }

                                    b4 = reads[j].Values[1];
                                    break;
                                }
                            }
                            if (!Double.IsNaN(b4))
                            {
                                line += b4.ToString("0.00000", nfi);
                            }
                            else
                            {
                                line += "-32768";
                            }

                            sb.AppendLine(line);
                            // The for header has no increment. This step moves i to the first read
                            // at a different depth, which is what ends each pass and the loop
                            // itself.
                            var depth = reads[i].Depth;

                            for (i++; i < reads.Count; i++)
                            {
                                if (!reads[i].Depth.Equals(depth))
                                {
                                    break;
                                }
                            }
                        }
                        break;
                    }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Stores the format the next call to Share will use.
        /// </summary>
        public void setMode(EXPORT_MODE mode)
        {
            this.mode = mode;
        }

        /// <summary>
        /// The tube's Run value is checked before mode, so TREX tubes ignore the stored mode. XML
        /// output is never empty, so with XML the subclass is always called.
        /// </summary>
        public async void Share(Site s, Tube2 u, Test t, Test r)
        {
            // Prepare content

            string content = string.Empty;

            // TREX tubes (run values 4 and 5) always export XML, whatever mode is set.
            if(u.Run == 4 || u.Run == 5)
            {
                content = XML(s, u, t, r);
            }
            else
            {
                switch (mode)
                {
                    case (EXPORT_MODE.XML):
                        content = XML(s, u, t, r);
                        break;
                    case (EXPORT_MODE.ARCHIMEDE):
                        content = TALRANO(s, u, t, r);
                        break;
                }
            }

            // Content is empty when the mode matches neither case, or when TALRANO's first run
            // matches none of its cases. In that situation the abstract Share is not called.
            if (!content.Equals(String.Empty))
            {
                Share(s, u, t, r, content);
            }
        }

        /// <summary>
        /// Every line ends in "\r\n" whatever the platform's own newline is, so TALRANO output has
        /// the same line endings on every device.
        /// </summary>
        private class StringBuilder0D0A
        {
            private StringBuilder value;

            public StringBuilder0D0A()
            {
                value = new StringBuilder();
            }

            public void Append(string s)
            {
                value.Append(s);
            }

            /// <summary>
            /// Called with no argument, it writes a blank line consisting only of "\r\n".
            /// </summary>
            public void AppendLine(string s = "")
            {
                value.Append(s + "\r\n");
            }

            public override string ToString()
            {
                return value.ToString();
            }
        }

        /// <summary>
        /// Each listed character is replaced by '_', and all other characters are kept. For
        /// example, "a/b:c" becomes "a_b_c". A null fileName throws when Replace is called on it.
        /// </summary>
        private const string ReservedChars = @"|%\?*<"":>+[]/'";
        public string FixFileName(string fileName)
        {
            string r = fileName;
            char[] chars = ReservedChars.ToCharArray();
            foreach (char c in chars)
            {
                r = r.Replace(c, '_');
            }
            return r;
        }
    }
}
