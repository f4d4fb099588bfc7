/*
 * Adds up one named numeric property over the IxvonorHareketler items in a bound collection and
 * returns the total as text with two decimals. It walks into CollectionViewGroup entries, so a
 * grouped view totals every nested item. Conversion is one-way only.
 */
using System;
using System.Collections;
using System.Globalization;
using System.Windows.Data;
using IXVONOR.Core.Entities;
using System.Reflection;

namespace IXVONOR.WPF.Converters
{
    public class GroupSumConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable items = value as IEnumerable;
            string propName = parameter as string;

            if (items == null || string.IsNullOrWhiteSpace(propName))
                return "0,00";

            // The property is looked up on IxvonorHareketler only; a name not on that type
            // returns zero.
            PropertyInfo pi = typeof(IxvonorHareketler).GetProperty(propName);
            if (pi == null) return "0,00";

            double sum = Topla(items, pi);
            // N2 formats with the current thread culture, not the culture argument, so 1234.5 may
            // show as "1,234.50" or "1.234,50". The early "0,00" fallbacks are fixed text.
            return sum.ToString("N2");
        }

        /// <summary>
        /// Works recursively: each group adds its items' total, and any item that is neither a
        /// group nor IxvonorHareketler is ignored.
        /// </summary>
        private double Topla(IEnumerable items, PropertyInfo pi)
        {
            double total = 0;
            foreach (var item in items)
            {
                if (item is System.Windows.Data.CollectionViewGroup group)
                {
                    total += Topla(group.Items, pi);
                }
                else if (item is IxvonorHareketler h)
                {
                    var val = pi.GetValue(h);
                    if (val != null)
                    {
                        // A value that cannot be turned into a double is skipped, so it adds
                        // nothing instead of breaking the whole sum.
                        try { total += System.Convert.ToDouble(val); } catch { }
                    }
                }
            }
            return total;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
