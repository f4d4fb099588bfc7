/*
 * Looks up every movement row recorded under one label number and lets the user preview and print,
 * edit or delete the selected row. ListeleAsync is the only code that fills Hareketler: it parses
 * EtiketNo, queries the database off the UI thread and replaces the collection's contents. The
 * other commands act on SeciliHareket. DuzenleAsync and SilAsync call ListeleAsync again after a
 * successful change, so the grid shows the new state. IsBusy is shared by all loads, and a reload
 * requested while a load is running is skipped.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;
using IXVONOR.Core.Enums;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Every command reads SeciliHareket when it runs, not when the command object is created. Only
    /// ListeleAsync writes to Hareketler.
    /// </summary>
    public class EtiketDuzeltmeViewModel : BaseViewModel
    {
        /// <summary>
        /// Holds the raw text typed by the user. Setting it does no validation; the text is trimmed
        /// and parsed only when ListeleAsync runs.
        /// </summary>
        private string _etiketNo;
        public string EtiketNo
        {
            get { return _etiketNo; }
            set { _etiketNo = value; OnPropertyChanged(nameof(EtiketNo)); }
        }

        /// <summary>
        /// Null when no row is selected. Each command checks for null before using it.
        /// </summary>
        private EtiketHareketSatiri _seciliHareket;
        public EtiketHareketSatiri SeciliHareket
        {
            get { return _seciliHareket; }
            set { _seciliHareket = value; OnPropertyChanged(nameof(SeciliHareket)); }
        }

        /// <summary>
        /// The property is get-only, so the same collection instance stays bound for the view
        /// model's lifetime. Loads clear it and add rows into it instead of assigning a new list.
        /// </summary>
        public ObservableCollection<EtiketHareketSatiri> Hareketler { get; } = new ObservableCollection<EtiketHareketSatiri>();

        public ICommand ListeleCommand { get; }
        public ICommand OnizleYazdirCommand { get; }
        public ICommand DuzenleCommand { get; }
        public ICommand SilCommand { get; }

        /// <summary>
        /// Etiket düzenleme/silme yetkisi — EtiketGuncelleme / EtiketSilme izinleri.
        /// </summary>
        public bool GuncellemeYetkisi => PermissionService.HasPermission("EtiketGuncelleme");
        /// <summary>
        /// Like GuncellemeYetkisi, this asks PermissionService again on every read and caches
        /// nothing. Both properties are read by the command predicates and again inside the
        /// actions.
        /// </summary>
        public bool SilmeYetkisi => PermissionService.HasPermission("EtiketSilme");

        public EtiketDuzeltmeViewModel()
        {
            // ListeleCommand and OnizleYazdirCommand have no CanExecute predicate. Duzenle and Sil
            // are gated by the permission properties.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            OnizleYazdirCommand = new RelayCommand(OnizleYazdir);
            // DuzenleAsync relies on this predicate alone for its permission check. SilAsync also
            // rechecks SilmeYetkisi inside the method.
            DuzenleCommand = new RelayCommand(async () => await DuzenleAsync(), () => GuncellemeYetkisi);
            SilCommand = new RelayCommand(async () => await SilAsync(), () => SilmeYetkisi);
        }

        /// <summary>
        /// Seçili hareket satırı silinir (HareketSilici.Sil). Silinen etiket
        /// LOGO'ya aktarılmışsa Logo fişinin iptali için işaretlenir.
        /// </summary>
        private async Task SilAsync()
        {
            // The recheck applies even if the method is reached while the command's predicate is
            // stale. Without the permission, a warning dialog is shown and nothing else happens.
            if (!SilmeYetkisi)
            {
                BilgiMesajWindow.Goster("Yetkiniz Yok",
                    "Etiket silme yetkiniz bulunmuyor. Yöneticinizle görüşün.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // The selection is copied to a local so the messages and log written after the reload
            // still describe the row that was deleted, even if SeciliHareket changes once
            // Hareketler is refilled.
            var s = SeciliHareket;
            if (s == null)
            {
                BilgiMesajWindow.Goster("Kayıt Seçilmedi", "Önce silinecek hareket satırını seçin.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Silindi comes from the last listing and may be out of date. A row deleted elsewhere
            // since then reaches the Basarisiz branch below instead.
            if (s.Silindi)
            {
                BilgiMesajWindow.Goster("Zaten Silinmiş", "Bu etiket zaten silinmiş; bir daha silinemez.",
                    BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // The warning is added only for rows already transferred. For an untransferred row the
            // confirmation text goes straight from the net weight line to the irreversibility
            // notice.
            string logoNotu = s.Aktarildi
                ? "\n\nDİKKAT: Bu etiket LOGO'ya AKTARILMIŞ durumda. Silindiğinde Logo'daki fişi LogoAktarım tarafından otomatik olarak İPTAL edilecektir (araç yükleme irsaliyesinde yalnız bu etiketin satırı fişten çıkarılır)."
                : "";
            // If the user declines, the method returns before anything is touched. No database
            // call, log entry or reload happens.
            if (!OnayMesajWindow.Onayla("Etiket Sil",
                $"'{s.EtiketNumarasi}' numaralı etiketi silmek istediğinize emin misiniz?\n\n" +
                $"Evrak: {s.EvrakTipiAdi}\nStok: {s.StokKodu} - {s.StokAdi}\nNet: {s.NetAgirlik:N2} kg" +
                logoNotu + "\n\nBu işlem geri alınamaz.",
                "EVET, SİL"))
                return;

            try
            {
                // The deletion runs on a worker thread. Only three outcomes are handled:
                // Basarisiz, LogoIptaleIsaretlendi, and any other value, which counts as a plain
                // successful deletion.
                var sonuc = await Task.Run(() => HareketSilici.Sil(s.HareketId));
                if (sonuc == SilmeSonucu.Basarisiz)
                {
                    BilgiMesajWindow.Goster("Silme Hatası", "Etiket silinemedi (zaten silinmiş olabilir).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }
                // Only LogoIptaleIsaretlendi adds the extra log sentence and the informational
                // dialog. Every other non-failure result takes the plain path.
                bool logoIptal = sonuc == SilmeSonucu.LogoIptaleIsaretlendi;
                // The action is logged with the table name, the movement id and the label number
                // before the list is reloaded. This happens on both success paths.
                LogServisi.Aksiyon("EtiketDuzeltme", "Silme", "IXVONOR_HAREKETLER",
                    s.HareketId, s.EtiketNumarasi,
                    $"Etiket silindi. Evrak {s.EvrakTipiAdi}, Stok {s.StokKodu}, Net {s.NetAgirlik:N2} kg." +
                    (logoIptal ? " Logo'ya aktarılmıştı — LOGODANSILINSINMI=1 (fiş iptali LogoAktarım'da)." : ""));
                if (logoIptal)
                {
                    BilgiMesajWindow.Goster("Silindi — Logo İptali Bekliyor",
                        $"Etiket {s.EtiketNumarasi} silindi.\n\n" +
                        "Etiket Logo'ya aktarılmış olduğundan LOGO'DAN SİLİNSİN olarak işaretlendi; " +
                        "Logo'daki fişi LogoAktarım bir sonraki turda otomatik İPTAL edecek.",
                        BilgiMesajWindow.BilgiTipi.Bilgi);
                }
                // The reload uses the current EtiketNo text, not the deleted row's number.
                // StatusMessage is set after the reload so it overwrites the count message that
                // ListeleAsync writes.
                await ListeleAsync();
                StatusMessage = logoIptal
                    ? $"Etiket {s.EtiketNumarasi} silindi — Logo fişi iptale işaretlendi."
                    : $"Etiket {s.EtiketNumarasi} silindi.";
            }
            catch (Exception ex)
            {
                // An exception from the deleter is shown as a warning. The list is not reloaded in
                // that case, so the grid keeps its previous rows.
                BilgiMesajWindow.Goster("Silme Hatası", "Etiket silinemedi:\n\n" + ex.Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Seçili hareket düzenleme penceresinde modal olarak açılır;
        /// kaydedilirse liste yenilenir.
        /// </summary>
        private async Task DuzenleAsync()
        {
            // Unlike SilAsync, this method reports missing selection and errors through
            // StatusMessage instead of dialogs.
            var s = SeciliHareket;
            if (s == null)
            {
                StatusMessage = "Önce düzenlenecek hareket satırını seçin.";
                return;
            }
            // Deleted rows are refused here, using the Silindi flag from the last listing.
            if (s.Silindi)
            {
                StatusMessage = "Silinmiş kayıt düzenlenemez.";
                return;
            }

            try
            {
                // The editor view model is given only the movement id. It loads its own data
                // rather than reusing this row's fields.
                var win = new EtiketDuzenleWindow();
                var duzenleVm = new EtiketDuzenleViewModel(s.HareketId);
                win.DataContext = duzenleVm;
                // Owner is the currently active window. It is null when no window is active or
                // Application.Current is null, and the dialog then opens without an owner.
                win.Owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                // The load is awaited before ShowDialog so the modal opens already filled. If it
                // throws, the window is never shown and the catch reports the error.
                await duzenleVm.LoadAsync();
                // ShowDialog blocks until the window closes, so Kaydedildi is read only after the
                // user has finished.
                win.ShowDialog();

                // Closing without saving leaves the list and the status untouched. After a save,
                // the reload uses the current EtiketNo text.
                if (duzenleVm.Kaydedildi)
                {
                    await ListeleAsync();
                    StatusMessage = $"Etiket {s.EtiketNumarasi} düzenlendi (loglandı).";
                }
            }
            catch (Exception ex)
            {
                StatusMessage = "Düzenleme hatası: " + ex.Message;
            }
        }

        /// <summary>
        /// Seçili hareketin etiketi için önizleme → yazdırma penceresini açar.
        /// Tarih yoksa o anki tarih kullanılır. 14 numaralı evrak tipi için
        /// 2, diğerleri için 1 gönderilir.
        /// </summary>
        private void OnizleYazdir()
        {
            // This runs synchronously and performs no permission check. Any selected row, deleted
            // ones included, can be previewed.
            var s = SeciliHareket;
            if (s == null)
            {
                StatusMessage = "Önce listeden bir hareket satırı seçin.";
                return;
            }
            // The same title is used on the label model and as the preview window's title.
            string baslik = EtiketBaslikHelper.Baslik(s.EvrakTipi, s.EvrakTipiAdi);
            // The visual is passed as a factory, so the model is built from s each time the
            // preview window invokes it. A null Tarih is replaced by the time of that invocation.
            // The last argument is 2 only for IkinciKaliteUretim rows and 1 for all others.
            EtiketOnizlemeWindow.Goster(
                () => BitmisUrunEtiketYazici.BuildVisual(new BitmisUrunEtiketModel
                {
                    Baslik = baslik,
                    BelgeNo = s.BelgeNo,
                    EtiketNo = s.EtiketNumarasi,
                    BagliEtiketNo = s.BagliEtiketNo,
                    StokKodu = s.StokKodu,
                    StokAdi = s.StokAdi,
                    Miktar = s.Miktar,
                    Birim = s.Birim,
                    NetAgirlik = s.NetAgirlik,
                    BrutAgirlik = s.BrutAgirlik,
                    Dara = s.Dara,
                    SeleSayisi = s.SeleSayisi,
                    Parti = s.Parti,
                    Bolge = s.Bolge,
                    Kalite = s.Kalite,
                    Cesit = s.Cesit,
                    Uretici = s.Uretici,
                    Depo = s.Depo,
                    Sezon = s.Sezon,
                    MusteriKodu = s.MusteriKodu,
                    MusteriUnvan = s.MusteriUnvan,
                    Tarih = s.Tarih ?? DateTime.Now,
                    Aciklama = s.Aciklama,
                    KayitBilgisi = s.KayitBilgisi
                }),
                baslik,
                $"Etiket {s.EtiketNumarasi}",
                s.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim ? 2 : 1);
            StatusMessage = $"Etiket {s.EtiketNumarasi} ({baslik}) önizlemesi açıldı.";
        }

        public override Task LoadAsync()
        {
            // Açılışta liste boş kalır; Hareketler yalnızca Listele ile dolar.
            return Task.CompletedTask;
        }

        private async Task ListeleAsync()
        {
            // Calls that arrive while a load is in progress return immediately. This includes the
            // reloads triggered after an edit or delete.
            if (IsBusy) return;
            // A null input becomes "" and is trimmed before parsing. For example, " 12345 " lists
            // label 12345. "0", "-5", "12a" or an empty box show the message and clear the list.
            if (!long.TryParse((EtiketNo ?? "").Trim(), out long no) || no <= 0)
            {
                StatusMessage = "Geçerli bir etiket numarası girin.";
                Hareketler.Clear();
                return;
            }

            // IsBusy is set before the first await and cleared in finally, so any exception still
            // releases the guard.
            IsBusy = true;
            StatusMessage = "Hareketler yükleniyor...";
            try
            {
                // The connection string and firm number are read on the UI thread before the
                // worker starts.
                string connStr = CurrentUserSession.ConnectionString;
                // With no selected firm, 126 is used; this number is spliced into the view and
                // table names below, so it must name a firm whose VIEW_IXVONOR_* and LG_*_CLCARD
                // objects exist.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                var liste = await Task.Run(() =>
                {
                    var sonuc = new List<EtiketHareketSatiri>();
                    // Only the integer firm number is interpolated into the text. The label number
                    // goes in as the @no parameter. All joins are LEFT joins, so a movement with a
                    // missing stock, warehouse or customer still appears, with those columns NULL.
                    // The ISNULL calls turn NULL flags into 0 so the reader can convert them. For
                    // the producer, URETICIID -7 joins IXVONOR_URETICILER row 7, a positive id
                    // joins the account card, and 0 matches neither, so URETICI comes back NULL.
                    string sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, h.KAYITZAMANI, h.EVRAKTIPIADI, h.EVRAKTIPI,
                               h.GIRISCIKISTIPI, h.MIKTAR, h.BIRIMKODU, h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.SELESAYISI, h.ADRESKODU,
                               ISNULL(h.SATILDI,0) AS SATILDI, ISNULL(h.SILINIDIMI,0) AS SILINIDIMI, ISNULL(h.KILITLI,0) AS KILITLI,
                               h.KULLANICIKODU, h.BELGENO, h.ISEMRINO, h.BAGLIETIKETNUMARASI, h.ACIKLAMA,
                               ISNULL(h.AKTARILDI,0) AS AKTARILDI,
                               h.GUNCELLEMEZAMANI,
                               ISNULL(ku.ADISOYADI, ku.KULLANICIADI) AS KAYDEDENADI,
                               ISNULL(kg.ADISOYADI, kg.KULLANICIADI) AS GUNCELLEYENADI,
                               s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, b.KODU AS BOLGE,
                               d.DEPOADI, m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN,
                               k.KODU AS KALITE, c.KODU AS CESIT, COALESCE(uc.DEFINITION_, u.ADI) AS URETICI, sez.KODU AS SEZON, g.KODU AS GGNLOT
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON h.BOLGEID = b.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} d ON h.DEPOID = d.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                        LEFT JOIN IXVONOR_KALITEKODLARI k ON h.KALITEID = k.LOGICALREF
                        LEFT JOIN IXVONOR_CESITLER c ON h.CESITID = c.LOGICALREF
                        LEFT JOIN LG_{firmaNo}_CLCARD uc ON h.URETICIID > 0 AND uc.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER u ON h.URETICIID < 0 AND u.LOGICALREF = -h.URETICIID
                        LEFT JOIN IXVONOR_SEZONLAR sez ON h.SEZONID = sez.LOGICALREF
                        LEFT JOIN IXVONOR_GGNLOTNOLAR g ON h.GGNLOTNOID = g.LOGICALREF
                        -- Etiketin altında/ekranda gösterilecek audit bilgisi için kullanıcı adları
                        LEFT JOIN IXVONOR_KULLANICILAR ku ON h.KAYITEDENKULLANICI = ku.LOGICALREF
                        LEFT JOIN IXVONOR_KULLANICILAR kg ON h.GUNCELLEYENKULLANICI = kg.LOGICALREF
                        WHERE h.ETIKETNUMARASI = @no
                        ORDER BY h.LOGICALREF";

                    // A new connection is opened for each load and disposed, together with the
                    // command and reader, when the using blocks end.
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            // AddWithValue infers the parameter type from the long value.
                            cmd.Parameters.AddWithValue("@no", no);
                            using (var r = cmd.ExecuteReader())
                            {
                                while (r.Read())
                                {
                                    // Numeric and date columns are checked against DBNull: missing
                                    // numbers become 0 and missing dates stay null. Text columns
                                    // go through ToString, so a NULL text column becomes an empty
                                    // string rather than null. A flag is true only when its value
                                    // is exactly 1. LOGICALREF must fit in an int.
                                    sonuc.Add(new EtiketHareketSatiri
                                    {
                                        HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                        EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                        Tarih = r["TARIH"] != DBNull.Value ? Convert.ToDateTime(r["TARIH"]) : null,
                                        KayitZamani = r["KAYITZAMANI"] != DBNull.Value ? Convert.ToDateTime(r["KAYITZAMANI"]) : null,
                                        EvrakTipiAdi = r["EVRAKTIPIADI"]?.ToString(),
                                        EvrakTipi = r["EVRAKTIPI"] != DBNull.Value ? Convert.ToInt32(r["EVRAKTIPI"]) : 0,
                                        GirisCikisTipi = r["GIRISCIKISTIPI"]?.ToString(),
                                        Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                        Birim = r["BIRIMKODU"]?.ToString(),
                                        NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                        BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                        Dara = r["DARA"] != DBNull.Value ? Convert.ToDouble(r["DARA"]) : 0,
                                        SeleSayisi = r["SELESAYISI"] != DBNull.Value ? Convert.ToInt32(r["SELESAYISI"]) : 0,
                                        AdresKodu = r["ADRESKODU"]?.ToString(),
                                        Satildi = Convert.ToInt32(r["SATILDI"]) == 1,
                                        Silindi = Convert.ToInt32(r["SILINIDIMI"]) == 1,
                                        Kilitli = Convert.ToInt32(r["KILITLI"]) == 1,
                                        Aktarildi = Convert.ToInt32(r["AKTARILDI"]) == 1,
                                        GuncellemeZamani = r["GUNCELLEMEZAMANI"] != DBNull.Value ? Convert.ToDateTime(r["GUNCELLEMEZAMANI"]) : null,
                                        KaydedenAdi = r["KAYDEDENADI"]?.ToString(),
                                        GuncelleyenAdi = r["GUNCELLEYENADI"]?.ToString(),
                                        KullaniciKodu = r["KULLANICIKODU"]?.ToString(),
                                        BelgeNo = r["BELGENO"]?.ToString(),
                                        IsEmriNo = r["ISEMRINO"]?.ToString(),
                                        BagliEtiketNo = r["BAGLIETIKETNUMARASI"] != DBNull.Value
                                            ? Convert.ToInt64(r["BAGLIETIKETNUMARASI"]) : null,
                                        Aciklama = r["ACIKLAMA"]?.ToString(),
                                        StokKodu = r["STOKKODU"]?.ToString(),
                                        StokAdi = r["STOKADI"]?.ToString(),
                                        Parti = r["PARTI"]?.ToString(),
                                        Bolge = r["BOLGE"]?.ToString(),
                                        Depo = r["DEPOADI"]?.ToString(),
                                        MusteriKodu = r["MUSTERIKODU"]?.ToString(),
                                        MusteriUnvan = r["MUSTERIUNVAN"]?.ToString(),
                                        Kalite = r["KALITE"]?.ToString(),
                                        Cesit = r["CESIT"]?.ToString(),
                                        Uretici = r["URETICI"]?.ToString(),
                                        Sezon = r["SEZON"]?.ToString(),
                                        GgnLot = r["GGNLOT"]?.ToString()
                                    });
                                }
                            }
                        }
                    }
                    return sonuc;
                });

                // This runs after the await, back on the UI thread. The old rows are cleared only
                // once the query has succeeded, so a failed load leaves the previous rows in
                // place.
                Hareketler.Clear();
                foreach (var h in liste) Hareketler.Add(h);
                // For example, a query returning three rows for label 500 reports "Etiket 500: 3
                // hareket listelendi."
                StatusMessage = liste.Count == 0
                    ? $"{no} numaralı etikete ait hareket bulunamadı."
                    : $"Etiket {no}: {liste.Count} hareket listelendi.";
            }
            catch (Exception ex)
            {
                // Errors from the connection, the query or a column conversion all end up here as
                // a status text. No dialog is shown.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                IsBusy = false;
            }
        }
    }

    /// <summary>
    /// Etiket düzeltmede listelenen tek hareket satırı (hareket + stok/parti/
    /// bölge/depo/cari özet alanları).
    /// </summary>
    public class EtiketHareketSatiri
    {
        /// <summary>
        /// The movement's LOGICALREF. Deletion and the edit window both identify the row by this
        /// value.
        /// </summary>
        public int HareketId { get; set; }
        /// <summary>
        /// 0 when the column was NULL.
        /// </summary>
        public long EtiketNumarasi { get; set; }
        public DateTime? Tarih { get; set; }
        public DateTime? KayitZamani { get; set; }
        public string EvrakTipiAdi { get; set; }
        /// <summary>
        /// 0 when the column was NULL. The preview compares it against the second-quality
        /// production document type.
        /// </summary>
        public int EvrakTipi { get; set; }
        public string GirisCikisTipi { get; set; }
        /// <summary>
        /// Only the exact codes "C" and "G" are translated. The comparison is case-sensitive, so
        /// "c", an empty string or any other value is shown unchanged.
        /// </summary>
        public string GirisCikis => GirisCikisTipi == "C" ? "ÇIKIŞ" : GirisCikisTipi == "G" ? "GİRİŞ" : GirisCikisTipi;
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public int SeleSayisi { get; set; }
        public string AdresKodu { get; set; }
        public bool Satildi { get; set; }
        /// <summary>
        /// When true, the row can be neither edited nor deleted from this screen.
        /// </summary>
        public bool Silindi { get; set; }
        public bool Kilitli { get; set; }
        /// <summary>
        /// When true, deleting the row shows the Logo cancellation warning first.
        /// </summary>
        public bool Aktarildi { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public string KaydedenAdi { get; set; }
        public string GuncelleyenAdi { get; set; }

        /// <summary>
        /// Kayıt eden/güncelleyen ve zamanlarından oluşan kayıt özet satırı (EtiketKayitBilgisi).
        /// </summary>
        public string KayitBilgisi => EtiketKayitBilgisi.Olustur(KaydedenAdi, KayitZamani, GuncelleyenAdi, GuncellemeZamani, false);

        public string KullaniciKodu { get; set; }
        public string BelgeNo { get; set; }
        public string IsEmriNo { get; set; }

        /// <summary>Bağlı etiket numarası (BAGLIETIKETNUMARASI).</summary>
        public long? BagliEtiketNo { get; set; }
        public string Aciklama { get; set; }

        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Parti { get; set; }
        public string Bolge { get; set; }
        public string Depo { get; set; }
        /// <summary>Müşteri gösterimi CariSevkOrtak.MusteriGoster ile oluşturulur.</summary>
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string MusteriGosterim => CariSevkOrtak.MusteriGoster(MusteriKodu, MusteriUnvan);

        /// <summary>IXVONOR_KALITEKODLARI.KODU.</summary>
        public string Kalite { get; set; }
        /// <summary>IXVONOR_CESITLER.KODU.</summary>
        public string Cesit { get; set; }
        /// <summary>URETICIID pozitifse LG_{firma}_CLCARD.DEFINITION_, negatifse IXVONOR_URETICILER.ADI.</summary>
        public string Uretici { get; set; }
        /// <summary>IXVONOR_SEZONLAR.KODU.</summary>
        public string Sezon { get; set; }
        /// <summary>IXVONOR_GGNLOTNOLAR.KODU.</summary>
        public string GgnLot { get; set; }

        /// <summary>
        /// The status text is recomputed from the flags on every read. For example, a deleted and
        /// locked row shows "SİLİNDİ · KİLİTLİ", and a row with none of the three flags shows
        /// "AKTİF". Aktarildi is not part of this text.
        /// </summary>
        public string Durum
        {
            get
            {
                var d = new List<string>();
                if (Silindi) d.Add("SİLİNDİ");
                if (Satildi) d.Add("SATILDI");
                if (Kilitli) d.Add("KİLİTLİ");
                return d.Count == 0 ? "AKTİF" : string.Join(" · ", d);
            }
        }
    }
}
