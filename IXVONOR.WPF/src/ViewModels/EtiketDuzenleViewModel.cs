/*
 * Backs a window that edits one stored stock movement label, identified by the id passed to the
 * constructor. LoadAsync first fills every picker list from the database on a worker thread, then
 * reads the movement row and selects the matching items while _yukluyor suppresses the setters'
 * side effects, and snapshots the shown values as the baseline for change tracking. While the user
 * edits, property setters keep net and gross weight in step and auto-select the GGN lot number
 * from the chosen producer. KaydetAsync compares current values with that baseline, applies
 * permission, lock and ERP-transfer rules, writes the row through the entity context, logs the
 * changed fields and can open a print preview.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Core.Helpers;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Açılan bir stok etiketini (hareket kaydını) düzenleme + aktarım (log) kaydı.
    /// Stok, birim, miktar, depo, müşteri, sezon, kalite, çeşit, üretici, bölge,
    /// palet/transpalet, net/brüt/dara, belge no, açıklama değiştirilebilir.
    /// </summary>
    public class EtiketDuzenleViewModel : BaseViewModel
    {
        /// <summary>
        /// Primary key of the movement row; LoadHareket reads by it, the save fetches the entity
        /// again by it, and Yazdir logs against it.
        /// </summary>
        private readonly int _hareketId;
        private long _etiketNumarasi;
        /// <summary>
        /// Raising Baslik here keeps the window title in step, since Baslik is computed from the
        /// label number.
        /// </summary>
        public long EtiketNumarasi { get => _etiketNumarasi; private set { _etiketNumarasi = value; OnPropertyChanged(nameof(EtiketNumarasi)); OnPropertyChanged(nameof(Baslik)); } }
        public int EvrakTipi { get; private set; }
        public string EvrakTipiAdi { get; private set; }
        public string Baslik => $"Etiket Düzenle — {EtiketNumarasi}";
        /// <summary>
        /// Becomes true only after a save that actually wrote changed fields; a print-only save
        /// with no differences leaves it false.
        /// </summary>
        public bool Kaydedildi { get; private set; }

        // ===== Referans listeleri =====
        private List<StokDto> _allStok = new List<StokDto>();
        /// <summary>
        /// Visible, filtered view of _allStok; FiltreleStok rebuilds it from the full list on each
        /// search change.
        /// </summary>
        public ObservableCollection<StokDto> StokList { get; } = new ObservableCollection<StokDto>();
        public ObservableCollection<StokBirimDto> Birimler { get; } = new ObservableCollection<StokBirimDto>();
        /// <summary>
        /// Holds the batches of the selected stock only; LoadPartiler clears and refills it
        /// whenever the stock changes or a batch is added.
        /// </summary>
        public ObservableCollection<RefItem> Partiler { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<DepoDto> Depolar { get; } = new ObservableCollection<DepoDto>();
        public ObservableCollection<SezonDisplayItem> Sezonlar { get; } = new ObservableCollection<SezonDisplayItem>();
        public ObservableCollection<RefItem> Bolgeler { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<RefItem> Kaliteler { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<RefItem> Cesitler { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<RefItem> Ureticiler { get; } = new ObservableCollection<RefItem>();
        /// <summary>
        /// Palet and transpalet choices carry a weight that feeds the net/gross calculation through
        /// PaletAg and TransAg.
        /// </summary>
        public ObservableCollection<AgirlikItem> Paletler { get; } = new ObservableCollection<AgirlikItem>();
        public ObservableCollection<AgirlikItem> Transpaletler { get; } = new ObservableCollection<AgirlikItem>();
        public ObservableCollection<RefItem> Makineler { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<RefItem> Vardiyalar { get; } = new ObservableCollection<RefItem>();
        /// <summary>
        /// The order of this list changes at runtime: UreticiyeGoreGgnSec moves the selected
        /// producer's GGN entries to the front.
        /// </summary>
        public ObservableCollection<RefItem> GgnLotNolar { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<AgirlikItem> Seleler { get; } = new ObservableCollection<AgirlikItem>();
        public ObservableCollection<RefItem> Plakalar { get; } = new ObservableCollection<RefItem>();
        public ObservableCollection<LojistikFirmaItem> LojistikFirmalar { get; } = new ObservableCollection<LojistikFirmaItem>();
        public ObservableCollection<RefItem> Renkler { get; } = new ObservableCollection<RefItem>();

        // Müşteri picker — yazarken filtrele
        private List<MusteriDisplayItem> _allMusteri = new List<MusteriDisplayItem>();
        /// <summary>
        /// Visible subset of _allMusteri, rebuilt by FiltreleMusteri; unlike the stock list it is
        /// not capped.
        /// </summary>
        public ObservableCollection<MusteriDisplayItem> MusteriList { get; } = new ObservableCollection<MusteriDisplayItem>();
        /// <summary>
        /// Reentrancy guard: while true, writing MusteriArama does not refilter, so picking a
        /// customer does not narrow MusteriList by that customer's display text.
        /// </summary>
        private bool _isFilteringMusteri;
        private MusteriDisplayItem _seciliMusteri;
        /// <summary>
        /// Selecting a customer copies its display text into the search box under the guard, so the
        /// box shows the choice while MusteriList keeps its contents. Assigning null leaves the
        /// search text as it was.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }
        private string _musteriArama;
        /// <summary>
        /// Equal values return early, so rebinding the same text does not rebuild the list; any
        /// real change refilters immediately unless the guard is set.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        /// <summary>
        /// Only stores the id and builds the commands; no database work happens until LoadAsync is
        /// called.
        /// </summary>
        public EtiketDuzenleViewModel(int hareketId)
        {
            _hareketId = hareketId;
            // Both save commands run KaydetAsync and differ only in the print flag; their enabled
            // state follows the update permission, which KaydetAsync also checks before doing
            // anything.
            KaydetCommand = new RelayCommand(async () => await KaydetAsync(false), () => KaydetYetkisiVar);
            KaydetVeYazdirCommand = new RelayCommand(async () => await KaydetAsync(true), () => KaydetYetkisiVar);
            // A null predicate leaves batch adding always enabled; PartiEkle itself refuses when
            // no stock is selected.
            PartiEkleCommand = new RelayCommand(PartiEkle, null);
        }

        /// <summary>
        /// Evaluated on every access, so the command predicates and KaydetAsync see the session's
        /// permissions as they are at that moment.
        /// </summary>
        public bool KaydetYetkisiVar => PermissionService.HasPermission("EtiketGuncelleme");

        // ===== Seçimler =====
        private StokDto _seciliStok;
        /// <summary>
        /// Besides storing the value, a non-null stock reloads units and batches and, outside
        /// loading, may reset the sele count; a null assignment only clears the selection and
        /// leaves the unit and batch lists untouched.
        /// </summary>
        public StokDto SeciliStok
        {
            get => _seciliStok;
            set
            {
                var eskiStok = _seciliStok?.LogicalRef; // kullanıcı başka bir kart seçti mi?
                _seciliStok = value;
                OnPropertyChanged(nameof(SeciliStok));

                // The guard stops the StokArama setter from refiltering, so selecting an item does
                // not filter StokList by its display text.
                if (value != null && !_isFilteringStok)
                {
                    _isFilteringStok = true;
                    StokArama = value.DisplayText;
                    OnPropertyChanged(nameof(StokArama));
                    _isFilteringStok = false;
                }
                // During LoadHareket this branch is skipped and the loader calls LoadBirimler and
                // LoadPartiler itself, so the stored unit and batch can be selected instead of
                // defaults.
                if (value != null && !_yukluyor)
                {
                    LoadBirimler(value.LogicalRef);
                    LoadPartiler(value.LogicalRef);
                    // Sadece farklı bir stok seçildiyse sele sayısını stok kartından al;
                    // aynı stok yeniden atandığında elle yapılan düzenleme ezilmesin.
                    if (value.LogicalRef != eskiStok)
                        SeleSayisiniStoktanAyarla(value.LogicalRef);
                }
            }
        }
        /// <summary>
        /// Same role as _isFilteringMusteri, for the stock picker.
        /// </summary>
        private bool _isFilteringStok;
        private string _stokArama;
        /// <summary>
        /// Example: typing "elma" keeps stocks whose code or name contains it, ignoring case;
        /// clearing the box restores the first 300 of all stocks.
        /// </summary>
        public string StokArama
        {
            get => _stokArama;
            set
            {
                if (_stokArama == value) return;
                _stokArama = value;
                OnPropertyChanged(nameof(StokArama));
                FiltreleStok();
            }
        }
        private StokBirimDto _seciliBirim;
        public StokBirimDto SeciliBirim { get => _seciliBirim; set { _seciliBirim = value; OnPropertyChanged(nameof(SeciliBirim)); } }
        private RefItem _seciliParti;
        public RefItem SeciliParti { get => _seciliParti; set { _seciliParti = value; OnPropertyChanged(nameof(SeciliParti)); } }
        private DepoDto _seciliDepo;
        public DepoDto SeciliDepo { get => _seciliDepo; set { _seciliDepo = value; OnPropertyChanged(nameof(SeciliDepo)); } }
        private SezonDisplayItem _seciliSezon;
        public SezonDisplayItem SeciliSezon { get => _seciliSezon; set { _seciliSezon = value; OnPropertyChanged(nameof(SeciliSezon)); } }
        private RefItem _seciliBolge;
        public RefItem SeciliBolge { get => _seciliBolge; set { _seciliBolge = value; OnPropertyChanged(nameof(SeciliBolge)); } }
        private RefItem _seciliKalite;
        public RefItem SeciliKalite { get => _seciliKalite; set { _seciliKalite = value; OnPropertyChanged(nameof(SeciliKalite)); } }
        private RefItem _seciliCesit;
        public RefItem SeciliCesit { get => _seciliCesit; set { _seciliCesit = value; OnPropertyChanged(nameof(SeciliCesit)); } }
        private RefItem _seciliUretici;
        /// <summary>
        /// Outside loading, every assignment, including null or the same producer again, runs the
        /// GGN rule; during LoadHareket it is skipped so the stored GGN selection is kept.
        /// </summary>
        public RefItem SeciliUretici
        {
            get => _seciliUretici;
            set
            {
                _seciliUretici = value;
                OnPropertyChanged(nameof(SeciliUretici));
                if (!_yukluyor)
                    UreticiyeGoreGgnSec();   // üretici seçildiğinde GGN no'yu otomatik doldur
            }
        }

        // ── GGN ↔ ÜRETİCİ OTOMATİK EŞLEMESİ ──
        // (Üretici seçimi değişince tetiklenir; kullanıcı manuel seçmez.)

        /// <summary>Seçili üreticinin koduna göre GGN lot no seçimini yapar: tek aday otomatik seçilir,
        /// birden çok aday varsa uyarı gösterilir, önceki üreticiye ait seçim temizlenir.
        /// Üreticinin GGN kayıtları listenin başına alınır.</summary>
        private void UreticiyeGoreGgnSec()
        {
            // Maps a GGN entry to the customer code it is tied to, or null when the entry is null
            // or has no recorded code; GgnSecimKurali uses it to match entries against the
            // producer code.
            string Mk(RefItem g) => g != null && _ggnMusteriKodlari.TryGetValue(g.LogicalRef, out var m) ? m : null;
            // Without a selected producer, or without a non-blank code for it, there is nothing to
            // match, so the current GGN selection is left alone.
            if (_seciliUretici == null || !_ureticiKodlari.TryGetValue(_seciliUretici.LogicalRef, out var kod) || string.IsNullOrWhiteSpace(kod))
                return;

            // Karar decides from the current list and selection; otomatik is the single match and
            // aday the matching entries, each used only in the cases below.
            var sonuc = Core.Helpers.GgnSecimKurali.Karar(GgnLotNolar, Mk, kod, SeciliGgnLotNo, out var otomatik, out var aday);
            // Reorders GgnLotNolar in place after the decision, which is why the warning can tell
            // the user the candidates are at the top.
            Core.Helpers.GgnSecimKurali.UreticininGgnleriniOneAl(GgnLotNolar, Mk, g => g.Ad, kod);

            // Outcomes not listed here leave the GGN selection and status text unchanged, since
            // the switch has no default branch.
            switch (sonuc)
            {
                // Exactly one GGN belongs to this producer, so it becomes the selection.
                case Core.Helpers.GgnSecimSonucu.TekGgnSecildi:
                    SeciliGgnLotNo = otomatik;
                    break;
                // Several candidates: the selection is cleared and a modal warning lists each
                // candidate's text so the user chooses one.
                case Core.Helpers.GgnSecimSonucu.CokluGgnSecimBekleniyor:
                    SeciliGgnLotNo = null;
                    StatusMessage = $"{kod} üreticisinin {aday.Count} GGN numarası var — lütfen GGN Lot No seçin.";
                    BilgiMesajWindow.Goster("GGN Seçin",
                        $"{_seciliUretici.Ad} üreticisinin {aday.Count} GGN numarası var:\n\n" +
                        string.Join("\n", aday.Select(g => "• " + g.Ad)) +
                        "\n\nDoğru olanı GGN Lot No alanından seçin (listenin en başındadır).",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    break;
                // The previous selection belonged to another producer and this one has no GGN of
                // its own, so only the stale value is removed.
                case Core.Helpers.GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi:
                    SeciliGgnLotNo = null;
                    StatusMessage = "Seçili GGN önceki üreticiye aitti ve temizlendi — bu üreticinin kayıtlı GGN'si yok.";
                    break;
            }
        }

        /// <summary>
        /// Producer ref to customer code; filled by LoadLookups, merged by
        /// UreticileriKritereGoreYukle and read by the GGN rule.
        /// </summary>
        private readonly Dictionary<int, string> _ureticiKodlari = new Dictionary<int, string>();
        /// <summary>
        /// GGN ref to the customer code it belongs to, null when that column is empty; filled by
        /// LoadLookups.
        /// </summary>
        private readonly Dictionary<int, string> _ggnMusteriKodlari = new Dictionary<int, string>();

        /// <summary>Üreticileri seçili sezon parametresindeki ek kritere göre (script alanı)
        /// yükler — kriter <see cref="IXVONOR.WPF.Services.KriterGuvenlik"/> ile temizlenip sorguya eklenir;
        /// kriterli sorgu hata verirse kritersiz liste yüklenir.
        /// korunacakUreticiRef: filtrede olmamasına rağmen kayıtta bağlı olan kaydın picker'dan silinmemesi için.</summary>
        private void UreticileriKritereGoreYukle(int? korunacakUreticiRef)
        {
            // Any failure in the whole method is swallowed, leaving Ureticiler and the code map as
            // they were before the call.
            try
            {
                string ekKriter = null;
                // With no season selected no criterion is looked up, so ekKriter stays null.
                if (SeciliSezon != null)
                    using (var conn = new SqlConnection(ConnStr)) { conn.Open();
                        // Takes the newest active parameter row whose trimmed code equals the
                        // season text for this document type, ignoring rows whose criterion is
                        // empty.
                        using (var cmd = new SqlCommand("SELECT TOP 1 URETICIEKKRITER FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 AND ISNULL(URETICIEKKRITER,'') <> '' ORDER BY LOGICALREF DESC", conn))
                        { cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim()); cmd.Parameters.AddWithValue("@Tip", EvrakTipi);
                          // The stored text goes through KriterGuvenlik.Temizle before use; a null
                          // scalar, when no row matches, is passed on as null.
                          ekKriter = IXVONOR.WPF.Services.KriterGuvenlik.Temizle(cmd.ExecuteScalar()?.ToString(), "UreticiEkKriter"); }
                    }

                var liste = new List<RefItem>();
                var yeniKodlar = new Dictionary<int, string>();
                // FirmaNo is part of the view name, so the list follows the firm selected in the
                // session.
                string temelSql = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN";
                // WhereEkle attaches the processed criterion to the base query; the base query
                // itself is kept for the fallback below.
                string kriterliSql = IXVONOR.WPF.Services.KriterGuvenlik.WhereEkle(temelSql, ekKriter);

                using (var conn = new SqlConnection(ConnStr))
                {
                    // Clears both collectors first, so rows read by a filtered query that failed
                    // midway are dropped before the fallback fills them again.
                    void Doldur(string sql)
                    {
                        liste.Clear(); yeniKodlar.Clear();
                        using (var cmd = new SqlCommand(sql, conn))
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                            {
                                int r = Convert.ToInt32(rdr["LOGICALREF"]);
                                yeniKodlar[r] = rdr["KODU"]?.ToString();
                                liste.Add(new RefItem { LogicalRef = r, Ad = $"{rdr["KODU"]} - {rdr["UNVAN"]}" });
                            }
                    }
                    conn.Open();
                    // If the filtered query throws, the unfiltered one runs on the same open
                    // connection; if that also throws, the outer catch ends the method.
                    try { Doldur(kriterliSql); } catch { Doldur(temelSql); }
                    // Kayıtta bağlı olan üretici filtre sonucunda yoksa listeye eklenir (negatif ref: IXVONOR_URETICILER).
                    if (korunacakUreticiRef.HasValue && !liste.Any(x => x.LogicalRef == korunacakUreticiRef.Value))
                    {
                        // A negative ref marks a producer from the separate producers table,
                        // looked up by its absolute value; a positive one is read from the firm's
                        // customer card table. Example: -15 queries LOGICALREF 15 there, but the
                        // added item keeps -15.
                        int r = korunacakUreticiRef.Value;
                        string q = r < 0
                            ? "SELECT ADI AS AD, NULL AS KODU FROM IXVONOR_URETICILER WHERE LOGICALREF = @Ref"
                            : $"SELECT CODE + ' - ' + DEFINITION_ AS AD, CODE AS KODU FROM LG_{FirmaNo}_CLCARD WHERE LOGICALREF = @Ref";
                        using (var cmd = new SqlCommand(q, conn))
                        {
                            // Math.Abs turns the negative marker back into the table key; for
                            // positive refs it changes nothing.
                            cmd.Parameters.AddWithValue("@Ref", Math.Abs(r));
                            using (var rdr = cmd.ExecuteReader())
                                if (rdr.Read())
                                {
                                    // The producers-table query selects a null code, so no code is
                                    // recorded for such a ref here and the GGN rule stops early
                                    // for it unless the map already holds one.
                                    if (rdr["KODU"] != DBNull.Value) yeniKodlar[r] = rdr["KODU"].ToString();
                                    liste.Add(new RefItem { LogicalRef = r, Ad = rdr["AD"]?.ToString() });
                                }
                        }
                    }
                }

                // Codes are merged into the shared map rather than replacing it, so codes gathered
                // by LoadLookups for refs outside the filter stay available.
                foreach (var kv in yeniKodlar) _ureticiKodlari[kv.Key] = kv.Value;
                // The observable list is replaced only after all reads have finished, so the
                // picker does not show a partial result.
                Ureticiler.Clear();
                foreach (var x in liste) Ureticiler.Add(x);
            }
            catch { }
        }
        private AgirlikItem _seciliPalet;
        /// <summary>
        /// Changing palet or transpalet recomputes net from the current gross, because their
        /// weights feed PaletAg and TransAg.
        /// </summary>
        public AgirlikItem SeciliPalet { get => _seciliPalet; set { _seciliPalet = value; OnPropertyChanged(nameof(SeciliPalet)); HesaplaNet(); } }
        private AgirlikItem _seciliTranspalet;
        public AgirlikItem SeciliTranspalet { get => _seciliTranspalet; set { _seciliTranspalet = value; OnPropertyChanged(nameof(SeciliTranspalet)); HesaplaNet(); } }
        private RefItem _seciliMakine;
        public RefItem SeciliMakine { get => _seciliMakine; set { _seciliMakine = value; OnPropertyChanged(nameof(SeciliMakine)); } }
        private RefItem _seciliVardiya;
        public RefItem SeciliVardiya { get => _seciliVardiya; set { _seciliVardiya = value; OnPropertyChanged(nameof(SeciliVardiya)); } }
        private RefItem _seciliGgnLotNo;
        public RefItem SeciliGgnLotNo { get => _seciliGgnLotNo; set { _seciliGgnLotNo = value; OnPropertyChanged(nameof(SeciliGgnLotNo)); } }
        private AgirlikItem _seciliSele;
        public AgirlikItem SeciliSele { get => _seciliSele; set { _seciliSele = value; OnPropertyChanged(nameof(SeciliSele)); } }
        private RefItem _seciliPlaka;
        public RefItem SeciliPlaka { get => _seciliPlaka; set { _seciliPlaka = value; OnPropertyChanged(nameof(SeciliPlaka)); } }
        private LojistikFirmaItem _seciliLojistikFirma;
        public LojistikFirmaItem SeciliLojistikFirma { get => _seciliLojistikFirma; set { _seciliLojistikFirma = value; OnPropertyChanged(nameof(SeciliLojistikFirma)); } }
        private RefItem _seciliRenk;
        public RefItem SeciliRenk { get => _seciliRenk; set { _seciliRenk = value; OnPropertyChanged(nameof(SeciliRenk)); } }

        private double _netAgirlik;
        /// <summary>
        /// Editing net computes gross backwards; HesaplaBrutTers writes the gross backing field
        /// directly, so this does not bounce back into HesaplaNet.
        /// </summary>
        public double NetAgirlik { get => _netAgirlik; set { _netAgirlik = value; OnPropertyChanged(nameof(NetAgirlik)); HesaplaBrutTers(); } }
        private double _brutAgirlik;
        /// <summary>
        /// Editing gross, dara, sele count or miktar recomputes net; HesaplaNet writes the net
        /// backing field directly, so HesaplaBrutTers is not triggered in turn.
        /// </summary>
        public double BrutAgirlik { get => _brutAgirlik; set { _brutAgirlik = value; OnPropertyChanged(nameof(BrutAgirlik)); HesaplaNet(); } }
        private double _dara;
        public double Dara { get => _dara; set { _dara = value; OnPropertyChanged(nameof(Dara)); HesaplaNet(); } }
        private int _seleSayisi;
        /// <summary>
        /// The count enters the calculation only when SeleNetDahilMi allows it; otherwise it is
        /// stored but the calculation uses 1.
        /// </summary>
        public int SeleSayisi { get => _seleSayisi; set { _seleSayisi = value; OnPropertyChanged(nameof(SeleSayisi)); HesaplaNet(); } }
        private double _miktar = 1d;
        /// <summary>
        /// Starts at 1; LoadHareket overwrites it with the stored value, which can be 0 and is then
        /// rejected by KaydetAsync.
        /// </summary>
        public double Miktar { get => _miktar; set { _miktar = value; OnPropertyChanged(nameof(Miktar)); HesaplaNet(); } }

        /// <summary>
        /// When no palet or transpalet is selected, the weight stored on the record is used, so the
        /// calculation keeps the record's original weights.
        /// </summary>
        private double PaletAg => SeciliPalet?.Agirlik ?? _yuklenenPaletAgirlik;
        private double TransAg => SeciliTranspalet?.Agirlik ?? _yuklenenTransPaletAgirlik;

        // Sele ağırlığının net hesabına dahil olup olmadığı sezon parametresinden okunur (sezon + evrak tipi için önbelleklenir).
        private int? _seleNetSezonRef;
        /// <summary>
        /// Defaults to true, so a missing parameter row or a failed query counts sele weight in.
        /// </summary>
        private bool _seleNetHesabaDahil = true;
        /// <summary>
        /// -1 means no lookup yet; EvrakTipi is read from the record, so the first call with a
        /// season queries the database.
        /// </summary>
        private int _seleNetEvrakTipi = -1;
        /// <summary>
        /// Reads the season parameter once per season ref and document type pair and caches the
        /// answer; later calls with the same pair return the cached value without a query.
        /// </summary>
        private bool SeleNetDahilMi()
        {
            int? sezonRef = SeciliSezon?.LogicalRef;
            // Without a season, sele weight is always counted.
            if (!sezonRef.HasValue) return true;
            if (_seleNetSezonRef == sezonRef && _seleNetEvrakTipi == EvrakTipi) return _seleNetHesabaDahil;

            // Reset before the query so a failed or empty lookup yields true rather than the
            // previous season's value.
            _seleNetHesabaDahil = true;
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT TOP 1 CAST(SELENETHESABADAHIL AS INT) FROM IXVONOR_SEZONPARAMETRELERI WHERE LTRIM(RTRIM(KODU)) = @Kodu AND EVRAKTIPI = @Tip AND AKTIF = 1 ORDER BY LOGICALREF DESC", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kodu", (SeciliSezon.DisplayText ?? "").Trim());
                        cmd.Parameters.AddWithValue("@Tip", EvrakTipi);
                        object sonuc = cmd.ExecuteScalar();
                        // Example: a stored 0 makes the flag false and 1 makes it true; NULL or no
                        // row keeps true.
                        if (sonuc != null && sonuc != DBNull.Value)
                            _seleNetHesabaDahil = Convert.ToInt32(sonuc) == 1;
                    }
                }
            }
            catch { }
            // The pair is cached even when the query failed, so the default true holds for that
            // season until the season or document type changes.
            _seleNetSezonRef = sezonRef;
            _seleNetEvrakTipi = EvrakTipi;
            return _seleNetHesabaDahil;
        }
        /// <summary>
        /// Example: with sele count 20 and the flag off, the weight calculation receives 1 instead
        /// of 20.
        /// </summary>
        private int EtkinSeleSayisi => SeleNetDahilMi() ? SeleSayisi : 1;

        /// <summary>
        /// Sets the sele count from the stock's PAYDA4 value when it is positive. Example: 12.7
        /// becomes 12 through the int cast, while 0, NULL or a missing stock leave the count
        /// unchanged; query errors are swallowed.
        /// </summary>
        private void SeleSayisiniStoktanAyarla(int stokRef)
        {
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($"SELECT ISNULL(PAYDA4,0) FROM VIEW_IXVONOR_STOKLAR_{FirmaNo} WHERE LOGICALREF = @Ref", conn))
                    {
                        cmd.Parameters.AddWithValue("@Ref", stokRef);
                        // ExecuteScalar returns null when no row matches; the ?? 0 turns that into
                        // 0 before conversion.
                        double payda = Convert.ToDouble(cmd.ExecuteScalar() ?? 0);
                        // Assigning through the property also recomputes net with the new count.
                        if (payda > 0) SeleSayisi = (int)payda;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Derives net from gross, miktar, dara, effective sele count and palet/transpalet weights
        /// via NetAgirlikHesabi.Net; skipped while loading so stored weights appear exactly as
        /// saved.
        /// </summary>
        private void HesaplaNet()
        {
            if (_yukluyor) return;
            // Writing the field instead of the property avoids HesaplaBrutTers, which would
            // otherwise recompute gross from this net and start a loop.
            _netAgirlik = Core.Helpers.NetAgirlikHesabi.Net(BrutAgirlik, Miktar, Dara, EtkinSeleSayisi, PaletAg, TransAg);
            OnPropertyChanged(nameof(NetAgirlik));
        }

        /// <summary>
        /// Inverse of HesaplaNet: derives gross from the entered net with the same inputs through
        /// NetAgirlikHesabi.Brut.
        /// </summary>
        private void HesaplaBrutTers()
        {
            if (_yukluyor) return;
            // Writes the backing field for the same reason as HesaplaNet, so no setter chain
            // restarts.
            _brutAgirlik = Core.Helpers.NetAgirlikHesabi.Brut(NetAgirlik, Miktar, Dara, EtkinSeleSayisi, PaletAg, TransAg);
            OnPropertyChanged(nameof(BrutAgirlik));
        }

        private string _belgeNo;
        public string BelgeNo { get => _belgeNo; set { _belgeNo = value; OnPropertyChanged(nameof(BelgeNo)); } }
        private string _aciklama;
        public string Aciklama { get => _aciklama; set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); } }
        /// <summary>
        /// Placeholder until LoadHareket replaces it with the record's date, or with the current
        /// time when the record has none.
        /// </summary>
        private DateTime _tarih = DateTime.Now;
        public DateTime Tarih { get => _tarih; set { _tarih = value; OnPropertyChanged(nameof(Tarih)); } }

        // ===== Özet bilgiler (salt okunur) =====
        private double _orjNet;
        /// <summary>
        /// Read-only summary values from the record; they are shown but never written back on save.
        /// </summary>
        public double OrjNet { get => _orjNet; private set { _orjNet = value; OnPropertyChanged(nameof(OrjNet)); } }
        private double _orjBrut;
        public double OrjBrut { get => _orjBrut; private set { _orjBrut = value; OnPropertyChanged(nameof(OrjBrut)); } }
        private string _isEmriNo;
        public string IsEmriNo { get => _isEmriNo; private set { _isEmriNo = value; OnPropertyChanged(nameof(IsEmriNo)); } }
        private string _kaydedenAdi;
        public string KaydedenAdi { get => _kaydedenAdi; private set { _kaydedenAdi = value; OnPropertyChanged(nameof(KaydedenAdi)); OnPropertyChanged(nameof(KayitBilgisiMetni)); } }
        private DateTime? _kayitZamani;
        public DateTime? KayitZamani { get => _kayitZamani; private set { _kayitZamani = value; OnPropertyChanged(nameof(KayitZamani)); OnPropertyChanged(nameof(KayitBilgisiMetni)); } }
        private string _guncelleyenAdi;
        public string GuncelleyenAdi { get => _guncelleyenAdi; private set { _guncelleyenAdi = value; OnPropertyChanged(nameof(GuncelleyenAdi)); OnPropertyChanged(nameof(GuncellemeBilgisiMetni)); } }
        private DateTime? _guncellemeZamani;
        public DateTime? GuncellemeZamani { get => _guncellemeZamani; private set { _guncellemeZamani = value; OnPropertyChanged(nameof(GuncellemeZamani)); OnPropertyChanged(nameof(GuncellemeBilgisiMetni)); } }

        // Logo ERP aktarım bilgisi
        private string _logoFisNo;
        /// <summary>
        /// Also refreshes AktarildiMetni, which includes the slip number when one is present.
        /// </summary>
        public string LogoFisNo { get => _logoFisNo; private set { _logoFisNo = value; OnPropertyChanged(nameof(LogoFisNo)); OnPropertyChanged(nameof(AktarildiMetni)); } }
        private bool _aktarildi;
        public bool Aktarildi { get => _aktarildi; private set { _aktarildi = value; OnPropertyChanged(nameof(Aktarildi)); OnPropertyChanged(nameof(AktarildiMetni)); } }
        private bool _logoDuzeltmeBekliyor;
        public bool LogoDuzeltmeBekliyor { get => _logoDuzeltmeBekliyor; private set { _logoDuzeltmeBekliyor = value; OnPropertyChanged(nameof(LogoDuzeltmeBekliyor)); OnPropertyChanged(nameof(AktarildiMetni)); } }

        public string KayitBilgisiMetni => $"Kaydeden: {Bos(KaydedenAdi)}  ·  Kayıt: {Zaman(KayitZamani)}";
        public string GuncellemeBilgisiMetni => $"Güncelleyen: {Bos(GuncelleyenAdi)}  ·  Güncelleme: {Zaman(GuncellemeZamani)}";
        /// <summary>
        /// Example: transferred with slip "ABC" and no pending correction shows the slip in
        /// brackets; a pending correction shows the correction text whatever the slip; when not
        /// transferred, the other two values are ignored.
        /// </summary>
        public string AktarildiMetni => Aktarildi
            ? (LogoDuzeltmeBekliyor
                ? "Logo'ya AKTARILDI — düzeltme sırada (eski fiş iptal edilip yeniden aktarılacak)"
                : (!string.IsNullOrWhiteSpace(LogoFisNo) ? $"Logo'ya AKTARILDI ({LogoFisNo})" : "Logo'ya AKTARILDI"))
            : "Logo'ya aktarılmadı";
        /// <summary>
        /// Blank or null names show "-"; others are trimmed.
        /// </summary>
        private static string Bos(string s) => string.IsNullOrWhiteSpace(s) ? "-" : s.Trim();
        /// <summary>
        /// Null timestamps show "-"; others use day.month.year hour:minute.
        /// </summary>
        private static string Zaman(DateTime? d) => d.HasValue ? d.Value.ToString("dd.MM.yyyy HH:mm") : "-";

        /// <summary>
        /// True only inside the dispatcher block of LoadHareket; suppresses weight recalculation,
        /// GGN auto-selection, default unit and batch selection and the sele reset while stored
        /// values are applied.
        /// </summary>
        private bool _yukluyor;

        // ===== Orijinal değerler (diff için) =====
        private string _eskiStok, _eskiBirim, _eskiDepo, _eskiParti, _eskiSezon, _eskiMusteri, _eskiBolge, _eskiKalite, _eskiCesit, _eskiUretici, _eskiPalet, _eskiTrans, _eskiBelge, _eskiAciklama;
        /// <summary>
        /// Baseline display texts captured after loading and after each successful save;
        /// KaydetAsync hands them to the diff together with the current display texts.
        /// </summary>
        private string _eskiMakine, _eskiVardiya, _eskiGgnLot, _eskiSele, _eskiPlaka, _eskiLojistik, _eskiRenk, _eskiLogoFisNo;
        /// <summary>
        /// Stored producer and GGN ids together with the picker refs they resolved to, used to
        /// write the stored id back when the user did not change the selection.
        /// </summary>
        private int? _yuklenenUreticiId, _yuklenenUreticiSecim, _yuklenenGgnId, _yuklenenGgnSecim;
        /// <summary>
        /// Flags read from the record: the lock flag blocks saving, and lock and sold change the
        /// status text.
        /// </summary>
        private double _eskiNet, _eskiBrut, _eskiDara, _eskiMiktar; private DateTime _eskiTarih; private bool _eskiKilitli, _eskiSatildi, _eskiSilindi;
        // Paletsiz/transpaletsiz kayıtlarda kayıtlı palet ağırlıkları korunur.
        private double _yuklenenPaletAgirlik, _yuklenenTransPaletAgirlik;
        /// <summary>
        /// Stored sele count, used as the baseline for the sele count diff and applied to
        /// SeleSayisi when loading.
        /// </summary>
        private int _eskiSeleSayisi;

        public ICommand KaydetCommand { get; }
        public ICommand KaydetVeYazdirCommand { get; }
        public ICommand PartiEkleCommand { get; }

        /// <summary>
        /// Read from the current session on every use, so each query uses whatever connection
        /// string the session holds at that moment.
        /// </summary>
        private string ConnStr => IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
        /// <summary>
        /// Falls back to 126 when the session has no selected firm; the value becomes part of view
        /// and table names.
        /// </summary>
        private int FirmaNo => IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;

        /// <summary>
        /// Lookups must finish first because LoadHareket selects items by ref out of those lists;
        /// each step runs on a worker thread and updates bound collections through the dispatcher.
        /// </summary>
        public override async Task LoadAsync()
        {
            await Task.Run(LoadLookups);
            await Task.Run(LoadHareket);
        }

        /// <summary>
        /// Reads every reference list over one connection into local lists, then replaces all
        /// observable collections in one dispatcher call; an exception anywhere skips the UI update
        /// entirely and only sets the status text.
        /// </summary>
        private void LoadLookups()
        {
            try
            {
                var stoklar = new List<StokDto>();
                var depolar = new List<DepoDto>();
                var sezonlar = new List<SezonDisplayItem>();
                var bolge = new List<RefItem>(); var kalite = new List<RefItem>(); var cesit = new List<RefItem>(); var uretici = new List<RefItem>();
                var must = new List<MusteriDisplayItem>(); var pal = new List<AgirlikItem>(); var trans = new List<AgirlikItem>();
                var makine = new List<RefItem>(); var vardiya = new List<RefItem>(); var ggn = new List<RefItem>(); var sele = new List<AgirlikItem>(); var plaka = new List<RefItem>(); var renk = new List<RefItem>();
                var lojistik = new List<LojistikFirmaItem>();
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // Runs a query on the shared open connection and hands each row to the mapper;
                    // each reader is disposed before the next query starts, so one connection
                    // serves every read.
                    void Oku(string sql, Action<SqlDataReader> map)
                    { using (var cmd = new SqlCommand(sql, conn)) using (var rdr = cmd.ExecuteReader()) while (rdr.Read()) map(rdr); }

                    Oku($"SELECT LOGICALREF, STOKKODU, STOKADI FROM VIEW_IXVONOR_STOKLAR_{FirmaNo} ORDER BY STOKKODU",
                        r => stoklar.Add(new StokDto { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), StokKodu = r["STOKKODU"]?.ToString(), StokAdi = r["STOKADI"]?.ToString() }));
                    Oku($"SELECT LOGICALREF, DEPONO, DEPOADI FROM VIEW_IXVONOR_DEPOLAR_{FirmaNo} ORDER BY DEPONO",
                        r => depolar.Add(new DepoDto { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), DepoNo = Convert.ToInt16(r["DEPONO"]), DepoAdi = r["DEPOADI"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 ORDER BY KODU",
                        r => sezonlar.Add(new SezonDisplayItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), DisplayText = r["KODU"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_BOLGELER WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => bolge.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_KALITEKODLARI WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => kalite.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_CESITLER WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => cesit.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    // Producers come from the same customer view as customers; this pass also
                    // records each producer code in _ureticiKodlari, on the worker thread.
                    Oku($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN",
                        r => {
                            int rf = Convert.ToInt32(r["LOGICALREF"]);
                            _ureticiKodlari[rf] = r["KODU"]?.ToString();
                            uretici.Add(new RefItem { LogicalRef = rf, Ad = $"{r["KODU"]} - {r["UNVAN"]}" }); });
                    // The same query again for the customer picker, mapped to a type that keeps
                    // code and title apart for filtering.
                    Oku($"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{FirmaNo} ORDER BY UNVAN",
                        r => must.Add(new MusteriDisplayItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Kodu = r["KODU"]?.ToString(), Unvan = r["UNVAN"]?.ToString() }));
                    // A NULL weight becomes 0, so the item still appears with zero weight.
                    Oku("SELECT LOGICALREF, AGIRLIK FROM IXVONOR_PALETLER WHERE ISNULL(AKTIF,1)=1 ORDER BY AGIRLIK",
                        r => pal.Add(new AgirlikItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Agirlik = r["AGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["AGIRLIK"]) : 0 }));
                    Oku("SELECT LOGICALREF, AGIRLIK FROM IXVONOR_TRANSPALETLER WHERE ISNULL(AKTIF,1)=1 ORDER BY AGIRLIK",
                        r => trans.Add(new AgirlikItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Agirlik = r["AGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["AGIRLIK"]) : 0 }));
                    Oku("SELECT LOGICALREF, KODU, ADI FROM IXVONOR_MAKINELER WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => makine.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = $"{r["KODU"]} - {r["ADI"]}" }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_VARDIYALAR WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => vardiya.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    // Besides the list, records each GGN's customer code, null when absent, for
                    // matching GGN entries to producers.
                    Oku("SELECT LOGICALREF, KODU, MUSTERIKODU FROM IXVONOR_GGNLOTNOLAR WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => {
                        int rf = Convert.ToInt32(r["LOGICALREF"]);
                        _ggnMusteriKodlari[rf] = r["MUSTERIKODU"] == DBNull.Value ? null : r["MUSTERIKODU"].ToString();
                        ggn.Add(new RefItem { LogicalRef = rf, Ad = r["KODU"]?.ToString() }); });
                    Oku("SELECT LOGICALREF, AGIRLIK FROM IXVONOR_SELELER WHERE ISNULL(AKTIF,1)=1 ORDER BY AGIRLIK", r => sele.Add(new AgirlikItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Agirlik = r["AGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["AGIRLIK"]) : 0 }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_PLAKALAR WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => plaka.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU, UNVAN FROM IXVONOR_LOJISTIKFIRMASI WHERE ISNULL(AKTIF,1)=1 ORDER BY UNVAN", r => lojistik.Add(new LojistikFirmaItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Kodu = r["KODU"]?.ToString(), Unvan = r["UNVAN"]?.ToString() }));
                    Oku("SELECT LOGICALREF, KODU FROM IXVONOR_RENKLER WHERE ISNULL(AKTIF,1)=1 ORDER BY KODU", r => renk.Add(new RefItem { LogicalRef = Convert.ToInt32(r["LOGICALREF"]), Ad = r["KODU"]?.ToString() }));
                }

                // Bound collections are changed only on the UI thread; Invoke blocks the worker
                // until this finishes, so LoadHareket starts with complete lists.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // _allStok is swapped for the new list, and StokList receives every stock
                    // here, not the 300-item cap the filter applies.
                    _allStok = stoklar; StokList.Clear(); foreach (var x in stoklar) StokList.Add(x);
                    Depolar.Clear(); foreach (var x in depolar) Depolar.Add(x);
                    Sezonlar.Clear(); foreach (var x in sezonlar) Sezonlar.Add(x);
                    Bolgeler.Clear(); foreach (var x in bolge) Bolgeler.Add(x);
                    Kaliteler.Clear(); foreach (var x in kalite) Kaliteler.Add(x);
                    Cesitler.Clear(); foreach (var x in cesit) Cesitler.Add(x);
                    // This unfiltered producer list is replaced by UreticileriKritereGoreYukle
                    // during LoadHareket.
                    Ureticiler.Clear(); foreach (var x in uretici) Ureticiler.Add(x);
                    _allMusteri = must; MusteriList.Clear(); foreach (var x in must) MusteriList.Add(x);
                    Paletler.Clear(); foreach (var x in pal) Paletler.Add(x);
                    Transpaletler.Clear(); foreach (var x in trans) Transpaletler.Add(x);
                    Makineler.Clear(); foreach (var x in makine) Makineler.Add(x);
                    Vardiyalar.Clear(); foreach (var x in vardiya) Vardiyalar.Add(x);
                    GgnLotNolar.Clear(); foreach (var x in ggn) GgnLotNolar.Add(x);
                    Seleler.Clear(); foreach (var x in sele) Seleler.Add(x);
                    Plakalar.Clear(); foreach (var x in plaka) Plakalar.Add(x);
                    LojistikFirmalar.Clear(); foreach (var x in lojistik) LojistikFirmalar.Add(x);
                    Renkler.Clear(); foreach (var x in renk) Renkler.Add(x);
                });
            }
            catch (Exception ex) { StatusMessage = "Lookup hatası: " + ex.Message; }
        }

        /// <summary>
        /// Reads the one movement row with the names of the creating and updating users joined in,
        /// converts each column with DBNull defaults on the worker thread, then applies everything
        /// on the UI thread.
        /// </summary>
        private void LoadHareket()
        {
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    // The LEFT JOINs keep the row when a user reference has no match; names fall
                    // back from full name to user name, and ISNULL defaults let the flag columns
                    // be converted to int without a DBNull check.
                    var sql = "SELECT h.ETIKETNUMARASI, h.EVRAKTIPI, h.EVRAKTIPIADI, h.STOKID, h.BIRIMKODU, h.MIKTAR, h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA,\n                        h.PARTIID, h.DEPOID, h.MUSTERIID, h.SEZONID, h.BOLGEID, h.KALITEID, h.CESITID, h.URETICIID, h.PALETID, h.TRANSPALETID, h.BELGENO, h.ACIKLAMA,\n                        ISNULL(h.KILITLI,0) AS KILITLI, ISNULL(h.SATILDI,0) AS SATILDI, ISNULL(h.SILINIDIMI,0) AS SILINIDIMI,\n                        h.TARIH, h.MAKINEID, h.VARDIYAID, h.VARDIYAKODU, h.GGNLOTNOID, h.SELEID, h.SELESAYISI, h.PLAKAID,\n                        h.LOJISTIKFIRMAID, h.LOJISTIKFIRMAKODU, h.RENKID, h.ORJNET, h.ORJBRUT, h.ISEMRINO,\n                        h.PALETAGIRLIK, h.TRANSPALETAGIRLIK,\n                        h.KAYITZAMANI, h.KAYITEDENKULLANICI, h.GUNCELLEMEZAMANI, h.GUNCELLEYENKULLANICI,\n                        ISNULL(h.LOGOFISNO,'') AS LOGOFISNO,\n                        ISNULL(h.AKTARILDI,0) AS AKTARILDI,\n                        ISNULL(h.LOGODUZELTMEBEKLIYOR,0) AS LOGODUZELTMEBEKLIYOR,\n                        ISNULL(ku.ADISOYADI, ku.KULLANICIADI) AS KAYDEDENADI,\n                        ISNULL(gu.ADISOYADI, gu.KULLANICIADI) AS GUNCELLEYENADI\n                        FROM IXVONOR_HAREKETLER h\n                        LEFT JOIN IXVONOR_KULLANICILAR ku ON ku.LOGICALREF = h.KAYITEDENKULLANICI\n                        LEFT JOIN IXVONOR_KULLANICILAR gu ON gu.LOGICALREF = h.GUNCELLEYENKULLANICI\n                        WHERE h.LOGICALREF = @id";
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@id", _hareketId);
                        using (var rdr = cmd.ExecuteReader())
                        {
                            // When no row is found, the method returns with nothing selected and
                            // the baselines unset.
                            if (!rdr.Read()) { StatusMessage = "Kayıt bulunamadı."; return; }

                            // Missing numbers become 0 and missing optional refs stay null; the
                            // null refs are later looked up with -1 as the key.
                            long etiketNoLocal = rdr["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(rdr["ETIKETNUMARASI"]) : 0L;
                            EvrakTipi = rdr["EVRAKTIPI"] != DBNull.Value ? Convert.ToInt32(rdr["EVRAKTIPI"]) : 0;
                            EvrakTipiAdi = rdr["EVRAKTIPIADI"]?.ToString();
                            int stokId = rdr["STOKID"] != DBNull.Value ? Convert.ToInt32(rdr["STOKID"]) : 0;
                            string birimKodu = rdr["BIRIMKODU"]?.ToString();
                            int? partiId = rdr["PARTIID"] == DBNull.Value ? null : Convert.ToInt32(rdr["PARTIID"]);
                            int depoId = rdr["DEPOID"] != DBNull.Value ? Convert.ToInt32(rdr["DEPOID"]) : 0;
                            int? musteriId = rdr["MUSTERIID"] == DBNull.Value ? null : Convert.ToInt32(rdr["MUSTERIID"]);
                            int? sezonId = rdr["SEZONID"] == DBNull.Value ? null : Convert.ToInt32(rdr["SEZONID"]);
                            int? bolgeId = rdr["BOLGEID"] == DBNull.Value ? null : Convert.ToInt32(rdr["BOLGEID"]);
                            int? kaliteId = rdr["KALITEID"] == DBNull.Value ? null : Convert.ToInt32(rdr["KALITEID"]);
                            int? cesitId = rdr["CESITID"] == DBNull.Value ? null : Convert.ToInt32(rdr["CESITID"]);
                            int? ureticiId = rdr["URETICIID"] == DBNull.Value ? null : Convert.ToInt32(rdr["URETICIID"]);
                            int? paletId = rdr["PALETID"] == DBNull.Value ? null : Convert.ToInt32(rdr["PALETID"]);
                            int? transId = rdr["TRANSPALETID"] == DBNull.Value ? null : Convert.ToInt32(rdr["TRANSPALETID"]);
                            double net = rdr["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rdr["NETAGIRLIK"]) : 0;
                            double brut = rdr["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rdr["BRUTAGIRLIK"]) : 0;
                            double dara = rdr["DARA"] != DBNull.Value ? Convert.ToDouble(rdr["DARA"]) : 0;
                            double miktar = rdr["MIKTAR"] != DBNull.Value ? Convert.ToDouble(rdr["MIKTAR"]) : 0;
                            string belge = rdr["BELGENO"]?.ToString();
                            string acik = rdr["ACIKLAMA"]?.ToString();
                            // These flags are kept only in fields and are not exposed as
                            // properties.
                            _eskiKilitli = Convert.ToInt32(rdr["KILITLI"]) == 1;
                            _eskiSatildi = Convert.ToInt32(rdr["SATILDI"]) == 1;
                            _eskiSilindi = Convert.ToInt32(rdr["SILINIDIMI"]) == 1;
                            // A NULL date becomes the current time, which also becomes the
                            // baseline, so it is not reported as a change.
                            DateTime tarih = rdr["TARIH"] != DBNull.Value ? Convert.ToDateTime(rdr["TARIH"]) : DateTime.Now;
                            int? makineId = rdr["MAKINEID"] == DBNull.Value ? null : Convert.ToInt32(rdr["MAKINEID"]);
                            int? vardiyaId = rdr["VARDIYAID"] == DBNull.Value ? null : Convert.ToInt32(rdr["VARDIYAID"]);
                            string vardiyaKodu = rdr["VARDIYAKODU"]?.ToString();
                            int? ggnLotId = rdr["GGNLOTNOID"] == DBNull.Value ? null : Convert.ToInt32(rdr["GGNLOTNOID"]);
                            int? seleId = rdr["SELEID"] == DBNull.Value ? null : Convert.ToInt32(rdr["SELEID"]);
                            _eskiSeleSayisi = rdr["SELESAYISI"] != DBNull.Value ? Convert.ToInt32(rdr["SELESAYISI"]) : 0;
                            int? plakaId = rdr["PLAKAID"] == DBNull.Value ? null : Convert.ToInt32(rdr["PLAKAID"]);
                            int? lojistikId = rdr["LOJISTIKFIRMAID"] == DBNull.Value ? null : Convert.ToInt32(rdr["LOJISTIKFIRMAID"]);
                            int? renkId = rdr["RENKID"] == DBNull.Value ? null : Convert.ToInt32(rdr["RENKID"]);
                            double orjNet = rdr["ORJNET"] != DBNull.Value ? Convert.ToDouble(rdr["ORJNET"]) : 0;
                            double orjBrut = rdr["ORJBRUT"] != DBNull.Value ? Convert.ToDouble(rdr["ORJBRUT"]) : 0;
                            string isEmriNo = rdr["ISEMRINO"]?.ToString();
                            // Stored palet weights serve as fallbacks for PaletAg and TransAg and
                            // for the save when no palet is selected.
                            _yuklenenPaletAgirlik = rdr["PALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rdr["PALETAGIRLIK"]) : 0;
                            _yuklenenTransPaletAgirlik = rdr["TRANSPALETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(rdr["TRANSPALETAGIRLIK"]) : 0;
                            DateTime? kayitZamani = rdr["KAYITZAMANI"] == DBNull.Value ? null : Convert.ToDateTime(rdr["KAYITZAMANI"]);
                            DateTime? guncellemeZamani = rdr["GUNCELLEMEZAMANI"] == DBNull.Value ? null : Convert.ToDateTime(rdr["GUNCELLEMEZAMANI"]);
                            string kaydedenAdi = rdr["KAYDEDENADI"]?.ToString();
                            string guncelleyenAdi = rdr["GUNCELLEYENADI"]?.ToString();
                            string logoFisNo = rdr["LOGOFISNO"]?.ToString();
                            bool aktarildi = Convert.ToInt32(rdr["AKTARILDI"]) == 1;
                            bool logoDuzeltmeBekliyor = Convert.ToInt32(rdr["LOGODUZELTMEBEKLIYOR"]) == 1;

                            // Invoke runs synchronously, so the reader stays open until the UI
                            // update completes.
                            System.Windows.Application.Current.Dispatcher.Invoke(() =>
                            {
                                EtiketNumarasi = etiketNoLocal;
                                // Set after the label number and before any selection so every
                                // setter below skips its side effects.
                                _yukluyor = true;
                                // StokList holds the full stock list at this point, so the stored
                                // stock is found when it exists in the view.
                                SeciliStok = StokList.FirstOrDefault(x => x.LogicalRef == stokId);
                                // Called explicitly because the SeciliStok setter skips reloading
                                // while _yukluyor is true; with the flag set, neither method picks
                                // a default.
                                LoadBirimler(stokId);
                            LoadPartiler(stokId);
                            // The unit is matched by code ignoring case, since the record stores
                            // the unit code rather than the unit ref.
                            SeciliBirim = Birimler.FirstOrDefault(b => string.Equals(b.BirimKodu, birimKodu, StringComparison.OrdinalIgnoreCase));
                                // ?? -1 turns a null stored ref into a lookup key; a null or
                                // unknown ref leaves the picker empty.
                                SeciliParti = Partiler.FirstOrDefault(p => p.LogicalRef == (partiId ?? -1));
                                SeciliDepo = Depolar.FirstOrDefault(d => d.LogicalRef == depoId);
                                // The season must be set before the producer reload below, which
                                // reads SeciliSezon to find the filter criterion.
                                SeciliSezon = Sezonlar.FirstOrDefault(z => z.LogicalRef == (sezonId ?? -1));
                                SeciliBolge = Bolgeler.FirstOrDefault(b => b.LogicalRef == (bolgeId ?? -1));
                                SeciliKalite = Kaliteler.FirstOrDefault(b => b.LogicalRef == (kaliteId ?? -1));
                                SeciliCesit = Cesitler.FirstOrDefault(b => b.LogicalRef == (cesitId ?? -1));
                                // Kayda bağlı üretici filtre dışında kalsa bile listede görünür/seçili kalır.
                                UreticileriKritereGoreYukle(ureticiId);
                                // Example: stored producer 42, missing from the filtered list, was
                                // added by the reload and is found here; if that extra lookup also
                                // failed, the picker stays empty.
                                SeciliUretici = Ureticiler.FirstOrDefault(b => b.LogicalRef == (ureticiId ?? -1));
                                SeciliPalet = Paletler.FirstOrDefault(b => b.LogicalRef == (paletId ?? -1));
                                SeciliTranspalet = Transpaletler.FirstOrDefault(b => b.LogicalRef == (transId ?? -1));
                                SeciliMakine = Makineler.FirstOrDefault(b => b.LogicalRef == (makineId ?? -1));
                                // Falls back to matching the stored shift code by text when the
                                // shift ref is missing or unknown.
                                SeciliVardiya = Vardiyalar.FirstOrDefault(b => b.LogicalRef == (vardiyaId ?? -1))
                                    ?? (string.IsNullOrWhiteSpace(vardiyaKodu) ? null : Vardiyalar.FirstOrDefault(b => string.Equals(b.Ad, vardiyaKodu, StringComparison.OrdinalIgnoreCase)));
                                SeciliGgnLotNo = GgnLotNolar.FirstOrDefault(b => b.LogicalRef == (ggnLotId ?? -1));
                                // Kayıttaki üretici/GGN değerleri ve picker'daki karşılıkları saklanır; kaydederken
                                // seçim değişmediyse kayıttaki değer aynen yazılır.
                                _yuklenenUreticiId = ureticiId;
                                // If stored producer 42 could not be found, the selection ref is
                                // null; a save while it is still null writes 42 back instead of
                                // clearing it.
                                _yuklenenUreticiSecim = SeciliUretici?.LogicalRef;
                                _yuklenenGgnId = ggnLotId;
                                _yuklenenGgnSecim = SeciliGgnLotNo?.LogicalRef;
                                SeciliSele = Seleler.FirstOrDefault(b => b.LogicalRef == (seleId ?? -1));
                                SeciliPlaka = Plakalar.FirstOrDefault(b => b.LogicalRef == (plakaId ?? -1));
                                SeciliLojistikFirma = LojistikFirmalar.FirstOrDefault(b => b.LogicalRef == (lojistikId ?? -1));
                                SeciliRenk = Renkler.FirstOrDefault(b => b.LogicalRef == (renkId ?? -1));
                                // Guard raised so setting the customer does not filter the
                                // customer list; the customer is taken from the full list, not the
                                // visible one.
                                _isFilteringMusteri = true;
                                SeciliMusteri = _allMusteri.FirstOrDefault(m => m.LogicalRef == (musteriId ?? -1));
                                // Writes the backing field so FiltreleMusteri does not run; an
                                // unmatched customer leaves an empty search box.
                                _musteriArama = SeciliMusteri?.DisplayText ?? "";
                                OnPropertyChanged(nameof(MusteriArama));
                                _isFilteringMusteri = false;
                                // Still under _yukluyor, so these assignments do not recompute
                                // each other and the stored net and gross stay as read.
                                NetAgirlik = net; BrutAgirlik = brut; Dara = dara; Miktar = miktar;
                                BelgeNo = belge; Aciklama = acik; SeleSayisi = _eskiSeleSayisi; Tarih = tarih;
                                OrjNet = orjNet; OrjBrut = orjBrut; IsEmriNo = isEmriNo;
                                KaydedenAdi = kaydedenAdi; KayitZamani = kayitZamani; GuncelleyenAdi = guncelleyenAdi; GuncellemeZamani = guncellemeZamani;
                                // The slip number is also kept separately for the billed check and
                                // the log message during save.
                                LogoFisNo = logoFisNo; _eskiLogoFisNo = logoFisNo; Aktarildi = aktarildi; LogoDuzeltmeBekliyor = logoDuzeltmeBekliyor;
                                // From here on, user edits trigger recalculations and
                                // auto-selections again.
                                _yukluyor = false;

                                // Baselines come from what the pickers show, so a stored ref not
                                // present in the lists gets a null baseline.
                                _eskiStok = SeciliStok?.StokKodu; _eskiBirim = SeciliBirim?.BirimKodu; _eskiDepo = SeciliDepo?.DisplayText;
                                _eskiParti = SeciliParti?.Ad; _eskiSezon = SeciliSezon?.DisplayText; _eskiMusteri = SeciliMusteri?.DisplayText;
                                _eskiBolge = SeciliBolge?.Ad; _eskiKalite = SeciliKalite?.Ad; _eskiCesit = SeciliCesit?.Ad; _eskiUretici = SeciliUretici?.Ad;
                                _eskiPalet = SeciliPalet?.Display; _eskiTrans = SeciliTranspalet?.Display;
                                _eskiMakine = SeciliMakine?.Ad; _eskiVardiya = SeciliVardiya?.Ad; _eskiGgnLot = SeciliGgnLotNo?.Ad;
                                _eskiSele = SeciliSele?.Display; _eskiPlaka = SeciliPlaka?.Ad; _eskiLojistik = SeciliLojistikFirma?.DisplayText; _eskiRenk = SeciliRenk?.Ad;
                                _eskiNet = net; _eskiBrut = brut; _eskiDara = dara; _eskiMiktar = miktar; _eskiBelge = belge; _eskiAciklama = acik; _eskiTarih = tarih;

                                // The transfer state takes precedence in the status text;
                                // KaydetAsync applies its own rules for transferred records.
                                StatusMessage = Aktarildi ? "DİKKAT: Kayıt Logo'ya aktarılmış; değiştirilemez."
                                    : (_eskiKilitli || _eskiSatildi) ? "DİKKAT: Kayıt kilitli/satılmış." : "Hazır.";
                            });
                        }
                    }
                }
            }
            catch (Exception ex) { StatusMessage = "Kayıt yükleme hatası: " + ex.Message; }
        }

        /// <summary>
        /// Loads the units of one stock ordered by sequence number; errors are swallowed. Outside
        /// loading the first unit is selected, so changing the stock resets the unit.
        /// </summary>
        private void LoadBirimler(int stokId)
        {
            var list = new List<StokBirimDto>();
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand($"SELECT LOGICALREF, BIRIMKODU, SIRANO FROM VIEW_IXVONOR_STOKBIRIMLERI_{FirmaNo} WHERE STOKID=@s ORDER BY SIRANO", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", stokId);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                list.Add(new StokBirimDto { LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]), BirimKodu = rdr["BIRIMKODU"]?.ToString() });
                    }
                }
            }
            catch { }
            // The list is replaced even after an error, so a failed read empties the unit picker.
            Birimler.Clear(); foreach (var b in list) Birimler.Add(b);
            // Example: for a stock with units at sequence 1 and 2, a stock change selects the
            // sequence 1 unit.
            if (!_yukluyor) SeciliBirim = Birimler.FirstOrDefault();
        }

        /// <summary>
        /// Loads the active batches of one stock ordered by code; as in LoadBirimler, a failed read
        /// empties the list.
        /// </summary>
        private void LoadPartiler(int stokId)
        {
            var list = new List<RefItem>();
            try
            {
                using (var conn = new SqlConnection(ConnStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand("SELECT LOGICALREF, PARTIKODU FROM IXVONOR_PARTILER WHERE STOKID=@s AND ISNULL(AKTIF,1)=1 ORDER BY PARTIKODU", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", stokId);
                        using (var rdr = cmd.ExecuteReader())
                            while (rdr.Read())
                                list.Add(new RefItem { LogicalRef = Convert.ToInt32(rdr["LOGICALREF"]), Ad = rdr["PARTIKODU"]?.ToString() });
                    }
                }
            }
            catch { }
            Partiler.Clear(); foreach (var p in list) Partiler.Add(p);
            // Outside loading the batch selection is cleared, which is why PartiEkle restores a
            // selection itself afterwards.
            if (!_yukluyor) SeciliParti = null;
        }

        /// <summary>
        /// Case-insensitive substring match on code or name; the result is capped at 300 items.
        /// </summary>
        private void FiltreleStok()
        {
            if (_isFilteringStok || _allStok == null) return;
            var q = StokArama?.Trim().ToLower();
            var f = string.IsNullOrWhiteSpace(q) ? _allStok
                : _allStok.Where(s => (s.StokKodu ?? "").ToLower().Contains(q) || (s.StokAdi ?? "").ToLower().Contains(q));
            // Take(300) keeps the first 300 matches in _allStok order, which is stock-code order
            // from the lookup query.
            StokList.Clear(); foreach (var s in f.Take(300)) StokList.Add(s);
        }

        /// <summary>
        /// Same matching as FiltreleStok, on customer code or title, without a cap.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteri == null) return;
            var q = MusteriArama?.Trim().ToLower();
            // Boş aramada tüm müşterileri göster.
            var f = string.IsNullOrWhiteSpace(q) ? _allMusteri
                : _allMusteri.Where(m => (m.Kodu ?? "").ToLower().Contains(q) || (m.Unvan ?? "").ToLower().Contains(q));
            MusteriList.Clear();
            foreach (var m in f) MusteriList.Add(m);
        }


        /// <summary>
        /// Opens the batch entry dialog for the selected stock, then reloads the batches and
        /// selects the new one by code, or else restores the previous batch.
        /// </summary>
        private void PartiEkle()
        {
            if (SeciliStok == null) { BilgiMesajWindow.Goster("Stok Seçilmedi", "Önce stok seçin.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            var w = new PartiEkleWindow();
            var vm = new PartiEkleViewModel(SeciliStok.LogicalRef, SeciliStok.StokKodu);
            w.DataContext = vm;
            // The owner is the currently active window, or none when no window is active.
            w.Owner = System.Windows.Application.Current?.Windows.OfType<System.Windows.Window>().FirstOrDefault(x => x.IsActive);
            w.ShowDialog();
            // Read after the modal closes; blank when the dialog left no code.
            var kod = vm.PartiKodu?.Trim();
            // Captured before LoadPartiler, which clears the selection outside loading.
            var oncekiPartiRef = SeciliParti?.LogicalRef;
            LoadPartiler(SeciliStok.LogicalRef);
            // Matched by code ignoring case, since the dialog exposes the code rather than the new
            // ref.
            if (!string.IsNullOrWhiteSpace(kod))
                SeciliParti = Partiler.FirstOrDefault(p => string.Equals(p.Ad, kod, StringComparison.OrdinalIgnoreCase));
            // If the new code is not found or none was entered, the previous batch is reselected
            // by ref when it still exists.
            if (SeciliParti == null)
                SeciliParti = Partiler.FirstOrDefault(p => p.LogicalRef == (oncekiPartiRef ?? -1));
        }

        /// <summary>
        /// Runs checks, builds the diff, applies the ERP-transfer rules, writes on a worker thread,
        /// logs, refreshes the baselines and optionally prints; each early return leaves the
        /// database untouched.
        /// </summary>
        private async Task KaydetAsync(bool yazdir)
        {
            // Checked here as well as in the command predicate before anything else happens.
            if (!KaydetYetkisiVar) { BilgiMesajWindow.Goster("Yetkisiz İşlem", "Bu işlem için yetkiniz yok.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (SeciliStok == null) { BilgiMesajWindow.Goster("Stok", "Stok seçili olmalı.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            // Zero or negative miktar stops the save, including a record loaded with 0.
            if (Miktar <= 0)
            {
                BilgiMesajWindow.Goster("Miktar Girilmedi", "Miktar alanı 0 olamaz. Kaydetmeden önce 0'dan büyük bir miktar girin.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }
            // Uses the lock flag read at load; the write also checks the row's current lock state.
            if (_eskiKilitli) { BilgiMesajWindow.Goster("Kilitli", "Bu kayıt kilitli; düzenlenemez.", BilgiMesajWindow.BilgiTipi.Uyari); return; }

            // Each Ekle call passes a field name with its baseline and current value; VarMi and
            // Liste then drive the rest of the save and the log entry.
            var diff = new LogDiff();
            diff.Ekle("Stok", _eskiStok, SeciliStok?.StokKodu);
            diff.Ekle("Birim", _eskiBirim, SeciliBirim?.BirimKodu);
            diff.Ekle("Miktar", _eskiMiktar, Miktar);
            diff.Ekle("Depo", _eskiDepo, SeciliDepo?.DisplayText);
            diff.Ekle("Parti", _eskiParti, SeciliParti?.Ad);
            diff.Ekle("Sezon", _eskiSezon, SeciliSezon?.DisplayText);
            diff.Ekle("Müşteri", _eskiMusteri, SeciliMusteri?.DisplayText);
            diff.Ekle("Bölge", _eskiBolge, SeciliBolge?.Ad);
            diff.Ekle("Kalite", _eskiKalite, SeciliKalite?.Ad);
            diff.Ekle("Çeşit", _eskiCesit, SeciliCesit?.Ad);
            diff.Ekle("Üretici", _eskiUretici, SeciliUretici?.Ad);
            diff.Ekle("Palet", _eskiPalet, SeciliPalet?.Display);
            diff.Ekle("Transpalet", _eskiTrans, SeciliTranspalet?.Display);
            diff.Ekle("Net", _eskiNet, NetAgirlik);
            diff.Ekle("Brüt", _eskiBrut, BrutAgirlik);
            diff.Ekle("Dara", _eskiDara, Dara);
            diff.Ekle("Belge No", _eskiBelge, BelgeNo);
            diff.Ekle("Açıklama", _eskiAciklama, Aciklama);
            diff.Ekle("Tarih", _eskiTarih, Tarih);
            diff.Ekle("Makine", _eskiMakine, SeciliMakine?.Ad);
            diff.Ekle("Vardiya", _eskiVardiya, SeciliVardiya?.Ad);
            diff.Ekle("GGN Lot No", _eskiGgnLot, SeciliGgnLotNo?.Ad);
            diff.Ekle("Sele/Kasa", _eskiSele, SeciliSele?.Display);
            diff.Ekle("Sele Sayısı", _eskiSeleSayisi, SeleSayisi);
            diff.Ekle("Plaka", _eskiPlaka, SeciliPlaka?.Ad);
            diff.Ekle("Lojistik Firma", _eskiLojistik, SeciliLojistikFirma?.DisplayText);
            diff.Ekle("Renk", _eskiRenk, SeciliRenk?.Ad);
            // Without changes, a plain save stops here; with printing the flow continues so the
            // preview still opens, but the worker skips the database write.
            if (!diff.VarMi && !yazdir) { StatusMessage = "Değişiklik yok."; return; }

            // Logo'ya aktarılmış bir etiketin Logo fişini etkileyen alanları değişirse eski fiş iptal edilip
            // etiket yeni bilgilerle yeniden aktarılmak üzere işaretlenir; onay verilmezse hiçbir şey yazılmaz.
            bool aktarildiYuklendi = Aktarildi;
            // Only for records loaded as transferred: LogoDuzeltmeKurali picks, from the changed
            // field names, those that affect the ERP slip.
            List<string> logoAlanlari = aktarildiYuklendi
                ? Core.Helpers.LogoDuzeltmeKurali.LogoAlanlari(diff.Liste.Select(d => d.Alan))
                : new List<string>();
            // True when at least one changed field affects the slip; changes only in other fields
            // save without queuing a correction.
            bool logoDuzeltmesiGerekli = logoAlanlari.Count > 0;

            // A print-only save of a transferred record with no changes skips these checks.
            if (aktarildiYuklendi && diff.VarMi)
            {
                // Logo'ya aktarılmış kaydı düzenlemek ayrı bir yetki ister.
                if (!(PermissionService.HasPermission("EtiketLogoDuzenle")
                    || PermissionService.HasPermission("KullaniciYonetimi")
                    || PermissionService.HasPermission("Yonetici")
                    || IXVONOR.Services.Auth.CurrentUserSession.IsAdmin))
                {
                    BilgiMesajWindow.Goster("Yetkisiz İşlem",
                        "Logo'ya aktarılmış kayıtları düzenleme yetkiniz bulunmamaktadır. Yöneticinize başvurun.",
                        BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // The billed check and the confirmation apply only when slip fields changed.
                if (logoDuzeltmesiGerekli)
                {
                    // Logo'da faturalanmış bir fiş iptal edilemez — bu durumda düzenlemeyi hiç sormadan engelle.
                    if (!string.IsNullOrWhiteSpace(_eskiLogoFisNo))
                    {
                        // Stays false when the slip cannot be read, so the save proceeds to the
                        // confirmation.
                        bool faturalanmis = false;
                        try
                        {
                            // Same fallbacks as elsewhere: firm 126 and period "01" when the
                            // session has none.
                            int firmaNo = IXVONOR.Services.Auth.CurrentUserSession.SeciliFirmaNo ?? 126;
                            string donem = IXVONOR.Services.Auth.CurrentUserSession.SeciliDonemNo ?? "01";
                            // The period becomes part of a table name, so the query runs only when
                            // it is all digits; otherwise the check is skipped.
                            if (donem.All(char.IsDigit))
                            using (var conn = new SqlConnection(IXVONOR.Services.Auth.CurrentUserSession.ConnectionString))
                            {
                                conn.Open();
                                // Example: firm 7 with period "02" gives LG_007_02_STFICHE through
                                // the D3 format; a BILLED value of 1 marks the slip as billed.
                                using (var cmd = new SqlCommand($"SELECT TOP 1 ISNULL(BILLED, 0) FROM LG_{firmaNo:D3}_{donem}_STFICHE WHERE FICHENO = @f", conn))
                                {
                                    cmd.Parameters.AddWithValue("@f", _eskiLogoFisNo.Trim());
                                    object sonuc = cmd.ExecuteScalar();
                                    if (sonuc != null && sonuc != DBNull.Value && Convert.ToInt32(sonuc) == 1)
                                        faturalanmis = true;
                                }
                            }
                        }
                        catch { /* Logo okunamazsa normal akış (yine de iptal denenir) */ }

                        // A billed slip blocks the save outright, before any confirmation is
                        // asked.
                        if (faturalanmis)
                        {
                            BilgiMesajWindow.Goster("Faturalanmış Fiş",
                                $"Bu etiket Logo'da faturalandırılmış bir fişe ({_eskiLogoFisNo}) aittir. " +
                                $"Değişiklik yapılamaz. Önce Logo'da faturayı iptal ettiriniz.",
                                BilgiMesajWindow.BilgiTipi.Uyari);
                            return;
                        }
                    }

                    // The user must confirm that the old slip will be cancelled and the label
                    // transferred again; declining writes nothing.
                    if (!OnayWindow.Goster("Logo ERP Senkronizasyonu",
                            $"Bu etiket Logo'ya aktarılmıştır" + (!string.IsNullOrWhiteSpace(_eskiLogoFisNo) ? $" (Fiş No: {_eskiLogoFisNo})" : "") + $".\n\n" +
                            $"Logo fişini etkileyen alanlar değişti: {string.Join(", ", logoAlanlari)}.\n\n" +
                            $"Kaydettiğinizde LogoAktarım:\n" +
                            $"• Logo'daki mevcut fişi İPTAL EDECEK (Cancelled),\n" +
                            $"• Etiketi yeni bilgilerle, yeni fiş numarasıyla (örn. …-R1) YENİDEN AKTARACAKTIR.\n\n" +
                            $"Devam etmek istiyor musunuz?",
                            "ONAYLA VE DEVAM ET", true))
                        return;
                }
            }

            try
            {
                // Set before the worker starts and cleared in finally, whether the save succeeds
                // or fails.
                IsBusy = true;
                // 0 when no user is in the session; the display name falls back to the user name
                // when the full name is blank.
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                string adSoyad = IXVONOR.Services.Auth.CurrentUserSession.User?.AdiSoyadi; if (string.IsNullOrWhiteSpace(adSoyad)) adSoyad = IXVONOR.Services.Auth.CurrentUserSession.User?.KullaniciAdi;
                // One timestamp serves both the database row and the displayed update time, so
                // they match.
                DateTime guncellemeAni = DateTime.Now;
                // Values the worker lambda needs, copied into locals.
                int hid = _hareketId; long etiket = EtiketNumarasi;
                string eskiFisLog = _eskiLogoFisNo;
                await Task.Run(() =>
                {
                    // No differences means a print-only call, so nothing is written or logged.
                    if (!diff.VarMi) return;
                    using (var db = new IxvonorDbContext(ConnStr))
                    {
                    // The row is fetched again so the lock and transfer state are taken from the
                    // database at save time rather than from the load.
                    var h = db.Set<IxvonorHareketler>().FirstOrDefault(x => x.LogicalRef == hid);
                    if (h == null) throw new Exception("Kayıt bulunamadı.");
                    if (h.Kilitli) throw new Exception("Kayıt kilitli.");
                    // Stops a save when the label was transferred after loading, since the
                    // permission and confirmation steps above were decided on the loaded state.
                    if (h.Aktarildi && !aktarildiYuklendi) throw new Exception("Etiket siz düzenlerken Logo'ya aktarıldı; ekranı kapatıp yeniden açın.");
                    // Setting the flag queues the slip correction described in the confirmation
                    // dialog.
                    if (logoDuzeltmesiGerekli)
                        h.LogoDuzeltmeBekliyor = true;       // bir sonraki Logo aktarım turunda fiş iptal + yeniden aktarılır

                    h.StokId = SeciliStok.LogicalRef; h.StokKodu = SeciliStok.StokKodu; h.StokAdi = SeciliStok.StokAdi;
                    // The unit and depot refs keep their stored values when nothing is selected.
                    h.BirimId = SeciliBirim?.LogicalRef ?? h.BirimId; h.BirimKodu = SeciliBirim?.BirimKodu;
                    h.Miktar = Miktar;
                    h.DepoId = SeciliDepo?.LogicalRef ?? h.DepoId;
                    if (SeciliDepo != null) h.DepoNo = SeciliDepo.DepoNo;
                    // Optional refs are written as selected, so an empty picker clears the stored
                    // ref.
                    h.PartiId = SeciliParti?.LogicalRef;
                    h.SezonId = SeciliSezon?.LogicalRef; h.Sezon = SeciliSezon?.DisplayText;
                    h.MusteriId = SeciliMusteri?.LogicalRef;
                    h.BolgeId = SeciliBolge?.LogicalRef; h.KaliteId = SeciliKalite?.LogicalRef; h.CesitId = SeciliCesit?.LogicalRef;
                    // Üretici seçimi değişmediyse kayıttaki değer aynen yazılır.
                    h.UreticiId = SeciliUretici?.LogicalRef == _yuklenenUreticiSecim ? _yuklenenUreticiId : SeciliUretici?.LogicalRef;
                    h.PaletId = SeciliPalet?.LogicalRef;
                    // Palet seçili değilse kayıttaki palet ağırlığı korunur.
                    h.PaletAgirlik = SeciliPalet?.Agirlik ?? _yuklenenPaletAgirlik; h.TransPaletId = SeciliTranspalet?.LogicalRef;
                    // Without a selected palet the stored weights are written back unchanged,
                    // matching what PaletAg and TransAg used in the calculation.
                    h.TransPaletAgirlik = SeciliTranspalet?.Agirlik ?? _yuklenenTransPaletAgirlik;
                    h.NetAgirlik = NetAgirlik; h.BrutAgirlik = BrutAgirlik; h.Dara = Dara;
                    h.BelgeNo = BelgeNo; h.Aciklama = Aciklama; h.Tarih = Tarih;
                    h.MakineId = SeciliMakine?.LogicalRef; h.VardiyaId = SeciliVardiya?.LogicalRef; h.VardiyaKodu = SeciliVardiya?.Ad;
                    // The numeric shift is parsed from the shift code. Example: "2" gives 2, while
                    // "A" or no shift gives 0.
                    h.Vardiya = SeciliVardiya?.Ad != null && int.TryParse(SeciliVardiya.Ad, out int vn) ? vn : 0;
                    // Example: stored GGN 7 was not in the active list and loaded as null; if the
                    // user left it null, 7 is written back, while picking another GGN writes that
                    // one. The producer ref follows the same rule.
                    h.GgnLotNoId = SeciliGgnLotNo?.LogicalRef == _yuklenenGgnSecim ? _yuklenenGgnId : SeciliGgnLotNo?.LogicalRef;
                    h.SeleId = SeciliSele?.LogicalRef;
                    h.SeleSayisi = SeleSayisi;
                    h.PlakaId = SeciliPlaka?.LogicalRef;
                    h.LojistikFirmaId = SeciliLojistikFirma?.LogicalRef; h.LojistikFirmaKodu = SeciliLojistikFirma?.Kodu;
                    h.RenkId = SeciliRenk?.LogicalRef;
                    // Update time and user are set on every write; the creation fields are not
                    // touched.
                    h.GuncellemeZamani = guncellemeAni;
                    h.GuncelleyenKullanici = kullaniciId;
                    // One SaveChanges call writes all assignments together.
                    db.SaveChanges();
                    }

                    // Logging runs after the write, so a failed save produces no log entry; a slip
                    // correction uses its own log action carrying the old slip number and the
                    // changed slip fields.
                    if (logoDuzeltmesiGerekli)
                        LogServisi.Degisiklikler("LogoAktarilmisEtiketDuzeltme", "IXVONOR_HAREKETLER", hid, etiket,
                            diff.Liste,
                            $"Logo'ya aktarılmış etiket {etiket} (Logo fişi: {eskiFisLog}) düzenlendi; Logo alanları: {string.Join(", ", logoAlanlari)}. " +
                            "LogoAktarım eski fişi iptal edip etiketi yeni fiş numarasıyla yeniden aktaracak.");
                    else
                        LogServisi.Degisiklikler("EtiketDuzeltme", "IXVONOR_HAREKETLER", hid, etiket,
                            diff.Liste,
                            $"Etiket {etiket} düzenlendi ({diff.Liste.Count} alan)" + (aktarildiYuklendi ? " — Logo fişini etkilemeyen alanlar; Logo'ya dokunulmadı." : "."));
                });

                // Tells the code that opened the window whether anything was written.
                Kaydedildi = diff.VarMi;
                // Mirrors the database flag in the displayed transfer text without reloading.
                if (logoDuzeltmesiGerekli) LogoDuzeltmeBekliyor = true;
                // Ekran kapatılmadan yapılacak sonraki kayıt için karşılaştırma değerlerini yenile.
                _eskiStok = SeciliStok?.StokKodu;
                _eskiBirim = SeciliBirim?.BirimKodu;
                _eskiMiktar = Miktar;
                _eskiDepo = SeciliDepo?.DisplayText;
                _eskiParti = SeciliParti?.Ad;
                _eskiSezon = SeciliSezon?.DisplayText;
                _eskiMusteri = SeciliMusteri?.DisplayText;
                _eskiBolge = SeciliBolge?.Ad;
                _eskiKalite = SeciliKalite?.Ad;
                _eskiCesit = SeciliCesit?.Ad;
                _eskiUretici = SeciliUretici?.Ad;
                _eskiPalet = SeciliPalet?.Display;
                _eskiTrans = SeciliTranspalet?.Display;
                _eskiMakine = SeciliMakine?.Ad;
                _eskiVardiya = SeciliVardiya?.Ad;
                _eskiGgnLot = SeciliGgnLotNo?.Ad;
                _eskiSele = SeciliSele?.Display;
                _eskiPlaka = SeciliPlaka?.Ad;
                _eskiLojistik = SeciliLojistikFirma?.DisplayText;
                _eskiRenk = SeciliRenk?.Ad;
                _eskiNet = NetAgirlik;
                _eskiBrut = BrutAgirlik;
                _eskiDara = Dara;
                _eskiBelge = BelgeNo;
                _eskiAciklama = Aciklama;
                _eskiTarih = Tarih;
                // The baselines now equal the saved values, so an immediate second save reports no
                // change.
                _eskiSeleSayisi = SeleSayisi;
                // Example: stored 42 shown as 42 and changed to 50 makes both the stored id and
                // the selection 50; an unchanged selection keeps the stored id, even one that was
                // never found.
                if (SeciliUretici?.LogicalRef != _yuklenenUreticiSecim) _yuklenenUreticiId = SeciliUretici?.LogicalRef;
                _yuklenenUreticiSecim = SeciliUretici?.LogicalRef;
                if (SeciliGgnLotNo?.LogicalRef != _yuklenenGgnSecim) _yuklenenGgnId = SeciliGgnLotNo?.LogicalRef;
                _yuklenenGgnSecim = SeciliGgnLotNo?.LogicalRef;
                // The header info is updated locally only when a write took place.
                if (diff.VarMi) { GuncelleyenAdi = adSoyad; GuncellemeZamani = guncellemeAni; }
                StatusMessage = diff.VarMi ? "Kaydedildi ve loglandı." : "Değişiklik yoktu.";
                // Printing follows the save so the label shows the saved values; a failed save
                // throws into the catch and skips printing.
                if (yazdir) Yazdir();
            }
            catch (Exception ex)
            {
                // Any error from the worker, including the lock and transfer checks, ends here as
                // a warning; baselines stay as they were, so the same changes are offered again.
                BilgiMesajWindow.Goster("Hata", "Kayıt başarısız: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
            finally { IsBusy = false; }
        }

        /// <summary>
        /// Opens a preview whose content is built by a callback from the current values, then logs
        /// the print action.
        /// </summary>
        private void Yazdir()
        {
            // The title comes from the document type and its name as read with the record.
            string baslik = EtiketBaslikHelper.Baslik(EvrakTipi, EvrakTipiAdi);
            // The callback is handed to the preview window to build the visual; the last argument
            // is 2 for IkinciKaliteUretim documents and 1 otherwise.
            EtiketOnizlemeWindow.Goster(
                () =>
                {
                    // Values come from the view model at the moment the callback runs, not from
                    // the database.
                    var model = new BitmisUrunEtiketModel
                    {
                        Baslik = baslik,
                        BelgeNo = BelgeNo,
                        EtiketNo = EtiketNumarasi,
                        StokKodu = SeciliStok?.StokKodu,
                        StokAdi = SeciliStok?.StokAdi,
                        Miktar = Miktar,
                        Birim = SeciliBirim?.BirimKodu,
                        NetAgirlik = NetAgirlik,
                        BrutAgirlik = BrutAgirlik,
                        Dara = Dara,
                        SeleSayisi = SeleSayisi,
                        Parti = SeciliParti?.Ad,
                        Bolge = SeciliBolge?.Ad,
                        Kalite = SeciliKalite?.Ad,
                        Cesit = SeciliCesit?.Ad,
                        Uretici = SeciliUretici?.Ad,
                        Depo = SeciliDepo?.DisplayText,
                        Sezon = SeciliSezon?.DisplayText,
                        MusteriKodu = SeciliMusteri?.Kodu,
                        MusteriUnvan = SeciliMusteri?.Unvan,
                        Tarih = Tarih,
                        Aciklama = Aciklama,
                        KayitBilgisi = EtiketKayitBilgisi.Olustur(KaydedenAdi, KayitZamani, GuncelleyenAdi, GuncellemeZamani, false)
                    };
                    // BitmisUrunEtiketYazici turns the model into the visual the preview displays.
                    return BitmisUrunEtiketYazici.BuildVisual(model);
                },
                baslik,
                $"Etiket {EtiketNumarasi}",
                EvrakTipi == (int)NorveliaVeLogoEvrakTipi.IkinciKaliteUretim ? 2 : 1);
            // Logged after the preview call returns, whether or not this save changed anything.
            LogServisi.Aksiyon("EtiketDuzeltme", "Yazdirma", "IXVONOR_HAREKETLER", _hareketId, EtiketNumarasi, "Düzenlenmiş etiket önizlendi/yazdırıldı.");
        }
    }
}
