using Brain.Data;
using System;
using System.Collections.ObjectModel;
using Xamarin.Forms;

namespace Brain
{
    /// <summary>
    /// pagina predominante per gestire i dati dei Sites
    /// </summary>
    public partial class pageConfigureSites : ContentPage
    {
        /// <summary>
        /// Metodo: imposta l'origine degli items della lista
        /// </summary>
        private void setup()
        {
            ObservableCollection<Brain.Data.Site> sites = null;

            try
            {
                // Get is called twice; an exception while reading Sites is only logged, leaving
                // sites null so the fallback below applies.
                if (DataBase.Get() != null) sites = DataBase.Get().Sites;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            // With no database or no Sites collection, three sample rows are shown instead; they
            // are built here and are not saved to the database.
            if (sites == null)
            {
                sites = new ObservableCollection<Brain.Data.Site>
                {
                    new Site("SiteSample1", "SiteDescription1", Double.NaN, Double.NaN, String.Empty),
                    new Site("SiteSample2", "SiteDescription2", Double.NaN, Double.NaN, String.Empty),
                    new Site("SiteSample3", "SiteDescription3", Double.NaN, Double.NaN, String.Empty)
                };
            }
            // The list is bound to the database collection itself, so changes to that collection
            // show up without rebinding.
            lstSites.ItemsSource = sites;
        }

        /// <summary>
        /// Costruttore
        /// </summary>
        public pageConfigureSites()
        {
            InitializeComponent();
            setup();
        }

        /// <summary>
        /// Metodo: gestione del <c>Clicked</c> del pulsante di creazione nuovo Site
        /// </summary>
        private async void OnNewSiteClicked(object sender, EventArgs e)
        {
            // ottempera alla composizione di un nuovo Site per articolare i campi inerenti
            pageConfigureSitesEdit pcse = new pageConfigureSitesEdit(null);
            // A null Site opens the edit page in create mode; when it asks for an update, the list
            // is reloaded.
            pcse.UpdateRequired += new pageConfigureSitesEdit.UpdateRequiredEventHandler(Pcse_UpdateRequired);
            await Navigation.PushModalAsync(pcse);
        }

        /// <summary>
        /// Metodo: gestione del <c>Clicked</c> del pulsante di editing dei dati del Site corrente
        /// </summary>
        private async void bEdit_Clicked(object sender, EventArgs e)
        {
            // ricava il Site collegato al Button di chiamata, ovvero CommandParameter
            Button b;
            Site s;
            b = (Button)sender;
            // The Site comes from the button's CommandParameter; a button without one does
            // nothing.
            if ((s = (Site)b.CommandParameter) != null)
            {
                // ottemperanza per la modifica dei dati del Site con codice passato alla procedura
                pageConfigureSitesEdit pcse = new pageConfigureSitesEdit(s);
                pcse.UpdateRequired += new pageConfigureSitesEdit.UpdateRequiredEventHandler(Pcse_UpdateRequired);
                await Navigation.PushModalAsync(pcse);
            }
        }

        /// <summary>
        /// Metodo gestione evento finalizzazione aggiornamento dati su pagina apposita
        /// </summary>
        /// <param name="sender">oggetto mittente</param>
        private void Pcse_UpdateRequired(object sender)
        {
            // Rebinds the list after an edit so that new or changed sites are shown.
            setup();
        }
    }
}
