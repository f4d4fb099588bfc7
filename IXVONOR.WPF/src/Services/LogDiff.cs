/*
 * Collects field-by-field changes for logging. Ekle formats the old and new values the same way
 * and records a LogAlanDegisiklik only when the two texts differ. VarMi reports whether anything
 * was recorded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace IXVONOR.WPF.Services
{
    /// <summary>Alan-alan fark toplayıcı.</summary>
    public class LogDiff
    {
        public List<LogAlanDegisiklik> Liste { get; } = new List<LogAlanDegisiklik>();
        public bool VarMi => Liste.Count > 0;

        public void Ekle(string alan, object eski, object yeni)
        {
            string e = Bicim(eski), y = Bicim(yeni);
            // Values are compared as formatted text. So null and "" count as equal, and changes
            // below four decimals or in a DateTime's seconds are not recorded; for example,
            // 1.23451 and 1.23449 both become 1.2345.
            if (!string.Equals(e ?? "", y ?? "", StringComparison.Ordinal))
                Liste.Add(new LogAlanDegisiklik { Alan = alan, Eski = e, Yeni = y });
        }

        private static string Bicim(object o)
        {
            if (o == null) return "";
            if (o is double dd) return dd.ToString("0.####", CultureInfo.InvariantCulture);
            if (o is float ff) return ff.ToString("0.####", CultureInfo.InvariantCulture);
            if (o is decimal mm) return mm.ToString("0.####", CultureInfo.InvariantCulture);
            if (o is DateTime dt) return dt.ToString("dd.MM.yyyy HH:mm");
            if (o is bool b) return b ? "Evet" : "Hayır";
            return o.ToString();
        }
    }
}
