/*
 * Edits a device's configuration and writes it back over Modbus on BLE. The device constructor
 * fills the form from a BrainDevice and converts stored values to what is shown. The Write handler
 * parses and checks every field, packs them into a 14-register array and writes it to unit 255 at
 * address 61946. It closes the page only after the reply passes its checks. The static Running
 * flag is shared by all instances: the device constructor sets it and leaving the page clears it.
 */
using Plugin.Settings;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class BrainWrite : ContentPage
	{
        public static bool Running = false;
        public BrainDevice device;
        
        public BrainWrite ()
		{
			InitializeComponent ();
            // This constructor fills no fields and leaves Running unchanged.
            device = null;
        }
        public BrainWrite(BrainDevice device)
        {
            this.device = device;
            InitializeComponent();
            Running = true;
            // The form fields exist only after InitializeComponent, so they are filled after it.
            // The year picker is indexed from 2018: a device year of 2020 selects index 2, and the
            // Write handler turns index 2 back into 2020.
            pSerialYear.SelectedIndex = device.Year - 2018;
            edtSerial.Text = device.Number.ToString();
            // Timeout is stored in seconds but shown in whole minutes, so 150 s shows as "2".
            edtTimeout.Text = (device.Timeout / 60).ToString();
            pBattery.SelectedIndex = (int)device.BatteryType;
            // Only as many level fields are filled as the device has levels, up to six.
            if (device.BatteryLevels.Length > 0) edtBatteryLevel1.Text = device.BatteryLevels[0].ToString();
            if (device.BatteryLevels.Length > 1) edtBatteryLevel2.Text = device.BatteryLevels[1].ToString();
            if (device.BatteryLevels.Length > 2) edtBatteryLevel3.Text = device.BatteryLevels[2].ToString();
            if (device.BatteryLevels.Length > 3) edtBatteryLevel4.Text = device.BatteryLevels[3].ToString();
            if (device.BatteryLevels.Length > 4) edtBatteryLevel5.Text = device.BatteryLevels[4].ToString();
            if (device.BatteryLevels.Length > 5) edtBatteryLevel6.Text = device.BatteryLevels[5].ToString();
        }
        protected override void OnDisappearing()
        {
            Running = false;
            base.OnDisappearing();
        }
        async private void bWrite_Clicked(object sender, EventArgs e)
        {
            ushort pID = 1;
            // Any field that fails to parse or is out of range makes the handler return silently,
            // and nothing is written.
            if (!ushort.TryParse(edtSerial.Text, out ushort pNumber)) return;
            if ((pNumber < 0) || (pNumber > 4095)) return;
            ushort pBatteryType = (byte)pBattery.SelectedIndex;
            if (!ushort.TryParse(edtTimeout.Text, out ushort pTimeout)) return;
            // The seconds must fit in the register: 1092 minutes (65520 s) is the most.
            if (pTimeout > ushort.MaxValue / 60) return;
            // For example, 30 minutes becomes 1800 seconds.
            pTimeout *= 60; //Minuten -> Sekunden
            if (!ushort.TryParse(edtBatteryLevel1.Text, out ushort pLevel1)) return;
            if (!ushort.TryParse(edtBatteryLevel2.Text, out ushort pLevel2)) return;
            if (!ushort.TryParse(edtBatteryLevel3.Text, out ushort pLevel3)) return;
            if (!ushort.TryParse(edtBatteryLevel4.Text, out ushort pLevel4)) return;
            if (!ushort.TryParse(edtBatteryLevel5.Text, out ushort pLevel5)) return;
            if (!ushort.TryParse(edtBatteryLevel6.Text, out ushort pLevel6)) return;
            ushort pZero = 0;
            int pYear = 2018 + pSerialYear.SelectedIndex;
            // The first register packs the version, with the major number in the high byte and the
            // minor in the low byte: version 1.2 gives 258.
            ushort[] cfg = new ushort[]
            {
                (ushort)((device.Version.Major << 8) + device.Version.Minor),
                pZero,
                pZero,
                pZero,
                pID,
                BrainDevice.EncodeName(pYear, pNumber),
                pTimeout,
                pBatteryType,
                pLevel1,
                pLevel2,
                pLevel3,
                pLevel4,
                pLevel5,
                pLevel6
            };
            //INIT MODBUS COMUNICATION
            ModbusOverBLE MBOBLE = new ModbusOverBLE(device, 3000);
            // The finally block disposes the connection on every exit, including the early returns
            // and any exception.
            try
            {
                //WRITING DATA
                ushort[] rData = await MBOBLE.WriteVirtualRegisters(255, 61946, cfg);
                // No reply, or a reply echoing different values, keeps the page open.
                if (rData == null) return;
                // A reply of the same length must echo every value. A differing value returns
                // before the page is popped.
                if (rData.Length == cfg.Length)
                {
                    for (int i = 0; i < rData.Length; i++)
                    {
                        if (rData[i] != cfg[i]) return;
                    }
                }
            } finally { if (MBOBLE != null) MBOBLE.Dispose();  }
            await Navigation.PopAsync();
        }
        private void pBattery_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Picks 1 and 2 map to rows 0 and 1 of BATTERY_LEVELS. Any other pick leaves the six
            // level fields as they are, so the user can type their own.
            switch (pBattery.SelectedIndex)
            {
                case 1: // Alkaline
                case 2: // NiMH
                    edtBatteryLevel1.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][0].ToString();
                    edtBatteryLevel2.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][1].ToString();
                    edtBatteryLevel3.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][2].ToString();
                    edtBatteryLevel4.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][3].ToString();
                    edtBatteryLevel5.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][4].ToString();
                    edtBatteryLevel6.Text = BrainDevice.BATTERY_LEVELS[pBattery.SelectedIndex - 1][5].ToString();
                    break;
            }
        }
    }
}
