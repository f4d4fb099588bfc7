using IXVONOR.Data.Context;
using System;
using System.Linq;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Veritabanındaki mevcut iş emri numaralarını tarayarak bir sonraki numarayı
    /// üreten küçük yardımcı sınıf.
    ///
    /// Kural: "IE-" + 5 haneli sayı (ör: IE-00012).
    ///
    /// Tarama iki kaynaktan yapılır:
    ///   1) IsEmirleri tablosu
    ///   2) Bağlantı ve tablo adı verilirse ürün tablosundaki FICHENO değerleri
    /// </summary>
    public static class IsEmriNoUretici
    {
        public const string Varsayilan = "IE-00001";

        /// <summary>
        /// connectionString + qProductTablo verilirse ürün tablosundaki "IE-" ile
        /// başlayan FICHENO değerleri de SqlConnection ile okunur; verilmezse
        /// yalnızca DbContext kullanılır.
        /// </summary>
        public static string GetNext(IxvonorDbContext context, string connectionString = null, string qProductTablo = null)
        {
            // Any failure, including a failing context query, falls back to the default number
            // rather than raising to the caller.
            try
            {
                // Every existing number is loaded into memory; with no records the list is empty
                // and the default number is returned.
                var mevcutNolar = context.IsEmirleri.Select(x => x.IsEmriNo).ToList();
                if (!string.IsNullOrWhiteSpace(connectionString) && !string.IsNullOrWhiteSpace(qProductTablo))
                {
                    try
                    {
                        using (var conn = new System.Data.SqlClient.SqlConnection(connectionString))
                        {
                            conn.Open();
                            // The table name is wrapped in brackets, with any "]" doubled, so it
                            // stays one bracketed identifier inside the query.
                            using (var cmd = new System.Data.SqlClient.SqlCommand(
                                "SELECT DISTINCT FICHENO FROM [dbo].[" + qProductTablo.Replace("]", "]]") + "] WHERE FICHENO LIKE 'IE-%'", conn))
                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read()) mevcutNolar.Add(reader[0]?.ToString());
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Tablodaki okuma başarısız olsa bile iş akışı bozulmasın
                    }
                }

                // En büyük sondaki sayıyı bul; yeni numara: o kaydın prefix'i +
                // (sayı+1), hane uzunluğu o kaydın sayısından alınır.
                bool adBulundu = false;
                // If no name has trailing digits these defaults stay, so the result becomes
                // "IE-00001".
                int enBuyuk = 0;
                string prefix = "IE-";
                int padding = 5;
                foreach (var no in mevcutNolar)
                {
                    if (string.IsNullOrEmpty(no)) continue;
                    adBulundu = true;
                    // Sadece sondaki rakamlara bak
                    string sayiStr = "";
                    int i = no.Length - 1;
                    while (i >= 0 && char.IsDigit(no[i])) { sayiStr = no[i] + sayiStr; i--; }
                    // Using >= lets a later record with the same number replace an earlier one, so
                    // its prefix and padding win. A name with no trailing digits parses nothing
                    // and is only counted as seen.
                    if (int.TryParse(sayiStr, out int n) && n >= enBuyuk)
                    {
                        enBuyuk = n;
                        // i stops just before the trailing digits, so the prefix is everything in
                        // front of them; for "IE-00012" it is "IE-" with padding 5.
                        string ref_ = no.Substring(0, i + 1);
                        prefix = string.IsNullOrEmpty(ref_) ? "IE-" : ref_;
                        padding = sayiStr.Length;
                    }
                }

                // Reached only when every number is null or empty; names with no digits still set
                // the flag and lead to "IE-" plus 1 padded to 5.
                if (!adBulundu)
                {
                    return Varsayilan;
                }

                int sonraki = enBuyuk + 1;
                // PadLeft never truncates: after "IE-99999" the result is "IE-100000". Example:
                // highest "IE-00012" gives "IE-00013".
                return prefix + sonraki.ToString().PadLeft(padding, '0');
            }
            catch (Exception)
            {
                return Varsayilan;
            }
        }
    }
}
