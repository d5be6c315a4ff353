/*
 * Carries Modbus-style register requests over a BLE device. SendData splits a request into strips
 * of at most 18 bytes, each tagged with an exchange id and a sequence byte, and writes them
 * through the device one after another. Replies arrive through the device's Notify event, where
 * Device_Notify keeps only strips with the current id. Each request method sends, then polls
 * ReceiveData until the strips form a complete reply or the timeout passes, and decodes the
 * payload into 16-bit values. SetDevice must run before any request, because both sending and
 * receiving go through the device it subscribes to.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Brain
{
    public class ModbusOverBLE : IDisposable
    {
        BrainDevice device;

        /// <summary>
        /// Exchange id written into the first byte of every strip; reply strips whose first byte
        /// differs are ignored. As a byte it wraps from 255 back to 0.
        /// </summary>
        byte id;

        /// <summary>
        /// Set in the sequence byte of the final strip of a message; the low seven bits hold the
        /// strip's index.
        /// </summary>
        const byte LASTTRIP_BIT = 0X80;

        /// <summary>
        /// Reply strips of the current exchange, keyed by their sequence byte with the last-strip
        /// flag still set, so the flagged strip sorts after its lower-numbered siblings. Null until
        /// the first notification after a send.
        /// </summary>
        SortedDictionary<byte, byte[]> receivedStrips;

        const byte READ_VIRTUAL_REGISTER_FUNCION_CODE = 0x70;
        const byte WRITE_VIRTUAL_REGISTER_FUNCION_CODE = 0x71;

        const byte READ_HOLDING_REGISTER_FUNCION_CODE = 0x03;
        const byte READ_INPUT_REGISTER_FUNCION_CODE = 0x04;

        /// <summary>
        /// Milliseconds each request method keeps polling for a complete reply before returning
        /// null.
        /// </summary>
        int timeout;

        #region Initialization
        void Init()
        {
            device = null;

            // Starting at 0 means the first exchange is sent with id 1.
            id = 0;

            timeout = 2000;
        }

        public ModbusOverBLE()
        {
            Init();
        }

        public void SetDevice(BrainDevice device)
        {
            // Unhooks the previous device first so its notifications no longer feed reply strips;
            // a null argument fails at the subscription below.
            if (this.device != null)
                this.device.Notify -= new BrainDevice.NotifyHandler(Device_Notify);

            this.device = device;

            this.device.Notify += new BrainDevice.NotifyHandler(Device_Notify);
        }

        public void SetTimeout(int timeout)
        {
            this.timeout = timeout;
        }

        public ModbusOverBLE(BrainDevice device)
        {
            Init();
            SetDevice(device);
        }

        public ModbusOverBLE(BrainDevice device, int timeout)
        {
            Init();
            SetDevice(device);
            SetTimeout(timeout);
        }
        #endregion // Initialization

        async Task<bool> SendStrip(byte[] strip)
        {
            return await device.WriteModbus(strip);
        }

        /// <summary>
        /// Returns false without sending for null or empty data; otherwise reports whether every
        /// strip write succeeded.
        /// </summary>
        async Task<bool> SendData(byte[] data)
        {
            if ((data == null) || (data.Length == 0))
                return false;

            id++; // create new sequence

            // Drops any reply strips from the previous exchange once the new id is issued, so a
            // late strip of that exchange cannot land in the fresh buffer.
            receivedStrips = null;

            List<List<byte>> strips = new List<List<byte>>();

            List<byte> strip = null;

            byte seq = 0;

            // Each strip holds the id, its sequence byte and up to 16 data bytes. Example: 20
            // bytes of data give an 18-byte strip with sequence 0 and a 6-byte strip with sequence
            // 1, which the last-strip flag turns into 0x81.
            for (int i = 0; i < data.Length; i++)
            {
                if (strip == null)
                {
                    strip = new List<byte>();

                    strip.Add(id);
                    strip.Add(seq++);
                }

                strip.Add(data[i]);

                if (strip.Count >= 18)
                {
                    strips.Add(strip);
                    strip = null;
                }
            }

            if (strip != null)
                strips.Add(strip);

            // set Last Strip bit

            strips[strips.Count - 1][1] = (byte)(strips[strips.Count - 1][1] | LASTTRIP_BIT);

            // send strips

            bool success = true;

            // Strips go out in order, and sending stops at the first failed write, so no strip
            // after a gap reaches the device.
            for (int i = 0; i < strips.Count; i++)
            {
                success = success && await SendStrip(strips[i].ToArray());

                if (!success)
                    break;
            }

            return success;
        }

        /// <summary>
        /// Stores a notification only when it comes on the Modbus response characteristic, has more
        /// than the two header bytes and carries the current id; a repeated sequence byte replaces
        /// the earlier strip.
        /// </summary>
        private void Device_Notify(object sender, BrainDevice.NotifyEventArgs e)
        {
            if (e.Characteristic == BrainDevice.BRAIN_UUID_MODBUS_RESPONSE_CHAR)
            {
                if (receivedStrips == null)
                    receivedStrips = new SortedDictionary<byte, byte[]>();

                if ((e.Data != null) && (e.Data.Length > 2) && (e.Data[0] == id))
                {
                    if (receivedStrips.ContainsKey(e.Data[1]))
                        receivedStrips[e.Data[1]] = e.Data;
                    else
                        receivedStrips.Add(e.Data[1], e.Data);
                }
            }
        }

        /// <summary>
        /// Returns null until a flagged last strip is present and the keys, in order, run 0, 1, 2
        /// and so on without a gap; then it joins the payloads without their two header bytes.
        /// Example: keys 0, 1 and 0x82 pass, while 0 and 0x82 fail at the second key.
        /// </summary>
        async Task<byte[]> ReceiveData()
        {
            try
            {
                await Task.Yield();

                if ((receivedStrips == null) || (receivedStrips.Count == 0))
                    return null;

                bool hasLastStrip = false;

                foreach (var kvp in receivedStrips)
                    if ((kvp.Key & LASTTRIP_BIT) != 0)
                    {
                        hasLastStrip = true;
                        break;
                    }

                if (!hasLastStrip)
                    return null;

                int seq = 0;

                List<byte> data = new List<byte>();

                foreach (var kvp in receivedStrips)
                {
                    if ((kvp.Key & ~LASTTRIP_BIT) != seq++)
                        return null;

                    for (int i = 2; i < kvp.Value.Length; i++)
                        data.Add(kvp.Value[i]);
                }

                return data.ToArray();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The request frame is slave address, function code, start address and count, with each
        /// 16-bit value sent high byte first.
        /// </summary>
        public async Task<ushort[]> ReadVirtualRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] buffer = { slaveAddress, READ_VIRTUAL_REGISTER_FUNCION_CODE, 
                (byte)((startAddress & 0xFF00) >> 8), (byte)(startAddress & 0xFF),
                (byte)((numberOfPoints & 0xFF00) >> 8), (byte)(numberOfPoints & 0xFF)};

            bool sent = await SendData(buffer);

            if (!sent) return null;

            DateTime start = DateTime.Now;

            // Polls ReceiveData repeatedly; the first complete reply ends the wait, whether it
            // decodes or not.
            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                buffer = await ReceiveData();

                if (buffer != null)
                {
                    // A valid reply is slave address, function code, byte count and two bytes per
                    // register. For 2 registers it must be 7 bytes long with a byte count of 4.
                    // The slave address byte is not checked.
                    if ((buffer.Length != 3 + 2 * numberOfPoints) || buffer[1] != READ_VIRTUAL_REGISTER_FUNCION_CODE
                        || buffer[2] != numberOfPoints * 2)
                        return null;

                    ushort[] Values = new ushort[numberOfPoints];

                    int j = 0;
                    // Registers in the reply are high byte first.
                    for (int i = 3; i < buffer.Length; i += 2)
                        Values[j++] = (ushort)((buffer[i] << 8) + buffer[i + 1]);

                    return Values;
                }
            }

            return null;
        }

        /// <summary>
        /// Each written value goes out low byte first, while the start address and count stay high
        /// byte first. Returns the values the reply echoes, decoded low byte first, or null on a
        /// failed send, a malformed reply or a timeout.
        /// </summary>
        public async Task<ushort[]> WriteVirtualRegisters(byte slaveAddress, ushort startAddress, ushort[] Points)
        {
            List<byte> buffer = new List<byte>();

            buffer.Add(slaveAddress);
            buffer.Add(WRITE_VIRTUAL_REGISTER_FUNCION_CODE);
            buffer.Add((byte)((startAddress & 0xFF00) >> 8));
            buffer.Add((byte)(startAddress & 0xFF));
            buffer.Add((byte)((Points.Length & 0xFF00) >> 8));
            buffer.Add((byte)(Points.Length & 0xFF));

            foreach (var p in Points)
            {
                buffer.Add((byte)(p & 0xFF));
                buffer.Add((byte)((p & 0xFF00) >> 8));
            }

            bool sent = await SendData(buffer.ToArray());

            if (!sent) return null;

            DateTime start = DateTime.Now;

            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                var data = await ReceiveData();

                if (data != null)
                {
                    if ((data.Length != 3 + 2 * Points.Length) || data[1] != WRITE_VIRTUAL_REGISTER_FUNCION_CODE
                        || data[2] != Points.Length * 2)
                        return null;

                    ushort[] Values = new ushort[Points.Length];

                    int j = 0;

                    for (int i = 3; i < data.Length; i += 2)
                        Values[j++] = (ushort)((data[i + 1] << 8) + data[i]);

                    return Values;
                }
            }

            return null;
        }

        /// <summary>
        /// Sends the same frame as WriteVirtualRegisters but returns once all strips are written,
        /// without reading any reply.
        /// </summary>
        public async Task<bool> WriteVirtualRegistersNoResponse(byte slaveAddress, ushort startAddress, ushort[] Points)
        {
            List<byte> buffer = new List<byte>();

            buffer.Add(slaveAddress);
            buffer.Add(WRITE_VIRTUAL_REGISTER_FUNCION_CODE);
            buffer.Add((byte)((startAddress & 0xFF00) >> 8));
            buffer.Add((byte)(startAddress & 0xFF));
            buffer.Add((byte)((Points.Length & 0xFF00) >> 8));
            buffer.Add((byte)(Points.Length & 0xFF));

            foreach (var p in Points)
            {
                buffer.Add((byte)(p & 0xFF));
                buffer.Add((byte)((p & 0xFF00) >> 8));
            }

            bool sent = await SendData(buffer.ToArray());

            if (!sent) return false;

            return true;
        }

        /// <summary>
        /// Same flow and reply checks as ReadVirtualRegisters, with function code 0x03.
        /// </summary>
        public async Task<ushort[]> ReadHoldingRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] buffer = { slaveAddress, READ_HOLDING_REGISTER_FUNCION_CODE, 
                (byte)((startAddress & 0xFF00) >> 8), (byte)(startAddress & 0xFF),
                (byte)((numberOfPoints & 0xFF00) >> 8), (byte)(numberOfPoints & 0xFF)};

            bool sent = await SendData(buffer);

            if (!sent) return null;

            DateTime start = DateTime.Now;

            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                buffer = await ReceiveData();

                if (buffer != null)
                {
                    if ((buffer.Length != 3 + 2 * numberOfPoints) || buffer[1] != READ_HOLDING_REGISTER_FUNCION_CODE
                        || buffer[2] != numberOfPoints * 2)
                        return null;

                    ushort[] Values = new ushort[numberOfPoints];

                    int j = 0;
                    for (int i = 3; i < buffer.Length; i += 2)
                        Values[j++] = (ushort)((buffer[i] << 8) + buffer[i + 1]);

                    return Values;
                }
            }

            return null;
        }

        /// <summary>
        /// Same flow as ReadHoldingRegisters, with function code 0x04.
        /// </summary>
        public async Task<ushort[]> ReadInputRegisters(byte slaveAddress, ushort startAddress, ushort numberOfPoints)
        {
            byte[] buffer = { slaveAddress, READ_INPUT_REGISTER_FUNCION_CODE,
                (byte)((startAddress & 0xFF00) >> 8), (byte)(startAddress & 0xFF),
                (byte)((numberOfPoints & 0xFF00) >> 8), (byte)(numberOfPoints & 0xFF)};

            bool sent = await SendData(buffer);

            if (!sent) return null;

            DateTime start = DateTime.Now;

            while ((DateTime.Now - start).TotalMilliseconds < timeout)
            {
                buffer = await ReceiveData();

                if (buffer != null)
                {
                    if ((buffer.Length != 3 + 2 * numberOfPoints) || buffer[1] != READ_INPUT_REGISTER_FUNCION_CODE
                        || buffer[2] != numberOfPoints * 2)
                        return null;

                    ushort[] Values = new ushort[numberOfPoints];

                    int j = 0;
                    for (int i = 3; i < buffer.Length; i += 2)
                        Values[j++] = (ushort)((buffer[i] << 8) + buffer[i + 1]);

                    return Values;
                }
            }

            return null;
        }

        /// <summary>
        /// Joins two registers into a float by taking the bytes of R1 and then R2, each in host
        /// byte order, and reading them back in that order. On a little-endian host R1 supplies the
        /// low 16 bits.
        /// </summary>
        public static float ToSingle(ushort R1, ushort R2)
        {
            byte[] R1B = BitConverter.GetBytes(R1);
            byte[] R2B = BitConverter.GetBytes(R2);

            byte[] FB = { R1B[0], R1B[1], R2B[0], R2B[1] };

            return BitConverter.ToSingle(FB, 0);
        }

        #region IDisposable Support
        private bool disposedValue = false;

        /// <summary>
        /// Only the first call detaches the handler; a new delegate for the same method and
        /// instance removes the one added in SetDevice.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (device != null)
                        device.Notify -= new BrainDevice.NotifyHandler(Device_Notify);
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
        }
        #endregion
    }
} 
