/*
 * Shows a closing screen for an inclinometric test and lets the user leave either to the
 * navigation root or to a page that browses the readings. The static running flag is set while the
 * page is shown and cleared before either move. The four-argument constructor stores the site,
 * tube, test and reference test for the browse page.
 */
using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;


namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageTestEnd : ContentPage
    {
        /// <summary>
        /// Static, so every instance of this page shares one flag.
        /// </summary>
        public static bool running;
        private string site;
        private string tube;
        private InclinometricTest test;
        private InclinometricTest referenceTest;

        protected override void OnAppearing()
        {
            running = true;
            
            base.OnAppearing();
        }

        private void Init()
        {
            running = true;
            site = string.Empty;
            tube = string.Empty;
            test = null;
            referenceTest = null;
        }

        public pageTestEnd()
        {
            this.InitializeComponent();
            Init();
        }

        public pageTestEnd(string site, string tube, InclinometricTest test, InclinometricTest referenceTest)
        {
            this.InitializeComponent();
            // Init resets the fields first, then the arguments overwrite them.
            Init();
            this.site = site;
            this.tube = tube;
            this.test = test;
            this.referenceTest = referenceTest;

            // With the back button hidden, the page is left only through its two buttons.
            Xamarin.Forms.NavigationPage.SetHasBackButton(this, false);
        }

        private void bEnd_Clicked(object sender, EventArgs e)
        {
            running = false;
            Navigation.PopToRootAsync();
        }

        private void bData_Clicked(object sender, EventArgs e)
        {
            running = false;
            // The stored values are passed unchanged. On the parameterless constructor these are
            // empty strings and null tests.
            tpBrowseReadings pg = new tpBrowseReadings(site, tube, test, referenceTest);
            Navigation.PushAsync(pg);
        }
    }
}
