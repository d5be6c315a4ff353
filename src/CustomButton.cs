using Xamarin.Forms;

namespace Brain
{
    /// <summary>
    /// Adds nothing to Button yet; BUTTONS_COLOR.Search records it like any Button.
    /// </summary>
    public class CustomButton : Button
    {
        public CustomButton() : base()
        {

        }
    }
}
