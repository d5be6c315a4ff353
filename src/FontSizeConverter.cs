/*
 * Scales a numeric parameter by the width of the current main page, for use as a one-way XAML
 * value converter.
 */
using System;

using Xamarin.Forms;

namespace Brain
{
    public class FontSizeConverter : IValueConverter
    {
        private double screenWidth { get { return Application.Current.MainPage.Width; } }

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The parameter must be a boxed double; any other type, or a missing MainPage,
                // throws and falls through to returning value unchanged.
                double maximumWidthLabel = (double)parameter;
                double widthLabelChanged = maximumWidthLabel;

                // Example: a parameter of 20 on a 1500-wide page gives 35. Widths from 800 to 1020
                // leave the parameter as it is.
                if (screenWidth > 2400)
                {
                    widthLabelChanged *= 2;
                }
                else if (screenWidth > 1440)
                {
                    widthLabelChanged *= 1.75;
                }
                else if (screenWidth > 1020)
                {
                    widthLabelChanged *= 1.25;
                }
                else if (screenWidth < 800)
                {
                    widthLabelChanged *= 0.75;
                }
                return widthLabelChanged;
            }
            catch (Exception)
            {
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Only one-way bindings are supported.
            throw new NotImplementedException();
        }
    }
}
