/*
 * Provides a raw-material inventory screen: date, season, status and stock-text filters feed one
 * SQL query on a background task, and the resulting rows fill an observable collection shown
 * through a groupable collection view. LoadAsync only fills the season list, so rows appear once
 * ListeleCommand or the reset command runs ListeleAsync. The group-field methods keep GroupFields
 * and the view's group descriptions in the same order. Totals are computed from the loaded rows
 * and raised after each reload, and both exports write those rows using one shared column header
 * list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Data;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    public class HammaddeEnvanterViewModel : BaseViewModel
    {
        /// <summary>
        /// The default date window runs from one month before today up to today; FiltreleriTemizle
        /// restores these same values.
        /// </summary>
        private DateTime _baslangicTarihi = DateTime.Today.AddMonths(-1);
        private DateTime _bitisTarihi = DateTime.Today;
        private string _seciliSezon;
        /// <summary>
        /// "(Tümü)" is the first entry of Durumlar, and ListeleAsync adds no status condition for
        /// it.
        /// </summary>
        private string _seciliDurum = "(Tümü)";
        private string _stokArama;

        private ICollectionView _satirlarView;
        private int _toplamKayit;
        private bool _yukleniyor;

        public DateTime BaslangicTarihi { get => _baslangicTarihi; set { _baslangicTarihi = value; OnPropertyChanged(nameof(BaslangicTarihi)); } }
        public DateTime BitisTarihi { get => _bitisTarihi; set { _bitisTarihi = value; OnPropertyChanged(nameof(BitisTarihi)); } }
        public string SeciliSezon { get => _seciliSezon; set { _seciliSezon = value; OnPropertyChanged(nameof(SeciliSezon)); } }
        public string SeciliDurum { get => _seciliDurum; set { _seciliDurum = value; OnPropertyChanged(nameof(SeciliDurum)); } }
        public string StokArama { get => _stokArama; set { _stokArama = value; OnPropertyChanged(nameof(StokArama)); } }

        public ObservableCollection<string> Sezonlar { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> Durumlar { get; set; } = new ObservableCollection<string> { "(Tümü)", "Döküm Bekliyor", "Ham Çıkış Yapıldı" };

        public ObservableCollection<HammaddeEnvanterSatiri> Satirlar { get; set; } = new ObservableCollection<HammaddeEnvanterSatiri>();

        public ICollectionView SatirlarView { get => _satirlarView; set { _satirlarView = value; OnPropertyChanged(nameof(SatirlarView)); } }

        /// <summary>
        /// The totals are recalculated on every read and are not raised when Satirlar changes, so
        /// RaiseToplamlar must run after each reload.
        /// </summary>
        public double ToplamMiktar => Satirlar?.Sum(s => s.Miktar) ?? 0;
        public double ToplamNet => Satirlar?.Sum(s => s.NetAgirlik) ?? 0;
        public double ToplamBrut => Satirlar?.Sum(s => s.BrutAgirlik) ?? 0;

        /// <summary>
        /// The order of GroupFields is the nesting order of groups in SatirlarView, because
        /// RebuildGrouping adds one description per field in this order.
        /// </summary>
        public ObservableCollection<HareketGroupField> GroupFields { get; set; } = new ObservableCollection<HareketGroupField>();

        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }
        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        private void RaiseToplamlar()
        {
            OnPropertyChanged(nameof(ToplamMiktar));
            OnPropertyChanged(nameof(ToplamNet));
            OnPropertyChanged(nameof(ToplamBrut));
        }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }

        public HammaddeEnvanterViewModel()
        {
            // The default view wraps Satirlar itself, so reloading by Clear/Add keeps the view and
            // its grouping in place.
            SatirlarView = CollectionViewSource.GetDefaultView(Satirlar);
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            ExportExcelCommand = new RelayCommand(ExportExcel);
            ExportPdfCommand = new RelayCommand(ExportPdf);
        }

        public void AddGroupField(string path, string display)
        {
            if (string.IsNullOrWhiteSpace(path)) return;
            // A path already in the list is ignored, so a field cannot group twice; a null display
            // name falls back to the path.
            if (GroupFields.Any(g => g.PropertyPath == path)) return;
            GroupFields.Add(new HareketGroupField { PropertyPath = path, DisplayName = display ?? path });
            RebuildGrouping();
        }

        public void RemoveGroupField(string path)
        {
            var item = GroupFields.FirstOrDefault(g => g.PropertyPath == path);
            if (item != null) { GroupFields.Remove(item); RebuildGrouping(); }
        }

        public void MoveGroupField(string path, int targetIndex)
        {
            var item = GroupFields.FirstOrDefault(g => g.PropertyPath == path);
            if (item == null) return;
            var oldIndex = GroupFields.IndexOf(item);
            // An out-of-range target is clamped to the last position; with three fields, a target
            // of 5 or -1 becomes index 2.
            if (targetIndex < 0 || targetIndex >= GroupFields.Count) targetIndex = GroupFields.Count - 1;
            if (oldIndex == targetIndex) return;
            GroupFields.Move(oldIndex, targetIndex);
            RebuildGrouping();
        }

        public void ClearGroupFields()
        {
            GroupFields.Clear();
            RebuildGrouping();
        }

        private void RebuildGrouping()
        {
            if (SatirlarView == null) return;
            // DeferRefresh makes the view regroup once after all descriptions are replaced instead
            // of once per added description.
            using (SatirlarView.DeferRefresh())
            {
                SatirlarView.GroupDescriptions.Clear();
                foreach (var g in GroupFields)
                    SatirlarView.GroupDescriptions.Add(new PropertyGroupDescription(g.PropertyPath));
            }
        }

        /// <summary>
        /// Runs synchronously on the caller's thread; with no connection string it returns and
        /// leaves the season list unchanged.
        /// </summary>
        private void LoadSezonlar()
        {
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                // "(Tümü)" is always first, so selecting the first season means no season filter
                // in ListeleAsync.
                var list = new List<string> { "(Tümü)" };
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF=1 AND GORUNSUN=1 ORDER BY KODU", conn))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            var kod = r["KODU"]?.ToString();
                            if (!string.IsNullOrWhiteSpace(kod)) list.Add(kod);
                        }
                    }
                }
                // The list is replaced only after every row has been read, so a failing query
                // keeps the previous seasons.
                Sezonlar.Clear();
                foreach (var s in list) Sezonlar.Add(s);
                SeciliSezon = Sezonlar.FirstOrDefault();
            }
            catch (Exception) { /* sezonlar comboları boş kalsa da sayfa çalışsın */ }
        }

        private void FiltreleriTemizle()
        {
            BaslangicTarihi = DateTime.Today.AddMonths(-1);
            BitisTarihi = DateTime.Today;
            SeciliSezon = Sezonlar.FirstOrDefault();
            SeciliDurum = "(Tümü)";
            StokArama = "";
            // The reload is not awaited; if a load is already running, the Yukleniyor guard makes
            // this call return without listing.
            _ = ListeleAsync();
        }

        public override Task LoadAsync()
        {
            // Only seasons are loaded here; no rows are fetched until listing is requested.
            LoadSezonlar();
            StatusMessage = "Stok filtresi girin (boş bırakırsanız tümü gelir) ve 'Listele'ye basın.";
            return Task.CompletedTask;
        }

        private async Task ListeleAsync()
        {
            // This guard prevents overlapping loads from interleaving their Clear/Add calls on
            // Satirlar.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Hammadde envanteri yükleniyor...";

            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                // The company number is interpolated into view and table names in the query below,
                // and 126 is used when none is selected.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // All filter values are copied into locals here so the background task does not
                // read the bound properties.
                var bas = BaslangicTarihi.Date;
                // The end bound is the midnight after the selected end date and is exclusive, so
                // the whole selected day is included; 31.01 becomes 01.02 00:00.
                var bit = BitisTarihi.Date.AddDays(1);
                string sezon = (SeciliSezon != null && SeciliSezon != "(Tümü)") ? SeciliSezon : null;
                string durum = SeciliDurum;
                // Trimmed text is wrapped in wildcards for a contains match; "  ab " becomes
                // "%ab%", and blank text means no stock filter.
                string stok = string.IsNullOrWhiteSpace(StokArama) ? null : "%" + StokArama.Trim() + "%";

                var rows = await Task.Run(() =>
                {
                    var result = new List<HammaddeEnvanterSatiri>();
                    // The base query returns only entry movements of document type 12 that are not
                    // deleted, and only those that either have no address code or have at least
                    // one non-deleted exit with the same label. A row with an address code and no
                    // exit is therefore never listed, so Durum on loaded rows is only "Döküm
                    // Bekliyor" or "Ham Çıkış Yapıldı". A positive URETICIID joins the card table,
                    // a negative one joins URETICILER by its negated value (-7 finds 7), and the
                    // card definition wins in COALESCE.
                    string sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, s.STOKKODU, s.STOKADI, h.MIKTAR, h.BIRIMKODU,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.ORJNET, h.ORJBRUT, h.SEZON, h.BELGENO, h.ACIKLAMA,
                               d.DEPOADI, h.DEPONO, p.PARTIKODU AS PARTI, b.KODU AS BOLGE, k.KODU AS KALITE, c.KODU AS CESIT, COALESCE(uc.DEFINITION_, u.ADI) AS URETICI,
                               CASE WHEN (h.ADRESKODU IS NULL OR h.ADRESKODU='') THEN 0 ELSE 1 END AS DOKULDU,
                               (SELECT COUNT(*) FROM IXVONOR_HAREKETLER c2 WHERE c2.ETIKETNUMARASI=h.ETIKETNUMARASI AND c2.GIRISCIKISTIPI='C' AND ISNULL(c2.SILINIDIMI,0)=0) AS CIKISADET
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID=s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} d ON h.DEPOID=d.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID=p.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON h.BOLGEID=b.LOGICALREF
                        LEFT JOIN IXVONOR_KALITEKODLARI k ON h.KALITEID=k.LOGICALREF
                        LEFT JOIN IXVONOR_CESITLER c ON h.CESITID=c.LOGICALREF
                        LEFT JOIN LG_{firmaNo}_CLCARD uc ON h.URETICIID > 0 AND uc.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER u ON h.URETICIID < 0 AND u.LOGICALREF = -h.URETICIID
                        WHERE h.EVRAKTIPI=12 AND h.GIRISCIKISTIPI='G' AND ISNULL(h.SILINIDIMI,0)=0
                          AND ( (h.ADRESKODU IS NULL OR h.ADRESKODU='')
                                OR EXISTS(SELECT 1 FROM IXVONOR_HAREKETLER c2 WHERE c2.ETIKETNUMARASI=h.ETIKETNUMARASI AND c2.GIRISCIKISTIPI='C' AND ISNULL(c2.SILINIDIMI,0)=0) )
                          AND h.TARIH >= @Bas AND h.TARIH < @Bit";
                    // Each optional clause is appended only together with its parameter below, so
                    // no parameter is added without its condition or the other way round.
                    if (sezon != null) sql += " AND h.SEZON = @Sezon";
                    // "Döküm Bekliyor" keeps rows with no address code and no exit, "Ham Çıkış
                    // Yapıldı" keeps rows with an exit, and any other value adds no condition.
                    if (durum == "Döküm Bekliyor") sql += " AND (h.ADRESKODU IS NULL OR h.ADRESKODU='') AND NOT EXISTS(SELECT 1 FROM IXVONOR_HAREKETLER c3 WHERE c3.ETIKETNUMARASI=h.ETIKETNUMARASI AND c3.GIRISCIKISTIPI='C' AND ISNULL(c3.SILINIDIMI,0)=0)";
                    else if (durum == "Ham Çıkış Yapıldı") sql += " AND EXISTS(SELECT 1 FROM IXVONOR_HAREKETLER c3 WHERE c3.ETIKETNUMARASI=h.ETIKETNUMARASI AND c3.GIRISCIKISTIPI='C' AND ISNULL(c3.SILINIDIMI,0)=0)";
                    if (stok != null) sql += " AND (s.STOKKODU LIKE @Stok OR s.STOKADI LIKE @Stok)";
                    sql += " ORDER BY h.TARIH DESC";

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            // The end parameter is exclusive, matching the "<" comparison in the
                            // query.
                            cmd.Parameters.AddWithValue("@Bas", bas);
                            cmd.Parameters.AddWithValue("@Bit", bit);
                            if (sezon != null) cmd.Parameters.AddWithValue("@Sezon", sezon);
                            if (stok != null) cmd.Parameters.AddWithValue("@Stok", stok);
                            using (var r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // Null numeric columns become 0 and null DOKULDU becomes
                                    // false; Tarih is the only value kept as null.
                                    result.Add(new HammaddeEnvanterSatiri
                                    {
                                        EtiketNo = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                        Tarih = r["TARIH"] == DBNull.Value ? null : Convert.ToDateTime(r["TARIH"]),
                                        StokKodu = r["STOKKODU"]?.ToString(),
                                        StokAdi = r["STOKADI"]?.ToString(),
                                        Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                        Birim = r["BIRIMKODU"]?.ToString(),
                                        NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                        BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                        OrjNet = r["ORJNET"] != DBNull.Value ? Convert.ToDouble(r["ORJNET"]) : 0,
                                        OrjBrut = r["ORJBRUT"] != DBNull.Value ? Convert.ToDouble(r["ORJBRUT"]) : 0,
                                        Parti = r["PARTI"]?.ToString(),
                                        Bolge = r["BOLGE"]?.ToString(),
                                        Kalite = r["KALITE"]?.ToString(),
                                        Cesit = r["CESIT"]?.ToString(),
                                        Uretici = r["URETICI"]?.ToString(),
                                        Depo = r["DEPOADI"]?.ToString(),
                                        Sezon = r["SEZON"]?.ToString(),
                                        BelgeNo = r["BELGENO"]?.ToString(),
                                        Aciklama = r["ACIKLAMA"]?.ToString(),
                                        Dokuldu = r["DOKULDU"] != DBNull.Value && Convert.ToInt32(r["DOKULDU"]) == 1,
                                        CikisAdet = r["CIKISADET"] != DBNull.Value ? Convert.ToInt32(r["CIKISADET"]) : 0
                                    });
                                }
                            }
                        }
                    }
                    return result;
                });

                // Runs after the await, and the whole list is replaced rather than merged with
                // earlier results.
                Satirlar.Clear();
                foreach (var r in rows) Satirlar.Add(r);
                ToplamKayit = rows.Count;
                RaiseToplamlar();
                StatusMessage = $"{rows.Count} kayıt listelendi.";
            }
            catch (Exception ex)
            {
                // Any failure of the query or mapping ends in this status text; the previous rows
                // stay because Satirlar is cleared only after success.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // Resetting in finally lets a later load start even after an error.
                Yukleniyor = false;
            }
        }

        /// <summary>
        /// Each array follows the order of _basliklar exactly; Tarih is exported as formatted text,
        /// and a null date gives a null cell.
        /// </summary>
        private List<object[]> ExportSatirlari()
            => Satirlar.Select(s => new object[]
            {
                s.Durum, s.EtiketNo,
                s.Tarih?.ToString("dd.MM.yyyy HH:mm"), s.StokKodu, s.StokAdi, s.Parti, s.Sezon, s.Depo,
                s.Bolge, s.Kalite, s.Cesit, s.Uretici, s.Miktar, s.Birim,
                s.NetAgirlik, s.BrutAgirlik, s.OrjNet, s.OrjBrut,
                s.BelgeNo, s.Aciklama
            }).ToList();

        private static readonly string[] _basliklar = { "Durum", "Etiket No", "Tarih", "Stok Kodu", "Stok Adı", "Parti", "Sezon", "Depo", "Bölge", "Kalite", "Çeşit", "Üretici", "Miktar", "Birim", "Net Ağırlık", "Brüt Ağırlık", "Orj Net", "Orj Brüt", "Belge No", "Açıklama" };
        /// <summary>
        /// Entries line up with _basliklar by index: Miktar (12) and the four weight columns (14 to
        /// 17) are marked true; the array is passed to the PDF export only.
        /// </summary>
        private static readonly bool[] _sayisal = { false, false, false, false, false, false, false, false, false, false, false, false, true, false, true, true, true, true, false, false };

        private void ExportExcel()
        {
            try
            {
                // An empty list stops before the save call, so no empty file is written.
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                var yol = RaporExporter.ExcelDialogKaydet("HammaddeEnvanter", _basliklar, ExportSatirlari());
                // A null path from the export call leaves the status message unchanged.
                if (yol != null) StatusMessage = "Excel'e aktarıldı: " + yol;
            }
            catch (Exception ex) { StatusMessage = "Excel export hatası: " + ex.Message; }
        }

        private void ExportPdf()
        {
            try
            {
                if (Satirlar.Count == 0) { StatusMessage = "Aktarılacak kayıt yok."; return; }
                // Passes the same headers and rows as the Excel export, plus the report title and
                // the numeric-column flags.
                var yol = RaporExporter.PdfDialogKaydet("HammaddeEnvanter", "HAMMADDE ENVANTER RAPORU", _basliklar, ExportSatirlari(), _sayisal, null);
                if (yol != null) StatusMessage = "PDF'e aktarıldı: " + yol;
            }
            catch (Exception ex) { StatusMessage = "PDF export hatası: " + ex.Message; }
        }
    }

    /// <summary>
    /// Holds one listed entry movement with its joined lookup names; the values come from
    /// ListeleAsync and are not changed later by the view model.
    /// </summary>
    public class HammaddeEnvanterSatiri
    {
        /// <summary>
        /// Set to 0 when the label column is null.
        /// </summary>
        public long EtiketNo { get; set; }
        /// <summary>
        /// Nullable so a missing date stays empty in the grid and in exports.
        /// </summary>
        public DateTime? Tarih { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        /// <summary>
        /// NetAgirlik and BrutAgirlik feed ToplamNet and ToplamBrut; a null column gives 0.
        /// </summary>
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double OrjNet { get; set; }
        public double OrjBrut { get; set; }
        public string Parti { get; set; }
        public string Bolge { get; set; }
        public string Kalite { get; set; }
        public string Cesit { get; set; }
        /// <summary>
        /// Takes the card definition for a positive producer id, otherwise the local producer name.
        /// </summary>
        public string Uretici { get; set; }
        public string Depo { get; set; }
        public string Sezon { get; set; }
        public string BelgeNo { get; set; }
        public string Aciklama { get; set; }
        /// <summary>Adres kodu atanmışsa (döküme alınmışsa) true.</summary>
        public bool Dokuldu { get; set; }
        /// <summary>Bu etiketten yapılmış çıkış sayısı (0 => çıkış yapılmamış, 1+ => çıkış var).</summary>
        public int CikisAdet { get; set; }
        /// <summary>Çıkış varsa 'Ham Çıkış Yapıldı', dökülmemişse 'Döküm Bekliyor', aksi halde 'Dökülmüş'.</summary>
        public string Durum => CikisAdet > 0 ? "Ham Çıkış Yapıldı" : (!Dokuldu ? "Döküm Bekliyor" : "Dökülmüş");
    }
}
