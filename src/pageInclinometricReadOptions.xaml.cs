/*
 * Collects the options for a new inclinometric reading in a modal page and hands them to
 * subscribers through the Selected event. The site-and-tube constructor loads the existing test
 * numbers for that pair from the database and proposes one more than the highest. It also hides
 * the direction controls for some tube run values. When Next is tapped, the entered number is
 * parsed and checked against the loaded numbers, and the picker indexes are mapped to a delay
 * mode, a delay in seconds and a direction. The page then pops itself and raises the event.
 */
using Brain.Data;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace Brain {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageInclinometricReadOptions : ContentPage {
        /// <summary>
        /// Carries the chosen options to Selected handlers; the values are set once in the
        /// constructor and exposed only through getters.
        /// </summary>
        public class InclinometricReadOptionsSelectedEventArgs : EventArgs {
            private InclinometricTest.STATUS.DELAY_MODE delay_mode;
            private int delaySeconds;
            private InclinometricTest.DIRECTION direction;
            private int testNumber;
            public InclinometricReadOptionsSelectedEventArgs(int testNumber, InclinometricTest.STATUS.DELAY_MODE delay_mode, int delay, InclinometricTest.DIRECTION direction) {
                this.testNumber = testNumber;
                this.delay_mode = delay_mode;
                this.delaySeconds = delay;
                this.direction = direction;
            }

            public int TestNumber { get => testNumber; }
            public InclinometricTest.STATUS.DELAY_MODE Delay_mode { get => delay_mode; }
            public int DelaySeconds { get => delaySeconds; }
            public Brain.InclinometricTest.DIRECTION Direction { get => direction; }
        }
        public delegate void InclinometricReadOptionsSelectedHandler(object sender, InclinometricReadOptionsSelectedEventArgs e);
        public event InclinometricReadOptionsSelectedHandler Selected;
        protected virtual void OnInclinometricReadOptionsSelected(InclinometricReadOptionsSelectedEventArgs e) {
            // The null check makes raising the event with no subscribers do nothing.
            if (Selected != null)
                Selected(this, e);
        }
        private int StartNumber;
        private int[] testNumbers;
        private void Init() {
            // Defaults to the first delay entry, which maps to MANUAL with no delay, and to the
            // second direction entry, which maps to END_TO_HEAD in bNext_Clicked.
            pDelay.SelectedIndex = 0;
            pDirection.SelectedIndex = 1;
        }
        public pageInclinometricReadOptions() {
            InitializeComponent();
            Init();
        }
        public pageInclinometricReadOptions(Site site, Tube2 tube) {
            InitializeComponent();
            Init();
            this.lblSite.Text = this.lblSite.Text + ":" + site.Name;
            this.lblTube.Text = this.lblTube.Text + ":" + tube.Name;
            // Starting at -1 makes an empty test list propose 0; for existing numbers 3, 7 and 5,
            // iMax ends at 7 and the proposed number is 8.
            int iMax = -1;
            var tests = DataBase.Get().getTests(site.Name, tube.Name);
            this.testNumbers = new int[tests.Count];
            for (int i = 0; i < tests.Count; i++) {
                testNumbers[i] = tests[i].Number;
                if (tests[i].Number > iMax) {
                    iMax = tests[i].Number;
                }
            }
            this.edtTestNumber.Text = (iMax + 1).ToString();
            this.StartNumber = iMax + 1;
            // The direction controls stay visible only when Run is not 3, 4 or 5; when hidden,
            // bNext_Clicked still reads pDirection.SelectedIndex, which keeps the value Init gave
            // it.
            lDirection.IsVisible =  pDirection.IsVisible = tube.Run != 3 && tube.Run != 4 && tube.Run is not 5;
        }

        private void bNext_Clicked(object sender, EventArgs e) {
            Int32 iTestNumber = 0;
            try {
                 // Any parse failure, such as empty, non-numeric or out-of-range text, returns
                 // silently with no message and leaves the page open.
                 iTestNumber = Int32.Parse(this.edtTestNumber.Text);
            } catch(Exception) {
                return;
            }
            // With the parameterless constructor testNumbers stays null and this loop throws on
            // Length.
            for (int i = 0; i < testNumbers.Length; i++) {
                // A duplicate number shows a warning and returns, so the page stays open and no
                // event is raised.
                if (testNumbers[i] == iTestNumber) {
                    TranslateExtension translater = new TranslateExtension();
                    this.DisplayAlert(translater.MyGetString("msgWarning"), translater.MyGetString("errTesNumberPresent"), translater.MyGetString("msgOk"));
                    return;
                }
            }
            InclinometricTest.STATUS.DELAY_MODE delay_mode = InclinometricTest.STATUS.DELAY_MODE.MANUAL;
            int delay = 0;
            // Index 0, or any index not listed, keeps MANUAL with 0 seconds; indexes 1 to 4 select
            // DELAY with 30, 60, 120 or 300 seconds.
            switch (pDelay.SelectedIndex) {
                case 0: 
                    break;
                case 1: {
                        delay_mode = InclinometricTest.STATUS.DELAY_MODE.DELAY;
                        delay = 30;
                    }
                    break;
                case 2: {
                        delay_mode = InclinometricTest.STATUS.DELAY_MODE.DELAY;
                        delay = 60;
                    }
                    break;
                case 3: {
                        delay_mode = InclinometricTest.STATUS.DELAY_MODE.DELAY;
                        delay = 120;
                    }
                    break;
                case 4: {
                        delay_mode = InclinometricTest.STATUS.DELAY_MODE.DELAY;
                        delay = 300;
                    }
                    break;
            }
            Brain.InclinometricTest.DIRECTION dir = Brain.InclinometricTest.DIRECTION.HEAD_TO_END;
            // Only index 1 changes the direction; index 0 or any other index keeps HEAD_TO_END.
            switch (pDirection.SelectedIndex) {
                case 0:
                    break;
                case 1: {
                        dir = Brain.InclinometricTest.DIRECTION.END_TO_HEAD;
                        break;
                    }
            }
            // PopModalAsync is not awaited, so the event is raised while the page removal may
            // still be in progress.
            Navigation.PopModalAsync();
            OnInclinometricReadOptionsSelected(new InclinometricReadOptionsSelectedEventArgs(iTestNumber, delay_mode, delay, dir));
        }
    }
}
