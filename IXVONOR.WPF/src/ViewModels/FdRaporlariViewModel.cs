/*
 * Loads Freeze Dry movement rows for a date range into two bound collections, one per report tab,
 * and exports either tab to Excel or PDF. ListeleAsync runs Yukle twice on the thread pool, first
 * for type 25 and then for types 26 and 27, then replaces both collections and their summary
 * texts. Yukle reads the connection string and firm number from CurrentUserSession on every call.
 * Disari turns a collection into header and value arrays for RaporExporter, and every path reports
 * its outcome through StatusMessage.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>Freeze Dry rapor ekranı: FD Hammadde + FD Mamul ayrı sekmeler.</summary>
    public class FdRaporlariViewModel : BaseViewModel
    {
        /// <summary>
        /// Defaults to the last month up to today.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddMonths(-1);
        private DateTime _tarihBitis = DateTime.Today;
        /// <summary>
        /// Summary lines built by Ozet; they stay null until the first successful load.
        /// </summary>
        private string _hammaddeOzet;
        private string _mamulOzet;

        /// <summary>
        /// Changing a date only raises change notification; the lists are not reloaded until
        /// ListeleCommand or LoadAsync runs.
        /// </summary>
        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged("TarihBaslangic"); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged("TarihBitis"); } }
        public string HammaddeOzet { get => _hammaddeOzet; set { _hammaddeOzet = value; OnPropertyChanged("HammaddeOzet"); } }
        public string MamulOzet { get => _mamulOzet; set { _mamulOzet = value; OnPropertyChanged("MamulOzet"); } }

        /// <summary>
        /// Getter-only so the view stays bound to the same instances; only their contents are
        /// replaced.
        /// </summary>
        public ObservableCollection<FdRaporSatiri> FdHammadde { get; } = new ObservableCollection<FdRaporSatiri>();
        public ObservableCollection<FdRaporSatiri> FdMamul { get; } = new ObservableCollection<FdRaporSatiri>();

        public ICommand ListeleCommand { get; }
        public ICommand ExcelHammaddeCommand { get; }
        public ICommand PdfHammaddeCommand { get; }
        public ICommand ExcelMamulCommand { get; }
        public ICommand PdfMamulCommand { get; }

        public FdRaporlariViewModel()
        {
            // ListeleAsync catches its own exceptions, so a failed load shows up in StatusMessage
            // rather than leaving the command.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            // All four export commands share Disari: the flag picks PDF when true and Excel when
            // false, and the name is the file base, which also becomes the PDF title with
            // underscores turned into spaces.
            ExcelHammaddeCommand = new RelayCommand(() => Disari(FdHammadde, "FD_Hammadde", false));
            PdfHammaddeCommand = new RelayCommand(() => Disari(FdHammadde, "FD_Hammadde", true));
            ExcelMamulCommand = new RelayCommand(() => Disari(FdMamul, "FD_Mamul", false));
            PdfMamulCommand = new RelayCommand(() => Disari(FdMamul, "FD_Mamul", true));
        }

        /// <summary>
        /// Opening the screen runs the same load, using the default one-month range.
        /// </summary>
        public override async Task LoadAsync()
        {
            await ListeleAsync();
        }

        private async Task ListeleAsync()
        {
            // IsBusy stops overlapping loads when the command is triggered again during a query.
            if (IsBusy) return;
            // Set before the try so the finally block always clears it, even when a query throws.
            IsBusy = true;
            StatusMessage = "FD hareketleri yükleniyor...";

            try
            {
                // The start is midnight of the chosen day, so the range begins at the start of
                // that day.
                var bas = TarihBaslangic.Date;
                // The end date is widened to its last tick so the whole final day is included, for
                // example 10.05 becomes 10.05 23:59:59.9999999.
                var bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                // Hammadde covers type 25 only; the Mamul tab combines types 26 and 27.
                var hammadde = await Task.Run(() => Yukle("25", bas, bit));
                // The two queries run one after another, each off the UI thread; the type list is
                // inserted directly into the SQL IN clause.
                var mamul = await Task.Run(() => Yukle("26,27", bas, bit));

                // Collections are filled only after both queries finish, on the calling context,
                // so a failure leaves the previous results in place.
                FdHammadde.Clear();
                foreach (var r in hammadde) FdHammadde.Add(r);
                FdMamul.Clear();
                foreach (var r in mamul) FdMamul.Add(r);

                HammaddeOzet = Ozet(hammadde);
                MamulOzet = Ozet(mamul);
                StatusMessage = $"FD Hammadde: {hammadde.Count} · FD Mamul: {mamul.Count} kayıt.";
            }
            catch (Exception ex)
            {
                // Only the message changes here, so the tabs keep their last loaded rows.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Net and gross weights are summed over every row and formatted with the current culture;
        /// for example, two rows with net 10.5 and 4.25 give a net total of 14.75.
        /// </summary>
        private static string Ozet(List<FdRaporSatiri> l)
        {
            // Totals use the values already zeroed for null columns, formatted with two decimals.
            return $"{l.Count} kayıt   ·   Toplam Net: {l.Sum(x => x.NetAgirlik):N2} kg   ·   Toplam Brüt: {l.Sum(x => x.BrutAgirlik):N2} kg";
        }

        /// <summary>
        /// Runs synchronously and opens its own connection on each call. It returns rows newest
        /// first, ordered by date and then label number. Exceptions are not caught here and reach
        /// ListeleAsync.
        /// </summary>
        private List<FdRaporSatiri> Yukle(string evrakTipleri, DateTime bas, DateTime bit)
        {
            var liste = new List<FdRaporSatiri>();
            // The firm number is inserted into the view names, so the same query reads different
            // firm-specific views.
            var cs = CurrentUserSession.ConnectionString;
            // Falls back to firm number 126 when none is selected; this number picks which
            // firm-specific views are joined.
            int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

            // Only entry ('G') rows are listed; the matching exit ('C') row with the same label
            // number and type supplies the source depot. More than one such exit row would repeat
            // the entry line.
            string sql = $@"
                SELECT h.ETIKETNUMARASI, h.TARIH, h.EVRAKTIPIADI, h.MIKTAR, h.BIRIMKODU,
                       h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.BELGENO, h.ACIKLAMA, h.KULLANICIKODU,
                       s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, d.DEPOADI, kd.DEPOADI AS KAYNAKDEPO,
                       m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN
                FROM IXVONOR_HAREKETLER h
                LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} d ON h.DEPOID = d.LOGICALREF
                LEFT JOIN IXVONOR_HAREKETLER c ON c.ETIKETNUMARASI = h.ETIKETNUMARASI
                      AND c.EVRAKTIPI = h.EVRAKTIPI AND c.GIRISCIKISTIPI = 'C' AND ISNULL(c.SILINIDIMI,0) = 0
                LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} kd ON c.DEPOID = kd.LOGICALREF
                LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                WHERE h.EVRAKTIPI IN ({evrakTipleri}) AND h.GIRISCIKISTIPI = 'G'
                  AND ISNULL(h.SILINIDIMI,0) = 0 AND h.TARIH BETWEEN @bas AND @bit
                ORDER BY h.TARIH DESC, h.ETIKETNUMARASI DESC";

            // The using blocks close the reader, command and connection even when reading throws.
            using (var conn = new SqlConnection(cs))
            {
                conn.Open();
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // @bas takes its SQL type from the DateTime value, while @bit is typed
                    // DateTime2 so the last-tick end of day keeps all seven fractional digits.
                    cmd.Parameters.AddWithValue("@bas", bas);
                    cmd.Parameters.Add("@bit", System.Data.SqlDbType.DateTime2).Value = bit;
                    using (var reader = cmd.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            // Null numeric columns become 0 and a null date stays null. Text
                            // columns go through ToString, so a database null arrives as an empty
                            // string rather than null.
                            liste.Add(new FdRaporSatiri
                            {
                                EtiketNumarasi = reader["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(reader["ETIKETNUMARASI"]) : 0,
                                Tarih = reader["TARIH"] == DBNull.Value ? null : Convert.ToDateTime(reader["TARIH"]),
                                EvrakTipiAdi = reader["EVRAKTIPIADI"]?.ToString(),
                                Miktar = reader["MIKTAR"] != DBNull.Value ? Convert.ToDouble(reader["MIKTAR"]) : 0,
                                Birim = reader["BIRIMKODU"]?.ToString(),
                                NetAgirlik = reader["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["NETAGIRLIK"]) : 0,
                                BrutAgirlik = reader["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(reader["BRUTAGIRLIK"]) : 0,
                                Dara = reader["DARA"] != DBNull.Value ? Convert.ToDouble(reader["DARA"]) : 0,
                                BelgeNo = reader["BELGENO"]?.ToString(),
                                Aciklama = reader["ACIKLAMA"]?.ToString(),
                                Kullanici = reader["KULLANICIKODU"]?.ToString(),
                                StokKodu = reader["STOKKODU"]?.ToString(),
                                StokAdi = reader["STOKADI"]?.ToString(),
                                Parti = reader["PARTI"]?.ToString(),
                                Depo = reader["DEPOADI"]?.ToString(),
                                KaynakDepo = reader["KAYNAKDEPO"]?.ToString(),
                                MusteriKodu = reader["MUSTERIKODU"]?.ToString(),
                                MusteriUnvan = reader["MUSTERIUNVAN"]?.ToString()
                            });
                        }
                    }
                }
            }
            return liste;
        }

        private void Disari(IEnumerable<FdRaporSatiri> liste, string ad, bool pdf)
        {
            // Materialised once so the count check and the row projection work on the same
            // snapshot.
            var list = liste.ToList();
            // Empty lists are not exported; the user gets a status message instead.
            if (list.Count == 0)
            {
                StatusMessage = "Dışa aktarılacak kayıt yok.";
                return;
            }

            // The "Kaynak Depo" column holds the depot taken from the matching exit row, and
            // "Hedef/Depo" holds the entry row's own depot.
            var basliklar = new List<string> { "Etiket No", "Tarih", "Evrak Tipi", "Stok Kodu", "Stok Adı",
                "Miktar", "Birim", "Net", "Brüt", "Dara", "Parti", "Kaynak Depo", "Hedef/Depo", "Müşteri",
                "Belge No", "Açıklama", "Kullanıcı" };
            // The values must follow the same order as the headers; both lists have 17 entries.
            var satirlar = list.Select(x => new object[] {
                x.EtiketNumarasi, x.Tarih?.ToString("dd.MM.yyyy HH:mm"), x.EvrakTipiAdi,
                x.StokKodu, x.StokAdi, x.Miktar, x.Birim, x.NetAgirlik, x.BrutAgirlik, x.Dara,
                x.Parti, x.KaynakDepo, x.Depo, CariSevkOrtak.MusteriGoster(x.MusteriKodu, x.MusteriUnvan), x.BelgeNo, x.Aciklama, x.Kullanici
            }).ToList();

            // The date is written as text in day.month.year hour:minute form, and the customer
            // cell combines code and title through MusteriGoster.
            try
            {
                // A null file name means the save dialog was cancelled.
                string dosya = pdf
                    ? RaporExporter.PdfDialogKaydet(ad, ad.Replace("_", " "), basliklar, satirlar, null, null)
                    : RaporExporter.ExcelDialogKaydet(ad, basliklar, satirlar);
                // Saving reports the chosen path, and a cancelled dialog reports cancellation.
                StatusMessage = dosya != null ? "Kaydedildi: " + dosya : "İptal edildi.";
            }
            catch (Exception ex)
            {
                // Export failures are shown to the user instead of propagating out of the command.
                StatusMessage = "Dışa aktarma hatası: " + ex.Message;
            }
        }
    }
}
