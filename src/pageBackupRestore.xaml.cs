using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
    /// <summary>
    /// pagina per gestire il backup e ripristino del database dei dati (logs e outputs)
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageBackupRestore : ContentPage
    {
        /// <summary>
        /// Costruttore
        /// </summary>
        public pageBackupRestore()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gestione del <c>Clicked</c> del pulsante di BackUp
        /// </summary>
        private void bBackup_Clicked(object sender, EventArgs e)
        {
            // The platform service is resolved on every click, and it is given this page before
            // Backup runs so it can act on the current page.
            iBACKUPRESTORE service = DependencyService.Get<iBACKUPRESTORE>();
            service.setPage(this);
            service.Backup();
        }

        /// <summary>
        /// Gestione del <c>Clicked</c> del pulsante di Restore
        /// </summary>
        private void bRestore_Clicked(object sender, EventArgs e)
        {
            // As with backup, the page is passed in first so Restore can act on the current page.
            iBACKUPRESTORE service = DependencyService.Get<iBACKUPRESTORE>();
            service.setPage(this);
            service.Restore();
        }
    }
}
