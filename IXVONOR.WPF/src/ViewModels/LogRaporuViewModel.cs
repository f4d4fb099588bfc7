/*
 * Builds an administrator-only report of rows from the IXVONOR_LOGS table, filtered by date range,
 * user code, operation type and label number, and exports the shown rows to Excel or PDF.
 * LoadAsync first fills the operation-type choices from the distinct values in the table, then
 * runs the same listing path as the list command. ListeleAsync copies the filter properties into
 * locals, builds a parameterized query on a worker thread and maps each reader row to a LogSatiri,
 * then replaces Loglar. Disari reads only what Loglar holds, so an export reflects the last
 * listing rather than the current filter values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    public class LogRaporuViewModel : BaseViewModel
    {
        /// <summary>
        /// Rows of the last successful listing, and the only source for exports; a listing by a
        /// non-admin clears it.
        /// </summary>
        public ObservableCollection<LogSatiri> Loglar { get; } = new ObservableCollection<LogSatiri>();

        /// <summary>
        /// Default range is the last seven days up to today; only the date parts are used when
        /// querying.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddDays(-7);
        private DateTime _tarihBitis = DateTime.Today;
        private string _kullaniciArama;
        private string _etiketNo;
        /// <summary>
        /// "(Tümü)" is the sentinel for no operation-type filter; it must match the first entry of
        /// IslemTipleri and the check in ListeleAsync.
        /// </summary>
        private string _seciliIslemTipi = "(Tümü)";

        public ObservableCollection<string> IslemTipleri { get; } = new ObservableCollection<string> { "(Tümü)" };

        public DateTime TarihBaslangic { get => _tarihBaslangic; set { _tarihBaslangic = value; OnPropertyChanged(nameof(TarihBaslangic)); } }
        public DateTime TarihBitis { get => _tarihBitis; set { _tarihBitis = value; OnPropertyChanged(nameof(TarihBitis)); } }
        public string KullaniciArama { get => _kullaniciArama; set { _kullaniciArama = value; OnPropertyChanged(nameof(KullaniciArama)); } }
        public string EtiketNo { get => _etiketNo; set { _etiketNo = value; OnPropertyChanged(nameof(EtiketNo)); } }
        public string SeciliIslemTipi { get => _seciliIslemTipi; set { _seciliIslemTipi = value; OnPropertyChanged(nameof(SeciliIslemTipi)); } }

        public ICommand ListeleCommand { get; }
        public ICommand ExcelCommand { get; }
        public ICommand PdfCommand { get; }

        public LogRaporuViewModel()
        {
            // Errors are reported through StatusMessage inside ListeleAsync, so the lambda only
            // awaits it.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            // false selects the Excel exporter and true the PDF exporter in Disari.
            ExcelCommand = new RelayCommand(() => Disari(false));
            PdfCommand = new RelayCommand(() => Disari(true));
        }

        /// <summary>
        /// Types are loaded first so the selection is reset to "(Tümü)" before the first query
        /// reads it; a non-admin still gets the type list.
        /// </summary>
        public override async Task LoadAsync()
        {
            LoadIslemTipleri();
            await ListeleAsync();
        }

        private bool YoneticiMi()
        {
            return CurrentUserSession.IsAdmin;
        }

        /// <summary>
        /// Any failure is swallowed and leaves the previous list and selection untouched, because
        /// the collection is only cleared after all rows were read.
        /// </summary>
        private void LoadIslemTipleri()
        {
            try
            {
                var list = new List<string>();
                using (var conn = new SqlConnection(CurrentUserSession.ConnectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT DISTINCT ISLEMTIPI FROM IXVONOR_LOGS WHERE ISLEMTIPI IS NOT NULL ORDER BY ISLEMTIPI", conn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read()) list.Add(rd["ISLEMTIPI"].ToString());
                    }
                }
                IslemTipleri.Clear();
                IslemTipleri.Add("(Tümü)");
                foreach (var t in list) IslemTipleri.Add(t);
                // The selection is reset because the previous choice may no longer exist in the
                // refreshed list.
                SeciliIslemTipi = "(Tümü)";
            }
            catch { }
        }

        private async Task ListeleAsync()
        {
            // A second call while a query is still running is ignored.
            if (IsBusy) return;
            // Non-admins get an empty grid and a message, and no query is sent.
            if (!YoneticiMi())
            {
                Loglar.Clear();
                StatusMessage = "Bu rapor yalnızca yönetici tarafından görüntülenebilir.";
                return;
            }

            IsBusy = true;
            StatusMessage = "Loglar yükleniyor...";
            try
            {
                // bas is the start of the first day and bit the last tick of the end day, so an
                // end date D includes everything up to D 23:59:59.9999999.
                DateTime bas = TarihBaslangic.Date, bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                string kullanici = (KullaniciArama ?? "").Trim();
                // null here means no type filter is appended.
                string islemTipi = (SeciliIslemTipi == null || SeciliIslemTipi == "(Tümü)") ? null : SeciliIslemTipi;
                long etiket;
                // Empty or non-numeric label text yields null, so the label filter is dropped
                // instead of failing; for example "12a" lists all labels.
                long? etiketF = long.TryParse((EtiketNo ?? "").Trim(), out etiket) ? etiket : null;
                // Read here so the worker thread touches no view-model state.
                string connStr = CurrentUserSession.ConnectionString;

                var sonuc = await Task.Run(() =>
                {
                    var liste = new List<LogSatiri>();
                    // The date window is always applied; each optional clause appended below must
                    // get its parameter added in the matching block further down.
                    var sb = new StringBuilder(@"
                        SELECT LOGICALREF, KAYITZAMANI, ISLEMREF, KULLANICIKODU, KIOSKNO, ISLEMTIPI, ISLEM, TABLOADI,
                               KAYITID, ETIKETNUMARASI, ALAN, ESKIDEGER, YENIDEGER, ACIKLAMA, MAKINEADI
                        FROM IXVONOR_LOGS
                        WHERE KAYITZAMANI BETWEEN @bas AND @bit");
                    if (!string.IsNullOrWhiteSpace(kullanici)) sb.Append(" AND KULLANICIKODU LIKE @kul");
                    if (islemTipi != null) sb.Append(" AND ISLEMTIPI = @itip");
                    if (etiketF != null) sb.Append(" AND ETIKETNUMARASI = @etiket");
                    // Newest first; rows sharing a timestamp are ordered by ISLEMREF, then
                    // LOGICALREF, for a stable order.
                    sb.Append(" ORDER BY KAYITZAMANI DESC, ISLEMREF, LOGICALREF");

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sb.ToString(), conn))
                        {
                            cmd.Parameters.AddWithValue("@bas", bas);
                            // Typed explicitly as DateTime2 so the last-tick end of day keeps its
                            // full precision instead of using the type inferred by AddWithValue.
                            cmd.Parameters.Add("@bit", System.Data.SqlDbType.DateTime2).Value = bit;
                            // Wildcards on both sides make this a contains match: "ab" matches a
                            // code such as "xaby".
                            if (!string.IsNullOrWhiteSpace(kullanici)) cmd.Parameters.AddWithValue("@kul", "%" + kullanici + "%");
                            if (islemTipi != null) cmd.Parameters.AddWithValue("@itip", islemTipi);
                            if (etiketF != null) cmd.Parameters.AddWithValue("@etiket", etiketF.Value);

                            using (var rd = cmd.ExecuteReader())
                            {
                                while (rd.Read())
                                {
                                    // Nullable date and number columns are checked against DBNull
                                    // before conversion.
                                    liste.Add(new LogSatiri
                                    {
                                        Zaman = rd["KAYITZAMANI"] == DBNull.Value ? null : Convert.ToDateTime(rd["KAYITZAMANI"]),
                                        Kullanici = rd["KULLANICIKODU"] == null ? null : rd["KULLANICIKODU"].ToString(),
                                        KioskNo = rd["KIOSKNO"] == DBNull.Value ? null : Convert.ToInt32(rd["KIOSKNO"]),
                                        IslemTipi = rd["ISLEMTIPI"] == null ? null : rd["ISLEMTIPI"].ToString(),
                                        Islem = rd["ISLEM"] == null ? null : rd["ISLEM"].ToString(),
                                        TabloAdi = rd["TABLOADI"] == null ? null : rd["TABLOADI"].ToString(),
                                        KayitId = rd["KAYITID"] == DBNull.Value ? null : Convert.ToInt32(rd["KAYITID"]),
                                        EtiketNumarasi = rd["ETIKETNUMARASI"] == DBNull.Value ? null : Convert.ToInt64(rd["ETIKETNUMARASI"]),
                                        Alan = rd["ALAN"] == null ? null : rd["ALAN"].ToString(),
                                        EskiDeger = rd["ESKIDEGER"] == null ? null : rd["ESKIDEGER"].ToString(),
                                        YeniDeger = rd["YENIDEGER"] == null ? null : rd["YENIDEGER"].ToString(),
                                        Aciklama = rd["ACIKLAMA"] == null ? null : rd["ACIKLAMA"].ToString(),
                                        Makine = rd["MAKINEADI"] == null ? null : rd["MAKINEADI"].ToString()
                                    });
                                }
                            }
                        }
                    }
                    return liste;
                });

                // Loglar is bound to the view, so it is filled here after the worker returns
                // rather than inside Task.Run.
                Loglar.Clear();
                foreach (var r in sonuc) Loglar.Add(r);
                StatusMessage = $"{sonuc.Count} log kaydı listelendi.";
            }
            catch (Exception ex)
            {
                // On error Loglar keeps the rows of the previous listing.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }

        /// <summary>
        /// Both exporters receive the same header list and row arrays; pdf only picks which one.
        /// </summary>
        private void Disari(bool pdf)
        {
            if (Loglar.Count == 0) { StatusMessage = "Dışa aktarılacak kayıt yok."; return; }
            // Header order must match the value order of each row array built below.
            var basliklar = new List<string> { "Zaman", "Kullanıcı", "KIOSK", "İşlem Tipi", "İşlem", "Tablo", "Kayıt", "Etiket No", "Alan", "Eski Değer", "Yeni Değer", "Açıklama", "Makine" };
            // Zaman is formatted to text here; other values keep their own types, and nulls stay
            // null.
            var satirlar = Loglar.Select(x => new object[] { x.Zaman?.ToString("dd.MM.yyyy HH:mm:ss"), x.Kullanici, x.KioskNo, x.IslemTipi, x.Islem, x.TabloAdi, x.KayitId, x.EtiketNumarasi, x.Alan, x.EskiDeger, x.YeniDeger, x.Aciklama, x.Makine }).ToList();
            try
            {
                string yol = pdf
                    ? RaporExporter.PdfDialogKaydet("IXVONOR_Loglar", "IXVONOR Log Raporu", basliklar, satirlar)
                    : RaporExporter.ExcelDialogKaydet("IXVONOR_Loglar", basliklar, satirlar);
                // A null path from the exporter is reported as a cancelled save.
                StatusMessage = yol != null ? "Kaydedildi: " + yol : "İptal edildi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Dışa aktarma hatası: " + ex.Message;
            }
        }
    }

    /// <summary>
    /// One log row as shown in the grid and exported; nullable members mirror nullable columns.
    /// </summary>
    public class LogSatiri
    {
        public DateTime? Zaman { get; set; }
        public string Kullanici { get; set; }
        public int? KioskNo { get; set; }
        public string IslemTipi { get; set; }
        public string Islem { get; set; }
        public string TabloAdi { get; set; }
        public int? KayitId { get; set; }
        public long? EtiketNumarasi { get; set; }
        public string Alan { get; set; }
        public string EskiDeger { get; set; }
        public string YeniDeger { get; set; }
        public string Aciklama { get; set; }
        public string Makine { get; set; }

        /// <summary>
        /// True when Alan holds text; null or empty gives false.
        /// </summary>
        public bool DegisiklikMi => !string.IsNullOrEmpty(Alan);
    }
}
