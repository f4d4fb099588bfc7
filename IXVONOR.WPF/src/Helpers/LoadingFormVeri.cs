/*
 * Builds the data for a loading form for one work order by reading SQL Server over a single open
 * connection. A first query reads the work order's outgoing, non-deleted movement rows of the
 * document type in AracYuklemeTipi, and collects distinct work order numbers, order ids and
 * customer ids as it goes. Those sets then drive a lookup of order slip numbers and of one
 * customer's details. A last query fills the logistics firm, plate, driver and ship date from the
 * work order. Each reader is disposed before the next command runs on the same connection.
 */
using IXVONOR.Core.Enums;
using IXVONOR.Services;
using IXVONOR.Services.Auth;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Loading Form veri toplayıcı — bir İŞ EMRİ için araca yüklenen tüm mallar.
    /// AracYukleme = EvrakTipi 9.
    /// </summary>
    public static class LoadingFormVeri
    {
        private const int AracYuklemeTipi = (int)NorveliaVeLogoEvrakTipi.AracYerlestirme1;

        public static LoadingFormData AlByIsEmri(string connStr, int firmaNo, int isEmriId)
        {
            // Tarih starts as the current time and is replaced only if the work order has a
            // non-null SEVKTARIHI in the last query.
            LoadingFormData d = new LoadingFormData { Tarih = DateTime.Now };
            // The full name is preferred and the user name is the fallback; both are null when the
            // session has no user, and that null is passed on to EtiketKayitBilgisi.Olustur.
            string kaydeden = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            d.KayitBilgisi = EtiketKayitBilgisi.Olustur(kaydeden, DateTime.Now, null, null, true);

            // İş emrine bağlı satırlar
            HashSet<string> isEmriNolar = new HashSet<string>();
            // Sets keep ids distinct, so many rows of the same order or customer give one entry
            // each.
            HashSet<int> siparisIdler = new HashSet<int>();
            HashSet<int> musteriIdler = new HashSet<int>();
            using (SqlConnection cn = new SqlConnection(connStr))
            {
                cn.Open();
                // firmaNo goes into the view name by interpolation because a table name cannot be
                // a parameter. The inner JOIN drops movement rows with no matching work order,
                // while the LEFT JOINs leave stock, region, batch and lot columns null. Rows sort
                // by ADRESKODU read as a number (TRY_CONVERT gives NULL for non-numeric codes),
                // then by LOGICALREF.
                using (SqlCommand cmd = new SqlCommand($@"
                    SELECT y.ADRESKODU, y.ETIKETNUMARASI, y.NETAGIRLIK, y.ISEMRINO,
                           s.STOKKODU, s.STOKADI, b.KODU AS BOLGE, p.PARTIKODU AS PARTI, g.KODU AS GGNLOT,
                           ie.MUSTERIID, ie.SIPARISID
                    FROM IXVONOR_HAREKETLER y
                    LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON y.STOKID = s.LOGICALREF
                    LEFT JOIN IXVONOR_BOLGELER b ON y.BOLGEID = b.LOGICALREF
                    LEFT JOIN IXVONOR_PARTILER p ON y.PARTIID = p.LOGICALREF
                    LEFT JOIN IXVONOR_GGNLOTNOLAR g ON y.GGNLOTNOID = g.LOGICALREF
                    JOIN IXVONOR_ISEMIRLERI ie ON y.ISEMRIID = ie.LOGICALREF
                    WHERE y.EVRAKTIPI = @tip AND y.GIRISCIKISTIPI = 'C' AND ISNULL(y.SILINIDIMI,0) = 0 AND y.ISEMRIID = @ie
                    ORDER BY TRY_CONVERT(INT, y.ADRESKODU), y.LOGICALREF", cn))
                {
                    cmd.Parameters.AddWithValue("@tip", AracYuklemeTipi);
                    cmd.Parameters.AddWithValue("@ie", isEmriId);
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Null label numbers and weights become 0, while a null text column
                            // becomes an empty string, since DBNull.ToString returns "".
                            d.Satirlar.Add(new LoadingFormRow
                            {
                                AdresKodu = r["ADRESKODU"]?.ToString(),
                                EtiketNo  = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                NetAgirlik= r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                StokKodu  = r["STOKKODU"]?.ToString(),
                                StokAdi   = r["STOKADI"]?.ToString(),
                                Bolge     = r["BOLGE"]?.ToString(),
                                Parti     = r["PARTI"]?.ToString(),
                                GgnLot    = r["GGNLOT"]?.ToString()
                            });
                            string isNo = r["ISEMRINO"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(isNo)) isEmriNolar.Add(isNo);
                            // Null or zero ids are skipped, so they never reach the IN list or the
                            // customer lookup.
                            if (r["SIPARISID"] != DBNull.Value) { int sp = Convert.ToInt32(r["SIPARISID"]); if (sp != 0) siparisIdler.Add(sp); }
                            if (r["MUSTERIID"] != DBNull.Value) { int ms = Convert.ToInt32(r["MUSTERIID"]); if (ms != 0) musteriIdler.Add(ms); }
                        }
                    }
                }
                // With no rows this is an empty string.
                d.IsEmriNolar = string.Join(", ", isEmriNolar);

                // Sipariş no(ları)
                if (siparisIdler.Count > 0)
                {
                    List<string> nolar = new List<string>();
                    // The list holds only the integers gathered above; for example ids 12 and 40
                    // give "12,40".
                    string inList = string.Join(",", siparisIdler);
                    using (SqlCommand cmdS = new SqlCommand($"SELECT FISNO FROM IXVONOR_SIPARISMASTER WHERE LOGICALREF IN ({inList})", cn))
                    using (SqlDataReader rs = cmdS.ExecuteReader())
                    {
                        while (rs.Read()) { string f = rs["FISNO"]?.ToString(); if (!string.IsNullOrWhiteSpace(f)) nolar.Add(f); }
                    }
                    // SiparisNolar is left unassigned when no order id was found.
                    d.SiparisNolar = string.Join(", ", nolar);
                }

                // Müşteri
                if (musteriIdler.Count > 0)
                {
                    // Only one customer is shown; when rows carry several customer ids, the one
                    // taken is whichever the set yields first.
                    int musId = musteriIdler.First();
                    using (SqlCommand cmdM = new SqlCommand($"SELECT KODU, UNVAN, ADRES, IL, ILCE FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} WHERE LOGICALREF = @m", cn))
                    {
                        cmdM.Parameters.AddWithValue("@m", musId);
                        using (SqlDataReader rm = cmdM.ExecuteReader())
                        {
                            // If the customer is missing from the view, all customer fields stay
                            // null.
                            if (rm.Read())
                            {
                                d.MusteriKodu  = rm["KODU"]?.ToString();
                                d.MusteriUnvan = rm["UNVAN"]?.ToString();
                                d.MusteriAdres = rm["ADRES"]?.ToString();
                                d.MusteriIl    = rm["IL"]?.ToString();
                                d.MusteriIlce  = rm["ILCE"]?.ToString();
                            }
                        }
                    }
                }

                // Lojistik / Plaka / Şoför / Tarih
                using (SqlCommand cmdA = new SqlCommand(@"SELECT lf.UNVAN AS LOJISTIK, pl.KODU AS PLAKA, so.ADSOYAD AS SOFOR, so.TCKIMLIKNO AS TC, ie.SEVKTARIHI
                             FROM IXVONOR_ISEMIRLERI ie
                             LEFT JOIN IXVONOR_LOJISTIKFIRMASI lf ON ie.LOJISTIKFIRMAID = lf.LOGICALREF
                             LEFT JOIN IXVONOR_PLAKALAR pl ON ie.PLAKAID = pl.LOGICALREF
                             LEFT JOIN IXVONOR_SOFORLER so ON ie.SOFORID = so.LOGICALREF
                             WHERE ie.LOGICALREF = @ie", cn))
                {
                    // This query reads the work order itself, so it runs even when no movement
                    // rows matched.
                    cmdA.Parameters.AddWithValue("@ie", isEmriId);
                    using (SqlDataReader ra = cmdA.ExecuteReader())
                    {
                        if (ra.Read())
                        {
                            d.LojistikFirma = ra["LOJISTIK"]?.ToString();
                            d.Plaka         = ra["PLAKA"]?.ToString();
                            d.SoforAdSoyad  = ra["SOFOR"]?.ToString();
                            d.SoforTc       = ra["TC"]?.ToString();
                            if (ra["SEVKTARIHI"] != DBNull.Value) d.Tarih = Convert.ToDateTime(ra["SEVKTARIHI"]);
                        }
                    }
                }
            }
            // When nothing matched, the result has an empty row list and only the header fields
            // set.
            return d;
        }
    }
}
