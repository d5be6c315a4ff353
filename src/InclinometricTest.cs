/*
 * Holds one inclinometric test (its setup, device and probe details, session progress and list of
 * readings) and converts it to and from a flat byte array. getData writes a two-byte version
 * header and then each field in a fixed order. It hands the BRAIN and PROBE blocks to their own
 * ToData methods and appends each READ's toBytes output. The byte-array constructor walks the same
 * order with a running offset, passes that offset and the header version through BRAIN.fromData
 * and PROBE.fromData, and then pulls READ records until one cannot be read. Fields carry no tags,
 * so writer and reader must change together; only the run list, strings and value arrays mark
 * their own end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Brain
{
    /// <summary>
    /// Every instance starts from the defaults set by Init, so a constructor that stops reading
    /// early leaves the remaining fields at those values.
    /// </summary>
    public class InclinometricTest
    {
        /// <summary>
        /// getData writes this version as the first two bytes, and the byte constructor refuses
        /// data whose version is newer than this pair.
        /// </summary>
        public const byte VERSION_MAJOR = 1;
        public const byte VERSION_MINOR = 1;

        private InclinometricTest.TYPE type;
        private InclinometricTest.RUN[] runs;
        private InclinometricTest.DEPTHUNIT depthUnit;
        private double length;
        private double stepLength;
        private int number;
        private double azimuth;
        /// <summary>
        /// Kept as a raw index into BrainDevice.Sensor.UNITSV2 rather than as the unit object, so
        /// it is written as two bytes and resolved only when ValueUnit is read.
        /// </summary>
        private ushort valueUnit;
        private double amplitude;
        private InclinometricTest.DIRECTION direction;
        private double latitude;
        private double longitude;
        /// <summary>
        /// Readings are serialized back to back after the note, in list order.
        /// </summary>
        private List<InclinometricTest.READ> read;
        private InclinometricTest.BRAIN brain;
        private InclinometricTest.PROBE probe;
        private string note;

        public enum TYPE : byte
        {
            NONE = 0,
            HORIZONTAL = 1,
            VERTICAL = 2
        }
        
        /// <summary>
        /// LAST (0xFF) is the end marker of the run list in the byte layout, so a run stored with
        /// that byte value would end the list early on reading.
        /// </summary>
        public enum RUN : byte
        {
            NONE = 0,
            A1B1 = 1,
            A3B3 = 2,
            A2B2 = 3,
            A4B4 = 4,
            SPIRALOMETRIC_DOWN = 5,
            SPIRALOMETRIC_UP = 6,
            TREX_UP = 7,
            TREX_DOWN = 8,
            C1 = 9,
            C2 = 10,
            LAST  = 0xFF
        }

        public InclinometricTest.TYPE Type { get => type; set => type = value; }

        /// <summary>
        /// Maps a run to its display label; NONE, LAST and any byte value without a case fall
        /// through to an empty string.
        /// </summary>
        public static string RunName(RUN r)
        {
            string ret = string.Empty;
            switch (r)
            {
                case RUN.A1B1: ret = "A1/B1"; break;
                case RUN.A2B2: ret = "A2/B2"; break;
                case RUN.A3B3: ret = "A3/B3"; break;
                case RUN.A4B4: ret = "A4/B4"; break;
                case RUN.SPIRALOMETRIC_UP: ret = "SPIRALOMETRIC UP"; break;
                case RUN.SPIRALOMETRIC_DOWN: ret = "SPIRALOMETRIC DOWN"; break;
                case RUN.TREX_UP: ret = "TREX UP"; break;
                case RUN.TREX_DOWN: ret = "TREX DOWN"; break;
                case RUN.C1: ret = "C1"; break;
                case RUN.C2: ret = "C2"; break;
            }

            return ret;
        }
        public InclinometricTest.RUN[] Runs { get => runs; set => runs = value; }

        public enum DEPTHUNIT : byte
        {
            NONE = 0,
            METER = 1,
            FEET = 2
        }

        public InclinometricTest.DEPTHUNIT DepthUnit { get => depthUnit; set => depthUnit = value; }

        public double Length{ get=>length; set=>length = value; }
        public double StepLength { get => stepLength; set => stepLength = value; }
        public int Number { get => number; set => number = value; }
        public double Azimuth { get => azimuth; set => azimuth = value; }
        /// <summary>
        /// The getter resolves the stored index against UNITSV2 and falls back to entry 0 when the
        /// index is past the end of the table, for example an index read from data; the setter
        /// keeps only the unit's Value.
        /// </summary>
        public BrainDevice.Sensor.CFG_SENSOR_UNIT ValueUnit {
            get {
                if (valueUnit >= BrainDevice.Sensor.UNITSV2.Length)
                    return BrainDevice.Sensor.UNITSV2[0];

                return BrainDevice.Sensor.UNITSV2[valueUnit];
            }

            set
            {
                valueUnit = value.Value;
            }
        }

        public double Amplitude { get => amplitude; set => amplitude = value; }


        public enum DIRECTION : byte
        {
            NONE = 0,
            HEAD_TO_END =1,
            END_TO_HEAD = 2
        }
        public InclinometricTest.DIRECTION Direction { get => direction; set => direction = value; }
        public double Latitude { get => latitude; set => latitude = value; }
        public double Longitude { get => longitude; set => longitude = value; }

        /// <summary>
        /// Progress of a test session held only in memory: getData does not write it, and the byte
        /// constructor starts it fresh through Init.
        /// </summary>
        public class STATUS
        {
            public enum DELAY_MODE
            {
                MANUAL,
                DELAY
            }

            private void Init()
            {
                // A new session starts in MANUAL mode with a 60 second delay preset, an empty list
                // of completed runs, no current run and step 0.
                delayMode = DELAY_MODE.MANUAL;
                delaySeconds = 60;
                runDone = new List<RUN>();
                currentRun = RUN.NONE;
                step = 0;
                waitAlertDisplayed = false;


            }
            public STATUS()
            {
                Init();
            }

            private DELAY_MODE delayMode;
            private int delaySeconds;
            private List<RUN> runDone;
            private RUN currentRun;
            private int step;
            private bool waitAlertDisplayed;

            public STATUS.DELAY_MODE DelayMode { get => delayMode; set => delayMode = value; }
            public int DelaySeconds { get => delaySeconds; set => delaySeconds = value; }
            public List<RUN> RunDone { get => runDone; set => runDone = value; }
            public RUN CurrentRun { get => currentRun; set => currentRun = value; }
            public int Step { get => step; set => step = value; }
            public bool WaitAlertDisplayed { get => waitAlertDisplayed; set => waitAlertDisplayed = value; }
        }

        private InclinometricTest.STATUS status;
        public InclinometricTest.STATUS Status { get => status; set => status = value; }

        public List<InclinometricTest.READ> Read { get => read; set => read = value; }
        public InclinometricTest.BRAIN Brain { get => brain; set => brain = value; }
        public InclinometricTest.PROBE Probe { get => probe; set => probe = value; }
        public string Note { get => note; set => note = value; }

        /// <summary>
        /// One reading in a fixed binary layout: an 8-byte tick count, a run byte, a direction
        /// byte, an 8-byte depth, a status byte and a value-count byte, then each value as an
        /// 8-byte double.
        /// </summary>
        public class READ
        {
            private void Init()
            {
                // Timestamp of construction; fromBytes overwrites it with the stored ticks.
                when = DateTime.Now;
                run = RUN.NONE;
                direction = DIRECTION.HEAD_TO_END;
                // NaN marks an unset depth or value, which keeps it distinct from a measured zero.
                depth = Double.NaN;
                status = READ.STATUS.NONE;

                values = new double[16];
                for (int i = 0; i < values.Length; i++)
                    values[i] = Double.NaN;
            }
            public READ()
            {
                Init();
            }

            public byte[] toBytes()
            {
                // The buffer is sized by byteSize, so the fields written below must total 20
                // header bytes plus 8 per value, or the writes overrun or leave trailing zeros.
                byte[] ret = new byte[byteSize()];

                int n = 0;
                foreach (byte b in BitConverter.GetBytes(when.Ticks))
                    ret[n++] = b;
                    
                ret[n++] = (byte)run;
                ret[n++] = (byte)direction;

                foreach (byte b in BitConverter.GetBytes(depth))
                    ret[n++] = b;

                ret[n++] = (byte)status;

                // The value count is a single byte; fromBytes reads it back to size the array.
                ret[n++] = (byte)Values.Length;
                for (int i = 0; i < Values.Length; i++)
                    foreach (byte b in BitConverter.GetBytes(Values[i]))
                        ret[n++] = b;
                
                return ret;
            }

            public int byteSize()
            {
                // 20 header bytes (8 ticks + 1 run + 1 direction + 8 depth + 1 status + 1 count)
                // plus 8 per value: with the default 16 values that is 20 + 128 = 148. The byte
                // constructor advances by this after each record, so it must equal what fromBytes
                // consumed.
                return 20 + BitConverter.GetBytes(1.0).Length * Values.Length;
            }

            /// <summary>
            /// Returns null instead of a record when fewer than 20 bytes remain at index or a value
            /// would run past the end; the byte constructor uses that null to find the end of the
            /// reading list.
            /// </summary>
            public static READ fromBytes(byte[] data, int index)
            {
                READ ret = new READ();

                if (data.Length < index + 20)
                    return null;

                ret.when = new DateTime(BitConverter.ToInt64(data, index));
                index += BitConverter.GetBytes((long)0).Length;
                ret.run = (RUN)data[index++];
                ret.direction = (DIRECTION)data[index++];
                ret.depth = BitConverter.ToDouble(data, index);
                // Size of a double, 8 bytes, reused for the depth step and every value.
                int s = BitConverter.GetBytes(1.0).Length;
                index += s;
                ret.status = (READ.STATUS)data[index++];
                // A count of zero yields an empty array and a 20-byte record.
                byte valsLen = data[index++];

                ret.values = new double[valsLen];
                for (int i = 0; i < valsLen; i++)
                {
                    // Each value is checked before it is read, so a record cut off partway through
                    // its values is dropped entirely.
                    if (data.Length < index + s)
                        return null;

                    ret.values[i] = BitConverter.ToDouble(data, index);
                    index += s;
                }

                return ret;
            }

            public enum STATUS : byte
            {
                NONE = 0,
                NORMAL = 1,
                STABLE = 2,
                INSTABLE = 3,
                ERROR = 0x80
            }
            private DateTime when;
            private RUN run;
            private DIRECTION direction;
            private double depth;
            private READ.STATUS status;
            private double[] values;

            public DateTime When { get => when; set => when = value; }
            public RUN Run { get => run; set => run = value; }
            public DIRECTION Direction { get => direction; set => direction = value; }
            public double Depth { get => depth; set => depth = value; }
            public READ.STATUS Status { get => status; set => status = value; }
            public double[] Values { get => values; set => values = value; }
        }


        /// <summary>
        /// The defaults are a vertical test with runs A1B1 and A3B3, meters, length 10.0 in steps
        /// of 1.0, NaN amplitude and position, and empty note and readings.
        /// </summary>
        private void Init()
        {
            type = TYPE.VERTICAL;
            runs = new RUN[] { RUN.A1B1, RUN.A3B3 };
            depthUnit = DEPTHUNIT.METER;
            length = 10.0;
            stepLength = 1.0;
            number = 0;
            azimuth = 0.0;
            valueUnit = BrainDevice.Sensor.UNITS.INCLINATIONMRAD;
            amplitude = Double.NaN;
            direction = DIRECTION.NONE;
            latitude = Double.NaN;
            longitude = Double.NaN;
            status = new STATUS();
            brain = new BRAIN();
            probe = new PROBE();
            note = string.Empty;
            read = new List<READ>();
        }
        public InclinometricTest()
        {
            Init();
        }

        /// <summary>
        /// Parses the layout written by getData. Init runs first, so data shorter than two bytes,
        /// or data carrying a newer version, yields a default test instead of an exception.
        /// </summary>
        public InclinometricTest(byte[] data)
        {
            Init();
            if (data.Length < 2)
                return;

            //VERSION ******************************
            if (data[0] > VERSION_MAJOR)
                return;

            // With the current version 1.1, data marked 1.0 or 1.1 is parsed, while 1.2 or 2.0
            // returns with defaults; lower majors such as 0.x pass both checks.
            if (data[0] == VERSION_MAJOR && data[1] > VERSION_MINOR)
                return;
            // Packs the version as major shifted left 8 plus minor: 1.0 gives 0x0100 and 1.1 gives
            // 0x0101. BRAIN.fromData uses it to decide whether the probe supply value is present.
            ushort v = (ushort)((data[0] << 8) + data[1]);

            int n = 2;

            //TYPE ******************************
            type = (TYPE)data[n++];

            //RUNS ******************************
            List<RUN> runL = new List<RUN>();
            // Reads run bytes until the LAST marker; the loop has no length bound, so the data
            // must contain that marker.
            while (data[n] != (byte)RUN.LAST)
                runL.Add((RUN)data[n++]);
            runs = runL.ToArray();
            // Steps past the LAST marker to the depth unit byte.
            n++;

            //DEPTH UNIT ******************************
            depthUnit = (DEPTHUNIT)data[n++];

            //LENGTH ******************************
            length = BitConverter.ToDouble(data, n);
            // Each double field advances the offset by 8 bytes.
            n += BitConverter.GetBytes(length).Length;

            //STEP LENGTH ******************************
            stepLength = BitConverter.ToDouble(data, n);
            n += BitConverter.GetBytes(stepLength).Length;

            //NUMBER ******************************
            number = BitConverter.ToInt32(data, n);
            // The int field advances the offset by 4 bytes.
            n += BitConverter.GetBytes(number).Length;

            //AZIMUTH ******************************
            azimuth = BitConverter.ToDouble(data, n);
            n += BitConverter.GetBytes(azimuth).Length;

            //VALUE UNIT ******************************
            valueUnit = BitConverter.ToUInt16(data, n);
            // The value unit index takes 2 bytes.
            n += BitConverter.GetBytes(valueUnit).Length;

            //AMPLITUDE ******************************
            amplitude = BitConverter.ToDouble(data, n);
            n += BitConverter.GetBytes(amplitude).Length;

            //DIRECTION ******************************
            direction = (DIRECTION)data[n++];

            //LAT ******************************
            latitude = BitConverter.ToDouble(data, n);
            // Advances by 8 bytes; length is a double, the same width as latitude.
            n += BitConverter.GetBytes(length).Length;

            //LON ******************************
            longitude = BitConverter.ToDouble(data, n);
            // Longitude also takes 8 bytes. From here BRAIN.fromData and PROBE.fromData each
            // return the offset just past their block, which carries the position forward.
            n += BitConverter.GetBytes(length).Length;

            //BRAIN ******************************
            n = brain.fromData(data, n,v);

            //PROBE ******************************
            n = probe.fromData(data, n);
                        
            //NOTE ******************************
            List<byte> byteL = new List<byte>();
            // The note is every byte up to a zero terminator or the end of the data, decoded as
            // ASCII; a zero byte inside a note given to getData would cut it short here.
            while (n < data.Length)
            {
                if (data[n] == 0)
                    break;

                byteL.Add(data[n++]);
            }

            note = Encoding.ASCII.GetString(byteL.ToArray());
            // Steps past the terminator so the first reading starts right after it. If the data
            // ended without one, n passes the end and fromBytes returns null at once.
            n++;

            //READ ******************************
            READ r = READ.fromBytes(data, n);
            // Collects readings until fromBytes returns null; trailing bytes too short for a whole
            // record are ignored.
            while(r != null)
            {
                read.Add(r);
                // byteSize equals 20 plus 8 times the count fromBytes read, so n lands on the next
                // record.
                n += r.byteSize();
                r = READ.fromBytes(data, n);
            }



        }

        /// <summary>
        /// Writes version 1.1 and then the fields in the exact order the byte constructor reads
        /// them. Numbers go through BitConverter in the machine's byte order, so the reading side
        /// must use the same order.
        /// </summary>
        public byte[] getData()
        {
            List<byte> ret = new List<byte>();

            //VERSION ******************************
            ret.Add(VERSION_MAJOR);
            ret.Add(VERSION_MINOR);

            //TYPE ******************************
            ret.Add((byte)type);

            //RUNS ******************************
            for (int i = 0; i < runs.Length; i++)
                ret.Add((byte)runs[i]);
            // LAST terminates the run list; an empty runs array still writes this one byte.
            ret.Add((byte)RUN.LAST);

            //DEPTH UNIT ******************************
            ret.Add((byte)depthUnit);

            //LENGTH ******************************
            foreach (byte b in BitConverter.GetBytes(length))
                ret.Add(b);

            //STEP LENGTH ******************************
            foreach (byte b in BitConverter.GetBytes(stepLength))
                ret.Add(b);

            //NUMBER ******************************
            foreach (byte b in BitConverter.GetBytes(number))
                ret.Add(b);

            //AZIMUTH ******************************
            foreach (byte b in BitConverter.GetBytes(azimuth))
                ret.Add(b);

            //VALUE UNIT ******************************
            foreach (byte b in BitConverter.GetBytes(valueUnit))
                ret.Add(b);

            //AMPLITUDE ******************************
            foreach (byte b in BitConverter.GetBytes(amplitude))
                ret.Add(b);

            //DIRECTION ******************************
            ret.Add((byte)direction);

            //LAT ******************************
            foreach (byte b in BitConverter.GetBytes(latitude))
                ret.Add(b);

            //LON ******************************
            foreach (byte b in BitConverter.GetBytes(longitude))
                ret.Add(b);

            //BRAIN ******************************
            foreach (byte b in brain.ToData())
                ret.Add(b);

            //PROBE ******************************
            foreach (byte b in probe.ToData())
                ret.Add(b);

            //NOTE ******************************
            if (note != null)
            {
                // Encoding.ASCII writes '?' for characters outside ASCII, so such characters do
                // not survive a round trip; a null note is stored as an empty one.
                foreach (byte b in Encoding.ASCII.GetBytes(note))
                    ret.Add(b);
            }
            // Terminator the byte constructor stops the note at; readings follow directly.
            ret.Add(0);

            //READ ******************************
            foreach (READ r in read)
                foreach( byte b in r.toBytes())
                    ret.Add(b);

            return ret.ToArray();
        }


        /// <summary>
        /// Device block of the serialized test: three strings and four doubles, read and written by
        /// the pair of methods below.
        /// </summary>
        public class BRAIN
        {
            private void Init()
            {
                serial = string.Empty;
                firmware = string.Empty;
                battery = string.Empty;
                temperature = Double.NaN;
                humidity = Double.NaN;
                batteryValue = Double.NaN;
                probeSupplyValue = Double.NaN;

            }
            public BRAIN()
            {
                Init();
            }
            private string serial;
            private string firmware;
            private double temperature;
            private double humidity;
            private string battery;
            private double batteryValue;
            private double probeSupplyValue;
            public string Serial { get => serial; set => serial = value; }
            public string Firmware { get => firmware; set => firmware = value; }
            public double Temperature { get => temperature; set => temperature = value; }
            public double Humidity { get => humidity; set => humidity = value; }
            public string Battery { get => battery; set => battery = value; }
            public double BatteryValue { get => batteryValue; set => batteryValue = value; }
            public double ProbeSupplyValue { get => probeSupplyValue; set => probeSupplyValue = value; }
            
            /// <summary>
            /// Reads three zero-terminated ASCII strings and then three or four doubles from
            /// offset, and returns the offset just past what it consumed so the caller can go on
            /// with the probe block.
            /// </summary>
            public int fromData(byte[] data, int offset,ushort version)
            {

                //SERIAL ******************************
                List<byte> byteL = new List<byte>();
                // A missing terminator ends the string at the end of the data; the offset++ after
                // the loop still steps one past.
                while (offset < data.Length)
                {
                    if (data[offset]==0)
                        break;

                    byteL.Add(data[offset++]);
                }
                serial = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                //FIRMWARE ******************************
                byteL = new List<byte>();
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                        break;

                    byteL.Add(data[offset++]);
                }
                firmware = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                //BATTERY ******************************
                byteL = new List<byte>();
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                        break;

                    byteL.Add(data[offset++]);
                }
                battery = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                //TEMPERATURE, HUMIDITY, BATTERY VALUE  ******************************
                int s = BitConverter.GetBytes((double)0).Length;
                temperature = BitConverter.ToDouble(data,offset);
                offset += s;
                humidity = BitConverter.ToDouble(data,offset);
                offset += s;
                batteryValue = BitConverter.ToDouble(data, offset);
                offset += s;

                //version 1.0 has no probe supply value
                if (version == 0x0100)
                    return offset;

                // For versions after 1.0 the probe supply value is read only when eight more bytes
                // remain; otherwise it stays NaN from Init and the offset is unchanged. A 1.0 test
                // saved again gains this field as NaN and is written with version 1.1 by getData.
                if (data.Length >= offset + s)
                {
                    probeSupplyValue = BitConverter.ToDouble(data, offset);
                    offset += s;
                }

                return offset;
            }

            /// <summary>
            /// Mirrors fromData: each string is followed by a zero byte, then temperature,
            /// humidity, battery value and probe supply value. Writing all four doubles matches the
            /// layout read for versions after 1.0.
            /// </summary>
            public byte[] ToData()
            {
                List<byte> ret = new List<byte>();

                //SERIAL ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(serial))
                    ret.Add(b);
                ret.Add(0);

                //FIRMWARE ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(firmware))
                    ret.Add(b);
                ret.Add(0);

                //BATTERY ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(battery))
                    ret.Add(b);
                ret.Add(0);

                //TEMPERATURE, HUMIDITY, BATTERY VALUE  ******************************
                foreach (byte b in BitConverter.GetBytes(temperature))
                    ret.Add(b);
                foreach (byte b in BitConverter.GetBytes(humidity))
                    ret.Add(b);
                foreach (byte b in BitConverter.GetBytes(batteryValue))
                    ret.Add(b);
                foreach (byte b in BitConverter.GetBytes(probeSupplyValue))
                    ret.Add(b);

                return ret.ToArray();
            }

        }

        /// <summary>
        /// Probe block of the serialized test: three strings and a calibration date, read and
        /// written by the pair of methods below.
        /// </summary>
        public class PROBE
        {
          
            private void Init()
            {
                serial = string.Empty;
                hardware = String.Empty;
                firmware = string.Empty;
                // MinValue has zero ticks, so an unset calibration date is written as eight zero
                // bytes and reads back as MinValue.
                calibration = DateTime.MinValue;
            }
            public PROBE()
            {
                Init();
            }
            private string serial;
            private string hardware;
            private string firmware;
            private DateTime calibration;
            public string Serial { get => serial; set => serial = value; }
            public string Hardware { get => hardware; set => hardware = value; }
            public string Firmware { get => firmware; set => firmware = value; }
            public DateTime Calibration { get => calibration; set => calibration = value; }

            /// <summary>
            /// Reads serial, hardware and firmware as zero-terminated ASCII strings, then the
            /// calibration date as an 8-byte tick count, and returns the offset just after it.
            /// </summary>
            public int fromData(byte[] data, int offset)
            {

                //SERIAL ******************************
                List<byte> byteL = new List<byte>();
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                        break;

                    byteL.Add(data[offset++]);
                }
                serial = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                //HARDWARE ******************************
                byteL = new List<byte>();
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                        break;

                    byteL.Add(data[offset++]);
                }
                hardware = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                //FIRMWARE ******************************
                byteL = new List<byte>();
                while (offset < data.Length)
                {
                    if (data[offset] == 0)
                        break;

                    byteL.Add(data[offset++]);
                }
                firmware = Encoding.ASCII.GetString(byteL.ToArray());
                offset++;

                // The strings stop at the end of the data, but this read has no length guard, so
                // at least eight bytes must remain here.
                calibration = new DateTime(BitConverter.ToInt64(data, offset));
                offset += BitConverter.GetBytes((long)0).Length;

                return offset;
            }

            /// <summary>
            /// Writes the block in the order fromData reads it: three zero-terminated strings, then
            /// the calibration ticks.
            /// </summary>
            public byte[] ToData()
            {
                List<byte> ret = new List<byte>();

                //SERIAL ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(serial))
                    ret.Add(b);
                ret.Add(0);

                //HARDWARE ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(hardware))
                    ret.Add(b);
                ret.Add(0);

                //FIRMWARE ******************************
                foreach (byte b in Encoding.ASCII.GetBytes(firmware))
                    ret.Add(b);
                ret.Add(0);

                //CALIBRATION  ******************************
                foreach (byte b in BitConverter.GetBytes(calibration.Ticks))
                    ret.Add(b);

                return ret.ToArray();
            }

        }
    }

}
