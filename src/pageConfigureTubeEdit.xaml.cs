/*
 * Edits an existing tube for a site, or creates a new one, on a modal page. The constructor copies
 * the given tube, binds the form's entries and pickers to that copy, and decodes its Run code into
 * the test-type and run pickers. OK validates the copy and re-encodes Run. It then either updates
 * the original or checks for a duplicate name and creates a new record. A device position is
 * looked up in the background when the page opens, but it is stored on the tube only when the
 * position button is pressed. Edited listeners are told after a save or delete, and then the page
 * closes itself.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Plugin.Geolocator;
using Plugin.Geolocator.Abstractions;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Brain.Data;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageConfigureTubeEdit : ContentPage
    {
        /// <summary>
        /// Site the tube belongs to. Its Name is written into a newly created tube, and its tubes
        /// are scanned for duplicate names.
        /// </summary>
        Site site;
        /// <summary>
        /// Tube passed in by the caller, or null when creating. It changes only through Update or
        /// Delete, after the user confirms.
        /// </summary>
        Tube2 oldTube;
        /// <summary>
        /// Working copy the form binds to, so edits reach oldTube only when OK is pressed.
        /// </summary>
        Tube2 tube;

        /// <summary>
        /// Path of the last picked photo, also copied into tube.Image.
        /// </summary>
        string image;
        /// <summary>
        /// Position cached by GetCurrentLocation. It stays null until that background lookup finds
        /// one.
        /// </summary>
        Position position;

        /// <summary>
        /// Lookup for localized strings, created in Init and used for the unit labels and TRex run
        /// items.
        /// </summary>
        TranslateExtension te;

        public event TubeEditedHandler Edited;
        protected virtual void OnTubeEdited(TubeEditedEventArgs e)
        {
            if (Edited != null)
                Edited?.Invoke(this, e);
        }


        /// <summary>
        /// Runs unawaited from the constructor. It tries the last known location first and asks for
        /// a fresh fix only when none is cached and geolocation is available and enabled; that
        /// request has a 20-second timeout and asks for heading. Any exception is swallowed, so a
        /// failure just leaves position null, and the position button then does nothing.
        /// </summary>
        async void GetCurrentLocation()
        {
            try
            {
                var locator = CrossGeolocator.Current;
                locator.DesiredAccuracy = 1000;

                position = await locator.GetLastKnownLocationAsync();

                if (position != null)
                    return;

                if (!locator.IsGeolocationAvailable || !locator.IsGeolocationEnabled)
                    return;
                position = await locator.GetPositionAsync(TimeSpan.FromSeconds(20), null, true);
            }
            catch (Exception ex)
            {
                ex.ToString();
            }
        }

        /// <summary>
        /// Appends the unit name to both length labels: unit index 0 reads as metres, and any other
        /// index reads as feet.
        /// </summary>
        void UpdateUnitLabels()
        {
            string unit = String.Empty;

            int pos = pUnit.SelectedIndex;
            if (pos == 0)
                unit = te.MyGetString("pMeters");
            else
                unit = te.MyGetString("pFeet");

            lTubeLength.Text = te.MyGetString("hintTubeLength") + " (" + unit + ")";
            lStepLength.Text = te.MyGetString("hintStepLength") + " (" + unit + ")";
        }

        /// <summary>
        /// Shared by both constructors. It clears the cached position and photo path and creates
        /// the string lookup.
        /// </summary>
        void Init()
        {
            position = null;
            image = String.Empty;

            te = new TranslateExtension();

        }

        public pageConfigureTubeEdit()
        {
            InitializeComponent();
            
            Init();

        }

        /// <summary>
        /// A null tube opens the page for a new tube, so the delete button is hidden and the name
        /// stays editable. An existing tube's name is locked, because duplicate names are checked
        /// only when creating.
        /// </summary>
        public pageConfigureTubeEdit(Site site, Tube2 tube)
        {
            InitializeComponent();

            Init();

            lblSite.Text = lblSite.Text + ":" + site.Name;
            btnDelete.IsVisible = tube != null;

            // The alert is not awaited, so the location lookup starts while the warning is still
            // showing.
            if (CrossGeolocator.IsSupported)
            {
                if (!CrossGeolocator.Current.IsGeolocationAvailable)
                    DisplayAlert("Warning", "Location access is not active. If you want to record position please turn it on.", "Close");
                GetCurrentLocation();
            }

            this.site = site;
            oldTube = tube;
            edtName.IsEnabled = (oldTube == null);
            // The bindings below target this copy, not the caller's tube.
            this.tube = new Tube2(tube);
            edtName.SetBinding(Entry.TextProperty, new Binding() { Source = this.tube, Path = "Name" });
            edtDescription.SetBinding(Entry.TextProperty, new Binding() { Source = this.tube, Path = "Description" });
            pType.SetBinding(Picker.SelectedIndexProperty, new Binding() { Source = this.tube, Path = "Type" });
            pUnit.SetBinding(Picker.SelectedIndexProperty, new Binding() { Source = this.tube, Path = "Unit" });
            edtLength.SetBinding(Entry.TextProperty, new Binding() { Source = this.tube, Path = "Length" });
            edtStepLength.SetBinding(Entry.TextProperty, new Binding() { Source = this.tube, Path = "StepLength" });
            edtAzimuth.SetBinding(Entry.TextProperty, new Binding() { Source = this.tube, Path = "Azimuth" });

            // Run packs test type and run into one code: 0 to 2 are inclinometric runs whose value
            // is the run index, 3 is spiral, and 4 or 5 are TRex. Any other value leaves the
            // test-type picker unchanged.
            switch (this.tube.Run)
            {
                case 0:
                case 1:
                case 2:
                    pTestType.SelectedIndex = 0;
                    pRun.SelectedIndex = this.tube.Run;
                    break;
                case 3:
                    pTestType.SelectedIndex = 1;
                    break;
                case 4:
                case 5:
                    pTestType.SelectedIndex = 2;
                    break;
                default:
                    break;
            }

            // Called directly with null arguments to fill the run picker for the bound tube type.
            // For vertical inclinometric tubes it selects tube.Run again once the items exist.
            pType_SelectedIndexChanged(null, null);

            btnPhoto.IsVisible = CrossMedia.Current.IsPickPhotoSupported;
            lPhotoPresent.IsVisible = this.tube.ImageValid;
            btnPhoto.Clicked += async (sender, args) =>
            {
                // When a photo is already set, the first button removes it and the second falls
                // through to picking a replacement.
                if (this.tube.ImageValid)
                {
                    TranslateExtension te = new TranslateExtension();
                    bool answer = await DisplayAlert(te.MyGetString("msgInfo"),
                                                     te.MyGetString("btnImageAction"),
                                                     te.MyGetString("btnImageActionRemove"),
                                                     te.MyGetString("btnImageActionChange"));
                    if (answer)
                    {
                        this.tube.Image = string.Empty;
                        lPhotoPresent.IsVisible = false;
                        return;
                    }
                }

                // If the picker is cancelled it returns null, and the current image is kept.
                await CrossMedia.Current.Initialize();

                if (!CrossMedia.Current.IsPickPhotoSupported)
                {
                    await DisplayAlert("Photos Not Supported", ":( Permission not granted to photos.", "OK");
                    return;
                }
                var file = await Plugin.Media.CrossMedia.Current.PickPhotoAsync(new PickMediaOptions
                {
                    PhotoSize = PhotoSize.Medium,
                });

                if (file != null)
                {
                    image = file.Path;
                    this.tube.Image = image;
                    lPhotoPresent.IsVisible = true;
                }
            };

            lPositionPresent.IsVisible = this.tube.PositionValid;
            btnPosition.Clicked += BtnPosition_Clicked;

        }

        /// <summary>
        /// Stores the position cached when the page opened, not a fresh fix. If a position is
        /// already stored, the user can remove it, which sets both coordinates to NaN, or change
        /// it, which overwrites them with the cached position when there is one.
        /// </summary>
        private async void BtnPosition_Clicked(object sender, EventArgs e)
        {
            if (tube.PositionValid)
            {
                TranslateExtension te = new TranslateExtension();
                bool answer = await DisplayAlert(te.MyGetString("msgInfo"),
                                                 te.MyGetString("btnPositionAction"),
                                                 te.MyGetString("btnPositionActionRemove"),
                                                 te.MyGetString("btnPositionActionChange"));
                if (answer)
                {
                    tube.Latitude = Double.NaN;
                    tube.Longitude = Double.NaN;
                    lPositionPresent.IsVisible = false;
                    return;
                }
            }
            if (position != null)
            {
                tube.Latitude = position.Latitude;
                tube.Longitude = position.Longitude;
                lPositionPresent.IsVisible = tube.PositionValid;
            }
        }

        /// <summary>
        /// After a confirmed delete, listeners receive the original tube. For a new tube nothing is
        /// deleted and the page just closes.
        /// </summary>
        private async void btnDelete_Clicked(object sender, EventArgs e)
        {
            TranslateExtension te = new TranslateExtension();
            bool answer = await DisplayAlert(te.MyGetString("msgWarning"),
                                             te.MyGetString("msgDeleteTube"),
                                             te.MyGetString("msgYes"),
                                             te.MyGetString("msgNo"));
            if (!answer)
                return;

            if (oldTube != null)
            {
                oldTube.Delete();
                OnTubeEdited(new TubeEditedEventArgs(oldTube));
            }
            Navigation.PopModalAsync();
            return;
        }

        private void btnCancel_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Validates the copy, re-encodes the pickers into Run, then saves and notifies. Any
        /// validation failure returns before anything is written, so the page stays open.
        /// </summary>
        private async void btnOk_Clicked(object sender, EventArgs e)
        {
            if (tube.Name == null || tube.Name.Equals(String.Empty))
            {
                TranslateExtension te = new TranslateExtension();
                await DisplayAlert(te.MyGetString("msgWarning"),
                                   te.MyGetString("errNameNotValid"),
                                   te.MyGetString("msgOk"));
                return;
            }
            // Step length may equal the tube length but not exceed it: step 0.5 with length 30
            // passes, while step 40 with length 30 is rejected.
            if (tube.StepLength > tube.Length)
            {
                TranslateExtension te = new TranslateExtension();
                await DisplayAlert(te.MyGetString("msgWarning"),
                                   te.MyGetString("errStepLengthNotValid"),
                                   te.MyGetString("msgOk"));
                return;
            }

            // Reverses the constructor's decoding. Inclinometric stores the run index, spiral
            // stores 3, and TRex stores 4 plus the run index, so the TRex1R item at index 1 gives
            // 5.
            switch (pTestType.SelectedIndex)
            {
                case 0:
                    tube.Run = pRun.SelectedIndex;
                    break;
                case 1:
                    tube.Run = 3;
                    break;
                case 2:
                    tube.Run = 4 + pRun.SelectedIndex;
                    break;
                default:
                    break;
            }

            // An existing tube is updated from the copy. A new tube must first have a name not
            // already used at this site.
            if (oldTube != null)
            {
                oldTube.Update(tube);
            }
            else
            {
                // Verify tube Duplication
                foreach (Tube2 t in DataBase.Get().getTubes2(site))
                {
                    // The comparison ignores case, so T1 and t1 count as duplicates.
                    if (t.Name.ToUpper().Equals(tube.Name.ToUpper()))
                    {
                        TranslateExtension te = new TranslateExtension();
                        DisplayAlert(te.MyGetString("msgWarning"),
                                     te.MyGetString("errDuplicatedName"),
                                     te.MyGetString("msgOk"));
                        return;
                    }
                }
                tube.Site = site.Name;
                tube.Create();
            }

            // For both update and create, listeners get the working copy rather than oldTube.
            OnTubeEdited(new TubeEditedEventArgs(tube));
            Navigation.PopModalAsync();
        }

        /// <summary>
        /// Rebuilds and shows the run picker for the chosen test type, and locks the unit and
        /// step-length fields for TRex.
        /// </summary>
        private void pTestType_SelectedIndexChanged(object sender, EventArgs e)
        {
            switch (pTestType.SelectedIndex)
            {
                case 0:     // Inclinometric Tubes
                    pType_SelectedIndexChanged(null, null);
                    lRun.IsVisible = true;
                    pRun.IsVisible = true;
                    // A spiral or TRex Run (3 to 5) has no entry here and falls back to the first.
                    if (tube != null && tube.Run < pRun.Items.Count)
                        pRun.SelectedIndex = tube.Run;
                    else
                        pRun.SelectedIndex = 0;
                    break;
                case 2:     // TRex Tubes
                    lRun.IsVisible = true;
                    pRun.IsVisible = true;
                    if (pTestType.SelectedIndex == 2)
                    {
                        pRun.Items.Clear();
                        pRun.Items.Add(te.MyGetString("pRunTREX2R"));
                        pRun.Items.Add(te.MyGetString("pRunTREX1R"));
                    }
                    // TRex codes 4 and 5 map to run indexes 0 and 1. Any lower code, such as 2 or
                    // 3, gives a negative index and falls back to 0.
                    if (tube != null && tube.Run - 4 >= 0)
                        pRun.SelectedIndex = tube.Run - 4;
                    else
                        pRun.SelectedIndex = 0;
                    break;
                case 1:     // Spiral Tubes
                    lRun.IsVisible = false;
                    pRun.IsVisible = false;
                    break;
            }
            // TRex forces metres and a step length of 1 and disables both fields. Other test types
            // re-enable the fields without restoring their earlier values.
            if (pTestType.SelectedIndex == 2)
            {
                pUnit.SelectedIndex = 0;
                pUnit.IsEnabled = false;
                // pMeters
                edtStepLength.Text = "1";
                edtStepLength.IsEnabled = false;
            }
            else
            {
                pUnit.IsEnabled = true;
                edtStepLength.IsEnabled = true;
            }
        }

        private void pUnit_SelectedIndexChanged(object sender, EventArgs e)
        {
            UpdateUnitLabels();
        }

        /// <summary>
        /// Acts only for inclinometric tests: type index 0 (vertical) offers three run
        /// combinations, and any other type offers a single one.
        /// </summary>
        private void pType_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (pTestType.SelectedIndex == 0)
            {
                pRun.Items.Clear();
                if (pType.SelectedIndex == 0)
                {
                    // Vertical
                    pRun.Items.Add("A1B1/A3B3");
                    pRun.Items.Add("A2B2/A4B4");
                    pRun.Items.Add("A1B1/A2B2/A3B3/A4B4");
                    // Selects the tube's stored Run, which matches these three items when Run is 0
                    // to 2.
                    pRun.SelectedIndex = tube.Run;

                }
                else
                {
                    // Horizontal
                    pRun.Items.Add("C1/C2");
                    pRun.SelectedIndex = 0;
                }
            }
        }

        /// <summary>
        /// Carries the affected tube to Edited listeners: the saved copy after OK, and the original
        /// after delete.
        /// </summary>
        public class TubeEditedEventArgs : EventArgs
        {
            private Tube2 tube;
            public TubeEditedEventArgs(Tube2 tube)
            {
                this.tube = tube;
            }
            public Tube2 Tube { get { return tube; } }
        }
        public delegate void TubeEditedHandler(object sender, TubeEditedEventArgs e);
    }
}
