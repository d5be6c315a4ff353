/*
 * Checks the system page against the simulated Brain: what it shows with and without a connection,
 * and writing a new serial and timeout through the BrainWrite page. The Brain's configuration
 * array is fetched by reflection once for the process, cloned per test and copied back in Dispose,
 * so writes made by one test do not change the Brain that later tests connect to.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using Xunit;
using zalnotec.BLE;

namespace Brain.Tests
{
    public class SystemTests : HostTest
    {
        // The simulated Brain keeps its configuration for the whole test process: put it back.
        static readonly ushort[] cfg = (ushort[])typeof(SimulatedBrain).GetField("cfg", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(SimulatedBrain.Current);
        /// <summary>
        /// xUnit builds a new instance for every test, so each test saves the configuration as it
        /// stood when it began.
        /// </summary>
        readonly ushort[] saved = (ushort[])cfg.Clone();

        public override void Dispose()
        {
            base.Dispose();
            // Restored after the base cleanup, under a lock on the simulated Brain, by copying
            // into the same array so the Brain keeps its reference.
            lock (SimulatedBrain.Current) Array.Copy(saved, cfg, cfg.Length);
        }

        // Lets time pass until the screen shows text (10 s at most).
        string Until(string text)
        {
            string screen = phone.Screen();
            // Polls with 0.2 s waits for at most 10 s, then asserts so that a timeout fails
            // showing the screen.
            for (Stopwatch w = Stopwatch.StartNew(); !screen.Contains(text) && w.Elapsed.TotalSeconds < 10;) screen = Run("wait 0.2");
            Assert.Contains(text, screen);
            return screen;
        }

        // Start -> System -> tap the Brain named name: PageSystem shows its serial.
        string Connect(string name, string serial)
        {
            Run("tap SYSTEM");
            Until("unitId: " + name);
            Run("tap " + name);
            return Until("lBrainSerial: " + serial);
        }

        [Fact]
        public void SystemShowsTheBrainAndWritesItsConfiguration()
        {
            string screen = Connect("BRAIN-20200037", "20200037");
            Assert.Contains("lProbeSerial: A123456", screen);
            Assert.Contains("lBrainBlueTooth: C0:FF:EE:20:00:37", screen);
            Assert.Contains("lBrainBatteryType: ALKALINE", screen);
            Assert.Contains("lProbeUnit: 20kSinα", screen);
            Until("lProbeTemperature: 18.");         // refreshed from the readings while shown
            BrainDevice dev = ((PageSystem)phone.Page).device;

            Assert.Contains("edtSerial = 37", Run("tap ➔"));
            // Writing serial 123 makes the Brain reappear as BRAIN-20200123, as the second
            // connection expects.
            Run("set edtSerial 123", "set edtTimeout 7", "tap WRITE");
            Until("== PageSystem");                   // BrainWrite closed, the Brain still connected
            Assert.Contains("== Start", Run("back", "wait 0.5"));
            Assert.False(PageSystem.running);
            // After leaving, the device no longer takes a Modbus write and the call yields false.
            Assert.False(dev.WriteModbus(new byte[] { 1, 0x80, 0xFF, 0x70, 0, 0, 0, 14 }).Result);   // disconnected

            // Setup wrote the Timeout setting (10 minutes) back to the Brain.
            Connect("BRAIN-20200123", "20200123");
            string read = Run("tap ➔");
            Assert.Contains("edtSerial = 123", read);
            // The newline makes the match exact, so a longer number starting with 10 would fail.
            Assert.Contains("edtTimeout = 10\n", read);
            Assert.Contains("== Start", Run("back", "back"));
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void SerialThatDoesNotFitWritesNothing()
        {
            Connect("BRAIN-20200037", "20200037");
            Run("tap ➔");
            // Both a non-number and a value too large leave BrainWrite open.
            foreach (string serial in new[] { "12a", "4096" })
                Assert.Contains("== BrainWrite", Run("set edtSerial " + serial, "tap WRITE", "wait 0.5"));
            BrainDevice.disconnectBrainDevice(((BrainWrite)phone.Page).device);   // no reply to the write
            // With the Brain disconnected a fitting serial gets no reply, so the page stays.
            Assert.Contains("== BrainWrite", Run("wait 0.5", "set edtSerial 12", "tap WRITE", "wait 0.5"));
            Run("back", "back");
            // Reconnecting under the old name shows that none of the writes took effect.
            Connect("BRAIN-20200037", "20200037");
            Assert.Empty(phone.Exceptions);
        }

        [Fact]
        public void ComingBackWithoutABrainShowsPhoneAndApp()
        {
            Run("tap SYSTEM", "back");
            // Without a Brain both serials read ---, while the phone platform and app version
            // still show.
            string screen = Until("lProbeSerial: ---");
            Assert.Contains("lBrainSerial: ---", screen);
            Assert.Contains("lDevicePlatform: Android", screen);
            Assert.Matches(@"lAppVersion \(tap\): \d+\.\d", screen);
            Assert.Contains("== Start", Run("back"));
            Assert.Empty(phone.Exceptions);
        }
    }
}
