/*
 * Shows the tests stored for one site and tube so the user can pick a reference test, or pick
 * none. Each constructor stores the site, tube and source tag, then calls setup, which fills the
 * list from the database. Tapping a test or the none button closes the modal page and raises
 * Selected. The event carries the chosen test, or null for none, along with the source tag.
 */
using System;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
[global::Xamarin.Forms.Xaml.XamlCompilation(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class pageSelectTestReference : global::Xamarin.Forms.ContentPage {
        /// <summary>
        /// setup reads site and tube by name to query tests, so every constructor assigns them
        /// before calling it.
        /// </summary>
        private Brain.Data.Site site;
        private Brain.Data.Tube2 tube;
        /// <summary>
        /// Passed back unchanged in each TestSelectedEventArgs so a subscriber can tell which
        /// caller opened the page; it stays NONE unless the three-argument constructor is used.
        /// </summary>
        private pageSelectTestReference.SOURCE source;

        public enum SOURCE
        {
            NONE,
            INCLINOMETRIC_TEST_REFERENCE_TEST_START,
        }

        /// <summary>
        /// Test is null when the user pressed the none button.
        /// </summary>
        public class TestSelectedEventArgs : EventArgs
        {
            Brain.Data.Test test;
            pageSelectTestReference.SOURCE source;

            public TestSelectedEventArgs(Brain.Data.Test test, pageSelectTestReference.SOURCE source)
            {
                this.test = test;
                this.source = source;
            }
 
            public Brain.Data.Test Test
            {
                get { return test; }
            }

            public pageSelectTestReference.SOURCE Source
            {
                get { return source; }
            }
        }

        public delegate void TestSelectedHandler(Object sender, TestSelectedEventArgs e);
        public event TestSelectedHandler Selected;
        /// <summary>
        /// Does nothing when no handler is subscribed.
        /// </summary>
        protected virtual void OnTestSelected(TestSelectedEventArgs e)
        {
            if (Selected != null)
                Selected(this, e);
        }

        private void setup()
        {
            ObservableCollection<Brain.Data.Test> list = null;
            
            try
            {

                if (Brain.Data.DataBase.Get() != null)
                {
                    list = Brain.Data.DataBase.Get().getTests(site.Name, tube.Name);
                }
            }
            catch (Exception) { }

            // When the database is unavailable or getTests throws (the exception is swallowed),
            // the list is empty, so only "none" can be chosen.
            if (list == null)
            {
                list = new ObservableCollection<Brain.Data.Test>();
            }

            // Populate the list with tests.

            lstTests.ItemsSource = list;
        }

        /// <summary>
        /// With site and tube left null, setup throws on site.Name inside the try, so the list is
        /// empty.
        /// </summary>
        public pageSelectTestReference()
        {
            // Must run before setup, because setup assigns lstTests.ItemsSource.
            InitializeComponent();

            site = null;
            tube = null;
            source = pageSelectTestReference.SOURCE.NONE;

            setup();
        }

        public pageSelectTestReference(Brain.Data.Site site, Brain.Data.Tube2 tube)
        {
            InitializeComponent();

            this.site = site;
            this.tube = tube;
            source = pageSelectTestReference.SOURCE.NONE;

            setup();
        }

        public pageSelectTestReference(pageSelectTestReference.SOURCE source, Brain.Data.Site site, Brain.Data.Tube2 tube)
        {
            InitializeComponent();

            this.source = source;
            this.site = site;
            this.tube = tube;

            setup();
        }

        private void lstTests_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            // PopModalAsync is not awaited, so handlers run without waiting for the page to finish
            // closing.
            Navigation.PopModalAsync();
            // The cast holds because the list's ItemsSource contains only Test items.
            OnTestSelected(new TestSelectedEventArgs((Brain.Data.Test)e.Item, source));
        }

        void bNone_Clicked(object sender, System.EventArgs e)
        {
            Navigation.PopModalAsync();
            // A null test signals that no reference was chosen.
            OnTestSelected(new TestSelectedEventArgs(null, source));
        }
    }
}
