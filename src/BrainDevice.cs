/*
 * Wraps one BLE-connected unit and its attached probe. makeBrainDevice subscribes to the unit's
 * characteristics, reads its configuration over Modbus in Setup, and returns either a ready object
 * or null. After that, notify receives each subscribed update, stores decoded values in properties
 * that raise PropertyChanged, and fires Notify or ButtonPressed. Readings arrive in chunks:
 * FillStrip collects them, ReceivePhysicalData joins them, and DecodePhysicalData writes the
 * values into the channels Setup built from the unit's channel registers. disconnectBrainDevice
 * unsubscribes, sends a final Modbus write and disconnects.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using zalnotec.BLE;

namespace Brain {
    /// <summary>
    /// Instances come only from makeBrainDevice, because the constructor is private. The
    /// characteristic handles it fills are what notify compares against to route each incoming
    /// update.
    /// </summary>
    public class BrainDevice : INotifyPropertyChanged {
        public enum BATTERY_TYPE : byte {
            UNKNOWN = 0x00,
            ALKALINE = 0x01,
            NIMH = 0x02,
            LISOCI2 = 0x03
        };
        /// <summary>
        /// Two fixed rows of six ascending thresholds each. A row has the same length as the
        /// per-device batteryLevels array that Setup fills from registers 8 to 13.
        /// </summary>
        public static readonly ushort[][] BATTERY_LEVELS = { new ushort[] { 4400, 4800, 5000, 5400, 6000, 6200 }, new ushort[] { 4000, 4600, 4800, 4880, 4890, 5000 } };

        private Device device = null;
        public HardwareID Hardware;
        public SensorVersion Version;
        private String serial = string.Empty;
        /// <summary>
        /// All zero until Setup replaces it with the six values read from the unit.
        /// </summary>
        private ushort[] batteryLevels = new ushort[6];
        private BATTERY_TYPE batteryType = BATTERY_TYPE.UNKNOWN;
        private byte batteryPValue = 0x00;
        private double batteryValue = 0.0;
        /// <summary>
        /// These three readings stay NaN until the first non-NaN notification arrives, because
        /// notify never stores NaN into them.
        /// </summary>
        private double probeSupplyValue = Double.NaN;
        private double temperatureValue = Double.NaN;
        private double humidityValue = Double.NaN;
        private DateTime currentDateTime = DateTime.Now;
        private ushort timeout = 0;
        public Sensor Probe = null;
        /// <summary>
        /// Chunks of the readings transfer in progress, keyed by chunk index so that enumeration
        /// runs in ascending index order. It is null when nothing is being collected.
        /// </summary>
        private SortedDictionary<Byte, Byte[]> receivedStrips = null;
        /// <summary>
        /// Set in the chunk index of the final chunk of a transfer. The low seven bits give the
        /// chunk's position.
        /// </summary>
        private const byte LASTTRIP_BIT = 0x80;
        /// <summary>
        /// Transfer id of the chunks held in receivedStrips. It is 0xFF after construction and
        /// after every decode attempt.
        /// </summary>
        private byte id = 0xFF;
        /// <summary>
        /// Byte 1 of the last payload that DecodePhysicalData accepted. It is exposed through
        /// LastReadID.
        /// </summary>
        private byte lastReadID = 0xFF;

        private const String BRAIN_UUID_SERVICE_BP = "180f";
        public const String BRAIN_UUID_BATTERY_P_CHAR = "2a19"; // Battery level (p) 1 byte
        private const String BRAIN_UUID_SERVICE = "ba100001-2189-4594-aee5-9c304e5ffecd";
        private const String BRAIN_UUID_BUTTON_CHAR = "ba100002-2189-4594-aee5-9c304e5ffecd"; // Button pressed 1 byte [R/N]
        private const String BRAIN_UUID_LED_CHAR = "ba100003-2189-4594-aee5-9c304e5ffecd"; // Led status 1 byte
        public const String BRAIN_UUID_BATTERY_CHAR = "ba100004-2189-4594-aee5-9c304e5ffecd"; // Battery level in volt 4 byte R/N
        public const String BRAIN_UUID_SUPPLY_CHAR = "ba100005-2189-4594-aee5-9c304e5ffecd"; // Probe supply level in volt 4 byte R/N
        public const String BRAIN_UUID_TEMPERATURE_CHAR = "ba100006-2189-4594-aee5-9c304e5ffecd"; // Brain temperature 4 byte R/N
        public const String BRAIN_UUID_HUMIDITY_CHAR = "ba100007-2189-4594-aee5-9c304e5ffecd"; // Brain humidity 4 byte R/N
        public const String BRAIN_UUID_DATATIME_CHAR = "ba100008-2189-4594-aee5-9c304e5ffecd"; // Timestamp 4 byte W/R/N
        public const String BRAIN_UUID_COMMAND_CHAR = "ba100009-2189-4594-aee5-9c304e5ffecd"; // SDI12 cmd
        public const String BRAIN_UUID_RESPONSE_CHAR = "ba10000a-2189-4594-aee5-9c304e5ffecd"; // SDI12 rsp RN
        public const String BRAIN_UUID_READINGS_CHAR = "ba10000b-2189-4594-aee5-9c304e5ffecd"; // Physical data RN
        public const String BRAIN_UUID_MODBUS_COMMAND_CHAR = "ba10000c-2189-4594-aee5-9c304e5ffecd";
        public const String BRAIN_UUID_MODBUS_RESPONSE_CHAR = "ba10000d-2189-4594-aee5-9c304e5ffecd";

        /// <summary>
        /// Each handle stays null when the device lacks that characteristic. notify and
        /// disconnectBrainDevice skip null handles.
        /// </summary>
        private CharacteristicHandle chBatteryP = null;
        private CharacteristicHandle chButton = null;
        private CharacteristicHandle chBattery = null;
        private CharacteristicHandle chSupply = null;
        private CharacteristicHandle chTemperature = null;
        private CharacteristicHandle chHumidity = null;
        private CharacteristicHandle chDateTime = null;
        private CharacteristicHandle chPhysicalData = null;
        private CharacteristicHandle chResponse = null;
        private CharacteristicHandle chModbusCommand = null;
        private CharacteristicHandle chModbusResponse = null;

        public string BlueTooth { get { return device.Address; } }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string propertyName) {
            if (PropertyChanged != null) {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Reads the first four characters of the serial, the year part that DecodeName writes. The
        /// result is clamped to 2018-2033, the 16 years EncodeName can hold in four bits. A short
        /// or non-numeric serial makes Substring or Parse throw, which falls back to 2018. For
        /// example, "20230042" gives 2023.
        /// </summary>
        public int Year {
            get {
                try {
                    String s = serial.Substring(0, 4);
                    int v = Int32.Parse(s);
                    
                    if (v < 2018) {
                        v = 2018;
                    }
                    if (v > 2033) {
                        v = 2033;
                    }
                    
                    return v;
                }
                catch (Exception) {

                }
                return 2018;
            }
        }

        /// <summary>
        /// Parses everything after the fourth character and clamps it to the 12-bit range 0-4095.
        /// "20230042" gives 42. An empty or non-numeric serial throws inside the try and gives 0.
        /// </summary>
        public int Number {
            get {
                try {
                    String s = serial.Substring(4);
                    int v = Int32.Parse(s);

                    if (v < 0) {
                        v = 0;
                    }
                    if (v > 4095) {
                        v = 4095;
                    }

                    return v;
                }
                catch (Exception) {

                }
                return 0;
            }
        }

        /// <summary>
        /// Clamps both inputs, then packs the year's offset from 2018 into the top four bits and
        /// the number into the low twelve. Example: 2023 and 42 give (5 &lt;&lt; 12) + 42 = 20522
        /// (0x502A). Out-of-range input is clamped without error, so year 2040 encodes as 2033.
        /// </summary>
        public static ushort EncodeName(int year, int number) {

            if (year<2018) { year = 2018; }
            if (year > 2033) { year = 2033; }

            if (number<0)  { number = 0; }
            if (number > 4095) { number = 4095; }

            ushort vY = (ushort)(year - 2018);
            return (ushort)((vY << 12) + number);
        }

        /// <summary>
        /// Inverse of EncodeName. 0x502A splits into year bits 5 and number bits 0x02A = 42, giving
        /// "2023" + "0042" = "20230042". The number is padded to four digits, which is what lets
        /// Year and Number split the string at position four.
        /// </summary>
        public static string DecodeName(ushort v) {
            int vY = (v & 0xF000) >> 12;
            vY = vY + 2018;
            int vN = v & 0x0FFF;
            return vY.ToString() + vN.ToString("0000");
        }

        /// <summary>
        /// Setup fills this from DecodeName, so it holds the eight-character form that Year and
        /// Number parse.
        /// </summary>
        public String Serial {
            set {
                serial = value;
                OnPropertyChanged("Serial");
            }

            get {
                return serial;
            }
        }

        /// <summary>
        /// Unlike the reading properties, BatteryLevels, BatteryType and Timeout raise no
        /// PropertyChanged when set.
        /// </summary>
        public ushort[] BatteryLevels {
            get {
                return batteryLevels;
            }
            set {
                batteryLevels = value;
            }
        }

        public BATTERY_TYPE BatteryType {
            get {
                return batteryType;
            }
            set {
                batteryType = value;
            }
        }

        public byte BatteryPValue {
            set {
                batteryPValue = value;
                OnPropertyChanged("BatteryPValue");
            }

            get {
                return batteryPValue;
            }
        }

        public double BatteryValue {
            set {
                batteryValue = value;
                OnPropertyChanged("BatteryValue");
            }

            get {
                return batteryValue;
            }
        }

        public double ProbeSupplyValue {
            set {
                probeSupplyValue = value;
                OnPropertyChanged("ProbeSupplyValue");
            }

            get {
                return probeSupplyValue;
            }
        }

        public double TemperatureValue {
            set {
                temperatureValue = value;
                OnPropertyChanged("TemperatureValue");
            }

            get {
                return temperatureValue;
            }
        }

        /// <summary>
        /// Limits come from settings per battery type. UNKNOWN falls through to the fixed defaults:
        /// 65 here and -15 in TemperatureMin.
        /// </summary>
        public double TemperatureMax {
            get {
                switch (batteryType)
                {
                    case BATTERY_TYPE.NIMH: return Brain.Helpers.Settings.BrainTemperatureMaxNIMH;
                    case BATTERY_TYPE.LISOCI2: return Brain.Helpers.Settings.BrainTemperatureMaxLISOCI2;
                    case BATTERY_TYPE.ALKALINE: return Brain.Helpers.Settings.BrainTemperatureMaxALKALINE;
                }
                return 65;
            }
        }

        public double TemperatureMin {
            get {
                switch (batteryType)
                {
                    case BATTERY_TYPE.NIMH: return Brain.Helpers.Settings.BrainTemperatureMinNIMH;
                    case BATTERY_TYPE.LISOCI2: return Brain.Helpers.Settings.BrainTemperatureMinLISOCI2;
                    case BATTERY_TYPE.ALKALINE: return Brain.Helpers.Settings.BrainTemperatureMinALKALINE;
                }
                return -15;
            }
        }

        public double HumidityValue {
            set {
                humidityValue = value;
                OnPropertyChanged("HumidityValue");
            }

            get {
                return humidityValue;
            }
        }

        public DateTime CurrentDateTime {
            set {
                currentDateTime = value;
                OnPropertyChanged("CurrentDateTime");
            }

            get {
                return currentDateTime;
            }
        }

        /// <summary>
        /// Holds register 6 as Setup left it. This is the raw count that Setup compares with
        /// TimeoutBrain * 60.
        /// </summary>
        public ushort Timeout {
            get {
                return timeout;
            }
            set {
                timeout = value;
            }
        }

        /// <summary>
        /// Returns every field to its unconnected default: NaN readings, a fresh empty probe and no
        /// partial transfer. The constructor runs this before storing the device, which is why
        /// device is reset here and assigned only afterwards.
        /// </summary>
        private void Init() {
            Hardware = new HardwareID();
            Version = new SensorVersion();
            serial = string.Empty;
            batteryType = BATTERY_TYPE.UNKNOWN;
            batteryLevels = new ushort[6];
            device = null;
            probeSupplyValue = Double.NaN;
            chSupply = null;
            temperatureValue = Double.NaN;
            chTemperature = null;
            humidityValue = Double.NaN;
            chHumidity = null;
            currentDateTime = DateTime.Now;
            timeout = 0;
            chDateTime = null;
            Probe = new Sensor();
            receivedStrips = null;
            id = 0xFF;
        }

        //Event Handler Registration
        public event ButtonPressedHandler ButtonPressed = null;
        /// <summary>
        /// Notify carries the UUID of the characteristic that changed. Only the response and Modbus
        /// response events also carry the raw bytes; for the others, the listener reads the
        /// matching property.
        /// </summary>
        public event NotifyHandler Notify = null;

        public delegate void ButtonPressedHandler(Object sender);
        public delegate void NotifyHandler(Object sender, NotifyEventArgs e);

        //Event Notification fire the events which are registered
        protected virtual void OnButtonPressed() {
            if (ButtonPressed != null) //should always be checked
            {
                ButtonPressed(this);
            }
        }

        protected virtual void OnNotify(NotifyEventArgs e) {
            if (Notify != null) //should always be checked
            {
                Notify(this, e);
            }
        }

        /// <summary>
        /// Data is null when the event is built with the one-argument constructor.
        /// </summary>
        public class NotifyEventArgs : EventArgs {
            private String characteristic;
            private Byte[] data;

            private void Init() {
                characteristic = string.Empty;
                data = null;
            }

            public NotifyEventArgs(String characteristic) {
                this.characteristic = characteristic;
            }
            public NotifyEventArgs(String characteristic, Byte[] data) {
                this.characteristic = characteristic;
                this.data = data;
            }

            public String Characteristic { get { return characteristic; } }
            public Byte[] Data { get { return data; } }
        }

        /// <summary>
        /// Collects one BLE notification chunk. Byte 0 is the transfer id and byte 1 the chunk
        /// index. A new id discards any half-collected transfer. A repeated index replaces the
        /// earlier chunk.
        /// </summary>
        private bool FillStrip(byte[] data) {
            if (data == null || data.Length < 2) {
                return false;
            }

            // A fresh dictionary is made when nothing is buffered or the transfer id changes, so
            // chunks from two transfers are never mixed.
            if ((receivedStrips == null) || (data[0] != id)) {
                receivedStrips = new SortedDictionary<byte, byte[]>();
                id = data[0];
            }
            // The whole chunk is stored, header included. ReceivePhysicalData strips the two
            // header bytes later.
            receivedStrips[data[1]] = data;

            return true;
        }

        /// <summary>
        /// Returns the joined payload only after the final chunk has arrived and the positions
        /// before it run without a gap. Otherwise it returns null and leaves the chunks buffered,
        /// so a later chunk can still complete the set.
        /// </summary>
        private byte[] ReceivePhysicalData() {
            try {
                if ((receivedStrips == null) || (receivedStrips.Count == 0)) {
                    return null;
                }

                bool endOfData = false;
                // Keys sort ascending and the final chunk's key carries 0x80, so the final chunk
                // sorts after every ordinary chunk of the same transfer.
                foreach (KeyValuePair<byte, byte[]> pair in receivedStrips) {
                    if ((pair.Key & LASTTRIP_BIT) == LASTTRIP_BIT) {
                        endOfData = true;
                        break;
                    }
                }

                if (!endOfData) {
                    return null;
                }

                byte idx = 0;
                List<Byte> rv = new List<byte>();
                foreach (KeyValuePair<byte, byte[]> pair in receivedStrips) {
                    // Example: keys 0x00, 0x01 and 0x82 mask to 0, 1 and 2, which match idx. Keys
                    // 0x00 and 0x82 alone mask to 0 and 2; the second fails against idx 1, so null
                    // is returned until chunk 0x01 arrives.
                    if ((pair.Key & 0x7F) != idx++) {
                        return null;
                    }
                    // Payload starts at byte 2; the transfer id and chunk index are dropped.
                    for (int i = 2; i < pair.Value.Length; i++) {
                        rv.Add(pair.Value[i]);
                    }
                }
                return rv.ToArray();
            } 
            catch (Exception) {
                return null;
            }
        }

        public byte LastReadID {
            get { return lastReadID; }
        }

        /// <summary>
        /// Payload layout: byte 1 is a read id, bytes 2-3 are a channel bit mask read with
        /// BitConverter, then one 4-byte float follows per set bit, in ascending bit order. Both
        /// exits clear the buffered chunks and the id, so the next transfer starts fresh.
        /// </summary>
        private bool DecodePhysicalData(byte[] data) {
            // Without channels from Setup the values have nowhere to go, and fewer than four bytes
            // cannot hold the header.
            if ((Probe.Channels == null) || (Probe.Channels.Count == 0) || (data.Length < 4)) {
                receivedStrips = null;
                id = 0xFF;
                return false;
            }

            lastReadID = data[1];

            UInt16 channelMask = BitConverter.ToUInt16(data, 2);

            // st counts the floats consumed so far, so the float for the st-th set bit sits at
            // offset 4 + st * 4. Example: mask 0x0005 sets bits 0 and 2. Channel 0 then reads
            // offset 4 and channel 2 reads offset 8, which needs at least 12 bytes.
            int st = 0;
            // Only bits 0-14 are examined, matching the 15 channel slots that Setup reads.
            for (int c = 0; c < 15; c++) {
                if ((channelMask & (1 << c)) != 0) {
                    // A payload too short for the next float stops decoding. Channels already
                    // updated keep their new values, and the method still returns true.
                    if (data.Length >= 4 + (st + 1) * 4) {
                        Sensor.CHANNEL ch = null;
                        // Channels are matched by CHANNEL.Index, the slot number from Setup, not
                        // by list position, because Setup skips empty slots. A set bit with no
                        // matching channel still consumes its float.
                        foreach (Sensor.CHANNEL C in Probe.Channels) {
                            if (C.Index == c) {
                                ch = C;
                                break;
                            }
                        }
                        if (ch != null) {
                            ch.When = DateTime.Now;
                            ch.Value = BitConverter.ToSingle(data, 4 + st * 4);
                        }
                        st++;
                    } else {
                        break;
                    }
                }
            }
            receivedStrips = null;
            id = 0xFF;

            return true;
        }

        /// <summary>
        /// Callback for every subscribed characteristic. The first stored handle that equals the
        /// incoming one decides how value is decoded, and the return value says whether any handle
        /// matched. Floats and the timestamp are read with BitConverter from offset 0, so those
        /// characteristics need at least four bytes.
        /// </summary>
        private bool notify(Device device, CharacteristicHandle characteristic, byte[] value, DateTime when) {
            if ((chBatteryP != null) && (chBatteryP.Equals(characteristic))) {
                // Only the first byte of the battery level is used.
                BatteryPValue = value[0];
                OnNotify(new NotifyEventArgs(BRAIN_UUID_BATTERY_P_CHAR));
                return true;
            }

            // The button payload is ignored; each notification counts as one press.
            if ((chButton != null) && (chButton.Equals(characteristic))) {
                OnButtonPressed();
                return true;
            }

            if ((chBattery != null) && (chBattery.Equals(characteristic))) {
                // Battery voltage is stored even when it is NaN. The supply, temperature and
                // humidity branches below skip both the property update and the event for NaN.
                BatteryValue = BitConverter.ToSingle(value, 0);
                OnNotify(new NotifyEventArgs(BRAIN_UUID_BATTERY_CHAR));
                return true;
            }

            if ((chSupply != null) && (chSupply.Equals(characteristic))) {
                float v = BitConverter.ToSingle(value, 0);
                if (!Single.IsNaN(v)) {
                    ProbeSupplyValue = v;
                    OnNotify(new NotifyEventArgs(BRAIN_UUID_SUPPLY_CHAR));
                }
                return true;
            }

            if ((chTemperature != null) && (chTemperature.Equals(characteristic))) {
                float v = BitConverter.ToSingle(value, 0);
                if (!Single.IsNaN(v)) {
                    TemperatureValue = v;
                    OnNotify(new NotifyEventArgs(BRAIN_UUID_TEMPERATURE_CHAR));
                }
                return true;
            }

            if ((chHumidity != null) && (chHumidity.Equals(characteristic))) {
                float v = BitConverter.ToSingle(value, 0);
                if (!Single.IsNaN(v)) {
                    HumidityValue = v;
                    OnNotify(new NotifyEventArgs(BRAIN_UUID_HUMIDITY_CHAR));
                }
                return true;
            }

            if ((chDateTime != null) && (chDateTime.Equals(characteristic))) {
                // The value is a signed 32-bit count of seconds added to the fixed epoch in the
                // code. For example, 86400 moves one day past it, and a negative count moves
                // before it.
                CurrentDateTime = (new DateTime(2000, 1, 1, 0, 0, 0)).AddSeconds(BitConverter.ToInt32(value, 0));
                OnNotify(new NotifyEventArgs(BRAIN_UUID_DATATIME_CHAR));
                return true;
            }

            if ((chResponse != null) && (chResponse.Equals(characteristic))) {
                // The raw response bytes travel in the event, as they do for the Modbus response
                // below; nothing is decoded or stored.
                OnNotify(new NotifyEventArgs(BRAIN_UUID_RESPONSE_CHAR, value));
                return true;
            }

            // Each chunk is buffered first, then reassembly is attempted. The event fires only
            // when a complete payload decodes into the probe's channels.
            if ((chPhysicalData != null) && (chPhysicalData.Equals(characteristic))) {
                FillStrip(value);
                byte[] data = ReceivePhysicalData();
                if (data != null) {
                    if (DecodePhysicalData(data)) {
                        OnNotify(new NotifyEventArgs(BRAIN_UUID_READINGS_CHAR));
                    }
                }
                return true;
            }

            if ((chModbusResponse != null) && (chModbusResponse.Equals(characteristic))) {
                OnNotify(new NotifyEventArgs(BRAIN_UUID_MODBUS_RESPONSE_CHAR, value));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Subscriptions are dropped first, then a last Modbus write is sent, then the device
        /// disconnects. The Modbus response subscription is kept until after the write. Errors
        /// while unsubscribing or writing are swallowed so the disconnect still happens.
        /// </summary>
        public static async void disconnectBrainDevice(BrainDevice sm3) {
            // The method is async void, so the caller gets no task and cannot wait for the
            // disconnect to finish.
            try {
                if (sm3.chBatteryP != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chBatteryP, sm3.notify); }
                if (sm3.chButton != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chButton, sm3.notify); }
                if (sm3.chBattery != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chBattery, sm3.notify); }
                if (sm3.chSupply != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chSupply, sm3.notify); }
                if (sm3.chTemperature != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chTemperature, sm3.notify); }
                if (sm3.chHumidity != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chHumidity, sm3.notify); }
                if (sm3.chDateTime != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chDateTime, sm3.notify); }
                if (sm3.chResponse != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chResponse, sm3.notify); }
                if (sm3.chPhysicalData != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chPhysicalData, sm3.notify); }
            }
            catch (Exception) {

            }

            // Major goes in the high byte and minor in the low byte: version 1.3 gives 0x0103 =
            // 259. Version is the unit's own version read in Setup.
            ushort[] val = {(ushort)((sm3.Version.Major << 8) + sm3.Version.Minor)};

            ModbusOverBLE MBOBLE = new ModbusOverBLE(sm3, 3000);
            try {
                await MBOBLE.WriteVirtualRegistersNoResponse(0xFF, 0xF1FB, val);
            }
            catch (Exception) {

            }
            finally {
                MBOBLE.Dispose();               
            }

            // Unlike the earlier steps, failures in this unsubscribe and in the disconnect below
            // are not caught here.
            if (sm3.chModbusResponse != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chModbusResponse, sm3.notify); }

            await BLE.ble().DisconnectAsync(sm3.device);
        }

        /// <summary>
        /// Every characteristic except the Modbus command is optional: a missing handle is skipped.
        /// However, a present one that fails to subscribe makes the call return null, as does a
        /// missing Modbus command handle. The Modbus response subscription is in place before Setup
        /// runs, because Setup's Modbus exchanges go through this object.
        /// </summary>
        public static async Task<BrainDevice> makeBrainDevice(Device device) {
            BrainDevice sm3 = new BrainDevice(device);

            bool r = true;
            sm3.chBatteryP = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE_BP, BRAIN_UUID_BATTERY_P_CHAR);
            // The non-short-circuit & still attempts each later subscription after one has failed;
            // r only records that some failure happened.
            if (sm3.chBatteryP != null) { r = r & await device.SubscribeCharacteristic(sm3.chBatteryP, false, sm3.notify); }
            sm3.chButton = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_BUTTON_CHAR);
            if (sm3.chButton != null) { r = r & await device.SubscribeCharacteristic(sm3.chButton, false, sm3.notify); }
            sm3.chBattery = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_BATTERY_CHAR);
            if (sm3.chBattery != null) { r = r & await device.SubscribeCharacteristic(sm3.chBattery, false, sm3.notify); }
            sm3.chSupply = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_SUPPLY_CHAR);
            if (sm3.chSupply != null) { r = r & await device.SubscribeCharacteristic(sm3.chSupply, false, sm3.notify); }
            sm3.chTemperature = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_TEMPERATURE_CHAR);
            if (sm3.chTemperature != null) { r = r & await device.SubscribeCharacteristic(sm3.chTemperature, false, sm3.notify); }
            sm3.chHumidity = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_HUMIDITY_CHAR);
            if (sm3.chHumidity != null) { r = r & await device.SubscribeCharacteristic(sm3.chHumidity, false, sm3.notify); }

            sm3.chResponse = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_RESPONSE_CHAR);
            if (sm3.chResponse != null) { r = r & await device.SubscribeCharacteristic(sm3.chResponse, false, sm3.notify); }

            sm3.chPhysicalData = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_READINGS_CHAR);
            if (sm3.chPhysicalData != null) { r = r & await device.SubscribeCharacteristic(sm3.chPhysicalData, false, sm3.notify); }

            sm3.chModbusCommand = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_MODBUS_COMMAND_CHAR);
            r = r && (sm3.chModbusCommand != null);

            sm3.chModbusResponse = device.GetCharacteristicHandle(BRAIN_UUID_SERVICE, BRAIN_UUID_MODBUS_RESPONSE_CHAR);
            if (sm3.chModbusResponse != null) { r = r & await device.SubscribeCharacteristic(sm3.chModbusResponse, false, sm3.notify); }

            if (r == false) {
                return null;
            }

            // chBatteryP is optional like the other subscriptions, so it is read only when present.
            if (sm3.chBatteryP != null) {
                byte[] buf = await device.ReadCharacteristic(sm3.chBatteryP);
                sm3.BatteryPValue = buf[0];
            }

            // On a failed Setup, the same final register write as in disconnectBrainDevice is
            // sent, the Modbus response is unsubscribed, and the link is closed by blocking on
            // .Result. Here a failing write is not swallowed: the finally only disposes the
            // helper, and the exception leaves makeBrainDevice.
            if (!await sm3.Setup()) {
                ushort[] val = { (ushort)((sm3.Version.Major << 8) + sm3.Version.Minor) };

                ModbusOverBLE MBOBLE = new ModbusOverBLE(sm3, 3000);
                try {
                    await MBOBLE.WriteVirtualRegistersNoResponse(0xFF, 0xF1FB, val);
                }
                finally {
                    MBOBLE.Dispose();
                }

                if (sm3.chModbusResponse != null) { await sm3.device.UnsubscribeCharacteristic(sm3.chModbusResponse, sm3.notify); }

                _ = BLE.ble().DisconnectAsync(sm3.device).Result;
                return null;
            }

            return sm3;
        }

        /// <summary>
        /// Reads the unit's configuration block over Modbus. If the stored timeout differs from the
        /// setting, it rewrites the block and then loads the probe's identity, serial, calibration
        /// and channels. It returns false when the reads that are needed fail, the rewrite is not
        /// echoed back or loading the probe throws.
        /// </summary>
        private async Task<bool> Setup() {
            using ModbusOverBLE MBOBLE = new ModbusOverBLE(this, 3000);
            ushort[] regs = null;
            Hardware = new HardwareID();

            int attempt = 0;
            // Reads the 14-register block at most four times, stopping at the first reply of the
            // right length.
            while (attempt < 4) {
                regs = await MBOBLE.ReadVirtualRegisters(0xFF, 0x0000, 14);
                if ((regs != null) && (regs.Length == 14)) { break; }
                attempt++;
            }

            if (regs == null) {
                return false;
            }

            // Swaps the two bytes of each register, because BitConverter gives the low byte first:
            // 0x3412 becomes 0x1234. After the swap, register 0 is the version, 5 the encoded
            // serial, 6 the timeout, 7 the battery type and 8-13 the battery levels.
            for (int c = 0; c < regs.Length; c++) {
                regs[c] = (ushort)((ushort)(BitConverter.GetBytes(regs[c])[0] << 8) + BitConverter.GetBytes(regs[c])[1]);
            }
            Version = new SensorVersion(regs[0]);
            Serial = BrainDevice.DecodeName(regs[5]);

            // TimeoutBrain is multiplied by 60 before the comparison, so a setting of 5 expects
            // 300. Only a mismatch triggers the rewrite; a unit already holding that value is left
            // untouched.
            if (regs[6] != Brain.Helpers.Settings.TimeoutBrain * 60) {
                ushort Cydle = 0x0001;
                ushort ZERO = 0x0000;
                // Built from the byte-swapped values above. It keeps version, serial, battery type
                // and levels, zeroes registers 1-3, sets register 4 to 1, and puts the new timeout
                // in register 6.
                ushort[] newRegs = new ushort[14] { regs[0], ZERO, ZERO, ZERO, Cydle, regs[5], (ushort)(Brain.Helpers.Settings.TimeoutBrain * 60), regs[7], regs[8], regs[9], regs[10], regs[11], regs[12], regs[13] };
                try {
                    ushort[] echoedRegs;

                    echoedRegs = await MBOBLE.WriteVirtualRegisters(0xFF, 0xF1FA, newRegs);
                    // Only a full-length echo is checked, word by word, and one differing word
                    // fails the setup. In every other case the new timeout is taken as written.
                    if ((echoedRegs != null) && (echoedRegs.Length == newRegs.Length)) {
                        for (int c = 0; c < echoedRegs.Length; c++) {
                            if (echoedRegs[c] != newRegs[c]) {
                                return false;
                            }
                        }
                    }
                    regs[6] = newRegs[6];
                }
                catch (Exception) {
                    return false;
                }
            }

            // The timeout the Brain holds: the value written when the rewrite succeeded.
            timeout = regs[6];
            // Codes 1-3 map to battery types. Any other code, including 0, gives UNKNOWN, which
            // makes TemperatureMax and TemperatureMin use their fixed defaults.
            switch (regs[7]) {
                case 1: BatteryType = BATTERY_TYPE.ALKALINE; break;
                case 2: BatteryType = BATTERY_TYPE.NIMH; break;
                case 3: BatteryType = BATTERY_TYPE.LISOCI2; break;
                default: BatteryType = BATTERY_TYPE.UNKNOWN; break;
            }

            batteryLevels = new ushort[6] { regs[8], regs[9], regs[10], regs[11], regs[12], regs[13] };

            // Init always creates a Probe, so this applies only when the public Probe field has
            // been set to null since then.
            if (Probe == null) { Probe = new Sensor(); }

            try {
                /* Sensor Version and Hardware Version */
                regs = await MBOBLE.ReadHoldingRegisters(0xFF, 0x0000, 2);

                // These holding registers are used without the byte swap applied to the first
                // block. A reply of the wrong length is skipped, and the probe keeps its default
                // version and hardware.
                if ((regs != null) && (regs.Length == 2)) {
                    // Add throws if a key already exists. That exception is caught below and fails
                    // the setup.
                    Probe.holdingRegisters.Add(0x0000, regs[0]);
                    Probe.holdingRegisters.Add(0x0001, regs[1]);

                    Probe.Version = new SensorVersion(regs[0]);
                    Probe.Hardware = new HardwareID(regs[1]);
                }

                /* Sensor Serial Number Hi and Lo */
                regs = await MBOBLE.ReadHoldingRegisters(0xFF, 0x0104, 5);

                // The serial is one character from the low byte of register 0, followed by six
                // decimal digits packed two per byte. The digits come from the high byte of
                // register 0 and the low and high bytes of register 1. Example: 0x1241 and 0x5634
                // give bytes 0x12, 0x34 and 0x56, digits 123456, and serial "A123456".
                if ((regs != null) && (regs.Length == 5)) {
                    byte[] buf = {BitConverter.GetBytes(regs[0])[1], BitConverter.GetBytes(regs[1])[0], BitConverter.GetBytes(regs[1])[1]};

                    UInt32 N = (uint)(((buf[0] & 0xF0) >> 4) * 100000);
                    N = N + ((uint)(buf[0] & 0xF) * 10000);
                    N = N + (uint)(((buf[1] & 0xF0) >> 4) * 1000);
                    N = N + ((uint)(buf[1] & 0xF) * 100);
                    N = N + (uint)(((buf[2] & 0xF0) >> 4) * 10);
                    N = N + (uint)(buf[2] & 0xF);

                    Probe.Serial = ((char)(regs[0] & 0xFF)).ToString() + N.ToString("000000");

                    // Registers 3 and 4 form an unsigned 32-bit count of seconds after the epoch
                    // in the code, with register 3 as the low word. Example: 0x5180 and 0x0001
                    // give 0x00015180 = 86400 seconds, one day later.
                    buf = new byte[4] { BitConverter.GetBytes(regs[3])[0], BitConverter.GetBytes(regs[3])[1], BitConverter.GetBytes(regs[4])[0], BitConverter.GetBytes(regs[4])[1] };
                    Probe.Calibration = (new DateTime(2000, 1, 1)).AddSeconds(BitConverter.ToUInt32(buf, 0));
                }

                /* Sensor Temperature and Humidity */
                regs = await MBOBLE.ReadInputRegisters(0xFF, 0x0400, 10);
                // Raw values are in tenths, so 235 in register 8 gives 23.5. The Temperature and
                // Humidity set here are only fallbacks, because the probe returns a matching
                // channel's live value instead once such a channel exists.
                if ((regs != null) && (regs.Length == 10)) {
                    Probe.Supply = (double)regs[1] / 10.0;
                    Probe.Temperature = (double)regs[8] / 10.0;
                    Probe.Humidity = (double)regs[9] / 10.0;
                }

                /* Sensor Channels */
                ushort NR = 15 * 4;
                // Fifteen channel slots of four registers each are read as one block of 60, again
                // with at most four attempts.
                attempt = 0;
                while (attempt < 4) {
                    regs = await MBOBLE.ReadVirtualRegisters(0xFF, 0x0380, NR);
                    if ((regs != null) && (regs.Length == NR)) { break; }
                    attempt++;
                }

                if (regs == null) {
                    return false;
                }

                // Each slot's four registers are copied, unswapped, into holdingRegisters at
                // 0x0380 + slot * 4 + k, replacing earlier copies. A slot whose first register,
                // the unit code, is 0xFFFF is treated as empty and gets no CHANNEL, so list
                // position and slot index can differ.
                for (int c = 0; c < 15; c++) {
            	    for (int k = 0; k < 4; k++) {
                        if (Probe.holdingRegisters.ContainsKey((ushort)(0x0380 + c * 4 + k))) {
                            Probe.holdingRegisters[(ushort)(0x0380 + c * 4 + k)] = regs[(c * 4) + k];
                        }
                        else {
                            Probe.holdingRegisters.Add((ushort)(0x0380 + c * 4 + k), regs[(c * 4) + k]);
                        }
                    }
                    if (regs[(c*4)] != 0xFFFF) {
                        Probe.Channels.Add(new Sensor.CHANNEL(c, regs, c * 4));
                    }
                }
            }
            catch (Exception) {
                return false;
            }

            return true;
        }

        private BrainDevice(Device device) {
            Init();
            this.device = device;
        }

        /// <summary>
        /// With no device or no Modbus command handle, it returns a task that completes with false
        /// instead of throwing. Otherwise the bytes go unchanged to the command characteristic.
        /// </summary>
        public Task<bool> WriteModbus(byte[] data) {
            if ((device == null) || (chModbusCommand == null)) {
                return Task<Boolean>.Factory.StartNew(() => { return false; });
            }

            return device.WriteCharacteristic(chModbusCommand, data);
        }

        /// <summary>
        /// One 16-bit hardware word holds the type in its high byte and the revision in its low
        /// byte.
        /// </summary>
        public class HardwareID {
            public enum TYPE : byte {
                ANY = 0x00,
                INCLINOMETER_2DIGL5010TNS = 0x01,
                INCLINOMETER_2DIGQ5010TNS = 0x02,
                TUBEHEADER_2DIGO5010TNS = 0x03,
                UNKNOWN = 0xFF
            };
            public enum REVISION : byte {
                ANY = 0x00,
                REVISION_A = 0x01,
                REVISION_B = 0x02,
                UNKNOWN = 0xFF
            };

            TYPE type;
            REVISION revision;

            private void Init() {
                type = TYPE.UNKNOWN;
                revision = REVISION.UNKNOWN;
            }

            public HardwareID() {
                Init();
            }

            public HardwareID(UInt16 H) {
                Init();
                hardware = H;
            }

            public HardwareID(byte type, byte revision) {
                Init();
                this.type = (TYPE)type;
                this.revision = (REVISION)revision;
            }

            /// <summary>
            /// Packing follows BitConverter's byte order, which puts buf[1] in the high byte on
            /// little-endian hosts. Type 0x01 with revision 0x02 gives 0x0102, and setting 0x0102
            /// splits back the same way.
            /// </summary>
            public UInt16 hardware {
                get {
                    byte[] buf = { 0x00, 0x00 };
                    buf[1] = (byte)type;
                    buf[0] = (byte)revision;
                    return BitConverter.ToUInt16(buf, 0);
                }
                set {
                    byte[] buf = BitConverter.GetBytes(value);
                    if ((buf != null) && (buf.Length == 2)) {
                        type = (TYPE)buf[1];
                        revision = (REVISION)buf[0];
                    }
                }
            }

            public TYPE Type { 
                get {
                    return type;
                }
                set {
                    type = value;
                }
            }

            public REVISION Revision { 
                get {
                    return revision;
                }
                set {
                    revision = value;
                }
            }

            /// <summary>
            /// Bytes outside the enum's named values are shown in hex; for example, type 0x07 gives
            /// "07 Invalid Value". RevisionDescription follows the same rule.
            /// </summary>
            public String TypeDescription {
                get {
                    switch (type) {
                        case TYPE.ANY: return "Any";
                        case TYPE.INCLINOMETER_2DIGQ5010TNS: return "2DIGQ5010TNS";
                        case TYPE.INCLINOMETER_2DIGL5010TNS: return "2DIGL5010TNS";
                        case TYPE.TUBEHEADER_2DIGO5010TNS: return "2DIGO5010TNS";
                        case TYPE.UNKNOWN: return "Unknown";
                        default: return ((byte)type).ToString("X2") + " Invalid Value";
                    };
                }
            }

            public String RevisionDescription {
                get {
                    switch (revision) {
                        case REVISION.ANY: return "Any";
                        case REVISION.REVISION_A: return "Revision A";
                        case REVISION.REVISION_B: return "Revision B";
                        case REVISION.UNKNOWN: return "Unknown";
                        default: return ((byte)revision).ToString("X2") + " Invalid Value";
                    };
                }
            }

            public override string ToString() {
                return TypeDescription + " " + RevisionDescription;
            }
        }

        /// <summary>
        /// Major sits in the high byte and minor in the low byte of one word. Ordering compares
        /// major first, then minor, which matches comparing Version as a number: 2.0 ranks above
        /// 1.9, and ToString gives "2.0".
        /// </summary>
        public class SensorVersion : IComparable {
            public UInt16 Version;

            public SensorVersion() {
                Version = 0x0000;
            }

            public SensorVersion(UInt16 Version) {
                this.Version = Version;
            }

            public SensorVersion(byte Major, byte Minor) {
                Version = (ushort)((Major << 8) + Minor);
            }

            public byte Major { get { return (byte)((Version & 0xFF00) >> 8); } }
            public byte Minor { get { return (byte)(Version & 0x00FF); } }
            public override string ToString() {
                return Major.ToString() + "." + Minor.ToString();
            }

            /// <summary>
            /// Equality goes through Compare, so two versions are equal exactly when both bytes
            /// match. This keeps GetHashCode, which is based on the whole word, consistent with
            /// Equals.
            /// </summary>
            public override bool Equals(object Obj) {
                if (Obj == null || !(Obj is SensorVersion)) {
                    return false;
                }
                return (Compare(this, (SensorVersion)Obj) == 0);
            }

            private int Compare(SensorVersion v1, SensorVersion v2) {
                if (((object)v1 == null) || ((object)v2 == null)) {
                    return 0;
                }

                if (v1.Major > v2.Major) return 1;
                if (v1.Major < v2.Major) return -1;

                if (v1.Minor > v2.Minor) return 1;
                if (v1.Minor < v2.Minor) return -1;

                return 0;
            }
            /// <summary>
            /// Each operator tests a null left side by casting to object, which avoids calling the
            /// overloaded == recursively. With a non-null left side, it defers to Equals or
            /// CompareTo.
            /// </summary>
            public static bool operator !=(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return (v2 as object) != null;
                }
                return !v1.Equals(v2);
            }
            public static bool operator ==(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return (v2 as object) == null;
                }
                return v1.Equals(v2);
            }
            public static bool operator <(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return false;
                }
                return v1.CompareTo(v2) < 0;
            }
            public static bool operator >(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return true;
                }
                return v1.CompareTo(v2) > 0;
            }
            public static bool operator <=(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return false;
                }
                return v1.CompareTo(v2) <= 0;
            }
            public static bool operator >=(SensorVersion v1, SensorVersion v2) {
                if ((v1 as object) == null) {
                    return true;
                }
                return v1.CompareTo(v2) >= 0;
            }

            public int CompareTo(object obj) {
                if (obj == null || !(obj is SensorVersion)) {
                    return 0;
                }

                return Compare(this, (SensorVersion)obj);
            }
            
            public override int GetHashCode() {
                return Version.GetHashCode();
            }
        }

        /// <summary>
        /// Describes the probe behind the unit: its identity, calibration, a register cache keyed
        /// by address, and the channels that DecodePhysicalData fills with live values.
        /// </summary>
        public class Sensor {
            // Codes of UNITSV2 for the inclination units.
            public static class UNITS {
                /// <summary>
                /// These codes match UNITSV2 entries by Value. SPIRALOMETRIC shares code 28 with
                /// INCLINATIONDEGREE, so the two cannot be told apart by code.
                /// </summary>
                public const ushort INCLINATIONMRAD = 26;
                public const ushort INCLINATIONSIN = 27;
                public const ushort INCLINATIONDEGREE = 28;
                public const ushort INCLINATIONTAN = 32;
                public const ushort INCLINATIONINVERSETAN = 33;
                public const ushort INCLINATIONMM2000 = 34;
                public const ushort SPIRALOMETRIC = 28;
            }

            /// <summary>
            /// Each entry's Value equals its position, 0 to 39, and carries a label and a default
            /// decimal count; lookups search by Value. The entries are shared static objects, so
            /// state stored in one, such as the alfa recorded by unit 34, affects every channel
            /// using it.
            /// </summary>
            public static CFG_SENSOR_UNIT[] UNITSV2 = {     new CFG_SENSOR_UNIT( 0, string.Empty, 0 ),

                                                            new CFG_SENSOR_UNIT( 1, "mV", 2 ),
                                                            new CFG_SENSOR_UNIT( 2, "Bar", 5 ),
                                                            new CFG_SENSOR_UNIT( 3, "mbar", 3 ),
                                                            new CFG_SENSOR_UNIT( 4, "atm", 5 ),         new CFG_SENSOR_UNIT( 5, "psi", 4 ),
                                                            new CFG_SENSOR_UNIT( 6, "Pa", 0 ),
                                                            new CFG_SENSOR_UNIT( 7, "kPa", 3 ),         new CFG_SENSOR_UNIT( 8, "MPa", 6 ),
                                                            new CFG_SENSOR_UNIT( 9, "mmH2O", 1 ),
                                                            new CFG_SENSOR_UNIT( 10, "mH2O", 4 ),       new CFG_SENSOR_UNIT( 11, "inH2O", 3 ),
                                                            new CFG_SENSOR_UNIT( 12, "ftH2O", 4 ),
                                                            new CFG_SENSOR_UNIT( 13, "mmHg", 3 ),       new CFG_SENSOR_UNIT( 14, "cmHg", 4 ),       new CFG_SENSOR_UNIT( 15, "inHg", 4 ),
                                                            new CFG_SENSOR_UNIT( 16, "Kg/cm2", 5 ),     new CFG_SENSOR_UNIT( 17, "Kg/m2", 1 ),      new CFG_SENSOR_UNIT( 18, "lb/in2", 4 ),     new CFG_SENSOR_UNIT( 19, "lb/ft2", 2 ),
                                                            new CFG_SENSOR_UNIT( 20, "N/cm2", 4 ),      new CFG_SENSOR_UNIT( 21, "N/m2", 0 ),       new CFG_SENSOR_UNIT( 22, "t/m2", 4 ),       new CFG_SENSOR_UNIT( 23, "t(UK)/ft2", 5 ),  new CFG_SENSOR_UNIT( 24, "t(USA)/ft2", 5 ),
                                                            new CFG_SENSOR_UNIT( 25, "°C", 1 ),

                                                            new CFG_SENSOR_UNIT( 26, "20kSinα", 2 ),
                                                            new CFG_SENSOR_UNIT( 27, "Sinα", 6 ),
                                                            new CFG_SENSOR_UNIT( 28, "°", 4 ),

                                                            new CFG_SENSOR_UNIT( 29, "%/RH", 1 ),
                                                            new CFG_SENSOR_UNIT( 30, "mV/V", 4 ),

                                                            new CFG_SENSOR_UNIT( 31, "mm", 4 ),
                                                            new CFG_SENSOR_UNIT( 32, "mm/m", 3 ),

                                                            new CFG_SENSOR_UNIT( 33, "inches/feet", 5 ),

                                                            new CFG_SENSOR_UNIT( 34, "kSinα", 6 ),
                                                            new CFG_SENSOR_UNIT( 35, "Volt", 1 ),
                                                            new CFG_SENSOR_UNIT( 36, "kN", 2 ),

                                                            new CFG_SENSOR_UNIT( 37, "uЄ",2 ),

                                                            new CFG_SENSOR_UNIT( 38, "inch", 5 ),

                                                            new CFG_SENSOR_UNIT( 39, "feet", 6 ),
                                                        };

            public class CFG_SENSOR_UNIT {
                public ushort Value;
                public String Label;
                private ushort decimals;
                private double alfa4Decimals;
                public ushort Decimals {
                    get {
                        // For unit 34, once FormatString has recorded an alfa, the count is max(0,
                        // 6 - floor(log10(alfa))). Alfa 20000 gives 6 - 4 = 2, and alfa 0.5 gives
                        // 6 - (-1) = 7. For any other unit, or before an alfa is recorded, the
                        // stored count is returned.
                        if (Value == Sensor.UNITS.INCLINATIONMM2000 && !double.IsNaN(alfa4Decimals)) {
                            int d = 0;
                            try {
                                d = (int)Math.Max(0, 6 - Math.Floor(Math.Log10(alfa4Decimals)));
                            }
                            catch (Exception) {
                            }
                            return (ushort)d;
                        }
                        else {
                            return decimals;
                        }
                    }
                    set {
                        decimals = value;
                    }
                }

                private void Init() {
                    Value = 0xFFFF;
                    Label = "Undefined";
                    alfa4Decimals = double.NaN;
                    Decimals = 0;
                }

                public CFG_SENSOR_UNIT() {
                    Init();
                }

                public CFG_SENSOR_UNIT(ushort Value, String Label, ushort Decimals) {
                    Init();
                    this.Value = Value;
                    this.Label = Label;
                    this.Decimals = Decimals;
                }

                /// <summary>
                /// Builds a .NET custom format: "###0." followed by one 0 per decimal, minus
                /// lessDecimal. For unit 34 the count comes from alfa, which is also remembered for
                /// later Decimals reads; other units use Decimals. Example: unit 25 with 1 decimal
                /// gives "###0.0".
                /// </summary>
                public string FormatString(double alfa = 20000, int lessDecimal = 0) {
                    string s = "###0.";
                    if (Value == Sensor.UNITS.INCLINATIONMM2000) {
                        alfa4Decimals = alfa;
                        int d = 0;
                        try {
                            d = (int)Math.Max(0, 6 - Math.Floor(Math.Log10(alfa)));
                        }
                        catch (Exception) {
                        }
                        // When lessDecimal is at least the count, no zeros are appended.
                        for (int c = 0; c < d - lessDecimal; c++) { s += "0"; }
                    }
                    else {
                        for (int c = 0; c < Decimals - lessDecimal; c++) { s += "0"; }
                    }
                    return s;
                }

                /// <summary>
                /// Prefixes "+" to finite non-negative values. Negative values get "-" from
                /// ToString, and NaN or infinity get no added sign. ToString uses the current
                /// culture, so the decimal separator follows it. Example: 21.46 as unit 25 gives
                /// "+21.5".
                /// </summary>
                public string Format(double v, double alfa = 20000, int lessDecimal = 0) {
                    string f = FormatString(alfa, lessDecimal);
                    string s = string.Empty;
                    if (!double.IsInfinity(v) && !Double.IsNaN(v)) {
                        if (v >= 0.0) { s = s + "+"; }
                    }
                    s += v.ToString(f);
                    return s;
                }

                public override string ToString() {
                    return Label;
                }
            }

            /// <summary>
            /// One of the probe's measurement slots. Index is the slot number, Unit and Amplitude
            /// come from the slot's registers, and each decoded reading overwrites Value and When.
            /// </summary>
            public class CHANNEL {
                private int index;
                private CFG_SENSOR_UNIT unit;
                private double amplitude;
                private DateTime when;
                private Double value;

                public int Index {
                    get { return index; }
                    set { index = value; }
                }
                public CFG_SENSOR_UNIT Unit {
                    get { return unit; }
                    set { unit = value; }
                }
                public double Amplitude {
                    get { return amplitude; }
                    set { amplitude = value; }
                }
                public DateTime When {
                    get { return when; }
                    set { when = value; }
                }
                public double Value {
                    set { this.value = value; }
                    get { return this.value; }
                }

                private void Init() {
                    index = -1;
                    unit = null;
                    amplitude = Double.NaN;
                    when = DateTime.MinValue;
                    value = Double.NaN;
                }

                public CHANNEL() {
                    Init();
                }

                /// <summary>
                /// Raw-byte form: the unit code comes from the two bytes at offset and the
                /// amplitude float from the next four. Each part is read only if the array is long
                /// enough; otherwise unit stays null or amplitude stays NaN.
                /// </summary>
                public CHANNEL(int index, byte[] data, int offset) {
                    Init();
                    this.index = index;
                    if (data != null) {
                        if (data.Length > (offset + 1)) {
                            UInt16 V = BitConverter.ToUInt16(data, offset + 0);
                            foreach (CFG_SENSOR_UNIT U in Sensor.UNITSV2) {
                                if (V == U.Value) {
                                    unit = U;
                                    break;
                                }
                            }
                        }
                        if (data.Length > (offset + 5)) {
                            // The 4-byte amplitude follows the 2-byte unit.
                            amplitude = BitConverter.ToSingle(data, offset + 2);
                        }
                    }
                }

                /// <summary>
                /// Register form: register offset holds the unit code, and registers offset+1 and
                /// offset+2 hold the amplitude float, offset+1 being the low half. Example: 0x0000
                /// and 0x3F80 give bytes 00 00 80 3F, which is 1.0. For the Sinα unit the amplitude
                /// is fixed at 1.
                /// </summary>
                public CHANNEL(int index, ushort[] data, int offset) {
                    Init();
                    this.index = index;
                    if (data != null) {
                        if (data.Length > (offset)) {
                            foreach (CFG_SENSOR_UNIT U in Sensor.UNITSV2) {
                                if (data[offset] == U.Value) {
                                    unit = U;
                                    break;
                                }
                            }
                        }

                        if (unit.Value == UNITS.INCLINATIONSIN) { // sinα
                            amplitude = 1;
                        }
                        else {
                            if (data.Length > (offset + 2)) {
                                byte[] hi = BitConverter.GetBytes(data[offset + 1]);
                                byte[] lo = BitConverter.GetBytes(data[offset + 2]);
                                byte[] flt = new byte[] { hi[0], hi[1], lo[0], lo[1] };
                                amplitude = BitConverter.ToSingle(flt, 0);
                            }
                        }
                    }
                }
            }

            private const UInt16 V2MODEADDRESS = 0x0200; // Warning: this is not a required register, present on V2x only - Warning: if absent consider LEGACY
            private const UInt16 V2MODELEGACY = 0x59C1;
            private const UInt16 V2MODENEW = 0x59C2;

            private const UInt16 LEGACYFLAGSADDRESS = 0x013F;
            private const UInt16 LEGACYAMPLITUDEADDRESS1 = 0x0140;
            private const UInt16 LEGACYAMPLITUDEADDRESS2 = 0x0141;
            private const UInt16 LEGACYUNITADDRESS = 0x013B;

            /// <summary>
            /// Register values by address. Setup stores the two identity registers and the channel
            /// block here.
            /// </summary>
            public SortedDictionary<UInt16, UInt16> holdingRegisters;

            public HardwareID Hardware;
            public SensorVersion Version;
            public string Serial;
            public DateTime Calibration;
            public double Supply;

            public List<CHANNEL> Channels;

            private double LastTemperature;
            private double LastHumidity;

            /// <summary>
            /// Combines the version as major * 10 + minor and compares it with 0x1E, which is 30.
            /// Version 3.0 gives 30 and qualifies; 2.9 gives 29 and does not.
            /// </summary>
            public bool V2Mode() {
                if (Version == null) {
                    return false;
                }
                return ((Version.Major * 10) + Version.Minor) >= 0x1E;
            }

            /// <summary>
            /// Only a V2-capable version whose cached register 0x0200 holds V2MODENEW counts as
            /// non-legacy. A missing cache, a missing register, or any other value, V2MODELEGACY
            /// included, means legacy.
            /// </summary>
            public bool LegacyMode {
                get {
                    if (!V2Mode()) { // too old
                        return true;
                    }                    
                    if (holdingRegisters == null) { return true; }
                    if (!holdingRegisters.ContainsKey(Sensor.V2MODEADDRESS)) { return true; }

                    if (holdingRegisters[Sensor.V2MODEADDRESS] != V2MODENEW) { return true; }

                    return false;
                }
            }

            /// <summary>
            /// Returns the list position of the n-th channel, counting from 0, whose unit label
            /// equals u; an empty u matches any unit. It returns -1 when there are fewer matches.
            /// Example: labels "°", "°C", "°" with u "°" and n 1 give 2. The result is a position
            /// in Channels, not CHANNEL.Index.
            /// </summary>
            public int GetChannel4Unit(String u, int n = 0) {
                if (Channels == null) { return -1; }

                int t = 0;
                for (int i = 0; i < Channels.Count; i++) {
                    if (u.Equals(string.Empty) || Channels[i].Unit.Label.Equals(u)) {
                        if (t == n) { return i; }
                        t++;
                    }
                }
                return -1;
            }

            /// <summary>
            /// Uses the same matching as GetChannel4Unit but returns that channel's last decoded
            /// Value. The result is NaN when no such channel exists or the channel has not been
            /// read yet.
            /// </summary>
            public double GetRead4Unit(String u, int n = 0) {
                if (Channels == null) { return double.NaN; }

                int t = 0;
                for (int i = 0; i < Channels.Count; i++) {
                    if (u.Equals(string.Empty) || Channels[i].Unit.Label.Equals(u)) {
                        if (t == n) { return Channels[i].Value; }
                        t++;
                    }
                }
                return Double.NaN;
            }

            /// <summary>
            /// Readings start as NaN and the lists and cache start empty, so an unread probe
            /// reports NaN rather than zero.
            /// </summary>
            private void Init() {
                holdingRegisters = new SortedDictionary<UInt16, UInt16>();
                Hardware = new HardwareID();
                Version = new SensorVersion();
                Serial = string.Empty;
                Calibration = new DateTime(1966, 8, 11);
                Channels = new List<CHANNEL>();
                LastTemperature = double.NaN;
                LastHumidity = double.NaN;
                Supply = double.NaN;
            }

            public Sensor() {
                Init();
            }

            /// <summary>
            /// The first channel with unit code 25 (°C) wins, and its live value is returned even
            /// while still NaN. Only when no such channel exists is the value set by Setup
            /// returned; the setter never touches channels.
            /// </summary>
            public double Temperature {
                get {
                    if (Channels == null) {
                        return double.NaN;
                    }
                    foreach (CHANNEL C in Channels) {
                        if (C.Unit.Value == 25) { // Celsius
                            return C.Value;
                        }
                    }
                    return LastTemperature;
                }
                set {
                    LastTemperature = value;
                }
            }

            /// <summary>
            /// Same rule with unit code 29: a humidity channel's live value takes precedence over
            /// the stored fallback.
            /// </summary>
            public double Humidity {
                get {
                    if (Channels == null) {
                        return double.NaN;
                    }
                    foreach (CHANNEL C in Channels) {
                        if (C.Unit.Value == 29) { // Humidity
                            return C.Value;
                        }
                    }
                    return LastHumidity;
                }
                set {
                    LastHumidity = value;
                }
            }
        }
    }
}
