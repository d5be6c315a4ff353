using System;
using System.Collections.Generic;
using Xamarin.Forms;

namespace Brain
{
    /// <summary>
    /// Remembers each button's original colors so it can be greyed out and later restored.
    /// </summary>
    public class BUTTONS_COLOR
    {
        public static Color COLOR_DISABLED = Color.Gray;
        public static Color COLOR_STABLE = Color.Green;
        public static Color COLOR_INSTABLE = Color.FromRgb(181, 229, 238);

        private class BUTTON_COLOR
        {
            public Color Background;
            public Color TextColor;

            public BUTTON_COLOR(Color backgrund, Color textColor)
            {
                Background = backgrund;
                TextColor = textColor;
            }
        }
        
        // Dictionary to save associated buttons and their colors
        Dictionary<Button, BUTTON_COLOR> buttons_colors;

        // Get the button colors
        private BUTTON_COLOR GetButtonColors(Button b)
        {
            return new BUTTON_COLOR(b.BackgroundColor, b.TextColor);
        }

        /// <summary>
        /// Rebuilding clears earlier entries, so buttons from a previous view are forgotten.
        /// </summary>
        public void Build(View view)
        {
            // Initialize
            if (buttons_colors == null) buttons_colors = new Dictionary<Button, BUTTON_COLOR>();
            else buttons_colors.Clear();
            // Search
            Search(view);
        }

        private void Search(View view)
        {
            // Subclasses such as CustomButton are recorded too, so they get their own colors back.
            if (view is Button)
            {
                Button btnRoot = (Button)view;
                // Add throws if the same button is reached twice in one walk.
                buttons_colors.Add(btnRoot, GetButtonColors(btnRoot));
                Console.WriteLine(btnRoot.Text);
            }
            else if (view is Layout<View>)
            {
                Layout<View> laRoot = (Layout<View>)view;
                foreach(View v in laRoot.Children)
                {
                    Search(v);
                }
            } else if(view is ScrollView)
            {
                ScrollView scRoot = (ScrollView)view;
                foreach (View v in scRoot.Children)
                {
                    Search(v);
                }
            }
        }

        private void Init()
        {
            buttons_colors = null;
        }

        public BUTTONS_COLOR()
        {
            Init();
        }
        
        public BUTTONS_COLOR(View view)
        {
            Init();
            Build(view);
        }

        // Function to check whether a button is enabled or not
        public bool GetIsButtonEnabled(Button b)
        {
            // Enabled state is tracked through InputTransparent, not IsEnabled.
            return !b.InputTransparent;
        }

        // Function to change the color of a button and set it as enabled or not
        public void SetIsButtonEnabled(Button b, bool s)
        {
            // IsEnabled stays true so the platform's own disabled styling never overrides the
            // colors set here.
            b.IsEnabled = true; // Less conflict with IsEnabled if InputTransparent by default is false but IsEnabled to true
            b.InputTransparent = !s;
            BUTTON_COLOR colors = null;
            if(buttons_colors != null)
            {
                if (buttons_colors.ContainsKey(b))
                {
                    colors = buttons_colors[b];
                }
            }
            // Unrecorded buttons get green with white text when enabled; every disabled button is
            // gray with white text.
            b.BackgroundColor = !s ? Color.Gray : (colors!=null ?  colors.Background : Color.Green);
            b.TextColor = !s ? Color.White : (colors != null ? colors.TextColor : Color.White);
        }
    }
}
