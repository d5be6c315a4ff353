/*
 * Sets up the Xamarin.Forms application with the Start page inside a NavigationPage, so further
 * pages can be pushed; the lifecycle hooks do nothing.
 */
using Xamarin.Forms;

namespace Brain
{
    public partial class App : Application
    {
        
        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new Start());
        }

        protected override void OnStart()
        {
        }

        protected override void OnSleep()
        {
        }

        protected override void OnResume()
        {
        }
    }
} 
