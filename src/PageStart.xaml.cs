using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Brain.Helpers;
using Brain.Visual;
using static Brain.pageConnectListItem;

namespace Brain
{
    public partial class Start : ContentPage
    {
        private bool SettingsNoBrain = false;

        public Start()
        {
            InitializeComponent();
            Brain.Visual.Utilities.fixTitleBar(this);

#if DEBUG
            if (Device.RuntimePlatform == Device.iOS) this.Title = Settings.SystemBrainSw + "/" + DependencyService.Get<ISystem>().version();
#endif
        }

        private async void OnStartClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new Main());
        }

        private async void OnSynchClicked(object sender, EventArgs e)
        {
            await Navigation.PushAsync(new pageBackupRestore());
        }

        /**
         * OnSystemClicked
         * 
         * Test if Brain connessa
         */
        private async void OnSystemClicked(object sender, EventArgs e)
        {
            SettingsNoBrain = true;
            pageConnectList p = new pageConnectList(25u);
            p.DeviceConnected += P_DeviceConnected;
            await Navigation.PushAsync(p);
        }

        private async void P_DeviceConnected(object sender, DeviceConnectedEventArgs e)
        {
            SettingsNoBrain = false;
            BrainDevice dev = await BrainDevice.makeBrainDevice(e.Device);
            if( dev != null)
            {
                PageSystem ps = new PageSystem(dev, true);
                PageSystem.running = false;             // necessario per far uscire pageSystem, altrimenti for fissasi
                ps.Disappearing += Ps_Disappearing;
                await Navigation.PushAsync(ps);

            }
            else
            {
                await DisplayAlert(new TranslateExtension().MyGetString("msgError"), new TranslateExtension().MyGetString("msgBrainConnectError"), new TranslateExtension().MyGetString("msgOk"));
                await Navigation.PopToRootAsync();
            }
        }

        private void Ps_Disappearing(object sender, EventArgs e)
        {
            if (!BrainWrite.Running)
            {
                BrainDevice.disconnectBrainDevice(((PageSystem)sender).device);
                Navigation.PopToRootAsync();
            }
        }

        protected override async void OnAppearing()
        {
            if(SettingsNoBrain == true)
            {
                SettingsNoBrain = false;
                PageSystem ps = new PageSystem(null,true);
                await Navigation.PushAsync(ps);
            }
            else base.OnAppearing();
        }

        private void Bw_Disappearing(object sender, EventArgs e)
        {
            BrainDevice.disconnectBrainDevice(((BrainWrite)sender).device);
            Navigation.PopToRootAsync();
        }

        private void OnManualsClicked(object sender, EventArgs e)
        {
            string url = "https://www.vendor.example/products/inclinometers-and-tiltmeters/item/b-r-a-in-mems-inclinometer-system.html";
            switch (Settings.Language)
            {
                case Settings.LANGUAGE.ITALIAN:
                    url = "https://www.vendor.example/it/prodotti/inclinometri-e-tiltmetri/item/B.R.A.IN%20-%20Sistema%20inclinometrico%20digitale%20MEMS.html";
                    break;
            }
#pragma warning disable CS0618 // Il tipo o il membro è obsoleto
            Device.OpenUri(new Uri(url));
#pragma warning restore CS0618 // Il tipo o il membro è obsoleto
        }
    }
}
