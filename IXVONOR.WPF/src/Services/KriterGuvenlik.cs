/*
 * Screens the extra criterion text that screens join into SQL and then appends it to a query.
 * Temizle trims the text and returns an empty string for blank input or for any match of the
 * dangerous pattern, logging each block. WhereEkle adds the criterion before any ORDER BY but does
 * no screening of its own, so callers run Temizle first.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Kullanıcı/ekrandan gelen sipariş kriterinin SQL'e birebir eklenmesi tehlikelidir.
    /// Burada kriter tehlikeli SQL ifadelerine karşı denetlenir; eşleşen kriter
    /// uygulanmaz ve log'lanır.
    /// </summary>
    public static class KriterGuvenlik
    {
        /// <summary>
        /// Case is ignored and keywords need word boundaries, so a column such as SELECTED does not
        /// match, while "xp_" and "sp_" match at any word start.
        /// </summary>
        private static readonly Regex Tehlikeli = new Regex(
            @"(;)|(--)|(/\*)|(\*/)|(\bxp_)|(\bsp_)|(\bexec\b)|(\bexecute\b)|(\bdrop\b)|(\btruncate\b)|(\bdelete\b)|(\balter\b)|(\bcreate\b)|(\binsert\b)|(\bupdate\b)|(\bmerge\b)|(\bgrant\b)|(\brevoke\b)|(\bshutdown\b)|(\bwaitfor\b)|(\bunion\b)|(\bselect\b)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static string Temizle(string kriter, string kaynak = null)
        {
            if (string.IsNullOrWhiteSpace(kriter)) return "";
            var k = kriter.Trim();
            if (Tehlikeli.IsMatch(k))
            {
                // Logging failures are swallowed, so a blocked criterion still returns empty
                // rather than throwing.
                try
                {
                    ErrorLogger.Warning("Tehlikeli SQL kriteri engellendi (" + kaynak + "): " + k);
                    LogServisi.Aksiyon("Guvenlik", "KriterEngellendi", kaynak ?? "EkKriter", null, null,
                        "Tehlikeli kriter uygulanmadı (" + kaynak + "): " + k);
                }
                catch { }
                return ""; // tehlikeli kriter yok sayılır
            }
            return k;
        }

        /// <summary>Kriteri SELECT metnine WHERE veya AND ile ekler; ORDER BY sonda korunur.</summary>
        public static string WhereEkle(string sql, string kriter)
        {
            if (string.IsNullOrWhiteSpace(sql) || string.IsNullOrWhiteSpace(kriter)) return sql;
            var k = kriter.Trim();
            // For example, "SELECT * FROM T ORDER BY A" with "AND X=1" becomes "SELECT * FROM T
            // WHERE X=1 ORDER BY A".
            var orderByIdx = sql.IndexOf("ORDER BY", StringComparison.OrdinalIgnoreCase);
            var tabanSql = orderByIdx >= 0 ? sql.Substring(0, orderByIdx) : sql;
            var orderBy = orderByIdx >= 0 ? " " + sql.Substring(orderByIdx) : "";
            var whereVar = Regex.IsMatch(tabanSql, @"\bWHERE\b", RegexOptions.IgnoreCase);
            // Kriter başına zaten WHERE koyulmuşsa soydur
            var temiz = k;
            // A leading OR is also stripped, so it is joined with AND like the rest.
            if (Regex.IsMatch(temiz, @"^WHERE\b", RegexOptions.IgnoreCase)) temiz = temiz.Substring(5).Trim();
            else if (Regex.IsMatch(temiz, @"^AND\b", RegexOptions.IgnoreCase)) temiz = temiz.Substring(3).Trim();
            else if (Regex.IsMatch(temiz, @"^OR\b", RegexOptions.IgnoreCase)) temiz = temiz.Substring(2).Trim();
            // A criterion that was only a keyword, such as "AND", leaves the SQL unchanged.
            if (string.IsNullOrWhiteSpace(temiz)) return sql;
            // After an existing WHERE the criterion is parenthesized, so its own OR cannot widen
            // the earlier conditions.
            var ekleme = whereVar ? " AND (" + temiz + ")" : " WHERE " + temiz;
            return tabanSql.TrimEnd() + ekleme + orderBy;
        }
    }
}
