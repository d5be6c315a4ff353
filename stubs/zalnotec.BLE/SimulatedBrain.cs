// Simulated Brain reading unit with a combined probe: the device the BLE stand-in scans and connects to.
using System;
using System.Collections.Generic;

namespace zalnotec.BLE {
    public class SimulatedBrain {
        static string B(int n) { return "ba1000" + n.ToString("x2") + "-2189-4594-aee5-9c304e5ffecd"; }
        const string BatteryP = "00002a19-0000-1000-8000-00805f9b34fb";
        static readonly string Button = B(2), Readings = B(0x0b), Command = B(0x0c), Response = B(0x0d);
        internal static readonly Dictionary<string, string[]> Gatt = new Dictionary<string, string[]> {
            { "0000180f-0000-1000-8000-00805f9b34fb", new[] { BatteryP } },
            { B(1), new[] { Button, B(4), B(5), B(6), B(7), Readings, Command, Response } } };
        // slot, unit, amplitude: 20kSinα A/B, mm, mV A/B, °C, %/RH, Volt
        static readonly (int slot, ushort unit, float amp)[] probe = {
            (0, 26, 20000), (1, 26, 20000), (2, 31, 1), (3, 1, 1), (4, 1, 1), (12, 25, 1), (13, 29, 1), (14, 35, 1) };

        public static SimulatedBrain Current { get; } = new SimulatedBrain();

        // fw 1.5, id 1, serial 0x2025 (2020/37), power-off 600 s, alkaline, six battery levels (mV)
        readonly ushort[] cfg = { 0x0105, 0, 0, 0, 1, 0x2025, 600, 1, 4400, 4800, 5000, 5400, 6000, 6200 };
        readonly Dictionary<int, ushort> regs = new Dictionary<int, ushort>();
        readonly Dictionary<string, byte[]> values = new Dictionary<string, byte[]> { { BatteryP, new byte[] { 85 } } };
        readonly List<byte> rx = new List<byte>();
        readonly Random rnd = new Random(37);
        Action<string, byte[]> sink;
        System.Threading.Timer timer;
        bool streaming;
        int tick;
        byte transfer;

        public string Address { get; } = "C0:FF:EE:20:00:37";
        public string Name { get { return "BRAIN-" + (2018 + (cfg[5] >> 12)) + (cfg[5] & 0xFFF).ToString("0000"); } }
        // null: the T-REX probe is pulled through a ring every 6 s (4 s in, 2 s out); true/false: held in/out
        public bool? InRing { get; set; }

        SimulatedBrain() {
            Put(0x03, 0x0000, 0x0302, 0x0101);                       // probe fw 3.2, 2DIGL5010TNS rev A
            Put(0x03, 0x0104, 0x1241, 0x5634, 0, 0x8980, 0x2B43);    // serial A123456, calibrated 2023-01-01
            Put(0x04, 0x0400, 0, 120, 0, 0, 0, 0, 0, 0, 185, 400);   // supply 12.0 V, T 18.5 °C, H 40.0 % (tenths)
            for (int s = 0; s < 15; s++) Put(0x70, 0x0380 + 4 * s, 0xFFFF, 0xFFFF, 0xFFFF, 0xFFFF);
            foreach (var c in probe) {
                uint a = BitConverter.SingleToUInt32Bits(c.amp);
                Put(0x70, 0x0380 + 4 * c.slot, c.unit, (ushort)a, (ushort)(a >> 16), 0);
            }
        }

        void Put(int fc, int addr, params ushort[] v) {
            for (int i = 0; i < v.Length; i++) regs[(fc << 16) | (addr + i)] = v[i];
        }

        public void Press() { lock (this) Notify(Button, new byte[] { 1 }); }

        internal void Connect(Action<string, byte[]> sink) {
            lock (this) {
                this.sink = sink;
                rx.Clear();
                streaming = false;
                if (timer == null) timer = new System.Threading.Timer(_ => Tick(), null, 400, 400);
            }
        }

        internal void Disconnect(Action<string, byte[]> sink) {
            lock (this) {
                if (!Equals(this.sink, sink)) return;
                this.sink = null;
                streaming = false;
                timer?.Dispose();
                timer = null;
            }
        }

        internal void Subscribed(string ch, bool on) {
            lock (this) if (ch == Readings && !on) streaming = false;
        }

        internal byte[] Read(string ch) {
            lock (this) return values.TryGetValue(ch, out byte[] v) ? (byte[])v.Clone() : null;
        }

        // Modbus strips [id][seq][data]: seq 0 starts a message, seq|0x80 ends it.
        internal bool Write(string ch, byte[] data) {
            if (ch != Command || data == null || data.Length < 2) return false;
            lock (this) {
                if (sink == null) return false;
                if ((data[1] & 0x7F) == 0) rx.Clear();
                for (int i = 2; i < data.Length; i++) rx.Add(data[i]);
                if ((data[1] & 0x80) != 0) Request(data[0], rx.ToArray());
            }
            return true;
        }

        void Request(byte id, byte[] p) {
            if (p.Length < 6) return;
            byte fc = p[1];
            int start = (p[2] << 8) | p[3], n = (p[4] << 8) | p[5];
            List<byte> r = new List<byte> { p[0], fc, (byte)(2 * n) };
            bool ok = true;
            if (fc == 0x70 && start == 0 && n == cfg.Length) {
                foreach (ushort v in cfg) { r.Add((byte)v); r.Add((byte)(v >> 8)); }
            }
            else if (fc == 0x71 && start == 0xF1FB) { streaming = false; return; }
            else if (fc == 0x71 && start == 0xF1FA && n == cfg.Length && p.Length == 6 + 2 * n) {
                for (int i = 1; i < n; i++) cfg[i] = (ushort)(p[6 + 2 * i] | (p[7 + 2 * i] << 8));
                r.AddRange(new ArraySegment<byte>(p, 6, 2 * n));
            }
            else {
                ok = fc != 0x71;
                for (int i = 0; ok && i < n; i++) {
                    ok = regs.TryGetValue((fc << 16) | (start + i), out ushort v);
                    r.Add((byte)(v >> 8)); r.Add((byte)v);
                }
            }
            Send(Response, id, ok ? r : new List<byte> { p[0], (byte)(fc | 0x80), 2 });
            if (ok && fc == 0x70 && start == 0x0380) {
                streaming = true;
                timer.Change(400, 400);  // first reading after Setup has stored the channels
                Telemetry();
            }
        }

        void Send(string ch, byte id, List<byte> payload) {
            for (int i = 0; i < payload.Count; i += 16) {
                int len = Math.Min(16, payload.Count - i);
                byte[] s = new byte[len + 2];
                s[0] = id;
                s[1] = (byte)(i / 16 | (i + len == payload.Count ? 0x80 : 0));
                payload.CopyTo(i, s, 2, len);
                Notify(ch, s);
            }
        }

        void Notify(string ch, byte[] v) {
            values[ch] = v;
            sink?.Invoke(ch, v);
        }

        // battery 6.1 V, probe supply 12.0 V, Brain 22.0 °C and 45.0 %
        void Telemetry() {
            Notify(B(4), BitConverter.GetBytes(6.1f));
            Notify(B(5), BitConverter.GetBytes(12.0f));
            Notify(B(6), BitConverter.GetBytes(22.0f));
            Notify(B(7), BitConverter.GetBytes(45.0f));
        }

        double J(double a) { return (rnd.NextDouble() * 2 - 1) * a; }

        // One reading: [0][reading id][slot mask LE][float LE per slot], a new transfer id each.
        void Tick() {
            lock (this) {
                if (!streaming || sink == null) return;
                tick++;
                bool ring = InRing ?? tick % 15 < 10;
                // A and B settle within the spiral threshold too (0.003 on a full scale of 10)
                List<byte> payload = new List<byte> { 0, transfer, 0, 0 };
                int mask = 0;
                foreach (var c in probe) {
                    mask |= 1 << c.slot;
                    double v = c.slot switch {
                        0 => 1234.56 + J(0.001),
                        1 => -987.65 + J(0.001),
                        2 => ring ? 12.3456 + J(0.003) : J(5),
                        3 => (ring ? 5000 : 200) + J(1),
                        4 => (ring ? 5010 : 210) + J(1),
                        12 => 18.5 + J(0.05),
                        13 => 40 + J(0.1),
                        _ => 12 + J(0.01) };
                    payload.AddRange(BitConverter.GetBytes((float)v));
                }
                payload[2] = (byte)mask;
                payload[3] = (byte)(mask >> 8);
                Send(Readings, transfer++, payload);
                if (tick % 12 == 0) Telemetry();
            }
        }
    }
}
