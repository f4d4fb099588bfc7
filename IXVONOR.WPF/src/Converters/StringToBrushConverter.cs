/*
 * Picks one of two brushes for a string. The gray EmptyBrush is used for non-strings, blank text
 * or the exact text "Henüz atanamadı", and the red DefaultBrush for any other text.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace IXVONOR.WPF.Converters
{
    public class StringToBrushConverter : IValueConverter
    {
        public Brush DefaultBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0xD3, 0x2F, 0x2F)); // Red 700
        public Brush EmptyBrush { get; set; } = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)); // Gray

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is string s)
            {
                // The check is an exact, case-sensitive match, so that text with extra spaces
                // around it or different casing gets DefaultBrush.
                if (s == "Henüz atanamadı" || string.IsNullOrWhiteSpace(s))
                {
                    return EmptyBrush;
                }
                return DefaultBrush;
            }
            return EmptyBrush;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
