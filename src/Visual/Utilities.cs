/*
 * Styles the navigation bar and sets a page's title and toolbar items, acting only when the app's
 * main page is a NavigationPage.
 */
using Xamarin.Forms;

namespace Brain.Visual
{
    public class Utilities
    {
        public static void fixTitleBar(ContentPage contentPage, string title = null)
        {
            NavigationPage np = null;

            if (title == null)
            {
                title = contentPage.Title;
            }

            if (Application.Current != null)
            {
                np = Application.Current.MainPage as NavigationPage;
            }

            // With no NavigationPage as the main page, the method returns before anything changes,
            // so even the title stays as it was.
            if (np == null)
            {
                return;
            }

            np.BarBackgroundColor = Color.FromRgb(10, 59, 93);
            np.BarTextColor = Color.White;

            // PageSystem pages get the arrow item, while any other page has all of its toolbar
            // items removed.
            if (contentPage is PageSystem)
            {
                var extension = new TranslateExtension();
                ToolbarItem settings = new ToolbarItem() { Text = " ➔ " };
                // One arrow, however often the page is fixed.
                if (contentPage.ToolbarItems.Count == 0)
                    contentPage.ToolbarItems.Add(settings);
            }
            else
            {
                if (contentPage.ToolbarItems.Count > 0)
                {
                    contentPage.ToolbarItems.Clear();
                }
            }

            contentPage.Title = title;
        }
    }
}
