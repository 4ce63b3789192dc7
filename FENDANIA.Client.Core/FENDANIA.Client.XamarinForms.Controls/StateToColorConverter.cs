/*
 * Maps a state string to a colour for a binding: "2" gives red and "1" gives orange. Anything else
 * gives Color.Default, including null or a number such as 2 that is not a string. ConvertBack
 * throws, so the converter suits one-way bindings only.
 */
using System;
using System.Globalization;
using Xamarin.Forms;

namespace FENDANIA.Client.XamarinForms.Controls
{
    /// <summary>
    /// Label colour of a series' expiry state: "2" (expired) red, "1" (expires soon) orange.
    /// </summary>
    public class StateToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            switch (value as string)
            {
                case "2":
                    return Color.Red;
                case "1":
                    return Color.Orange;
                default:
                    return Color.Default;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
