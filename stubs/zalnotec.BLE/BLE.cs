// Stand-in for the zalnotec.BLE library: scans and connects to the simulated Brain units (SimulatedBrain).
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace zalnotec.Debug {
    public enum Verbosity { None, Error, Warning, Info, Debug }
}

namespace zalnotec.BLE {
    using zalnotec.Debug;

    public delegate bool NotifyCallback(Device device, CharacteristicHandle characteristic, byte[] value, DateTime when);

    public class Advertisement {
        public string deviceName;
        public string deviceAddress;
    }

    public class CharacteristicHandle {
        public readonly string Service, Characteristic;
        internal CharacteristicHandle(string service, string characteristic) { Service = service; Characteristic = characteristic; }
        public override bool Equals(object obj) {
            return obj is CharacteristicHandle h && h.Service == Service && h.Characteristic == Characteristic;
        }
        public override int GetHashCode() { return Characteristic.GetHashCode(); }
    }

    public class BLE {
        static readonly BLE instance = new BLE();
        public static BLE ble() { return instance; }

        Verbosity verbosity = Verbosity.Error;
        Action<Advertisement> handler;
        System.Threading.Timer scan;

        static readonly SimulatedBrain[] brains = { SimulatedBrain.Current };

        // 16-bit UUIDs expand on the Bluetooth base UUID; comparison is case-insensitive.
        internal static string Uuid(string u) {
            return (u.Length == 4 ? "0000" + u + "-0000-1000-8000-00805f9b34fb" : u).ToLowerInvariant();
        }

        internal void Log(Verbosity v, string msg) {
            if (v <= verbosity) System.Diagnostics.Trace.WriteLine("BLE: " + msg);
        }

        public void setDiagnosticVerbosity(Verbosity v) { verbosity = v; }

        // Every simulated unit is bonded: there is no pairing list to refresh.
        public void UpdatePairedDevices() { }

        public bool IsDevicePaired(Advertisement adv) { return Find(adv) != null; }

        SimulatedBrain Find(Advertisement adv) {
            foreach (SimulatedBrain b in brains) if (adv != null && b.Address == adv.deviceAddress) return b;
            return null;
        }

        public void StartListening(Action<Advertisement> handler) {
            lock (this) {
                this.handler = handler;
                if (scan == null) scan = new System.Threading.Timer(_ => Scan(), null, 100, 1000);
            }
        }

        void Scan() {
            lock (this) {
                if (handler == null) return;
                foreach (SimulatedBrain b in brains) handler(new Advertisement { deviceName = b.Name, deviceAddress = b.Address });
            }
        }

        public void StopListening() {
            lock (this) {
                handler = null;
                scan?.Dispose();
                scan = null;
            }
        }

        public Task<Device> ConnectAsync(Advertisement adv) {
            return Task.Run(() => {
                SimulatedBrain b = Find(adv) ?? throw new InvalidOperationException("unknown device " + adv?.deviceAddress);
                Log(Verbosity.Info, "connect " + b.Address);
                return new Device(b);
            });
        }

        public Task<bool> DisconnectAsync(Device device) {
            Log(Verbosity.Info, "disconnect " + device.Address);
            device.Close();
            return Task.FromResult(true);
        }
    }

    public class Device {
        readonly SimulatedBrain brain;
        readonly Dictionary<string, CharacteristicHandle> handles = new Dictionary<string, CharacteristicHandle>();
        readonly Dictionary<string, List<NotifyCallback>> subs = new Dictionary<string, List<NotifyCallback>>();
        Task queue = Task.CompletedTask;

        internal Device(SimulatedBrain brain) {
            this.brain = brain;
            foreach (KeyValuePair<string, string[]> s in SimulatedBrain.Gatt)
                foreach (string c in s.Value) handles[c] = new CharacteristicHandle(s.Key, c);
            brain.Connect(Deliver);
        }

        public string Address { get { return brain.Address; } }

        public CharacteristicHandle GetCharacteristicHandle(string service, string characteristic) {
            return handles.TryGetValue(BLE.Uuid(characteristic), out CharacteristicHandle h) && h.Service == BLE.Uuid(service) ? h : null;
        }

        bool Mine(CharacteristicHandle h) { return h != null && handles.TryGetValue(h.Characteristic, out CharacteristicHandle m) && m.Equals(h); }

        public Task<bool> SubscribeCharacteristic(CharacteristicHandle h, bool indicate, NotifyCallback cb) {
            if (!Mine(h) || cb == null) return Task.FromResult(false);
            lock (subs) {
                if (!subs.TryGetValue(h.Characteristic, out List<NotifyCallback> l)) subs[h.Characteristic] = l = new List<NotifyCallback>();
                l.Add(cb);
            }
            brain.Subscribed(h.Characteristic, true);
            return Task.FromResult(true);
        }

        public Task UnsubscribeCharacteristic(CharacteristicHandle h, NotifyCallback cb) {
            bool last = false;
            lock (subs) {
                if (Mine(h) && subs.TryGetValue(h.Characteristic, out List<NotifyCallback> l) && l.Remove(cb) && l.Count == 0) {
                    subs.Remove(h.Characteristic);
                    last = true;
                }
            }
            if (last) brain.Subscribed(h.Characteristic, false);
            return Task.CompletedTask;
        }

        public Task<byte[]> ReadCharacteristic(CharacteristicHandle h) {
            return Task.FromResult(Mine(h) ? brain.Read(h.Characteristic) : null);
        }

        public Task<bool> WriteCharacteristic(CharacteristicHandle h, byte[] data) {
            return Task.FromResult(Mine(h) && brain.Write(h.Characteristic, data));
        }

        // Notifications reach the callbacks in order, on a pool thread.
        void Deliver(string characteristic, byte[] value) {
            DateTime when = DateTime.Now;
            lock (subs) {
                if (!subs.TryGetValue(characteristic, out List<NotifyCallback> l)) return;
                NotifyCallback[] cbs = l.ToArray();
                CharacteristicHandle h = handles[characteristic];
                queue = queue.ContinueWith(_ => { foreach (NotifyCallback cb in cbs) cb(this, h, value, when); }, TaskScheduler.Default);
            }
        }

        internal void Close() {
            lock (subs) subs.Clear();
            brain.Disconnect(Deliver);
        }
    }
}
