/*
 * Relays hardware button presses, with volume-up as the only key code, to any subscribers through
 * a static event.
 */
using System;

namespace Brain
{
    public static class Dispatcher
    {
        public class ButtonPressedEventArgs : EventArgs
        {
            public enum KEYCODE
            {
                KEY_VOLUMEUP
            };

            public KEYCODE Key
            {
                get;
                set;
            }

            public ButtonPressedEventArgs()
            {
            }
        }

        public delegate void ButtonPressedEventHandler(object sender, ButtonPressedEventArgs e);

        public static event ButtonPressedEventHandler ButtonPressed;

        public static void OnButtonPressed(ButtonPressedEventArgs e)
        {
            // Copies the handler to a local first, so an unsubscribe between the null check and
            // the call cannot null it; the sender passed is always null.
            ButtonPressedEventHandler handler = ButtonPressed;
            handler?.Invoke(null, e);
        }
    }
}
