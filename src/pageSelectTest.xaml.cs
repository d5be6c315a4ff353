/*
 * Shows a modal list of the tests stored for one site and tube, and reports the user's pick
 * through Selected, tagged with the SOURCE value given at construction. The None button reports a
 * null test instead. Each row also has a share button, which sends the test and its reference test
 * to a platform sharing service, and a menu item that deletes the test after the user confirms and
 * then reloads the list. setup reads the site and tube fields, so each constructor assigns them
 * before calling it; setup is called again after a deletion.
 */
using System;
using System.Runtime.CompilerServices;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Brain.Data;
using System.Collections.ObjectModel;
using Brain.Helpers;

namespace Brain
{
    public partial class pageSelectTest : ContentPage
    {
        /// <summary>
        /// Returned unchanged in TestSelectedEventArgs so a handler shared by several flows can
        /// tell which one opened the page.
        /// </summary>
        public enum SOURCE
        {
            NONE,
            INCLINOMETRIC_TEST_REFERENCE_TEST_START,
            BROWSE_READINGS
        };

        public class TestSelectedEventArgs : EventArgs
        {
            private SOURCE source;
            private Test test;

            public TestSelectedEventArgs(Test test, SOURCE source)
            {
                this.test = test;
                this.source = source;
            }

            public Test Test { get => this.test; }
            public SOURCE Source { get => this.source; }
        }

        public delegate void TestSelectedHandler(object sender, TestSelectedEventArgs e);

        public event TestSelectedHandler Selected;

        protected virtual void OnTestSelected(TestSelectedEventArgs e)
        {
            if (Selected != null)
            {
                Selected(this, e);
            }
        }


        /// <summary>
        /// Set only by the constructors; setup uses the names to query tests, and the share button
        /// uses both objects again.
        /// </summary>
        private Site site;
        private Tube2 tube;
        private SOURCE source;

        /// <summary>
        /// Requires site and tube to be non-null when the database exists; with the parameterless
        /// constructor the null dereference is caught and the list is empty.
        /// </summary>
        private void setup()
        {
            ObservableCollection<Test> tests = null;
            try
            {
                if (DataBase.Get() != null)
                {
                    // Tests are looked up by site name and tube name, not by object identity.
                    tests = DataBase.Get().getTests(this.site.Name, this.tube.Name);
                }
            }
            catch (System.Exception)
            {
            }
            // The list is empty whenever the query fails or returns null.
            if (tests == null)
            {
                tests = new ObservableCollection<Test>();
            }

            lstTests.ItemsSource = tests;
        }

        /// <summary>
        /// With site and tube null, the query in setup throws and the catch leaves the list empty.
        /// </summary>
        public pageSelectTest()
        {
            InitializeComponent();
            this.site = null;
            this.tube = null;
            this.source = SOURCE.NONE;
            setup();
        }

        public pageSelectTest(Site site, Tube2 tube)
        {
            InitializeComponent();
            this.site = site;
            this.tube = tube;
            this.source = SOURCE.NONE;
            setup();
        }

        public pageSelectTest(SOURCE source, Site site, Tube2 tube)
        {
            InitializeComponent();
            this.source = source;
            this.site = site;
            this.tube = tube;
            setup();
        }

        /// <summary>
        /// The pop is not awaited, so Selected handlers run while the modal may still be closing.
        /// </summary>
        private void lstTests_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            Navigation.PopModalAsync();
            OnTestSelected(new TestSelectedEventArgs((Test)e.Item, this.source));
        }

        /// <summary>
        /// Reports a null Test, meaning no test was chosen; handlers must accept a null Test.
        /// </summary>
        private void bNone_Clicked(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
            OnTestSelected(new TestSelectedEventArgs(null, this.source));
        }

        private void Button_Clicked(object sender, EventArgs e)
        {
            Button button = (Button)sender;

            if ((button.CommandParameter != null) && (button.CommandParameter is Test))
            {
                Test test = (Test)button.CommandParameter;

                // Finds the test whose Number equals this test's ReferenceNumber, e.g.
                // ReferenceNumber 3 picks the test numbered 3 for the same site and tube; it stays
                // null when none matches.
                Test testFromDataBase = null;
                foreach (Test t in DataBase.Get().getTests(site.Name, tube.Name))
                {
                    if (t.Number == test.ReferenceNumber)
                    {
                        testFromDataBase = t;
                        break;
                    }
                }


                // The platform implementation is resolved through DependencyService, and the
                // export mode from settings is applied before Share is called.
                iSHARING service = DependencyService.Get<iSHARING>();
                service.setMode(Brain.Helpers.Settings.ExportMode);
                service.Share(site, tube, test, testFromDataBase);
            }
        }

        private async void MenuItem_Clicked(object sender, EventArgs e)
        {
            MenuItem menuItem = (MenuItem)sender;

            if ((menuItem.CommandParameter != null) && (menuItem.CommandParameter is Test))
            {
                Test test = (Test)menuItem.CommandParameter;


                TranslateExtension te = new TranslateExtension();

                // DisplayAlert returns true only for the Yes button; No returns here and nothing
                // is deleted.
                if (!await this.DisplayAlert(te.MyGetString("msgWarning"), te.MyGetString("msgDeleteTest"), te.MyGetString("msgYes"), te.MyGetString("msgNo")))
                {
                    return;
                }
                test.Delete();

                // Re-runs the database query so the deleted test disappears from the list.
                setup();
            }
        }
    }
}
