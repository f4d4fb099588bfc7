/*
 * Builds a production label for a single stock item, saves or updates its movement row in the
 * database, and prints the label image. The constructor receives every selected value and weight
 * as a fixed snapshot. The caller sets the order and work-order properties before the print
 * command runs. That command checks the mode and then takes one of three paths: insert a new row
 * under a freshly issued label number, reprint an existing number without touching the database,
 * or update the row that already carries that number. All three paths end in the same label
 * visual, which is sent to the printer before the window closes.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Only Tarih, PartiNo, SeleSayisi, Dara and the Uretim* properties can change after
    /// construction; every other label value stays as the constructor received it.
    /// </summary>
    public class MarketUretimEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// One context per view model, opened on the session's connection string in the
        /// constructor. Insert, update and season lookup all share it, so entities it has loaded or
        /// added stay tracked between presses of the print command.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly StokDto _stok;
        private readonly double _miktar;
        private readonly IxvonorSeleler _sele;
        private readonly IxvonorTransPaletler _transpalet;
        private readonly IxvonorPaletler _palet;
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        private readonly double _orjNet;
        private readonly double _orjBrut;
        private readonly string _sezon;
        private readonly string _aciklama;
        private readonly string _belgeNo;

        private readonly IxvonorAdresler _depo;
        private readonly IxvonorBolgeler _bolge;
        private readonly IxvonorKaliteKodlari _kalite;
        private readonly IxvonorMakineler _makine;
        private readonly IxvonorVardiyalar _vardiya;
        private readonly IxvonorCesitler _cesit;
        private readonly IxvonorGgnLotNolar _ggnLotNo;
        private readonly IxvonorPartiler _parti;
        private readonly MusteriDisplayItem _uretici;
        private readonly IxvonorLojistikFirmasi _lojistikFirma;
        private readonly IxvonorPlakalar _plaka;
        private readonly StokBirimDto _birim;
        
        /// <summary>
        /// Written to the ManuelKayit column only when a new row is inserted; the update path
        /// leaves the stored flag unchanged.
        /// </summary>
        private readonly bool _isManuelKayit;
        /// <summary>
        /// Fixed at construction, and the only thing that decides which branch KaydetVeYazdir
        /// takes.
        /// </summary>
        private readonly EtiketIslemModu _mod;
        /// <summary>
        /// Label number handed in by the caller. It must be present in SadeceYazdir and Guncelle
        /// modes, otherwise the command stops with a status message.
        /// </summary>
        private readonly long? _mevcutEtiketNumarasi;

        private string _partiNo;
        private DateTime _tarih;
        /// <summary>
        /// Stays null until a row is saved, reprinted or updated. Once it is set, the barcode
        /// properties show it, and in YeniKayit mode a later press reuses it instead of inserting
        /// again.
        /// </summary>
        private long? _etiketNumarasi;
        private ImageSource _qrCodeImage;

        /// <summary>
        /// These read-only display values turn a null source object into an empty string, so the
        /// label never shows "null".
        /// </summary>
        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        public int SeleSayisi { get; set; }
        public double Miktar => _miktar;
        /// <summary>
        /// Formatted with no decimals in the current culture, so a quantity of 12.6 is shown as
        /// "13".
        /// </summary>
        public string MiktarDisplay => $"{Miktar:N0}";
        public double SeleAgirlik => _seleAgirlik;
        public double TranspaletAgirlik => _transpaletAgirlik;
        public double PaletAgirlik => _paletAgirlik;
        public double BrutAgirlik => _brutAgirlik;
        public double NetAgirlik => _netAgirlik;
        public string Sezon => _sezon;
        public string Aciklama => _aciklama ?? "";
        public string BelgeNo => _belgeNo ?? "";
        
        /// <summary>
        /// Joins the warehouse number and name, for example 3 and "Ana" become "3 - Ana".
        /// </summary>
        public string Depo => _depo != null ? $"{_depo.DepoNo} - {_depo.DepoAdi}" : "";
        public string Bolge => _bolge?.Kodu ?? "";
        public string Kalite => _kalite?.Kodu ?? "";
        public string Makine => _makine?.Kodu ?? "";
        public string Vardiya => _vardiya?.Kodu ?? "";
        public string Cesit => _cesit?.Kodu ?? "";
        public string GgnLotNo => _ggnLotNo?.Kodu ?? "";
        public string Parti => _parti?.PartiKodu ?? "";
        /// <summary>
        /// Shows the producer as code and title joined by " - ", or an empty string when no
        /// producer was chosen.
        /// </summary>
        public string Uretici => _uretici != null ? _uretici.Kodu + " - " + _uretici.Unvan : "";
        public string LojistikFirma => _lojistikFirma?.Kodu ?? "";
        public string Plaka => _plaka?.Kodu ?? "";

        public string PartiNo
        {
            get => _partiNo;
            set
            {
                _partiNo = value;
                OnPropertyChanged(nameof(PartiNo));
            }
        }
        
        public DateTime Tarih
        {
            get => _tarih;
            set
            {
                _tarih = value;
                OnPropertyChanged(nameof(Tarih));
            }
        }

        /// <summary>
        /// Empty when no user is logged into the session.
        /// </summary>
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        /// <summary>
        /// Computed on every read, so it always gives the current time rather than the moment the
        /// record was saved.
        /// </summary>
        public DateTime KayitZamani => DateTime.Now;
        
        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;

        /// <summary>
        /// Outside YeniKayit mode this text shows the current user and the current time, both read
        /// at display time.
        /// </summary>
        public string KayitBilgisi => IsYeniKayit 
            ? "Yeni Kayıt" 
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";

        public string EtiketNumarasiDisplay =>
            _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";

        public bool BarkodVisible => _etiketNumarasi.HasValue;

        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";

        /// <summary>
        /// A new barcode element is built on every read; it is null, and the barcode is hidden,
        /// until a label number exists.
        /// </summary>
        public FrameworkElement BarkodGorseli =>
            _etiketNumarasi.HasValue
                ? BarkodHelper.Code39(_etiketNumarasi.Value.ToString(), 44, 1.5)
                : null;

        public ImageSource QrCodeImage
        {
            get => _qrCodeImage;
            set
            {
                _qrCodeImage = value;
                OnPropertyChanged(nameof(QrCodeImage));
            }
        }

        public ICommand YazdirCommand { get; }
        public ICommand IptalCommand { get; }
        
        /// <summary>
        /// Called only after printing succeeds, so the owner can react before the window closes
        /// itself.
        /// </summary>
        public Action OnKaydedildi { get; set; }

        /// <summary>Üretim etiketi için Logo çalışma siparişi (isteğe bağlı). İş emrinden basılınca dolar.</summary>
        public int? UretimIsEmriId { get; set; }
        /// <summary>
        /// The caller fills these optional work-order and order values after construction. They are
        /// read when the row is saved or updated and when the label is drawn, so they must be set
        /// before YazdirCommand runs.
        /// </summary>
        public string UretimIsEmriNo { get; set; }
        public int? UretimSiparisMasterId { get; set; }
        public int? UretimSiparisDetayId { get; set; }
        public int? UretimMusteriId { get; set; }

        /// <summary>Sipariş / müşteri bilgileri (etiket üzerinde gösterilir).</summary>
        public string UretimSiparisNo { get; set; }
        public string UretimMusteriNo { get; set; }
        public string UretimMusteriUnvan { get; set; }

        /// <summary>
        /// Kayda geçecek dara değeri.
        /// </summary>
        public double Dara { get; set; }

        /// <summary>
        /// Copies the selections into read-only fields, stamps Tarih and PartiNo with the current
        /// time, and wires the two commands. No database work happens here.
        /// </summary>
        public MarketUretimEtiketiViewModel(
            StokDto stok,
            double miktar,
            IxvonorSeleler sele,
            IxvonorTransPaletler transpalet,
            IxvonorPaletler palet,
            double seleAgirlik,
            double transpaletAgirlik,
            double paletAgirlik,
            double brutAgirlik,
            double netAgirlik,
            double orjNet,
            double orjBrut,
            string sezon,
            string aciklama,
            string belgeNo,
            IxvonorAdresler depo,
            IxvonorBolgeler bolge,
            IxvonorKaliteKodlari kalite,
            IxvonorMakineler makine,
            IxvonorVardiyalar vardiya,
            IxvonorCesitler cesit,
            IxvonorGgnLotNolar ggnLotNo,
            IxvonorPartiler parti,
            MusteriDisplayItem uretici,
            IxvonorLojistikFirmasi lojistikFirma,
            IxvonorPlakalar plaka,
            StokBirimDto birim,
            bool isManuelKayit = true,
            EtiketIslemModu mod = EtiketIslemModu.YeniKayit,
            long? mevcutEtiketNumarasi = null)
        {
            // The context gets its connection string from the session, so a user session must be
            // active before this view model is built.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;

            _isManuelKayit = isManuelKayit;
            _stok = stok;
            // A zero or negative quantity is replaced by 1, so -3 or 0 are both saved and printed
            // as 1.
            _miktar = miktar > 0 ? miktar : 1;
            _sele = sele;
            _transpalet = transpalet;
            _palet = palet;
            _seleAgirlik = seleAgirlik;
            _transpaletAgirlik = transpaletAgirlik;
            _paletAgirlik = paletAgirlik;
            _brutAgirlik = brutAgirlik;
            _netAgirlik = netAgirlik;
            _orjNet = orjNet;
            _orjBrut = orjBrut;
            _sezon = sezon;
            _aciklama = aciklama;
            _belgeNo = belgeNo;
            _depo = depo;
            _bolge = bolge;
            _kalite = kalite;
            _makine = makine;
            _vardiya = vardiya;
            _cesit = cesit;
            _ggnLotNo = ggnLotNo;
            _parti = parti;
            _uretici = uretici;
            _lojistikFirma = lojistikFirma;
            _plaka = plaka;
            _birim = birim;
            
            // Tarih is set through its property so the view is notified; the value is later
            // written to the row unless the user changes it.
            Tarih = DateTime.Now;
            // The batch number is the construction time in yyyyMMddHHmmss form, a 14-digit string.
            // It appears only on the label and is not saved to the row.
            PartiNo = GeneratePartiNo();

            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing is loaded here; all data arrives through the constructor, so this only resets
        /// the busy flag and status text.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Two view models built within the same second get the same value.
        /// </summary>
        private string GeneratePartiNo()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Runs the mode-specific save step, then prints and schedules the window to close. Any
        /// exception, from the database or from printing, lands in the catch block, which leaves
        /// the window open so the user can retry.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long etiketNo;

                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // On a second press after a successful insert, for example when printing
                        // failed the first time, the stored number is reused and no second row is
                        // inserted.
                        etiketNo = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;

                    case EtiketIslemModu.SadeceYazdir:
                        // The reprint path needs an existing number; without one it returns before
                        // anything is printed.
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }

                        etiketNo = _mevcutEtiketNumarasi.Value;
                        SadeceYazdir(etiketNo);
                        break;

                    case EtiketIslemModu.Guncelle:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }

                        // The update reuses the caller's label number, so the printed number never
                        // changes in this mode.
                        etiketNo = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;

                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Printing gets the number from the switch directly instead of reading the field,
                // so the label always shows the number just saved or chosen.
                EtiketYaziciOrtak.Yazdir(EtiketGorseliOlustur(etiketNo), $"Etiket {etiketNo}");

                StatusMessage = $"Etiket {etiketNo} yazdırıldı.";
                // Reached only when every earlier step succeeded.
                OnKaydedildi?.Invoke();

                // The close is delayed by 500 ms on a background continuation and then marshalled
                // back to the UI thread, because windows can only be closed there. It closes the
                // first open window of this type.
                _ = System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var window = System.Windows.Application.Current.Windows
                            .OfType<MarketUretimEtiketiWindow>()
                            .FirstOrDefault();
                        window?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // The status line shows the outer message, while the dialog shows the innermost
                // exception's message, which for database failures is usually the more specific
                // one.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                BilgiMesajWindow.Goster("İşlem Yapılamadı", ex.GetBaseException().Message,
                    BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Yeni kayıt: Transaction içinde etiket numarası al, hareket kaydet, commit et.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
            // The number request, the insert and the commit all run inside one explicit
            // transaction on the shared context.
            using (var trans = _context.Database.BeginTransaction())
            {
                try
                {
                    // The number comes from the shared context before the row is built, and the
                    // row stores it in EtiketNumarasi.
                    long yeniEtiketNo = EtiketNoUretici.YeniNumara(_context);

                    // Derived columns: OrjNet and OrjBrut fall back to the current weights when
                    // the original values are zero or less (orjNet 0 with net 480 stores 480);
                    // Vardiya is the shift code parsed as an integer ("2" gives 2, "A" or null
                    // gives 0); SezonId is looked up from the season code.
                    var hareket = new IxvonorHareketler
                    {
                        KayitZamani = DateTime.Now,
                        KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                        Tarih = Tarih,

                        StokId = _stok?.LogicalRef ?? 0,
                        StokKodu = _stok?.StokKodu ?? "",
                        StokAdi = _stok?.StokAdi ?? "",
                        Miktar = _miktar,
                        BirimId = _birim?.LogicalRef ?? 0,
                        BirimKodu = Birim,

                        NetAgirlik = _netAgirlik,
                        BrutAgirlik = _brutAgirlik,
                        Dara = Dara,
                        OrjNet = _orjNet > 0 ? _orjNet : _netAgirlik,
                        OrjBrut = _orjBrut > 0 ? _orjBrut : _brutAgirlik,

                        DepoId = _depo?.LogicalRef ?? 0,
                        DepoNo = _depo?.DepoNo ?? 0,
                        BolgeId = _bolge?.LogicalRef,
                        KaliteId = _kalite?.LogicalRef,
                        MakineId = _makine?.LogicalRef,
                        VardiyaId = _vardiya?.LogicalRef,
                        Vardiya = int.TryParse(_vardiya?.Kodu, out var v) ? v : 0,
                        VardiyaKodu = _vardiya?.Kodu,
                        PlakaId = _plaka?.LogicalRef,
                        SeleId = _sele?.LogicalRef,
                        PaletId = _palet?.LogicalRef,
                        TransPaletId = _transpalet?.LogicalRef,
                        SeleSayisi = SeleSayisi,

                        GgnLotNoId = _ggnLotNo?.LogicalRef,
                        CesitId = _cesit?.LogicalRef,
                        UreticiId = _uretici?.LogicalRef,
                        PartiId = _parti?.LogicalRef,

                        PaletAgirlik = _paletAgirlik,
                        TransPaletAgirlik = _transpaletAgirlik,

                        LojistikFirmaId = _lojistikFirma?.LogicalRef,
                        LojistikFirmaKodu = _lojistikFirma?.Kodu,
                        KullaniciId = CurrentUserSession.User?.LogicalRef,
                        KullaniciKodu = CurrentUserSession.User?.KullaniciAdi,

                        SezonId = ResolveSezonId(),
                        Sezon = _sezon,

                        GirisCikisTipi = "G",
                        NormalIade = (int)IXVONOR.Core.Enums.NormalIade.Normal,
                        EvrakTipi = IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim,
                        EvrakTipiAdi = "MarketUretim",
                        ManuelKayit = _isManuelKayit,
                        Aktarildi = false,
                        Satisildi = false,
                        Silindimi = false,
                        Aciklama = _aciklama,
                        BelgeNo = _belgeNo,
                        EntegrasyonId = 1,
                        KioskId = 0,
                        IsEmriId = UretimIsEmriId,
                        IsEmriNo = UretimIsEmriNo,
                        SiparisMasterId = UretimSiparisMasterId,
                        SiparisDetayId = UretimSiparisDetayId,
                        MusteriId = UretimMusteriId,
                        Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                        Donemno = "01",
                        EtiketNumarasi = yeniEtiketNo
                    };

                    // If saving fails, the added entity is removed so the shared context does not
                    // try to insert it again on the next press, and the exception then reaches the
                    // outer catch for rollback.
                    _context.Set<IxvonorHareketler>().Add(hareket);
                    try { _context.SaveChanges(); }
                    catch { _context.Set<IxvonorHareketler>().Remove(hareket); throw; }
                    // Fields are only updated and change notifications only raised after the
                    // commit, so a failed save leaves the view showing no number.
                    trans.Commit();

                    // _etiketNumarasi has no property setter, so each dependent display property
                    // is raised by hand below; QrCodeImage raises its own notice through its
                    // setter.
                    _etiketNumarasi = yeniEtiketNo;
                    GenerateQrCode(yeniEtiketNo.ToString());

                    OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                    OnPropertyChanged(nameof(BarkodVisible));
                    OnPropertyChanged(nameof(BarkodGorseli));
                    OnPropertyChanged(nameof(BarkodEtiketNumarasi));

                    StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {yeniEtiketNo}";
                    // The audit entry is written after the commit and records the new label number
                    // with the stock code and net weight.
                    LogServisi.Aksiyon("MarketUretim", "Ekleme", "IXVONOR_HAREKETLER", null, yeniEtiketNo,
                        $"Market üretim etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");

                    return yeniEtiketNo;
                }
                catch
                {
                    // Rolls back on any failure inside the block and rethrows, so KaydetVeYazdir
                    // reports the error.
                    GuvenliRollback.Dene(trans);
                    throw;
                }
            }
        }

        /// <summary>
        /// Returns null for a blank season code, the LogicalRef of the first season whose Kodu
        /// matches, null when none match, and null when the query throws. A season lookup problem
        /// never stops the save.
        /// </summary>
        private int? ResolveSezonId()
        {
            if (string.IsNullOrWhiteSpace(_sezon)) return null;

            try
            {
                return _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Etiket yakalandıktan sonra sadece yazdırma - DB işlemi yok
        /// </summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            // Sets the same display state as a save, but the database is not touched.
            _etiketNumarasi = etiketNumarasi;
            GenerateQrCode(etiketNumarasi.ToString());

            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));

            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Etiket güncelleme: Transaction içinde kaydı güncelle, commit et.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
            // Finds the existing row, refuses the change when it is transferred or locked,
            // overwrites the editable columns and commits, all in one transaction.
            using (var trans = _context.Database.BeginTransaction())
            {
                try
                {
                    // When several rows share this label number, the non-deleted MarketUretim row
                    // with the highest LogicalRef is the one updated.
                    var hareket = _context.Set<IxvonorHareketler>()
                        .Where(h => h.EtiketNumarasi == etiketNumarasi
                                 && h.EvrakTipi == IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim
                                 && !h.Silindimi)
                        .OrderByDescending(h => h.LogicalRef)
                        .FirstOrDefault();

                    // A missing row rolls back and throws, so nothing is printed and the user sees
                    // the message.
                    if (hareket == null)
                    {
                        GuvenliRollback.Dene(trans);
                        throw new InvalidOperationException(
                            $"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                    }

                    // A row marked as transferred or as locked is never changed; the message names
                    // whichever flag is set, with transferred checked first.
                    if (hareket.Aktarildi || hareket.Kilitli)
                    {
                        GuvenliRollback.Dene(trans);
                        throw new InvalidOperationException(
                            hareket.Aktarildi
                                ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                                : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                    }

                    // Orijinal net/brüt yoksa o andakini yaz.
                    if (hareket.OrjNet == 0 || hareket.OrjBrut == 0)
                    {
                        // This must run before NetAgirlik and BrutAgirlik are overwritten below.
                        // Stored net 500 with OrjNet 0 keeps 500 as the original, and then the new
                        // weight replaces the net.
                        hareket.OrjNet = hareket.NetAgirlik;
                        hareket.OrjBrut = hareket.BrutAgirlik;
                    }

                    // Alanları güncelle — değiştirilebilir; değiştirilemeyenler (etiket numarası,
                    // evrak tipi, aktarım flag'leri, oluşturma alanları) olduğu gibi kalır.
                    hareket.Tarih = Tarih;
                    hareket.StokId = _stok?.LogicalRef ?? 0;
                    hareket.StokKodu = _stok?.StokKodu ?? "";
                    hareket.StokAdi = _stok?.StokAdi ?? "";
                    hareket.Miktar = _miktar;
                    hareket.BirimId = _birim?.LogicalRef ?? 0;
                    hareket.BirimKodu = Birim;

                    hareket.NetAgirlik = _netAgirlik;
                    hareket.BrutAgirlik = _brutAgirlik;
                    hareket.Dara = Dara;

                    hareket.DepoId = _depo?.LogicalRef ?? 0;
                    hareket.DepoNo = _depo?.DepoNo ?? 0;
                    hareket.BolgeId = _bolge?.LogicalRef;
                    hareket.KaliteId = _kalite?.LogicalRef;
                    hareket.MakineId = _makine?.LogicalRef;
                    hareket.VardiyaId = _vardiya?.LogicalRef;
                    hareket.Vardiya = int.TryParse(_vardiya?.Kodu, out var vNum) ? vNum : 0;
                    hareket.VardiyaKodu = _vardiya?.Kodu;
                    hareket.PlakaId = _plaka?.LogicalRef;
                    hareket.SeleId = _sele?.LogicalRef;
                    hareket.PaletId = _palet?.LogicalRef;
                    hareket.TransPaletId = _transpalet?.LogicalRef;
                    hareket.SeleSayisi = SeleSayisi;

                    hareket.GgnLotNoId = _ggnLotNo?.LogicalRef;
                    hareket.CesitId = _cesit?.LogicalRef;
                    // The producer is overwritten in every case except one: no producer is
                    // selected and the stored UreticiId is negative. For example, a stored -5
                    // stays -5, while a stored 12 becomes null.
                    if (_uretici != null || hareket.UreticiId == null || hareket.UreticiId >= 0)
                        hareket.UreticiId = _uretici?.LogicalRef;
                    hareket.PartiId = _parti?.LogicalRef;

                    hareket.PaletAgirlik = _paletAgirlik;
                    hareket.TransPaletAgirlik = _transpaletAgirlik;

                    hareket.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                    hareket.LojistikFirmaKodu = _lojistikFirma?.Kodu;

                    // The season code and its resolved id are both refreshed, so clearing the
                    // season also clears SezonId.
                    hareket.Sezon = _sezon;
                    hareket.SezonId = ResolveSezonId();
                    hareket.Aciklama = _aciklama;
                    hareket.BelgeNo = _belgeNo;
                    hareket.IsEmriId = UretimIsEmriId;
                    hareket.IsEmriNo = UretimIsEmriNo;
                    hareket.SiparisMasterId = UretimSiparisMasterId;
                    hareket.SiparisDetayId = UretimSiparisDetayId;
                    hareket.MusteriId = UretimMusteriId;

                    // Only the update stamp and the updating user change; the creation time and
                    // creating user keep their original values.
                    hareket.GuncellemeZamani = DateTime.Now;
                    hareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                    // No removal is needed on failure here, because the row was loaded and is not
                    // pending an insert; the catch below rolls back.
                    _context.SaveChanges();
                    trans.Commit();

                    LogServisi.Aksiyon("MarketUretim", "Guncelleme", "IXVONOR_HAREKETLER",
                        hareket.LogicalRef, etiketNumarasi,
                        $"Etiket güncellendi. Stok {hareket.StokKodu}, Net {hareket.NetAgirlik:N2} kg.");

                    // Display state is set after the commit, as in the insert path, so a failed
                    // update leaves the previous display.
                    _etiketNumarasi = etiketNumarasi;
                    GenerateQrCode(etiketNumarasi.ToString());

                    OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                    OnPropertyChanged(nameof(BarkodVisible));
                    OnPropertyChanged(nameof(BarkodGorseli));
                    OnPropertyChanged(nameof(BarkodEtiketNumarasi));

                    StatusMessage = $"Kayıt başarıyla güncellendi. Etiket No: {etiketNumarasi}";
                    return etiketNumarasi;
                }
                catch
                {
                    // Rolls back on any failure inside the block and rethrows, so KaydetVeYazdir
                    // reports the error.
                    GuvenliRollback.Dene(trans);
                    throw;
                }
            }
        }

        /// <summary>
        /// If the helper throws, the exception is swallowed and QrCodeImage keeps its previous
        /// value, so the label is still printed.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                QrCodeImage = QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Üretim ve sevkiyat barkodu etiket görseli (PDF + yazdırma ortak kaynak).
        /// </summary>
        public FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            // An explicit number wins over the stored one, so the print path can render before or
            // regardless of the field.
            long? no = etiketNumarasi ?? _etiketNumarasi;
            // The full name is preferred, with the user name as a fallback, and it may be null
            // when no user is logged in.
            var kaydeden = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // In Guncelle mode the user and current time go into the second pair of arguments; in
            // the other modes they go into the first pair. The KayitBilgisi property is not used
            // for the printed text.
            string kayitBilgisi = _mod == EtiketIslemModu.Guncelle
                ? EtiketKayitBilgisi.Olustur(null, null, kaydeden, DateTime.Now, duplicate: false)
                : EtiketKayitBilgisi.Olustur(kaydeden, DateTime.Now, null, null, duplicate: false);

            // Every label field is copied from the display properties, so printed values match
            // what the window shows, including empty strings for missing selections and the QR
            // image present at this moment.
            var model = new UretimEtiketGorseli.Model
            {
                Baslik = EtiketBaslikHelper.Baslik((int)IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.MarketUretim, null),
                IsEmriNo = UretimIsEmriNo,
                SiparisNo = UretimSiparisNo,
                MusteriNo = UretimMusteriNo,
                MusteriUnvan = UretimMusteriUnvan,
                KutuParti = Parti,
                EtiketNo = no,
                StokKodu = StokKodu,
                StokAdi = StokAdi,
                PartiNo = PartiNo,
                MiktarDisplay = MiktarDisplay,
                SeleAgirlik = SeleAgirlik,
                SeleSayisi = SeleSayisi,
                TranspaletAgirlik = TranspaletAgirlik,
                PaletAgirlik = PaletAgirlik,
                BrutAgirlik = BrutAgirlik,
                NetAgirlik = NetAgirlik,
                Depo = Depo,
                Bolge = Bolge,
                Kalite = Kalite,
                Makine = Makine,
                Vardiya = Vardiya,
                Cesit = Cesit,
                GgnLotNo = GgnLotNo,
                Parti = Parti,
                Uretici = Uretici,
                LojistikFirma = LojistikFirma,
                Plaka = Plaka,
                Sezon = Sezon,
                Tarih = Tarih,
                BelgeNo = BelgeNo,
                Aciklama = Aciklama,
                KayitBilgisi = kayitBilgisi,
                QrImage = QrCodeImage
            };
            // Returns a new element on each call; the printer and any other caller each get their
            // own instance.
            return UretimEtiketGorseli.BuildVisual(model);
        }

        /// <summary>
        /// Closes the first open window of this type without saving, printing or calling
        /// OnKaydedildi.
        /// </summary>
        private void Iptal()
        {
            var window = Application.Current.Windows.OfType<MarketUretimEtiketiWindow>().FirstOrDefault();
            window?.Close();
        }
    }
}
