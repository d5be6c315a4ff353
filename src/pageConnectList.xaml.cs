/*
 * Scans for BLE advertisements while visible and shows one row per device whose name starts with
 * BRAIN, ignoring case. A row's connection is re-raised through this page's own DeviceConnected
 * event. Listening starts in OnAppearing and stops in OnDisappearing, and each list change runs on
 * the main thread. An optional timeout in seconds shows an mm:ss countdown and pops the page when
 * it runs out; the default, uint.MaxValue, means no timeout.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using zalnotec.BLE;
using zalnotec.Debug;
using System.Threading;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class pageConnectList : ContentPage
	{
		private BLE ble;
		private uint timeout;
		/// <summary>
		/// Set while a tick runs so that an overlapping tick returns at once and keeps the timer
		/// running.
		/// </summary>
		private bool servingTimer = false;
		/// <summary>
		/// Reset by Timer on every OnAppearing, so coming back to the page restarts the countdown
		/// from the full timeout.
		/// </summary>
		private DateTime startTimer;

		#region Event handling
		public void BleHandler(Advertisement adv)
		{
			// Advertisements without a name, or whose name does not start with BRAIN, are dropped
			// before touching the UI.
			if (adv.deviceName == null || !adv.deviceName.ToUpper().StartsWith("BRAIN")) return;
			Xamarin.Forms.Device.BeginInvokeOnMainThread(() =>
			{
				pageConnectListItem viToUpdate = null;
				// Rows are matched by device address, so repeated advertisements from one device
				// refresh its row instead of adding another.
				foreach (View i in stackDevices.Children)
				{
					if (((pageConnectListItem)i).matches(adv))
					{
						viToUpdate = (pageConnectListItem)i;
						break;
					}
				}
				if (viToUpdate == null)
				{
					viToUpdate = new pageConnectListItem(ble, adv);
					viToUpdate.DeviceConnected += Vi_DeviceConnected;
					viToUpdate.DeviceNotPaired += Vi_DeviceNotPaired;
					stackDevices.Children.Add(viToUpdate);
					// The first row hides the scan message and the countdown label and shows the
					// list; with lTimeout hidden, the timer stops at its next tick.
					if (lScanMessage.IsVisible) lScanMessage.IsVisible = false;
					if (lTimeout.IsVisible) lTimeout.IsVisible = false;
					if (!svList.IsVisible) svList.IsVisible = true;
				}
				viToUpdate.update(adv);
			});
		}

		private async void Vi_DeviceNotPaired(object sender, pageConnectListItem.DeviceNotPairedEventArgs e)
		{
			TranslateExtension ext = new TranslateExtension();
			await DisplayAlert(ext.MyGetString("msgWarning"), ext.MyGetString("msgNotPaired"), ext.MyGetString("msgOk"));
		}

		public delegate void DeviceConnectedHandler(object sender, pageConnectListItem.DeviceConnectedEventArgs e);
		public event DeviceConnectedHandler DeviceConnected;
		protected virtual void OnDeviceConnected(pageConnectListItem.DeviceConnectedEventArgs e)
		{
			if (DeviceConnected != null)
			{
				DeviceConnected(this, e);
			}
		}
		private async void Vi_DeviceConnected(object sender, pageConnectListItem.DeviceConnectedEventArgs e)
		{
			OnDeviceConnected(e);
		}
		#endregion

		public pageConnectList(uint timeout = uint.MaxValue)
		{
			this.timeout = timeout;
			InitializeComponent();

			Brain.Visual.Utilities.fixTitleBar(this);

			// reset device list
			stackDevices.Children.Clear();

			// Initialize BLE library
			ble = BLE.ble();
			ble.setDiagnosticVerbosity(Verbosity.Info);

			// update device list
			ble.UpdatePairedDevices();
			if (timeout != uint.MaxValue)
			{
				// Example: a timeout of 125 gives 125/60 = 2 and 125%60 = 5, shown as 02:05.
				string txtTimeout = (timeout / 60).ToString("00") + ":" + (timeout % 60).ToString("00");
				if (!lTimeout.Text.Equals(txtTimeout))
				{
					lTimeout.Text = txtTimeout;
				}
			}
			lTimeout.IsVisible = (timeout != uint.MaxValue);
		}
		private void Timer()
		{
			// Without a timeout no timer is started.
			if (timeout == uint.MaxValue) return;
			startTimer = DateTime.Now;
			Xamarin.Forms.Device.StartTimer(TimeSpan.FromSeconds(1), () =>
			{
				// wait until previous timermessage is executed
				if (servingTimer) return true;
				// stop timer if label is hidden
				if (!lTimeout.IsVisible) return false;
				// serve timer
				try
				{
					servingTimer = true;
					TimeSpan elapsed = DateTime.Now - startTimer;
					// Example: a timeout of 30 and 31.4 s elapsed give 30 - 31 = -1, so the page
					// pops; at exactly 30 s the label shows 00:00.
					int secondsleft = (int)timeout - (int)elapsed.TotalSeconds;
					if (secondsleft < 0)
					{
						Navigation.PopAsync();
						// Returning false ends the repeating timer after the pop.
						return false;
					}
					string txtTimeout = (secondsleft / 60).ToString("00") + ":" + (secondsleft % 60).ToString("00");
					if (!lTimeout.Text.Equals(txtTimeout))
					{
						lTimeout.Text = txtTimeout;
					}
					return true;
				}
				finally
				{
					servingTimer = false;
				}
			});
		}
		protected override void OnAppearing()
		{
			// check GPS status
			try
			{
				Plugin.Geolocator.Abstractions.IGeolocator locator = Plugin.Geolocator.CrossGeolocator.Current;
				// Warns when location is unavailable or switched off; an exception from the plugin
				// leaves the warning as it was.
				lNoLocationWarning.IsVisible =
					!locator.IsGeolocationAvailable ||
					!locator.IsGeolocationEnabled;
			}
			catch(Exception ex)
			{
			}

			// start listening to devices
			ble.StartListening(BleHandler);
			// timer serving
			Timer();
		}

		protected override void OnDisappearing()
		{
			ble.StopListening();
		}
	}
}
