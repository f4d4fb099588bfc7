using System;
using System.Text.RegularExpressions;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Kriter GUVENLIGI — operatorlerin yazdigi "ek kriter" metnini (acilir liste,
    /// gelismis arama, rapor filtresi vb.) SQL'e eklemeden once DOGRULAR.
    /// Isteyen yetkili WHERE ekleyebilir; ama DELETE/DROP gibi tehlikeli ifadeler
    /// ve yorum/ayirici karakterler iceren kriter uygulanmaz.
    /// </summary>
    public static class KriterGuvenlik
    {
        // Tehlikeli SQL ifadeleri: yorum, ayirici, sistem SP'leri, DDL/DML, sonsuz bekleme, UNION/alt sorgu.
        // Bunlardan herhangi biri varsa kriter GECERSIZ sayilir ve uygulanmaz.
        private static readonly Regex Tehlikeli = new Regex(
            @"(;)|(--)|(/\*)|(\*/)|(\bxp_)|(\bsp_)|(\bexec\b)|(\bexecute\b)|(\bdrop\b)|(\btruncate\b)|(\bdelete\b)|(\balter\b)|(\bcreate\b)|(\binsert\b)|(\bupdate\b)|(\bmerge\b)|(\bgrant\b)|(\brevoke\b)|(\bshutdown\b)|(\bwaitfor\b)|(\bunion\b)|(\bselect\b)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Kriter metnini temizle/dogrula:
        /// - tehlikeli ifade varsa: uyari loglar + bos döndür (uygulanmaz)
        /// - guvenliyse: sadece trim edilmis halini döndürür (null/boşluk → "")
        /// </summary>
        public static string Temizle(string kriter, string kaynak = null)
        {
            if (string.IsNullOrWhiteSpace(kriter)) return "";
            string k = kriter.Trim();

            if (Tehlikeli.IsMatch(k))
            {
                // Tehlikeli kriter — logla, uygulama. Asla exception atma.
                try
                {
                    ErrorLogger.Warning($"Tehlikeli SQL kriteri engellendi ({kaynak}): {k}");
                    LogServisi.Aksiyon("Guvenlik", "KriterEngellendi", kaynak ?? "EkKriter", null, null,
                        "Tehlikeli kriter uygulanmadı (" + kaynak + "): " + k);
                }
                catch { }
                return "";
            }

            return k;
        }

        /// <summary>
        /// Temizlenmiş bir kriteri SQL'e WHERE/AND eklemesiyle birleştirir. Boş kriter → sql
        /// değişmez. SQL'de zaten WHERE varsa <c>AND kriter</c>, yoksa <c>WHERE kriter</c>
        /// ekler; sondaki ORDER BY korunur.
        /// </summary>
        public static string WhereEkle(string sql, string kriter)
        {
            if (string.IsNullOrWhiteSpace(sql) || string.IsNullOrWhiteSpace(kriter)) return sql;
            string k = kriter.Trim();

            // ORDER BY'ı ayır — eklemeyi ondan önce yap, sonra geri koy.
            int orderIdx = sql.IndexOf("ORDER BY", System.StringComparison.OrdinalIgnoreCase);
            string gov = orderIdx >= 0 ? sql.Substring(0, orderIdx) : sql;
            string orderKuyruk = orderIdx >= 0 ? " " + sql.Substring(orderIdx) : "";

            bool whereVar = Regex.IsMatch(gov, @"\bWHERE\b", RegexOptions.IgnoreCase);
            // operatör zaten verildiyse (örn. 'AND ...'), çift AND üretme — temizle.
            string colonKriter = k;
            if (Regex.IsMatch(colonKriter, @"^WHERE\b", RegexOptions.IgnoreCase)) colonKriter = colonKriter.Substring(5).Trim();
            else if (Regex.IsMatch(colonKriter, @"^AND\b", RegexOptions.IgnoreCase)) colonKriter = colonKriter.Substring(3).Trim();
            else if (Regex.IsMatch(colonKriter, @"^OR\b", RegexOptions.IgnoreCase)) colonKriter = colonKriter.Substring(2).Trim();
            if (string.IsNullOrWhiteSpace(colonKriter)) return sql;

            string ekleme = whereVar
                ? " AND (" + colonKriter + ")"
                : " WHERE " + colonKriter;

            return gov.TrimEnd() + ekleme + orderKuyruk;
        }
    }
}
