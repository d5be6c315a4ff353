/*
 * Shows a name and description in two labels and an image loaded from a file, then closes itself
 * through the back button.
 */
namespace Brain {
    
    
    /// <summary>
    /// XAML Page
    /// </summary>
    [global::Xamarin.Forms.Xaml.XamlCompilationAttribute(global::Xamarin.Forms.Xaml.XamlCompilationOptions.Compile)]
    public partial class pageShowImage : global::Xamarin.Forms.ContentPage {
        
        public pageShowImage() {
            this.InitializeComponent();
        }
        
        public pageShowImage(string name, string description, string image) {
            this.InitializeComponent();
            lName.Text = name;
            lDescription.Text = description;
            // The image string is loaded as a file name, not as a URI or stream.
            iImage.Source = Xamarin.Forms.ImageSource.FromFile(image);
        }
        
        private void bBack_Clicked(object sender, System.EventArgs e) {
            // Pops the modal stack, so this page only closes here if it was shown with
            // PushModalAsync.
            Navigation.PopModalAsync();
        }
    }
}
