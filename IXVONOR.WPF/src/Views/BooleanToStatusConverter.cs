/*
 * Turns a boolean binding value into a status label: true gives "Silindi", while false, null or
 * any non-boolean value gives "Aktif". ConvertBack throws, so bindings using it must be one-way.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace IXVONOR.WPF.Views;

public class BooleanToStatusConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return b ? "Silindi" : "Aktif";
        }
        return "Aktif";
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        throw new NotImplementedException();
    }
}
