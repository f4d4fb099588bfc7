/*
 * A WPF view model that takes the label values chosen in an earlier step and saves them as a
 * free-production movement row, then prints a label for it. The constructor stores the values,
 * forces the quantity to be positive, stamps the date and a timestamp batch number, and wires the
 * print and cancel commands. The print command branches on the mode. New mode inserts a row with a
 * fresh label number inside a transaction. Reprint mode only sets state. Update mode loads the
 * existing row and overwrites it. Every successful branch sets _etiketNumarasi and the QR image
 * and raises change notifications, then the label visual built by EtiketGorseliOlustur is printed,
 * the callback runs, and the window closes after a delay.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.WPF.Helpers;
using System.Data.Entity;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// IsBusy, StatusMessage and OnPropertyChanged are used here without being declared, so they
    /// come from BaseViewModel; StatusMessage is the only channel for reporting mode checks and
    /// success.
    /// </summary>
    public class SerbestUretimEtiketiViewModel : BaseViewModel
    {
        /// <summary>
        /// One context lives as long as the view model and is shared by the insert, the update and
        /// the season lookup, so entities added or loaded in one call stay tracked for the next.
        /// </summary>
        private readonly IxvonorDbContext _context;

        // Seçilen değerler
        private readonly StokDto _stok;
        /// <summary>
        /// Always positive after construction. NaN also fails the `&gt; 0` test and becomes 1.
        /// </summary>
        private readonly double _miktar;
        private readonly IxvonorSeleler _sele;
        private readonly IxvonorTransPaletler _transpalet;
        private readonly IxvonorPaletler _palet;
        /// <summary>
        /// The weights are taken exactly as the caller computed them; nothing in this class derives
        /// net from gross minus the tares.
        /// </summary>
        private readonly double _seleAgirlik;
        private readonly double _transpaletAgirlik;
        private readonly double _paletAgirlik;
        private readonly double _brutAgirlik;
        private readonly double _netAgirlik;
        /// <summary>
        /// The original net and gross are used only on insert, where a zero or negative value falls
        /// back to the current weight: orjNet 0 with net 480 stores OrjNet 480. Update ignores
        /// these two fields.
        /// </summary>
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
        /// Written to ManuelKayit on insert only; an update leaves the stored flag as it was.
        /// </summary>
        private readonly bool _isManuelKayit;

        /// <summary>
        /// Holds the 14-digit timestamp made at construction. It is shown on the label, but neither
        /// the insert nor the update writes it to the row.
        /// </summary>
        private string _partiNo;
        private DateTime _tarih;
        /// <summary>
        /// Stays null until one of the three modes succeeds. It drives the barcode, its visibility
        /// and the displayed number. In new mode a set value also blocks a second insert.
        /// </summary>
        private long? _etiketNumarasi;

        // Etiket görünüm özellikleri
        public string StokKodu => _stok?.StokKodu ?? "";
        public string StokAdi => _stok?.StokAdi ?? "";
        public string Birim => _birim?.BirimKodu ?? "";
        // SeleSayisi artık inputtan geliyor (binding)
        public int SeleSayisi { get; set; } = 0;
        public double Miktar => _miktar;
        /// <summary>
        /// N0 rounds to a whole number with the current culture's group separator, so 1234.6 shows
        /// as "1,235" under an English culture.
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
        /// Combines number and name, so warehouse number 3 named "Ana" shows as "3 - Ana". Without
        /// a warehouse it shows empty.
        /// </summary>
        public string Depo => _depo != null ? $"{_depo.DepoNo} - {_depo.DepoAdi}" : "";
        public string Bolge => _bolge?.Kodu ?? "";
        public string Kalite => _kalite?.Kodu ?? "";
        public string Makine => _makine?.Kodu ?? "";
        public string Vardiya => _vardiya?.Kodu ?? "";
        public string Cesit => _cesit?.Kodu ?? "";
        public string GgnLotNo => _ggnLotNo?.Kodu ?? "";
        public string Parti => _parti?.PartiKodu ?? "";
        public string Uretici => _uretici != null ? $"{_uretici.Kodu} - {_uretici.Unvan}" : "";
        public string LojistikFirma => _lojistikFirma?.Kodu ?? "";
        public string Plaka => _plaka?.Kodu ?? "";
        /// <summary>
        /// Both setters raise change notification so bound fields refresh when the constructor or
        /// the view assigns them.
        /// </summary>
        public string PartiNo { get => _partiNo; set { _partiNo = value; OnPropertyChanged(nameof(PartiNo)); } }
        public DateTime Tarih { get => _tarih; set { _tarih = value; OnPropertyChanged(nameof(Tarih)); } }
        /// <summary>
        /// Reads the logged-in user on every access, not the user stored on an existing row, so for
        /// reprint and update it names whoever is operating now.
        /// </summary>
        public string KayitEdenKullanici => CurrentUserSession.User?.KullaniciAdi ?? "";
        /// <summary>
        /// Evaluated on every read, so it shows the current time, not when the record was saved.
        /// </summary>
        public DateTime KayitZamani => DateTime.Now;

        private readonly EtiketIslemModu _mod;
        private readonly long? _mevcutEtiketNumarasi;

        /// <summary>
        /// Only the new-record mode counts as new. Reprint and update both show the current user
        /// and time in KayitBilgisi.
        /// </summary>
        public bool IsYeniKayit => _mod == EtiketIslemModu.YeniKayit;
        public string KayitBilgisi => IsYeniKayit
            ? "Yeni Kayıt"
            : $"Kaydeden: {KayitEdenKullanici} - {KayitZamani:dd.MM.yyyy HH:mm}";
        /// <summary>
        /// Shows a placeholder text until a label number exists.
        /// </summary>
        public string EtiketNumarasiDisplay => _etiketNumarasi.HasValue ? _etiketNumarasi.Value.ToString() : "Henüz atanamadı";

        // Barkod
        public bool BarkodVisible => _etiketNumarasi.HasValue;
        public string BarkodEtiketNumarasi => _etiketNumarasi?.ToString() ?? "";

        /// <summary>
        /// Builds a new element on each read; the change notifications raised after each mode
        /// succeeds make the bindings read it again with the new number.
        /// </summary>
        public System.Windows.FrameworkElement BarkodGorseli
        {
            get
            {
                // Code39 is drawn from the label number's digits, at height 44 and bar width 1.5.
                if (!_etiketNumarasi.HasValue) return null;
                return IXVONOR.WPF.Helpers.BarkodHelper.Code39(
                    _etiketNumarasi.Value.ToString(),
                    44.0, 1.5);
            }
        }

        /// <summary>
        /// Set only through GenerateQrCode, and also read by EtiketGorseliOlustur when the printed
        /// label is built.
        /// </summary>
        private ImageSource _qrCodeImage;
        public ImageSource QrCodeImage
        {
            get => _qrCodeImage;
            set { _qrCodeImage = value; OnPropertyChanged(nameof(QrCodeImage)); }
        }


        // Commands
        public ICommand YazdirCommand { get; }
        /// <summary>
        /// Both commands are created once in the constructor and take no parameter.
        /// </summary>
        public ICommand IptalCommand { get; }

        // Kayıt ve yazdırma sonrası çağrılacak callback
        public Action OnKaydedildi { get; set; }

        // Üretim bağlantısı
        public int? UretimIsEmriId { get; set; }
        public string UretimIsEmriNo { get; set; }
        public int? UretimSiparisMasterId { get; set; }
        public int? UretimSiparisDetayId { get; set; }
        public int? UretimMusteriId { get; set; }
        public string UretimSiparisNo { get; set; }
        /// <summary>
        /// Customer number and name are joined only for the label's customer field; neither is
        /// written to the row.
        /// </summary>
        public string UretimMusteriNo { get; set; }
        public string UretimMusteriUnvan { get; set; }
        /// <summary>
        /// Tare is stored on insert and on update but is not printed on the label.
        /// </summary>
        public double Dara { get; set; }

        /// <summary>
        /// The last three optional parameters choose the behaviour: mode selects insert, reprint or
        /// update, and mevcutEtiketNumarasi is required by the latter two.
        /// </summary>
        public SerbestUretimEtiketiViewModel(StokDto stok, double miktar, IxvonorSeleler sele, IxvonorTransPaletler transpalet, IxvonorPaletler palet, double seleAgirlik, double transpaletAgirlik, double paletAgirlik, double brutAgirlik, double netAgirlik, double orjNet, double orjBrut, string sezon, string aciklama, string belgeNo, IxvonorAdresler depo, IxvonorBolgeler bolge, IxvonorKaliteKodlari kalite, IxvonorMakineler makine, IxvonorVardiyalar vardiya, IxvonorCesitler cesit, IxvonorGgnLotNolar ggnLotNo, IxvonorPartiler parti, MusteriDisplayItem uretici, IxvonorLojistikFirmasi lojistikFirma, IxvonorPlakalar plaka, StokBirimDto birim, bool isManuelKayit = true, EtiketIslemModu mod = EtiketIslemModu.YeniKayit, long? mevcutEtiketNumarasi = null)
        {
            // Each view model opens its own context on the current session's connection string,
            // and all transactions in this class run on it.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _mod = mod;
            _mevcutEtiketNumarasi = mevcutEtiketNumarasi;
            _isManuelKayit = isManuelKayit;
            // Seçilen değerleri sakla
            _stok = stok;
            // A zero or negative quantity is stored and printed as 1.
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

            // Tarih goes to the row's date on insert and update, and can be changed through
            // binding before printing.
            Tarih = DateTime.Now;

            // Parti No
            PartiNo = GeneratePartiNo();

            // Commands
            YazdirCommand = new RelayCommand(KaydetVeYazdir);
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Nothing is loaded asynchronously; the call only clears the busy flag and sets the ready
        /// status.
        /// </summary>
        public override Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        /// <summary>
        /// The seconds-resolution format gives a 14-digit value made only of digits.
        /// </summary>
        private string GeneratePartiNo()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        /// <summary>
        /// Runs the chosen mode, prints with the resulting number, and closes the window. Any
        /// exception from the mode, from printing or from the callback ends in the catch, which
        /// skips the close.
        /// </summary>
        private void KaydetVeYazdir()
        {
            try
            {
                long kaydedilenEtiket;
                // Each case must either assign kaydedilenEtiket or return early; the early returns
                // set a status message and print nothing.
                switch (_mod)
                {
                    case EtiketIslemModu.YeniKayit:
                        // After the first successful insert the held number is reused, so a second
                        // press prints the same label again without inserting another row.
                        kaydedilenEtiket = _etiketNumarasi ?? YeniKayitVeYazdir();
                        break;

                    case EtiketIslemModu.SadeceYazdir:
                        // Reprint and update need an existing label number; without one the method
                        // returns with a status message and does nothing else.
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "SadeceYazdir modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        kaydedilenEtiket = _mevcutEtiketNumarasi.Value;
                        // Reprint only sets the number and the QR code; the database is not
                        // touched.
                        SadeceYazdir(kaydedilenEtiket);
                        break;

                    case EtiketIslemModu.Guncelle:
                        if (!_mevcutEtiketNumarasi.HasValue)
                        {
                            StatusMessage = "Guncelle modu için mevcut etiket numarası gerekli.";
                            return;
                        }
                        kaydedilenEtiket = GuncelleVeYazdir(_mevcutEtiketNumarasi.Value);
                        break;

                    // Only reachable if an undefined enum value is passed to the constructor.
                    default:
                        StatusMessage = "Geçersiz işlem modu.";
                        return;
                }

                // Printing happens only after the selected mode has succeeded; each mode sets the
                // QR code beforehand, and the label image reads QrCodeImage.
                IXVONOR.WPF.Helpers.EtiketYaziciOrtak.Yazdir(
                    EtiketGorseliOlustur(kaydedilenEtiket),
                    $"Etiket {kaydedilenEtiket}");
                // Overwrites the status set inside the mode method, so the last message seen is
                // the print confirmation.
                StatusMessage = $"Etiket {kaydedilenEtiket} yazdırıldı.";

                OnKaydedildi?.Invoke();

                // The window closes after a short delay, on the UI thread, since the continuation
                // runs off it; the delay gives the print and the OnKaydedildi callback time to
                // finish first.
                System.Threading.Tasks.Task.Delay(500).ContinueWith(_ =>
                {
                    // Like Iptal, this closes the first window of this type found, not necessarily
                    // the one bound to this view model.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        var win = System.Windows.Application.Current.Windows
                            .OfType<IXVONOR.WPF.Views.SerbestUretimEtiketiWindow>()
                            .FirstOrDefault();
                        win?.Close();
                    });
                });
            }
            catch (Exception ex)
            {
                // The status line shows the outer exception message, while the dialog shows the
                // innermost one from GetBaseException, which for a wrapped database error is
                // usually the database's own text.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                IXVONOR.WPF.Views.BilgiMesajWindow.Goster(
                    "İşlem Yapılamadı",
                    ex.GetBaseException().Message,
                    IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Inserts the row and returns its label number, but does not print; printing is left to
        /// KaydetVeYazdir. It throws on any failure after attempting a rollback.
        /// </summary>
        private long YeniKayitVeYazdir()
        {
                using (var transaction = _context.Database.BeginTransaction())
                {
                    // Declared outside the try so the catch can detach it if it was already added
                    // to the context.
                    IxvonorHareketler hareket = null;
                    try
                    {
                        // The label number is taken inside the same transaction as the insert and
                        // written into the row before SaveChanges, so a rollback discards the row
                        // carrying that number.
                        var uretilenEtiketNumarasi = EtiketNoUretici.YeniNumara(_context);

                        // Optional lookups map to null ids when not chosen, while required ones
                        // fall back to 0 or "". The shift code is parsed as a number where
                        // possible: "2" stores 2, "A" or no shift stores 0, and the code itself
                        // goes to VardiyaKodu either way.
                        hareket = new IxvonorHareketler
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
                            Vardiya = _vardiya?.Kodu != null ? (int.TryParse(_vardiya.Kodu, out var number) ? number : 0) : 0,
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
                            EvrakTipi = IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.SerbestUretim, // 17 - Serbest Üretim
                            EvrakTipiAdi = "SerbestUretim",
                            ManuelKayit = _isManuelKayit,
                            Aktarildi = false,
                            Satisildi = false,
                            Silindimi = false,
                            Aciklama = _aciklama,
                            BelgeNo = _belgeNo,
                            EntegrasyonId = 1,
                            KioskId = 0,
                            IsEmriId = this.UretimIsEmriId,
                            IsEmriNo = this.UretimIsEmriNo,
                            SiparisMasterId = this.UretimSiparisMasterId,
                            SiparisDetayId = this.UretimSiparisDetayId,
                            MusteriId = this.UretimMusteriId,
                            Firmano = CurrentUserSession.SeciliFirmaNo ?? 126,
                            Donemno = "01",
                            EtiketNumarasi = uretilenEtiketNumarasi // ← INSERT'ten önce atanmış numara
                        };

                        _context.Set<IxvonorHareketler>().Add(hareket);
                        // The insert runs before the label number is exposed, so a failed save
                        // leaves _etiketNumarasi unset and no barcode or QR code is shown for a
                        // number that was never stored.
                        _context.SaveChanges();

                        // State is only updated after Commit; any exception before this point
                        // rolls back through the catch below and rethrows, so the caller's catch
                        // reports the error and nothing is printed.
                        transaction.Commit();

                        // From here on the row is committed, so the held number now always refers
                        // to a stored row.
                        _etiketNumarasi = uretilenEtiketNumarasi;
                        GenerateQrCode(uretilenEtiketNumarasi.ToString());

                        // These four notifications make the barcode, its visibility and the
                        // displayed number refresh from the new _etiketNumarasi.
                        OnPropertyChanged(nameof(EtiketNumarasiDisplay));
                        OnPropertyChanged(nameof(BarkodVisible));
                        OnPropertyChanged(nameof(BarkodGorseli));
                        OnPropertyChanged(nameof(BarkodEtiketNumarasi));
                        StatusMessage = $"Kayıt başarıyla oluşturuldu. Etiket No: {uretilenEtiketNumarasi}";
                        // The action log gets the label number but passes null as the record id.
                        IXVONOR.WPF.Services.LogServisi.Aksiyon("SerbestUretim", "Ekleme", "IXVONOR_HAREKETLER", null, uretilenEtiketNumarasi, $"Serbest üretim etiketi. Stok {StokKodu}, Net {_netAgirlik:N2} kg.");
                        return uretilenEtiketNumarasi;
                    }
                    catch
                    {
                        // After the rollback attempt, the added entity is detached because the
                        // long-lived context would otherwise keep it in the Added state and insert
                        // it again on the next SaveChanges, for example when the user presses
                        // print again.
                        IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                        if (hareket != null)
                            _context.Entry(hareket).State = EntityState.Detached;
                        throw;
                    }
                }
        }

        /// <summary>
        /// Returns null for a blank season, a code with no match, or any query failure, so a lookup
        /// error never aborts the save.
        /// </summary>
        private int? ResolveSezonId()
        {
            // Blank or whitespace-only season codes return null without querying.
            if (string.IsNullOrWhiteSpace(_sezon)) return null;
            try
            {
                // The lookup has no ordering, so if several seasons share a code, whichever row
                // the database returns first is used.
                return _context.Set<IxvonorSezonlar>()
                    .Where(s => s.Kodu == _sezon)
                    .Select(s => (int?)s.LogicalRef)
                    .FirstOrDefault();
            }
            catch { return null; }
        }

        /// <summary>
        /// Sets the same state as a successful save so the label and barcode show the existing
        /// number, but never opens a transaction.
        /// </summary>
        private void SadeceYazdir(long etiketNumarasi)
        {
            _etiketNumarasi = etiketNumarasi;

            GenerateQrCode(etiketNumarasi.ToString());
            OnPropertyChanged(nameof(EtiketNumarasiDisplay));
            OnPropertyChanged(nameof(BarkodVisible));
            OnPropertyChanged(nameof(BarkodGorseli));
            OnPropertyChanged(nameof(BarkodEtiketNumarasi));
            StatusMessage = $"Etiket {etiketNumarasi} yazdırılıyor (DB işlemi yok).";
        }

        /// <summary>
        /// Overwrites the stored row for the given label number with the form values and returns
        /// the same number; like the insert, it only prints through the caller.
        /// </summary>
        private long GuncelleVeYazdir(long etiketNumarasi)
        {
                using (var transaction = _context.Database.BeginTransaction())
                {
                    // The lookup takes the newest row by highest LogicalRef among non-deleted
                    // free-production rows carrying this number, so a number found on several such
                    // rows updates only the latest.
                    try
                    {
                        // Mevcut hareketi etiket numarasına göre bul
                        var mevcutHareket = _context.Set<IxvonorHareketler>()
                            .Where(h => h.EtiketNumarasi == etiketNumarasi
                                     && h.EvrakTipi == IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi.SerbestUretim
                                     && !h.Silindimi)
                            .OrderByDescending(h => h.LogicalRef)
                            .FirstOrDefault();

                        // A missing row becomes an exception that passes through the catch below
                        // to KaydetVeYazdir's message box, so nothing is printed.
                        if (mevcutHareket == null)
                        {
                            IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                            throw new InvalidOperationException(
                                $"Güncellenecek etiket bulunamadı (Etiket No: {etiketNumarasi}). Kayıt silinmiş olabilir.");
                        }

                        // Rows already transferred or locked by vehicle loading must not change;
                        // the transaction is rolled back and the exception reaches the caller's
                        // message box.
                        if (mevcutHareket.Aktarildi || mevcutHareket.Kilitli)
                        {
                            IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                            throw new InvalidOperationException(
                                mevcutHareket.Aktarildi
                                    ? "Bu kayıt Logo'ya aktarılmış; güncellenemez."
                                    : "Bu kayıt araç yüklemede kilitlenmiş; güncellenemez.");
                        }

                        // Formdaki değerlerle güncelle
                        if (mevcutHareket.OrjNet == 0 || mevcutHareket.OrjBrut == 0)
                        {
                            // This must run before the weights are overwritten below, so the
                            // originals keep the pre-update values: a stored net of 480 with
                            // OrjNet 0 gets OrjNet 480, then NetAgirlik takes the new form value.
                            mevcutHareket.OrjNet = mevcutHareket.NetAgirlik;
                            mevcutHareket.OrjBrut = mevcutHareket.BrutAgirlik;
                        }

                        // The creation time and user, the firm and period numbers, the document
                        // type, the manual flag and the label number are not touched, so they keep
                        // their inserted values.
                        mevcutHareket.Tarih = Tarih;
                        mevcutHareket.StokId = _stok?.LogicalRef ?? 0;
                        mevcutHareket.StokKodu = _stok?.StokKodu ?? "";
                        mevcutHareket.StokAdi = _stok?.StokAdi ?? "";
                        mevcutHareket.Miktar = _miktar;
                        mevcutHareket.BirimId = _birim?.LogicalRef ?? 0;
                        mevcutHareket.BirimKodu = Birim;
                        mevcutHareket.NetAgirlik = _netAgirlik;
                        mevcutHareket.BrutAgirlik = _brutAgirlik;
                        mevcutHareket.Dara = Dara;
                        mevcutHareket.DepoId = _depo?.LogicalRef ?? 0;
                        mevcutHareket.DepoNo = _depo?.DepoNo ?? 0;
                        mevcutHareket.BolgeId = _bolge?.LogicalRef;
                        mevcutHareket.KaliteId = _kalite?.LogicalRef;
                        mevcutHareket.MakineId = _makine?.LogicalRef;
                        mevcutHareket.VardiyaId = _vardiya?.LogicalRef;
                        // Same shift parsing as the insert: a numeric code is stored as its
                        // number, anything else as 0.
                        mevcutHareket.Vardiya = _vardiya?.Kodu != null ? (int.TryParse(_vardiya.Kodu, out var vnum) ? vnum : 0) : 0;
                        mevcutHareket.VardiyaKodu = _vardiya?.Kodu;
                        mevcutHareket.PlakaId = _plaka?.LogicalRef;
                        mevcutHareket.SeleId = _sele?.LogicalRef;
                        mevcutHareket.PaletId = _palet?.LogicalRef;
                        mevcutHareket.TransPaletId = _transpalet?.LogicalRef;
                        mevcutHareket.SeleSayisi = SeleSayisi;
                        mevcutHareket.GgnLotNoId = _ggnLotNo?.LogicalRef;
                        mevcutHareket.CesitId = _cesit?.LogicalRef;
                        // The producer is overwritten when one was chosen, when none was stored,
                        // or when the stored id is zero or positive; only a stored negative id
                        // with no producer chosen is kept.
                        if (_uretici != null || mevcutHareket.UreticiId == null || mevcutHareket.UreticiId >= 0)
                        {
                            mevcutHareket.UreticiId = _uretici?.LogicalRef;
                        }
                        mevcutHareket.PartiId = _parti?.LogicalRef;
                        mevcutHareket.PaletAgirlik = _paletAgirlik;
                        mevcutHareket.TransPaletAgirlik = _transpaletAgirlik;
                        mevcutHareket.LojistikFirmaId = _lojistikFirma?.LogicalRef;
                        mevcutHareket.LojistikFirmaKodu = _lojistikFirma?.Kodu;
                        mevcutHareket.Sezon = _sezon;
                        // The season id is looked up again from the code, so an unknown or blank
                        // season stores null.
                        mevcutHareket.SezonId = ResolveSezonId();
                        mevcutHareket.Aciklama = _aciklama;
                        mevcutHareket.BelgeNo = _belgeNo;
                        mevcutHareket.IsEmriId = this.UretimIsEmriId;
                        mevcutHareket.IsEmriNo = this.UretimIsEmriNo;
                        mevcutHareket.SiparisMasterId = this.UretimSiparisMasterId;
                        mevcutHareket.SiparisDetayId = this.UretimSiparisDetayId;
                        mevcutHareket.MusteriId = this.UretimMusteriId;
                        mevcutHareket.GuncellemeZamani = DateTime.Now;
                        mevcutHareket.GuncelleyenKullanici = CurrentUserSession.User?.LogicalRef ?? 0;

                        // Saving happens before the commit, and the view model state below changes
                        // only once both have succeeded.
                        _context.SaveChanges();
                        transaction.Commit();
                        // Unlike the insert log, this one passes the updated row's id along with
                        // the label number.
                        IXVONOR.WPF.Services.LogServisi.Aksiyon("SerbestUretim", "Guncelleme", "IXVONOR_HAREKETLER", mevcutHareket.LogicalRef, etiketNumarasi, $"Etiket güncellendi. Stok {mevcutHareket.StokKodu}, Net {mevcutHareket.NetAgirlik:N2} kg.");
                        _etiketNumarasi = etiketNumarasi;

                        // A failed QR build still lets the update finish; the label then prints
                        // with the earlier QR image.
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
                        IXVONOR.WPF.Helpers.GuvenliRollback.Dene(transaction);
                        throw;
                    }
                }
        }

        /// <summary>
        /// A QR failure is swallowed, so the label still prints with QrCodeImage left at its
        /// earlier value.
        /// </summary>
        private void GenerateQrCode(string text)
        {
            try
            {
                // The QR content is the label number's decimal text, the same digits the Code39
                // barcode uses.
                QrCodeImage = IXVONOR.WPF.Helpers.QrKodHelper.Olustur(text);
            }
            catch (Exception)
            {
                // QR code generation failed, continue without it
            }
        }

        /// <summary>
        /// Public so the view can render the label from the current values; called with no argument
        /// before any save, it builds the label with no number.
        /// </summary>
        public System.Windows.FrameworkElement EtiketGorseliOlustur(long? etiketNumarasi = null)
        {
            // An explicit number takes precedence over the one held by the view model, so printing
            // right after a save uses the returned number.
            var eno = etiketNumarasi ?? _etiketNumarasi;
            // The full name is preferred and the login name is the fallback; with no logged-in
            // user, null is passed to the record info.
            var kullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi;
            // On update the user and time fill the "updated" slots of the record info; otherwise
            // they fill the "created" slots.
            var kayitBilgisi = _mod == EtiketIslemModu.Guncelle
                ? IXVONOR.WPF.Helpers.EtiketKayitBilgisi.Olustur(null, null, kullaniciAdi, DateTime.Now)
                : IXVONOR.WPF.Helpers.EtiketKayitBilgisi.Olustur(kullaniciAdi, DateTime.Now, null, null);
            // The customer field is joined and trimmed, so number "M01" with no name gives "M01",
            // and with neither set the single space trims to an empty field.
            return IXVONOR.WPF.Helpers.UretimEtiketGorseli.BuildVisual(
                new IXVONOR.WPF.Helpers.UretimEtiketGorseli.Model
                {
                    Baslik = IXVONOR.WPF.Helpers.EtiketBaslikHelper.Baslik(17),
                    EtiketNo = eno,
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
                    Musteri = (UretimMusteriNo + " " + UretimMusteriUnvan).Trim(),
                    LojistikFirma = LojistikFirma,
                    Plaka = Plaka,
                    Sezon = Sezon,
                    Tarih = Tarih,
                    BelgeNo = BelgeNo,
                    Aciklama = Aciklama,
                    KayitBilgisi = kayitBilgisi,
                    QrImage = QrCodeImage
                });
        }

        /// <summary>
        /// Closes the first open free-production label window, whichever view model it belongs to.
        /// </summary>
        private void Iptal()
        {
            // Pencereyi kapat
            var win = System.Windows.Application.Current.Windows
                .OfType<IXVONOR.WPF.Views.SerbestUretimEtiketiWindow>()
                .FirstOrDefault();
            // Closing from here saves nothing and prints nothing; a row inserted by an earlier
            // successful press stays in the database.
            win?.Close();
        }
    }
}
