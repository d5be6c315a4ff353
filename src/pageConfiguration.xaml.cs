using System;
using Xamarin.Forms;
using static Brain.pageSelectSite;

namespace Brain
{
    /// <summary>
    /// pagina di base per configurare il programma
    /// </summary>
    public partial class Configuration : ContentPage
    {
        /// <summary>
        /// Costruttore: inizializza la pagina
        /// </summary>
        public Configuration()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Metodo: gestione del click per attività gestione dei Sites
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnSitesClicked(object sender, EventArgs e)
        {
            // Opens site management directly, since it needs no site to be chosen first.
            await Navigation.PushAsync(new pageConfigureSites());
        }

        /// <summary>
        /// Gestore del selezionatore di Site
        /// </summary>
        /// <param name="sender">mittente dell'evento</param>
        /// <param name="e">argomenti dell'evento</param>
        private void Site_SelectedAsync(object sender, SiteSelectedEventArgs e)
        {
            // A null Site, meaning no site was chosen, pushes nothing.
            if (e.Site != null)
            {
                switch (e.Source)
                {
                    case SOURCE.CONFIGURATION_SITE_TUBE:
                        {
                            // The push is not awaited, so the handler returns before the tubes
                            // page is shown; only the tube-configuration source is acted on, and
                            // other sources are ignored.
                            Navigation.PushAsync(new pageConfigureTubes(e.Site));
                            break;
                        }
                }
            }
        }

        /// <summary>
        /// Metodo: gestione del click per attività gestione delle Tubes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void OnTubesClicked(object sender, EventArgs e)
        {
            pageSelectSite pss;
            pss = new pageSelectSite(SOURCE.CONFIGURATION_SITE_TUBE);
            // The handler is attached before the push so a selection made on the picker page
            // always reaches this page.
            pss.Selected += new SiteSelectedHandler(Site_SelectedAsync);
            await Navigation.PushAsync(pss);
        }
    }
}
