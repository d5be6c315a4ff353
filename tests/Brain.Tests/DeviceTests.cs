/*
 * Tests Brain device communication over BLE, and the Stability helper on its own. Connect scans
 * for an advertiser whose name starts with BRAIN, connects, and builds a BrainDevice. Strip feeds
 * hand-made notification strips to the device's non-public OnNotify through reflection, so a
 * ModbusOverBLE request gets an answer the device itself never sends. The Stability tests cover
 * the spread-against-full-scale rule and the window of recent values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Xunit;
using zalnotec.BLE;

namespace Brain.Tests
{
    public class DeviceTests : DataFolderTest
    {
        // Scan, connect and set up as the connect list and PageStart do.
        static async Task<BrainDevice> Connect()
        {
            // Continuations run asynchronously, so the awaiting code does not run inside the BLE
            // listener callback.
            TaskCompletionSource<Advertisement> found = new TaskCompletionSource<Advertisement>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Names are matched without regard to case by upper-casing them. TrySetResult ignores
            // any later advertisements.
            BLE.ble().StartListening(a => { if (a.deviceName != null && a.deviceName.ToUpper().StartsWith("BRAIN")) found.TrySetResult(a); });
            Advertisement adv;
            // Scanning stops whether an advertisement arrives or the five-second wait times out.
            try { adv = await found.Task.WaitAsync(TimeSpan.FromSeconds(5)); }
            finally { BLE.ble().StopListening(); }
            BrainDevice dev = await BrainDevice.makeBrainDevice(await BLE.ble().ConnectAsync(adv)).WaitAsync(TimeSpan.FromSeconds(20));
            Assert.NotNull(dev);
            return dev;
        }

        /// <summary>
        /// OnNotify is non-public, so it is looked up once by reflection.
        /// </summary>
        static readonly MethodInfo onNotify = typeof(BrainDevice).GetMethod("OnNotify", BindingFlags.NonPublic | BindingFlags.Instance);

        // One ba10000d notification, forwarded as BrainDevice.notify does.
        static void Strip(BrainDevice dev, byte id, byte seq, IEnumerable<byte> data)
        {
            // A strip is the request id byte, then the sequence byte, then the data bytes.
            byte[] s = new byte[] { id, seq }.Concat(data).ToArray();
            onNotify.Invoke(dev, new object[] { new BrainDevice.NotifyEventArgs(BrainDevice.BRAIN_UUID_MODBUS_RESPONSE_CHAR, s) });
        }

        static async Task<bool> Done(Task t)
        {
            // True only if the task finishes within 200 ms. A task still running is left running.
            return await Task.WhenAny(t, Task.Delay(200)) == t;
        }

        [Fact]
        public async Task ModbusReplyIsReassembledFromStripsUpToTheLastStripBit()
        {
            BrainDevice dev = await Connect();
            try
            {
                ushort[] values = Enumerable.Range(1, 14).Select(i => (ushort)(0x1100 * i + i)).ToArray();
                // The reply is 0xFF, 0x71 and a count of 28 (14 values × 2 bytes), then each value
                // with its low byte first, so 0x1101 becomes 01 11. That is 31 bytes, split below
                // into strips of 10, 15 and 6.
                byte[] reply = new byte[] { 0xFF, 0x71, 28 }.Concat(values.SelectMany(v => new[] { (byte)v, (byte)(v >> 8) })).ToArray();
                byte[] wrong0 = reply.Take(10).ToArray();
                // Flips the last byte of the first strip, so a reply assembled with this strip
                // would not match the values.
                wrong0[9] ^= 0xFF;

                using (ModbusOverBLE m = new ModbusOverBLE(dev, 3000))
                {
                    // The Brain does not answer 0xF1FB: the reply strips come from the test.
                    Task<ushort[]> t = m.WriteVirtualRegisters(0xFF, 0xF1FB, values);
                    // Sequence bytes 0x00, 0x01 and 0x82 carry strip indexes 0 to 2. The high bit
                    // marks the last strip, as the test's name and the splits show.
                    Strip(dev, 1, 0x00, wrong0);
                    Strip(dev, 2, 0x81, reply.Skip(10));      // another request's id
                    Assert.False(await Done(t));
                    Strip(dev, 1, 0x82, reply.Skip(25));
                    Assert.False(await Done(t));              // strip 1 missing
                    Strip(dev, 1, 0x00, reply.Take(10));      // replaces the earlier strip 0
                    Strip(dev, 1, 0x01, reply.Skip(10).Take(15));
                    // The later strip 0 replaces the corrupted one, so the values come back
                    // intact.
                    Assert.Equal(values, await t.WaitAsync(TimeSpan.FromSeconds(3)));
                }
            }
            finally { BrainDevice.disconnectBrainDevice(dev); }
        }

        [Fact]
        public void StabilityComparesSpreadWithPercentOfFullScale()
        {
            // The limit is full scale times the percentage: 20000 × 0.0045 / 100 = 0.9. 1234.3 is
            // 0.3 from 1234.0, so it is stable. 1235.1 is 1.1 from it, so it is not.
            Stability s = new Stability(true, 20000, 0.0045);   // spread below 0.9
            s.Put(1234.0);
            Assert.True(s.Put(1234.3));
            Assert.False(s.Put(1235.1));

            Stability edge = new Stability(true, 100, 1);
            edge.Put(0);
            // 100 × 1 / 100 = 1, and a spread of exactly 1 is not below that limit.
            Assert.False(edge.Put(1));                           // exactly at the limit
            // A full scale of 0 or NaN gives no usable limit, so a value put is not stable.
            Assert.False(new Stability(true, 0, 5).Put(1));
            Assert.False(new Stability(true, double.NaN, 5).Put(1));
            // With false as the first argument, isStable is true before any value is put.
            Assert.True(new Stability(false, 0, 5).isStable());
        }

        [Fact]
        public void StabilityWindowHoldsTheLastNValuesAndSkipsNaN()
        {
            Stability s = new Stability(true, 100, 1, 3);       // spread below 1, 3 values
            Assert.False(s.isStable());
            // NaN is skipped, so the next value, 5, stands alone with a spread of 0.
            Assert.False(s.Put(double.NaN));
            Assert.True(s.Put(5));
            // With a window of 3, after 5 and 9 the spread is 4. Only the third 9 pushes 5 out,
            // leaving 9, 9, 9.
            Assert.False(s.Put(9));
            Assert.False(s.Put(9));                              // 5 still among the last 3
            Assert.True(s.Put(9));
        }
    }
}
