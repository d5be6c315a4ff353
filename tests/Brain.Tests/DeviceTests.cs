using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Brain.Helpers;
using Xunit;
using zalnotec.BLE;

namespace Brain.Tests
{
    public class DeviceTests : DataFolderTest
    {
        // Scan, connect and set up as the connect list and PageStart do.
        static async Task<BrainDevice> Connect()
        {
            TaskCompletionSource<Advertisement> found = new TaskCompletionSource<Advertisement>(TaskCreationOptions.RunContinuationsAsynchronously);
            BLE.ble().StartListening(a => { if (a.deviceName != null && a.deviceName.ToUpper().StartsWith("BRAIN")) found.TrySetResult(a); });
            Advertisement adv;
            try { adv = await found.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
            finally { BLE.ble().StopListening(); }
            BrainDevice dev = await BrainDevice.makeBrainDevice(await BLE.ble().ConnectAsync(adv)).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.NotNull(dev);
            return dev;
        }

        // Channel values seen at each of the next n readings notifications.
        static async Task<List<double[]>> Readings(BrainDevice dev, int n)
        {
            List<double[]> got = new List<double[]>();
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            BrainDevice.NotifyHandler h = (s, e) => {
                if (e.Characteristic != BrainDevice.BRAIN_UUID_READINGS_CHAR) return;
                lock (got) { got.Add(dev.Probe.Channels.Select(c => c.Value).ToArray()); if (got.Count == n) done.TrySetResult(true); }
            };
            dev.Notify += h;
            try { await done.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
            finally { dev.Notify -= h; }
            return got.Take(n).ToList();
        }

        // The 14 registers bWrite_Clicked sends.
        static ushort[] Cfg(BrainDevice d, int year, int number, ushort timeout, ushort battery, ushort[] l)
        {
            return new ushort[] { (ushort)((d.Version.Major << 8) + d.Version.Minor), 0, 0, 0, 1, BrainDevice.EncodeName(year, number), timeout, battery, l[0], l[1], l[2], l[3], l[4], l[5] };
        }

        static async Task<ushort[]> Write(BrainDevice dev, ushort[] cfg)
        {
            using (ModbusOverBLE m = new ModbusOverBLE(dev, 3000))
                return await m.WriteVirtualRegisters(255, 61946, cfg);
        }

        [Fact]
        public async Task ConnectReadsBrainAndProbeSetup()
        {
            BrainDevice dev = await Connect();
            try
            {
                Assert.Equal("20200037", dev.Serial);
                Assert.Equal("1.5", dev.Version.ToString());
                Assert.Equal(BrainDevice.BATTERY_TYPE.ALKALINE, dev.BatteryType);
                Assert.Equal(85, dev.BatteryPValue);
                Assert.Equal("A123456", dev.Probe.Serial);
                Assert.Equal("3.2", dev.Probe.Version.ToString());
                Assert.Equal(new[] { 0, 1, 2, 3, 4, 12, 13, 14 }, dev.Probe.Channels.Select(c => c.Index));
                Assert.Equal(new ushort[] { 26, 26, 31, 1, 1, 25, 29, 35 }, dev.Probe.Channels.Select(c => c.Unit.Value));
                Assert.Equal(20000, dev.Probe.Channels[0].Amplitude);
                Assert.Equal(1, dev.Probe.Channels[5].Amplitude);
            }
            finally { BrainDevice.disconnectBrainDevice(dev); }
        }

        [Fact]
        public async Task ReadingsReachProbeChannelsAndTurnStable()
        {
            BrainDevice dev = await Connect();
            try
            {
                // As pageInclinometricRead builds stabilityA for a 20kSinα probe.
                Stability s = new Stability(Settings.NotifyMeasureStability, dev.Probe.Channels[0].Amplitude, Settings.MeasureStability, Settings.MeasureStabilityReadings);
                Assert.False(s.isStable());
                foreach (double[] r in await Readings(dev, Settings.MeasureStabilityReadings))
                {
                    Assert.Equal(1234.56, r[0], 0.25);
                    Assert.Equal(-987.65, r[1], 0.25);
                    Assert.Equal(18.5, r[5], 0.1);
                    Assert.Equal(12, r[7], 0.05);
                    s.Put(r[0]);
                }
                Assert.True(s.isStable());

                SimulatedBrain.Current.Moving = true;
                foreach (double[] r in await Readings(dev, Settings.MeasureStabilityReadings)) s.Put(r[0]);
                Assert.False(s.isStable());
            }
            finally
            {
                SimulatedBrain.Current.Moving = false;
                BrainDevice.disconnectBrainDevice(dev);
            }
        }

        [Fact]
        public async Task WrittenConfigurationIsReadBackAtNextConnect()
        {
            BrainDevice dev = await Connect();
            ushort[] orig = Cfg(dev, dev.Year, dev.Number, dev.Timeout, (ushort)dev.BatteryType, dev.BatteryLevels);
            try
            {
                ushort[] cfg = Cfg(dev, 2021, 42, 600, 2, BrainDevice.BATTERY_LEVELS[1]);
                Assert.Equal(cfg, await Write(dev, cfg));
                BrainDevice.disconnectBrainDevice(dev);

                dev = await Connect();
                Assert.Equal("20210042", dev.Serial);
                Assert.Equal(BrainDevice.BATTERY_TYPE.NIMH, dev.BatteryType);
                Assert.Equal(BrainDevice.BATTERY_LEVELS[1], dev.BatteryLevels);
                Assert.Equal(600, dev.Timeout);
            }
            finally
            {
                Assert.Equal(orig, await Write(dev, orig));
                BrainDevice.disconnectBrainDevice(dev);
            }
        }

        [Fact]
        public async Task DisconnectEndsTheSession()
        {
            BrainDevice dev = await Connect();
            await Readings(dev, 1);
            int n = 0;
            dev.Notify += (s, e) => { if (e.Characteristic == BrainDevice.BRAIN_UUID_READINGS_CHAR) Interlocked.Increment(ref n); };

            BrainDevice.disconnectBrainDevice(dev);
            await Task.Delay(300);
            int after = Volatile.Read(ref n);
            await Task.Delay(1500);

            Assert.Equal(after, Volatile.Read(ref n));
            Assert.False(await dev.WriteModbus(new byte[] { 1, 0x80, 0xFF, 0x70, 0, 0, 0, 14 }));
        }

        static readonly MethodInfo onNotify = typeof(BrainDevice).GetMethod("OnNotify", BindingFlags.NonPublic | BindingFlags.Instance);

        // One ba10000d notification, forwarded as BrainDevice.notify does.
        static void Strip(BrainDevice dev, byte id, byte seq, IEnumerable<byte> data)
        {
            byte[] s = new byte[] { id, seq }.Concat(data).ToArray();
            onNotify.Invoke(dev, new object[] { new BrainDevice.NotifyEventArgs(BrainDevice.BRAIN_UUID_MODBUS_RESPONSE_CHAR, s) });
        }

        static async Task<bool> Done(Task t)
        {
            return await Task.WhenAny(t, Task.Delay(200)) == t;
        }

        [Fact]
        public async Task ModbusReplyIsReassembledFromStripsUpToTheLastStripBit()
        {
            BrainDevice dev = await Connect();
            try
            {
                ushort[] values = Enumerable.Range(1, 14).Select(i => (ushort)(0x1100 * i + i)).ToArray();
                byte[] reply = new byte[] { 0xFF, 0x71, 28 }.Concat(values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) })).ToArray();
                byte[] wrong0 = reply.Take(10).ToArray();
                wrong0[9] ^= 0xFF;

                using (ModbusOverBLE m = new ModbusOverBLE(dev, 3000))
                {
                    // The Brain does not answer 0xF1FB: the reply strips come from the test.
                    Task<ushort[]> t = m.WriteVirtualRegisters(0xFF, 0xF1FB, values);
                    Strip(dev, 1, 0x00, wrong0);
                    Strip(dev, 2, 0x81, reply.Skip(10));      // another request's id
                    Assert.False(await Done(t));
                    Strip(dev, 1, 0x82, reply.Skip(25));
                    Assert.False(await Done(t));              // strip 1 missing
                    Strip(dev, 1, 0x00, reply.Take(10));      // replaces the earlier strip 0
                    Strip(dev, 1, 0x01, reply.Skip(10).Take(15));
                    Assert.Equal(values, await t.WaitAsync(TimeSpan.FromSeconds(3)));
                }
            }
            finally { BrainDevice.disconnectBrainDevice(dev); }
        }

        [Fact]
        public void StabilityComparesSpreadWithPercentOfFullScale()
        {
            Stability s = new Stability(true, 20000, 0.0045);   // spread below 0.9
            s.Put(1234.0);
            Assert.True(s.Put(1234.3));
            Assert.False(s.Put(1235.1));

            Stability edge = new Stability(true, 100, 1);
            edge.Put(0);
            Assert.False(edge.Put(1));                           // exactly at the limit
            Assert.False(new Stability(true, 0, 5).Put(1));
            Assert.False(new Stability(true, double.NaN, 5).Put(1));
            Assert.True(new Stability(false, 0, 5).isStable());
        }

        [Fact]
        public void StabilityWindowHoldsTheLastNValuesAndSkipsNaN()
        {
            Stability s = new Stability(true, 100, 1, 3);       // spread below 1, 3 values
            Assert.False(s.isStable());
            Assert.False(s.Put(double.NaN));
            Assert.True(s.Put(5));
            Assert.False(s.Put(9));
            Assert.False(s.Put(9));                              // 5 still among the last 3
            Assert.True(s.Put(9));
        }
    }
}
