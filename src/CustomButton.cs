using Xamarin.Forms;

namespace Brain
{
    /// <summary>
    /// Adds nothing to Button yet, but as a separate type it is not matched by
    /// BUTTONS_COLOR.Search.
    /// </summary>
    public class CustomButton : Button
    {
        public CustomButton() : base()
        {

        }
    }
}
