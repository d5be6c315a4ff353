/*
 * Runs a modal page that creates or edits a site. The name and description entries are bound to a
 * working copy of the site passed in, and buttons attach or remove a photo and a position on that
 * copy. On OK the page either updates the original site or, for a new site, checks the name
 * case-insensitively against existing sites and then creates it. A location is looked up in the
 * background when the page opens and is applied only when the position button is pressed. Deleting
 * an existing site and creating a new one raise UpdateRequired before the modal closes.
 */
using System;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;


namespace Brain
{
    public partial class pageConfigureSitesEdit : ContentPage
    {
        /* Data */
        private Data.Site oldSite;
        /// <summary>
        /// Working copy that the bindings and buttons edit; oldSite keeps the argument and is null
        /// when creating.
        /// </summary>
        private Data.Site site;
        /// <summary>
        /// Path of the last photo picked, which is also copied into site.Image.
        /// </summary>
        private string image;
        /// <summary>
        /// Location found by GetCurrentLocation; null until that lookup succeeds.
        /// </summary>
        private Position position;

        /* Constructor */
        public pageConfigureSitesEdit()
        {
            // Sets only the defaults, with no working copy, bindings or button handlers.
            position = null;
            image = String.Empty;
            InitializeComponent();
        }

        public pageConfigureSitesEdit(Data.Site site)
        {
            position = null;
            image = String.Empty;
            InitializeComponent();
            // Delete is shown only when an existing site is being edited.
            this.btnDelete.IsVisible = site != null;

            if (CrossGeolocator.IsSupported)
            {
                if (!CrossGeolocator.Current.IsGeolocationAvailable)
                    DisplayAlert("Warning", "Location access is not active. If you want to record position please turn it on.", "Close");
                // GetCurrentLocation is async void and is not awaited, so the page opens while the
                // lookup runs. Pressing the position button before it finishes finds position null
                // and does nothing.
                this.GetCurrentLocation();
            }
            oldSite = site;
            // The name can be typed only for a new site, and it is the value that the duplicate
            // check in OnOkClicked compares.
            this.edtName.IsEnabled = oldSite == null;
            // Bindings target this new Data.Site built from the argument, and OnOkClicked passes
            // it to oldSite.Update.
            this.site = new Data.Site(site);
            this.edtName.SetBinding(Entry.TextProperty, new Binding() { Source = this.site, Path = "Name" }); ;
            this.edtDescription.SetBinding(Entry.TextProperty, new Binding() { Source = this.site, Path = "Description" }); ;
            this.btnPhoto.IsVisible = CrossMedia.Current.IsPickPhotoSupported;
            this.lPhotoPresent.IsVisible = this.site.ImageValid;
            this.btnPhoto.Clicked += async (sender, args) =>
            {
                // With a photo already set, the alert's first button removes it and returns, while
                // the second falls through to pick a replacement.
                if (this.site.ImageValid)
                {
                    TranslateExtension Traductor = new TranslateExtension();
                    bool result = await DisplayAlert(Traductor.MyGetString("msgInfo"), Traductor.MyGetString("btnImageAction"), Traductor.MyGetString("btnImageActionRemove"), Traductor.MyGetString("btnImageActionChange"));
                    if (result)
                    {
                        this.site.Image = String.Empty;
                        lPhotoPresent.IsVisible = false;
                        return;
                    }
                }

                // The plugin is initialized before support is checked again and before the picker
                // opens.
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsPickPhotoSupported)
                {
                    await DisplayAlert("Photos Not Supported", ":( Permission not granted to photos.", "OK");
                    return;
                }
                MediaFile file = await CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Medium,
                });

                // A null result leaves the current image and label unchanged.
                if (file != null)
                {
                    image = file.Path;
                    this.site.Image = image;
                    this.lPhotoPresent.IsVisible = true;
                }
            };

            this.lPositionPresent.IsVisible = this.site.PositionValid;
            this.btnPosition.Clicked += BtnPosition_Clicked;
        }


        /* Event-binding */
        async private void BtnPosition_Clicked(object sender, EventArgs e)
        {
            // This offers the same remove-or-change choice as the photo button. Remove clears both
            // coordinates to NaN and hides the label.
            if (site.PositionValid)
            {
                TranslateExtension Traductor = new TranslateExtension();
                bool result = await DisplayAlert(Traductor.MyGetString("msgInfo"), Traductor.MyGetString("btnPositionAction"), Traductor.MyGetString("btnPositionActionRemove"), Traductor.MyGetString("btnPositionActionChange"));
                if (result)
                {
                    site.Latitude = Double.NaN;
                    site.Longitude = Double.NaN;
                    lPositionPresent.IsVisible = false;
                    return;
                }
            }

            // This uses the location captured when the page opened, not a fresh fix.
            if (position != null)
            {
                site.Latitude = position.Latitude;
                site.Longitude = position.Longitude;
                this.lPositionPresent.IsVisible = site.PositionValid;
            }
        }

        async private void OnDeleteClicked(object sender, EventArgs e)
        {
            TranslateExtension Traductor = new TranslateExtension();
            bool response = await this.DisplayAlert(Traductor.MyGetString("msgWarning"), Traductor.MyGetString("msgDeleteSite"), Traductor.MyGetString("msgYes"), Traductor.MyGetString("msgNo"));
            if (response == false) return;
            // For a new site nothing is stored yet, so confirming only closes the page.
            if (this.oldSite != null)
            {
                oldSite.Delete();
                OnUpdateRequired();
            }
            await Navigation.PopModalAsync();
        }

        async private void OnCancelClicked(object sender, EventArgs e)
        {
            await Navigation.PopModalAsync();
        }

        async private void OnOkClicked(object sender, EventArgs e)
        {
            // A null or empty name is rejected before anything is saved.
            if (this.site.Name == null || this.site.Name.Equals(String.Empty))
            {
                TranslateExtension Traductor = new TranslateExtension();
                await this.DisplayAlert(Traductor.MyGetString("msgWarning"), Traductor.MyGetString("errNameNotValid"), Traductor.MyGetString("msgOk"));
                return;
            }
            if (oldSite != null)
            {
                // No duplicate check is needed because the name cannot be edited here, and
                // UpdateRequired is not raised on this path.
                this.oldSite.Update(this.site);
            }
            else
            {
                // Names are compared in upper case, so "Lab" and "LAB" count as duplicates.
                foreach (Data.Site site in Data.DataBase.Get().Sites)
                {
                    if (site.Name.ToUpper().Equals(this.site.Name.ToUpper()))
                    {
                        TranslateExtension Traductor = new TranslateExtension();
                        await this.DisplayAlert(Traductor.MyGetString("msgWarning"), Traductor.MyGetString("errDuplicatedName"), Traductor.MyGetString("msgOk"));
                        return;
                    }
                }
                this.site.Create();
                OnUpdateRequired();
            }
            await Navigation.PopModalAsync();
        }

        /* Methods */
        async private void GetCurrentLocation()
        {
            // Any exception is swallowed, which leaves position null or at whatever value was
            // already assigned.
            try
            {
                IGeolocator locator = CrossGeolocator.Current;
                // DesiredAccuracy is 1000 meters.
                locator.DesiredAccuracy = 1000;
                // The cheap last-known location is tried first. A fresh fix with a 20-second
                // timeout is requested only if this returns null and geolocation is both available
                // and enabled.
                position = await locator.GetLastKnownLocationAsync();

                if (position != null)
                    return;
                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                    return;

                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Raised with the page as sender so a listener can reload its site list.
        /// </summary>
        public delegate void UpdateRequiredEventHandler(object sender);
        public event UpdateRequiredEventHandler UpdateRequired;
        public void OnUpdateRequired()
        {
            if (UpdateRequired != null)
                UpdateRequired(this);
        }
    }
}
