/*
 * Shows the tubes of a site in a list, loading them from the database and falling back to three
 * sample tubes when the load yields nothing. Tapping a row closes the page and raises Selected
 * with the tapped tube and the source value given at construction. The subscriber then decides
 * what to do with that tube. A separate tap gesture opens an image view of a tube instead.
 * Constructors call InitializeComponent before setup because setup fills lstTubes.
 */
using Brain.Data;
using Plugin.DeviceInfo;
using Plugin.Media;
using Plugin.Media.Abstractions;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageSelectTube : ContentPage
    {
        #region Variables
        public enum SOURCE
        {
            NONE,
            INCLINOMETRIC_TEST_START,
            BROWSE_READINGS
        }

        private Site site;

        /// <summary>
        /// The page never branches on this value; it is only copied into each TubeSelectedEventArgs
        /// so subscribers can tell which flow opened the page.
        /// </summary>
        private SOURCE source;

        public event TubeSelectedHandler Selected;

        public delegate void TubeSelectedHandler(object sender, TubeSelectedEventArgs e);

        public class TubeSelectedEventArgs : EventArgs
        {
            private SOURCE source;
            private Tube2 tube;

            public TubeSelectedEventArgs(Tube2 tube, SOURCE source)
            {
                this.tube = tube;
                this.source = source;
            }

            public Tube2 Tube { get => tube; }
            public SOURCE Source { get => source; }
        }
        #endregion

        #region Private methods

        /// <summary>
        /// With no subscribers the selection is dropped.
        /// </summary>
        protected virtual void OnTubeSelected(TubeSelectedEventArgs e)
        {
            if (Selected != null)
            {
                Selected(this, e);
            }
        }

        private void setup()
        {
            System.Collections.ObjectModel.ObservableCollection<Tube2> tubes = null;

            // load from database
            try
            {
                // A null database or any exception while loading leaves tubes null, which picks
                // the sample list below; an empty collection from the database is shown as is.
                if (DataBase.Get() != null)
                {
                    tubes = DataBase.Get().getTubes2(site);
                }
            }
            catch (Exception)
            {
                // nop
            }

            // example
            if (tubes == null)
            {
                tubes = new System.Collections.ObjectModel.ObservableCollection<Tube2> {
                    new Tube2("", "TubeSample1", "TubeDescription1"),
                    new Tube2("", "TubeSample2", "TubeDescription2"),
                    new Tube2("", "TubeSample3", "TubeDescription3")};
            }

            lstTubes.ItemsSource = tubes;
        }
        #endregion
        public pageSelectTube()
        {
            InitializeComponent();

            this.site = null;
            this.source = SOURCE.NONE;

            setup();

            lblSite.Text = String.Empty;
        }

        /// <summary>
        /// site must not be null, since its Name fills the label after loading.
        /// </summary>
        public pageSelectTube(Site site)
        {
            InitializeComponent();

            this.site = site;
            this.source = SOURCE.NONE;

            setup();

            lblSite.Text = site.Name;
        }

        public pageSelectTube(SOURCE source, Site site)
        {
            InitializeComponent();

            this.site = site;
            this.source = source;

            setup();

            lblSite.Text = site.Name;
        }

        public Tube2 SelectedTube()
        {
            // Returns null when nothing is selected, so callers must check before use.
            if (lstTubes.SelectedItem == null)
                return null;
            else
                return (Tube2)lstTubes.SelectedItem;
        }
        
        private void lstTubes_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null) return;

            // The pop is not awaited, so Selected fires while the page is still closing; this
            // relies on the page having been pushed modally.
            Navigation.PopModalAsync();

            OnTubeSelected(new TubeSelectedEventArgs((Tube2)e.Item, source));
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (sender == null)
                return;

            // The tapped view must pass a Tube2 as its tap parameter, or the cast throws.
            Tube2 tube = (Tube2)((TappedEventArgs)e).Parameter;

            Navigation.PushModalAsync(new pageShowImage(tube.Name, tube.Description, tube.Image));
        }
    }
}
