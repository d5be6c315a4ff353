/*
 * Defines a Xamarin.Forms content page whose layout and controls come from its paired XAML markup.
 */
namespace Brain {
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;
    
    
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class pageTREXRead : global::Xamarin.Forms.ContentPage {
        
        public pageTREXRead() {
            // Builds the page's controls from the XAML, so it must run before any code touches
            // them.
            InitializeComponent();
        }
    }
}
