/*
 * Shows a modal list of sites for the user to pick from, filled from DataBase.Get().Sites or, when
 * there is no database or reading it throws, from three fixed sites with NaN coordinates and an
 * empty image. Tapping a row closes the modal and raises Selected with the tapped Site and the
 * SOURCE value given at construction, so one page can serve several flows. A tap gesture on a row
 * element opens pageShowImage with that site's name, description and image instead of selecting
 * it.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Brain.Data;
using System.Collections.ObjectModel;


namespace Brain
{
    public partial class pageSelectSite : ContentPage
    {
        /// <summary>
        /// Identifies which flow opened the page; the value is stored once and returned unchanged
        /// in every SiteSelectedEventArgs, so a shared handler can branch on it.
        /// </summary>
        public enum SOURCE
        {
            /// <summary>
            /// Used by the parameterless constructor when the caller does not need to identify
            /// itself.
            /// </summary>
            NONE,
            CONFIGURATION_SITE_TUBE,
            CONFIGURATION_SITE_PROBE,
            INCLINOMETRIC_TEST_START,
            BROWSE_READINGS
        };

        public class SiteSelectedEventArgs : EventArgs
        {
            private SOURCE source;
            private Site site;

            public SiteSelectedEventArgs(Site site, SOURCE source)
            {
                this.site = site;
                this.source = source;
            }

            public Site Site { get => this.site; }
            public SOURCE Source { get => this.source; }
        }

        public delegate void SiteSelectedHandler(object sender, SiteSelectedEventArgs e);
        public event SiteSelectedHandler Selected;

        private SOURCE source;

        /// <summary>
        /// Raises Selected only when at least one handler is subscribed; with none, a selection has
        /// no effect beyond closing the page.
        /// </summary>
        protected virtual void OnSiteSelected(SiteSelectedEventArgs e)
        {
            if (Selected != null)
            {
                Selected(this, e);
            }
        }

        private void setup()
        {
            // Stays null if the database is missing or the read throws, which sends setup to the
            // fallback list below.
            ObservableCollection<Site> sites = null;
            try
            {
                if (DataBase.Get() != null)
                {
                    sites = DataBase.Get().Sites;
                }
            }
            catch (System.Exception)
            {

            }
            // The three fallback sites keep the list from being empty when no data can be read.
            if (sites == null)
            {
                sites = new ObservableCollection<Site>();

                sites.Add(new Site("SiteSample1", "SiteDescription1", System.Double.NaN, System.Double.NaN, string.Empty));
                sites.Add(new Site("SiteSample2", "SiteDescription2", System.Double.NaN, System.Double.NaN, string.Empty));
                sites.Add(new Site("SiteSample3", "SiteDescription3", System.Double.NaN, System.Double.NaN, string.Empty));
            }

            lstSites.ItemsSource = sites;
        }


        public pageSelectSite()
        {
            InitializeComponent();
            this.source = SOURCE.NONE;
            setup();
        }

        public pageSelectSite(SOURCE source)
        {
            InitializeComponent();
            this.source = source;
            setup();
        }

        /// <summary>
        /// Returns null when no row is selected; otherwise the selected item is cast to Site, so
        /// the list must hold only Site items.
        /// </summary>
        public Site SelectedSite()
        {
            if (lstSites.SelectedItem == null)
            {
                return null;
            }
            return (Site)lstSites.SelectedItem;
        }

        /// <summary>
        /// A tap with no item is ignored, so the page stays open.
        /// </summary>
        private void lstSites_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            if (e.Item == null)
            {
                return;
            }

            // The pop is not awaited, so Selected handlers run while the modal may still be
            // closing.
            Navigation.PopModalAsync();
            OnSiteSelected(new SiteSelectedEventArgs((Site)e.Item, this.source));
        }

        private void TapGestureRecognizer_Tapped(object sender, EventArgs e)
        {
            if (sender == null)
            {
                return;
            }

            // The gesture's parameter carries the row's Site.
            Site site = (Site)((TappedEventArgs)e).Parameter;


            Navigation.PushModalAsync(new pageShowImage(site.Name, site.Description, site.Image));
        }
    }
}
