/*
 * Converts a bool into a WPF GridLength picked from a pipe-separated converter parameter, so a
 * bound flag can switch a grid row or column between two sizes.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace IXVONOR.WPF.Converters
{
    public class BoolToGridLengthConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isZoomed = value is bool && (bool)value;
            // Format: "WidthWhenTrue|WidthWhenFalse" or just "WidthWhenTrue"
            string[] widths = (parameter as string ?? "*|0").Split('|');
            
            // For example, the parameter "2*|0" gives "2*" for true and "0" for false. The
            // parameter "Auto" gives "0" for false. With no parameter, true gives star size, and
            // null or non-bool values count as false.
            string selected = isZoomed ? widths[0] : (widths.Length > 1 ? widths[1] : "0");
                
            return (System.Windows.GridLength)new System.Windows.GridLengthConverter().ConvertFromInvariantString(selected);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
