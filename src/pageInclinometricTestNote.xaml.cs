using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{

	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class pageInclinometricTestNote : ContentPage
	{
        /// <summary>
        /// Set true whenever the page is built and cleared only when the note is confirmed, so
        /// other code can tell the note step is still open and a second confirm does nothing.
        /// </summary>
        public static bool running = false;
		string		site;	
		string		tube;	
        InclinometricTest test;
        InclinometricTest referenceTest;

        void Init()
        {
            running = true;
            site = string.Empty;
            tube = string.Empty;
            test = null;
            referenceTest = null;
        }

        public pageInclinometricTestNote()
        {
            InitializeComponent();
            Init();
        }

		/// <summary>
		/// The back button is hidden so the only way out is the confirm button, which saves the
		/// survey.
		/// </summary>
		public pageInclinometricTestNote(string site, string tube, InclinometricTest test, InclinometricTest referenceTest)
		{
            InitializeComponent();
            Init();
            this.site = site;
			this.tube = tube;
			this.test = test;
            this.referenceTest = referenceTest;
            NavigationPage.SetHasBackButton(this, false);
        }
        void bNext_Clicked(object sender, EventArgs e)
        {
            // The survey is written to the database before the end page is pushed; the stored
            // record keeps only the reference survey's number, not its data.
            if (!running) return;
            running = false;
            test.Note = eNote.Text;
            Data.Test t = new Data.Test(site, tube, test);
            if (referenceTest != null) t.ReferenceNumber = referenceTest.Number;
            t.Create();
            pageTestEnd p = new pageTestEnd(site, tube, test, referenceTest);
            Navigation.PushAsync(p);
        }
    }
}
