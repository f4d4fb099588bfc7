/*
 * Imports open sales order lines from the source order tables as local order masters and details,
 * and opens one work order per line, for either the Market or the Hal order type. Aktar reads the
 * newest active extra-criteria row for the type and stops if all three criteria are empty.
 * Otherwise LogoSatirlariniOku fetches matching open lines that no existing master already
 * references, and DepoRefleri maps warehouse numbers to depot refs. Lines are grouped per order
 * fiche, and each fiche is written in its own transaction, so a failing fiche is rolled back and
 * detached while the rest go on. The returned Sonuc message sums up the counts and up to three
 * errors.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Services;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// LOGO'da açılmış, henüz IXVONOR'e gelmemiş açık satış siparişlerini (ORFICHE TRCODE=1)
    /// IXVONOR siparişi (master + detay) olarak alır ve her açık satır için bir iş emri açar;
    /// Market ve Hal üretim ekranları açılışta bunu çağırıp iş emri listesini yeniler.
    /// Hangi LOGO siparişinin Market, hangisinin Hal olduğu o sipariş tipinin Sipariş Ek
    /// Kriteri (müşteri / stok / depo kriteri) ile belirlenir; tipin kriteri yoksa hiçbir
    /// sipariş alınmaz. Daha önce alınmış (LOGOLOGICALREF) ya da IXVONOR'de aynı fiş
    /// numarasıyla bulunan siparişler atlanır.
    /// </summary>
    public static class LogoSiparisAktarici
    {
        /// <summary>
        /// Result handed back to the calling screen: a readable message saying whether the run
        /// imported, found nothing, was skipped or partly failed.
        /// </summary>
        public class Sonuc
        {
            public string Mesaj { get; set; }
        }

        /// <summary>LOGO Market siparişlerini aktarır (Market Üretim, İş Emirleri).</summary>
        public static Sonuc Aktar() =>
            Aktar(SiparisTipi.Market, (int)IsEmriTipi.LOGOMarketSiparis, "MARKET", "Market");

        /// <summary>LOGO Hal siparişlerini aktarır (Hal Üretim).</summary>
        public static Sonuc AktarHal() =>
            Aktar(SiparisTipi.Hal, (int)IsEmriTipi.LOGOHalSiparis, "HAL", "Hal");

        /// <summary>
        /// One joined row of order header and order line as read by LogoSatirlariniOku. Header
        /// fields repeat on every line of the same fiche, which is why Aktar takes them from the
        /// first line of each group.
        /// </summary>
        private class LogoSatir
        {
            public int FisRef, SatirRef, MusteriRef, DepoNo, StokRef, BirimRef;
            public string FisNo, BelgeNo, BirimKodu, Aciklama;
            public DateTime Tarih;
            public DateTime? Termin;
            /// <summary>
            /// Miktar is the ordered amount and Kalan is ordered minus shipped. The detail stores
            /// Miktar, while the work order is opened for Kalan only; 100 ordered with 30 shipped
            /// gives a detail of 100 and a work order of 70.
            /// </summary>
            public double Miktar, Kalan;
        }

        /// <summary>
        /// Shared import path for both order types. siparisTipi picks the criteria row and is
        /// stamped on each master, isEmriTipi goes on each work order, sezonKodu selects the active
        /// season, and ad feeds only the messages and the action log.
        /// </summary>
        private static Sonuc Aktar(SiparisTipi siparisTipi, int isEmriTipi, string sezonKodu, string ad)
        {
            string connStr = CurrentUserSession.ConnectionString;
            if (string.IsNullOrWhiteSpace(connStr))
                return new Sonuc { Mesaj = $"LOGO {ad} siparişleri aktarılamadı: oturum bağlantısı yok." };
            // Falls back to a fixed firm number when no firm is selected, and to period 1 when the
            // selected period is missing or not numeric. The period is zero-padded to two digits
            // (3 becomes "03") because it is part of the table names.
            int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
            int donemNo = int.TryParse(CurrentUserSession.SeciliDonemNo, out var d) ? d : 1;
            string donem = donemNo.ToString("00");

            using (var ctx = new IxvonorDbContext(connStr))
            {
                // When several active criteria rows exist for the type, the one with the highest
                // LogicalRef is used; with no row at all, null is passed for each criterion.
                int tip = (int)siparisTipi;
                var kriter = ctx.Set<IxvonorSiparisEkKriter>().AsNoTracking()
                    .Where(x => x.Aktif && x.SiparisTipi == tip)
                    .OrderByDescending(x => x.LogicalRef).FirstOrDefault();
                string musteriKriteri = KriterGuvenlik.Temizle(kriter?.MusteriEkKriter, "LogoSiparisAktarici.MusteriEkKriter");
                string stokKriteri = KriterGuvenlik.Temizle(kriter?.StokEkKriter, "LogoSiparisAktarici.StokEkKriter");
                string depoKriteri = KriterGuvenlik.Temizle(kriter?.SiparisDepoEkKriter, "LogoSiparisAktarici.DepoEkKriter");
                // Without any criterion nothing is imported, so a type with no configured criteria
                // never pulls in every open order.
                if (musteriKriteri == "" && stokKriteri == "" && depoKriteri == "")
                    return new Sonuc { Mesaj = $"LOGO {ad} siparişi aktarılmadı: {ad} sipariş tipi için Sipariş Ek Kriter tanımlı değil." };

                var satirlar = LogoSatirlariniOku(connStr, firmaNo, donem, musteriKriteri, stokKriteri, depoKriteri);
                if (satirlar.Count == 0)
                    return new Sonuc { Mesaj = $"LOGO'da aktarılacak yeni {ad} siparişi yok." };

                // The depot map and the season are resolved once, before the loop. A warehouse
                // number missing from the map gives DepoId 0 on the master and its work orders,
                // and a missing season leaves SezonId null.
                var depolar = DepoRefleri(connStr, firmaNo);
                int? sezonId = ctx.Set<IxvonorSezonlar>().Where(s => s.Aktif && s.Kodu == sezonKodu)
                                  .Select(s => (int?)s.LogicalRef).FirstOrDefault();
                int kullanici = CurrentUserSession.User?.LogicalRef ?? 0;
                // Product table name passed to IsEmriNoUretici, built from the firm and the padded
                // period the same way as the order tables; firm 5 and period "01" give
                // LG_5_01_QPRODUCT.
                string qProduct = $"LG_{firmaNo}_{donem}_QPRODUCT";
                int siparisSayisi = 0, isEmriSayisi = 0;
                var hatalar = new List<string>();

                // Rows arrive sorted by date, fiche ref and line number, so each group is one
                // fiche with its lines in order, and each group succeeds or fails as a whole.
                foreach (var fis in satirlar.GroupBy(s => s.FisRef))
                {
                    var ilk = fis.First();
                    int acilan = 0;
                    // The transaction spans the master, its details and their work orders. The
                    // SaveChanges calls inside it produce the LogicalRef values the child rows
                    // need, and they stay uncommitted until Commit.
                    using (var tr = ctx.Database.BeginTransaction())
                    {
                        try
                        {
                            var now = DateTime.Now;
                            // Header fields come from the first line. The delivery date is the
                            // earliest line due date (Min over nullable dates skips nulls) and
                            // falls back to the order date when no line has one.
                            var master = new IxvonorSiparisMaster
                            {
                                EntegrasyonId = CurrentUserSession.SeciliFirmaLogicalRef ?? 0,
                                Tarih = ilk.Tarih,
                                TeslimTarihi = fis.Min(s => s.Termin) ?? ilk.Tarih,
                                FisNo = ilk.FisNo,
                                BelgeNo = ilk.BelgeNo ?? "",
                                MusteriId = ilk.MusteriRef,
                                DepoId = depolar.TryGetValue(ilk.DepoNo, out var depoId) ? depoId : 0,
                                LogoFisNo = ilk.FisNo,
                                LogoLogicalRef = ilk.FisRef,
                                SezonId = sezonId,
                                SiparisTipi = siparisTipi,
                                // Sipariş LOGO'dan geldiği için hem onaylı hem aktarılmış sayılır.
                                Aktarildi = true,
                                Onay = true,
                                Aktif = true,
                                KayitZamani = now,
                                KayitEdenKullanici = kullanici
                            };
                            ctx.Set<IxvonorSiparisMaster>().Add(master);
                            // Saved at once so that master.LogicalRef is set before the details
                            // and work orders reference it.
                            ctx.SaveChanges();

                            foreach (var s in fis)
                            {
                                var detay = new IxvonorSiparisDetay
                                {
                                    SiparisId = master.LogicalRef,
                                    StokId = s.StokRef,
                                    Miktar = s.Miktar,
                                    BirimId = s.BirimRef,
                                    Aciklama = s.Aciklama,
                                    Aktarildi = true,
                                    Aktif = true,
                                    LogoLogicalRef = s.SatirRef,
                                    KayitZamani = now,
                                    KayitEdenKullanici = kullanici
                                };
                                ctx.Set<IxvonorSiparisDetay>().Add(detay);
                                // Each detail is saved on its own so that detay.LogicalRef exists
                                // for the work order's SiparisDetayId.
                                ctx.SaveChanges();

                                // İş emri numarası kaydedilmiş iş emirlerinden türetildiği için her iş emri ayrı kaydedilir.
                                ctx.Set<IxvonorIsEmri>().Add(new IxvonorIsEmri
                                {
                                    IsEmriNo = IsEmriNoUretici.GetNext(ctx, connStr, qProduct),
                                    UretimNoktasi = "",
                                    PartiNo = "",
                                    SiparisId = master.LogicalRef,
                                    SiparisDetayId = detay.LogicalRef,
                                    StokId = s.StokRef,
                                    Miktar = s.Kalan,
                                    NormalMiktar = s.Kalan,
                                    BirimId = s.BirimRef,
                                    BirimKodu = s.BirimKodu,
                                    MusteriId = s.MusteriRef,
                                    DepoId = master.DepoId,
                                    SezonId = sezonId,
                                    FirmaNo = firmaNo,
                                    DonemNo = donemNo,
                                    IsEmriTipi = isEmriTipi,
                                    BelgeNumarasi = master.BelgeNo,
                                    Aktif = true,
                                    KayitZamani = now,
                                    KayitEdenKullanici = kullanici
                                });
                                ctx.SaveChanges();
                                acilan++;
                            }
                            // The counters grow only after a commit, so a rolled-back fiche adds
                            // nothing to the totals even if some of its rows had already been
                            // saved inside the transaction.
                            tr.Commit();
                            siparisSayisi++;
                            isEmriSayisi += acilan;
                        }
                        catch (Exception ex)
                        {
                            GuvenliRollback.Dene(tr);
                            // Başarısız siparişin eklenmiş kayıtları context'ten atılır; sonraki sipariş temiz başlar.
                            foreach (var e in ctx.ChangeTracker.Entries().ToList()) e.State = System.Data.Entity.EntityState.Detached;
                            // Each error is keyed by fiche number and uses the innermost exception
                            // message; the loop then continues with the next fiche.
                            hatalar.Add($"{ilk.FisNo}: {ex.GetBaseException().Message}");
                        }
                    }
                }

                // The action log entry is written only when at least one order went through.
                if (siparisSayisi > 0)
                    LogServisi.Aksiyon("LogoSiparisAktarim", ad, "IXVONOR_SIPARISMASTER", null, null,
                        $"LOGO'dan {siparisSayisi} {ad} siparişi alındı, {isEmriSayisi} iş emri açıldı.");
                // The message always carries both counts. When there are failures, it adds the
                // total failure count and only the first three error texts, joined by semicolons.
                return new Sonuc
                {
                    Mesaj = $"LOGO {ad}: {siparisSayisi} sipariş aktarıldı, {isEmriSayisi} iş emri açıldı."
                            + (hatalar.Count > 0 ? $" {hatalar.Count} sipariş aktarılamadı: " + string.Join("; ", hatalar.Take(3)) : "")
                };
            }
        }

        /// <summary>
        /// Runs a single query over the period's order header and line tables. It keeps sales
        /// orders (TRCODE 1) that are not cancelled, whose lines have LINETYPE 0, are not closed
        /// and still have an unshipped amount. It also skips any header already matched by a local
        /// master through LOGOLOGICALREF, FISNO or LOGOFISNO.
        /// </summary>
        private static List<LogoSatir> LogoSatirlariniOku(string connStr, int firmaNo, string donem,
                                                         string musteriKriteri, string stokKriteri, string depoKriteri)
        {
            string sql = $@"
                SELECT FM.LOGICALREF AS FISREF, FM.FICHENO, FM.DOCODE, FM.DATE_, FM.CLIENTREF, FM.SOURCEINDEX,
                       SH.LOGICALREF AS SATIRREF, SH.STOCKREF, SH.AMOUNT, SH.SHIPPEDAMOUNT, SH.UOMREF,
                       SH.DUEDATE, SH.LINEEXP, U.CODE AS BIRIMKODU
                FROM LG_{firmaNo}_{donem}_ORFICHE FM WITH(NOLOCK)
                JOIN LG_{firmaNo}_{donem}_ORFLINE SH WITH(NOLOCK) ON SH.ORDFICHEREF = FM.LOGICALREF
                LEFT JOIN LG_{firmaNo}_UNITSETL U WITH(NOLOCK) ON U.LOGICALREF = SH.UOMREF
                WHERE FM.TRCODE = 1 AND FM.CANCELLED = 0 AND SH.LINETYPE = 0 AND SH.CLOSED = 0
                  AND SH.AMOUNT > SH.SHIPPEDAMOUNT
                  AND NOT EXISTS (SELECT 1 FROM IXVONOR_SIPARISMASTER sm
                                  WHERE sm.LOGOLOGICALREF = FM.LOGICALREF OR sm.FISNO = FM.FICHENO OR sm.LOGOFISNO = FM.FICHENO)";
            // Each non-empty criterion adds an IN filter over a view subquery built by
            // KriterGuvenlik.WhereEkle. The filters are joined with AND, so a line must pass every
            // configured one: customer by CLIENTREF, stock per line by STOCKREF, and warehouse by
            // matching SOURCEINDEX to DEPONO.
            if (musteriKriteri != "")
                sql += $" AND FM.CLIENTREF IN ({KriterGuvenlik.WhereEkle($"SELECT LOGICALREF FROM VIEW_IXVONOR_MUSTERILER_{firmaNo}", musteriKriteri)})";
            if (stokKriteri != "")
                sql += $" AND SH.STOCKREF IN ({KriterGuvenlik.WhereEkle($"SELECT LOGICALREF FROM VIEW_IXVONOR_STOKLAR_{firmaNo}", stokKriteri)})";
            if (depoKriteri != "")
                sql += $" AND FM.SOURCEINDEX IN ({KriterGuvenlik.WhereEkle($"SELECT DEPONO FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}", depoKriteri)})";
            // This ordering is what lets Aktar take the first row of a group as the fiche header
            // and create work orders in line order.
            sql += " ORDER BY FM.DATE_, FM.LOGICALREF, SH.LINENO_";

            var liste = new List<LogoSatir>();
            using (var conn = new SqlConnection(connStr))
            using (var cmd = new SqlCommand(sql, conn))
            {
                conn.Open();
                using (var dr = cmd.ExecuteReader())
                {
                    while (dr.Read())
                    {
                        // Null amounts read as 0. Rows returned by the query already satisfy
                        // AMOUNT > SHIPPEDAMOUNT, so Kalan comes out positive.
                        double miktar = dr["AMOUNT"] != DBNull.Value ? Convert.ToDouble(dr["AMOUNT"]) : 0;
                        double sevk = dr["SHIPPEDAMOUNT"] != DBNull.Value ? Convert.ToDouble(dr["SHIPPEDAMOUNT"]) : 0;
                        // Nullable columns map to defaults: a missing date becomes today, missing
                        // refs become 0 and a missing due date stays null. A null fiche number,
                        // document code, unit code or line note becomes an empty string through
                        // DBNull.ToString. FISREF and SATIRREF are converted without a null check.
                        liste.Add(new LogoSatir
                        {
                            FisRef = Convert.ToInt32(dr["FISREF"]),
                            FisNo = dr["FICHENO"]?.ToString(),
                            BelgeNo = dr["DOCODE"]?.ToString(),
                            Tarih = dr["DATE_"] != DBNull.Value ? Convert.ToDateTime(dr["DATE_"]) : DateTime.Today,
                            MusteriRef = dr["CLIENTREF"] != DBNull.Value ? Convert.ToInt32(dr["CLIENTREF"]) : 0,
                            DepoNo = dr["SOURCEINDEX"] != DBNull.Value ? Convert.ToInt32(dr["SOURCEINDEX"]) : 0,
                            SatirRef = Convert.ToInt32(dr["SATIRREF"]),
                            StokRef = dr["STOCKREF"] != DBNull.Value ? Convert.ToInt32(dr["STOCKREF"]) : 0,
                            BirimRef = dr["UOMREF"] != DBNull.Value ? Convert.ToInt32(dr["UOMREF"]) : 0,
                            BirimKodu = dr["BIRIMKODU"]?.ToString(),
                            Termin = dr["DUEDATE"] != DBNull.Value ? Convert.ToDateTime(dr["DUEDATE"]) : null,
                            Aciklama = dr["LINEEXP"]?.ToString(),
                            Miktar = miktar,
                            Kalan = miktar - sevk
                        });
                    }
                }
            }
            return liste;
        }

        /// <summary>LOGO ambar numarası → IXVONOR depo LogicalRef.</summary>
        private static Dictionary<int, int> DepoRefleri(string connStr, int firmaNo)
        {
            // If the view lists the same DEPONO twice, the later row overwrites the earlier one in
            // the map.
            var sonuc = new Dictionary<int, int>();
            using (var conn = new SqlConnection(connStr))
            using (var cmd = new SqlCommand($"SELECT LOGICALREF, DEPONO FROM VIEW_IXVONOR_DEPOLAR_{firmaNo}", conn))
            {
                conn.Open();
                using (var dr = cmd.ExecuteReader())
                    while (dr.Read())
                        sonuc[Convert.ToInt32(dr["DEPONO"])] = Convert.ToInt32(dr["LOGICALREF"]);
            }
            return sonuc;
        }
    }
}
