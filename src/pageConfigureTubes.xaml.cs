/*
 * Lists the tubes for one site and opens the tube edit page to add a tube or change one, reloading
 * the list whenever that page raises Edited. setup reads the tubes for the stored site from the
 * database. If there is no database, the read returns null or the read throws, three placeholder
 * tubes fill the list instead.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace Brain
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class pageConfigureTubes : ContentPage
    {
		Brain.Data.Site site;

		void setup()
		{
			// Stays null unless the database returns a collection, which selects the placeholder
			// branch below.
			System.Collections.ObjectModel.ObservableCollection<Brain.Data.Tube2> lstItems = null;
			try
			{
				if (Data.DataBase.Get() != null)
				{
					lstItems = Data.DataBase.Get().getTubes2(site);
				}
			}
			catch (Exception ex) { }

			if (lstItems == null)
			{
				lstItems = new System.Collections.ObjectModel.ObservableCollection<Data.Tube2>();
				lstItems.Add(new Data.Tube2("", "TubeSample1", "TubeDescription1"));
				lstItems.Add(new Data.Tube2("", "TubeSample2", "TubeDescription2"));
				lstItems.Add(new Data.Tube2("", "TubeSample3", "TubeDescription3"));

			}
			lstTubes.ItemsSource = lstItems;
		}
		public pageConfigureTubes (Brain.Data.Site site)
		{
			InitializeComponent();
			this.site = site;
			setup();
			lblSite.Text = site.Name;
		}

		public pageConfigureTubes()
		{
			InitializeComponent();
			this.site = null;
			setup();
			lblSite.Text = string.Empty;
		}

		async void btnNewTube_Clicked(object sender, EventArgs e)
		{
			// Passes null as the tube, unlike bEdit_Clicked which passes the selected one; site is
			// null if the parameterless constructor built this page.
			pageConfigureTubeEdit pageTubeEdit = new pageConfigureTubeEdit(site, null);
			pageTubeEdit.Edited += new pageConfigureTubeEdit.TubeEditedHandler(P_Edited);
			await Navigation.PushModalAsync(pageTubeEdit);
		}

		/// <summary>
		/// Any edit reloads the whole list from the database rather than patching the shown item.
		/// </summary>
		private void P_Edited(object sender, pageConfigureTubeEdit.TubeEditedEventArgs e)
		{
			setup();
		}

		async void bEdit_Clicked(object sender, EventArgs e)
		{
			// The tapped row's tube arrives as the menu item's CommandParameter; nothing opens
			// when it is null.
			MenuItem b = ((MenuItem)sender);
			object item = b.CommandParameter;
			if (item != null)
			{
				pageConfigureTubeEdit pageTubeEdit = new pageConfigureTubeEdit(site, (Brain.Data.Tube2)item);
				pageTubeEdit.Edited += new pageConfigureTubeEdit.TubeEditedHandler(P_Edited);
				await Navigation.PushModalAsync(pageTubeEdit);
			}
		}
	}
}
