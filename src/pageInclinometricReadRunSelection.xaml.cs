/*
 * Shows a modal page with one styled button per given run and reports the chosen run through the
 * Selected event before closing itself. The static running flag is set when the page is built and
 * cleared when either kind of button is pressed. A run button's run is found again by matching the
 * button's text against getRunText for each run. The save-and-exit button reports RUN.NONE
 * instead.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
	public partial class pageInclinometricReadRunSelection : ContentPage
	{
		/// <summary>
		/// Static, so it is shared by every instance of this page.
		/// </summary>
		public static bool running;
		private TranslateExtension te;
		private InclinometricTest.RUN[] runs;

		public pageInclinometricReadRunSelection (InclinometricTest.RUN[] runs)
		{
			running = true;
			// Must come first: bSaveAndExit, whose font size the run buttons copy, exists only
			// after InitializeComponent.
			InitializeComponent();

			te = new TranslateExtension();

			this.runs = runs;
			foreach (InclinometricTest.RUN r in runs)
			{
				Button b = new Button();
				b.Text = getRunText(r);
				b.BorderWidth = 1;
				b.CornerRadius = 10;
				b.HorizontalOptions = LayoutOptions.FillAndExpand;
				b.BackgroundColor = Color.FromRgb(61, 172, 183);
				b.FontSize = bSaveAndExit.FontSize;
				b.FontAttributes = FontAttributes.Bold;
				b.TextColor = Color.White;
				b.Clicked += B_Clicked;

				slRuns.Children.Add(b);
			}
		}

		private string getRunText(InclinometricTest.RUN r)
		{
			// Runs other than the four listed keep their enum name as the label.
			string respond = r.ToString();
			switch (r)
			{
				case InclinometricTest.RUN.SPIRALOMETRIC_UP:
					respond = te.MyGetString("runSPIRALOMETRIC_UP");
					break;
				case InclinometricTest.RUN.SPIRALOMETRIC_DOWN:
					respond = te.MyGetString("runSPIRALOMETRIC_DOWN");
					break;
				case InclinometricTest.RUN.TREX_UP:
					respond = te.MyGetString("runTREX_UP");
					break;
				case InclinometricTest.RUN.TREX_DOWN:
					respond = te.MyGetString("runTREX_DOWN");
					break;
			}
			return respond;
		}

		private void B_Clicked(object sender, EventArgs e)
		{
			running = false;
			// If two runs share a label, the first one is reported. If none matches, no event is
			// raised, but the page still closes.
			foreach (InclinometricTest.RUN r in runs)
				if (getRunText(r).Equals(((Button)sender).Text))
				{
					OnInclinometricReadRunSelected(new InclinometricReadRunSelectedEventArgs(r));
					break;
				}
			Navigation.PopModalAsync();
		}

		private void bSaveAndExit_Clicked(object sender, EventArgs e)
		{
			running = false;
			// NONE tells subscribers that the page closed without a run.
			OnInclinometricReadRunSelected(new InclinometricReadRunSelectedEventArgs(InclinometricTest.RUN.NONE));
			Navigation.PopModalAsync();
		}

		public delegate void InclinometricReadRunSelectedHandler(object sender, InclinometricReadRunSelectedEventArgs e);
		public event InclinometricReadRunSelectedHandler Selected;
		/// <summary>
		/// Does nothing when there are no subscribers.
		/// </summary>
		protected virtual void OnInclinometricReadRunSelected(InclinometricReadRunSelectedEventArgs e) { if (Selected != null) Selected(this, e); }

		public class InclinometricReadRunSelectedEventArgs : EventArgs {
			private InclinometricTest.RUN run;

			public InclinometricReadRunSelectedEventArgs(InclinometricTest.RUN run)
			{
				this.run = run;
			}
			public InclinometricTest.RUN Run
			{
				get { return run; }
			}
		}
	}

}
