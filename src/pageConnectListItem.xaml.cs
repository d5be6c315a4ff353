/*
 * One row in the device list for one BLE advertisement, showing its name, or its address when the
 * name is empty, in green when paired and red otherwise. A tap either raises DeviceNotPaired for
 * an unpaired device on platforms other than iOS, or swaps the row for a connecting message, stops
 * scanning and raises DeviceConnected with the device from ConnectAsync. matches lets the list
 * find an existing row by address.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using zalnotec.BLE;
using zalnotec.Debug;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageConnectListItem : ContentView
	{
		BLE ble;
		Advertisement adv;

		#region Event handling
		public class DeviceConnectedEventArgs : EventArgs
		{
			private zalnotec.BLE.Device device;
			public DeviceConnectedEventArgs(zalnotec.BLE.Device device)
			{
				this.device = device;
			}
			public zalnotec.BLE.Device Device
			{
				get
				{
					return device;
				}
			}
		}
		public delegate void DeviceConnectedHandler(object sender, DeviceConnectedEventArgs e);
		public event DeviceConnectedHandler DeviceConnected;

		protected virtual void OnDeviceConnected(DeviceConnectedEventArgs e)
		{
			if (DeviceConnected != null)
			{
				DeviceConnected(this, e);
			}
		}
		/// <summary>
		/// Carries the label shown for the device: its name, or its address when the name is empty.
		/// </summary>
		public class DeviceNotPairedEventArgs : EventArgs
		{
			private string name;
			public DeviceNotPairedEventArgs(string name)
			{
				this.name = name;
			}
			public string Name
			{
				get
				{
					return name;
				}
			}
		}
		public delegate void DeviceNotPairedHandler(object sender, DeviceNotPairedEventArgs e);
		public event DeviceNotPairedHandler DeviceNotPaired;
		protected virtual void OnDeviceNotPaired(DeviceNotPairedEventArgs e)
		{
			if (DeviceNotPaired != null)
			{
				DeviceNotPaired(this, e);
			}
		}
		#endregion


		public pageConnectListItem(BLE ble, Advertisement adv)
		{
			InitializeComponent();
			this.ble = ble;
			// update stores the advertisement that OnTapped and matches use later.
			update(adv);
		}
		public void update(Advertisement adv)
		{
			// A null advertisement leaves the row text, colour and stored advertisement unchanged.
			if (adv == null) return;
			unitId.Text = adv.deviceName.Equals(string.Empty) ? adv.deviceAddress : adv.deviceName;
			unitId.TextColor = ble.IsDevicePaired(adv) ? Color.Green : Color.Red;
			this.adv = adv;
		}

		private async void OnTapped(object sender, EventArgs e)
		{
			// iOS skips the pairing check, so there an unpaired device goes straight to
			// connecting.
			if (!ble.IsDevicePaired(adv) && Xamarin.Forms.Device.RuntimePlatform != Xamarin.Forms.Device.iOS)
			{
				OnDeviceNotPaired(new DeviceNotPairedEventArgs(adv.deviceName.Equals(string.Empty) ? adv.deviceAddress : adv.deviceName));
				return;
			}
			Grid g = gItemGrid;
			g.Children.Clear();
			TranslateExtension ext = new TranslateExtension();
			string connectmsg = ext.MyGetString("msgConnecting");
			// The message spans columns 0 to 2 of the first row, replacing the cleared children.
			g.Children.Add(new Label()
			{
				Text = connectmsg,
				FontSize = Xamarin.Forms.Device.GetNamedSize(NamedSize.Large, typeof(Label)),
				HorizontalOptions = LayoutOptions.Center
			}, 0, 3, 0, 1);
			// Disabling the grid blocks further taps while the connection is pending.
			g.IsEnabled = false;
			// Scanning stops before connecting; the list page restarts it only in its OnAppearing.
			ble.StopListening();
			zalnotec.BLE.Device d = await ble.ConnectAsync(adv);
			OnDeviceConnected(new DeviceConnectedEventArgs(d));
		}
		public bool matches(Advertisement adv)
		{
			// Rows compare by device address; a null advertisement or address on either side
			// counts as no match.
			return (adv != null && adv.deviceAddress != null && this.adv != null && adv.deviceAddress.Equals(this.adv.deviceAddress));
		}
    }
}
