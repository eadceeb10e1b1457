using System;
using System.Globalization;
using Xamarin.Forms;

namespace Quavefen.Converters
{
    /// <summary>
    /// Gives the menu item colour for its selected state, from the application resources.
    /// </summary>
    public class SelectedColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return Application.Current.Resources[(bool)value ? "ItemMenuSelectedColor" : "ItemMenuNotSelectedColor"];
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
