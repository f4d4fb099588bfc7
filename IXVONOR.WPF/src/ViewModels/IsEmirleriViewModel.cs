/*
 * Holds the row and DTO shapes for work orders, orders, recipes and order-processing reports, plus
 * two view models that maintain IxvonorEntegrasyon records. The DTOs bind each property to a query
 * result column through the Column attribute, and several add a DisplayText for pickers.
 * EntegrasyonListViewModel loads, searches and soft-deletes records, and opens a modal
 * EntegrasyonEditView backed by EntegrasyonEditViewModel. It reloads the list when that dialog
 * returns true. Each view model builds its own IxvonorDbContext from the "IxvonorConnection"
 * connection string and wraps it in a GenericRepository, so the list and the form never share a
 * context.
 */
using System;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;
using IXVONOR.Core.Interfaces;
using IXVONOR.Data.Context;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// One work-order line, flattened with its order, customer, stock and unit fields. Quantities
    /// are doubles, and the read-only properties below derive progress from Miktar and
    /// UretilenMiktar.
    /// </summary>
    public class UretimIsEmriSatiri
    {
        public int IsEmriId { get; set; }
        public string IsEmriNo { get; set; }
        public int SiparisId { get; set; }
        public int SiparisDetayId { get; set; }
        public int MusteriId { get; set; }
        public string MusteriKodu { get; set; }
        public int StokId { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string MusteriAdi { get; set; }
        public string SiparisNo { get; set; }
        public double Miktar { get; set; }
        public double UretilenMiktar { get; set; }
        public string PartiNo { get; set; }
        public int? BirimId { get; set; }
        public string BirimKodu { get; set; }

        /// <summary>
        /// Joins code and name with " - " when both are non-blank. A code with a blank name gives
        /// the code alone, and a blank code gives the name, or "" when the name is null. For
        /// example, code "M01" with name "   " gives "M01".
        /// </summary>
        public string MusteriGosterim =>
            !string.IsNullOrWhiteSpace(MusteriKodu)
                ? !string.IsNullOrWhiteSpace(MusteriAdi) ? $"{MusteriKodu} - {MusteriAdi}" : MusteriKodu
                : MusteriAdi ?? "";

        /// <summary>
        /// Clamped at zero so overproduction never shows as a negative remainder. For example,
        /// Miktar 100 and UretilenMiktar 120 give -20, which becomes 0, while UretilenAsildi
        /// reports the excess.
        /// </summary>
        public double KalanMiktar => Math.Max(0, Miktar - UretilenMiktar);
        /// <summary>
        /// Strictly greater, unlike Tamamlandi below. At 100 of 100 the line is complete but not
        /// exceeded, and at 120 of 100 both flags are true.
        /// </summary>
        public bool UretilenAsildi => UretilenMiktar > Miktar;
        public bool Tamamlandi => UretilenMiktar >= Miktar;
    }

    /// <summary>
    /// Flat display row for one order line. Unlike UretimIsEmriSatiri, MusteriGosterim here is a
    /// plain stored string that callers must fill, not a computed value.
    /// </summary>
    public class SiparisSatirDetay
    {
        public int SiraNo { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string BirimKodu { get; set; }
        public double Miktar { get; set; }
        public string PartiNo { get; set; }
        public string MusteriGosterim { get; set; }
        public string Aciklama { get; set; }
    }

    /// <summary>
    /// Work-order row read from a query result, with each property bound by name to the column
    /// given in its attribute. Dates and numbers are non-nullable value types, so each of those
    /// columns must yield a value on every row.
    /// </summary>
    public class IsEmriDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KAYITZAMANI")]
        public DateTime KayitZamani { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("GUNCELLEMEZAMANI")]
        public DateTime GuncellemeZamani { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ISEMRINO")]
        public string IsEmriNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TARIH")]
        public DateTime Tarih { get; set; }

        /// <summary>
        /// Bound to STOK_KODU. StokKodu2 further down is bound to a different column, STOKKODU, so
        /// the two properties can differ.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("STOK_KODU")]
        public string StokKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MIKTAR")]
        public double Miktar { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ACIKLAMA")]
        public string Aciklama { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TESLIM_TARIHI")]
        public DateTime TeslimTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARIS_NO")]
        public string SiparisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPONO")]
        public short DepoNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("URETIMTARIHI")]
        public DateTime UretimTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("FISNO")]
        public string FisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIMID")]
        public int BirimId { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("OZELKOD")]
        public string OzelKod { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DURUM")]
        public string Durum { get; set; }

        /// <summary>
        /// The second stock-code column. DisplayText uses this one, not StokKodu.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Schema.Column("STOKKODU")]
        public string StokKodu2 { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKADI")]
        public string StokAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISCARIKODU")]
        public string SiparisCariKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISCARIUNVAN")]
        public string SiparisCariUnvan { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISFISNO")]
        public string SiparisFisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPOADI")]
        public string DepoAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISDETAYID")]
        public int SiparisDetayId { get; set; }

        /// <summary>
        /// For example, IsEmriNo "IE-5" and StokKodu2 "ABC" give "IE-5 - ABC". A null part shows as
        /// empty text around the separator.
        /// </summary>
        public string DisplayText => $"{IsEmriNo} - {StokKodu2}";
    }

    /// <summary>
    /// Recipe row that pairs an UstStokKodu with one StokAltKodu. It carries that component's
    /// quantity, unit, price and StokAltFire, plus the production, consumption and recipe depot
    /// numbers with their names.
    /// </summary>
    public class ReceteDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("USTSTOKKODU")]
        public string UstStokKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKUSTADI")]
        public string StokUstAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKANABIRIM")]
        public string StokAnaBirim { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKANABIRIMTANIMI")]
        public string StokAnaBirimTanimi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("PALETMIKTARI")]
        public double PaletMiktari { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("BIRIMAGIRLIK")]
        public double BirimAgirlik { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTKODU")]
        public string StokAltKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTADI")]
        public string StokAltAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTMIKTAR")]
        public double StokAltMiktar { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPONR")]
        public int DepoNr { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("URETIMDEPO")]
        public int UretimDepo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("URETIMDEPOADI")]
        public string UretimDepoAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TUKETIMDEPO")]
        public int TuketimDepo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TUKETIMDEPOADI")]
        public string TuketimDepoAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("RECETEDEPONR")]
        public int ReceteDepoNr { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("RECETEDEPOADI")]
        public string ReceteDepoAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("RECETEREF")]
        public int ReceteRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKUSTREF")]
        public int StokUstRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTREF")]
        public int StokAltRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("FIYAT")]
        public double Fiyat { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTBIRIM")]
        public string StokAltBirim { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKALTFIRE")]
        public double StokAltFire { get; set; }

        /// <summary>
        /// Shows the two stock codes of the pair, so two rows for the same UstStokKodu differ only
        /// after the separator.
        /// </summary>
        public string DisplayText => $"{UstStokKodu} - {StokAltKodu}";
    }

    /// <summary>
    /// Order header row with totals, discount, VAT, currency and depot columns. SatirSayisi carries
    /// the line count as the query reports it.
    /// </summary>
    public class SiparisMasterViewDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISTIPI")]
        public int SiparisTipi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("FISNO")]
        public string FisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("BELGENO")]
        public string BelgeNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KODU")]
        public string Kodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TARIH")]
        public DateTime Tarih { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TIPI")]
        public int Tipi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("BRUTTUTAR")]
        public double BrutTutar { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ISKONTO")]
        public double Iskonto { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KDVTOPLAMI")]
        public double KdvToplami { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ACIKLAMA")]
        public string Aciklama { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KOD1")]
        public string Kod1 { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ODEMETARIHI")]
        public DateTime OdemeTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KDV_DAHILMI")]
        public string KdvDahilMi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SATIRSAYISI")]
        public int SatirSayisi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TESLIMTARIHI")]
        public DateTime TeslimTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("GENELTOPLAM")]
        public double GenelToplam { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DOVIZTIP")]
        public int DovizTip { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DOVIZTUTARI")]
        public double DovizTutari { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPO_KODU")]
        public int DepoKodu { get; set; }

        /// <summary>
        /// Uses FisNo and Kodu, so headers with the same FisNo and Kodu show identical text in a
        /// picker.
        /// </summary>
        public string DisplayText => $"{FisNo} - {Kodu}";
    }

    /// <summary>
    /// Order line row. OrderLogicalRef holds the LogicalRef of its SiparisMasterViewDto header.
    /// </summary>
    public class SiparisDetayViewDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("LOGICALREF")]
        public int LogicalRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("ORDERLOGICALREF")]
        public int OrderLogicalRef { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("STOKKODU")]
        public string StokKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("FISNO")]
        public string FisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MIKTAR")]
        public double Miktar { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("GIRISCIKISTIPI")]
        public string GirisCikisTipi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TARIH")]
        public DateTime Tarih { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("FIYAT")]
        public double Fiyat { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KDVORANI")]
        public double KdvOrani { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPONO")]
        public int DepoNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TIPI")]
        public int Tipi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DOVIZTIPI")]
        public int DovizTipi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DOVIZTUTARI")]
        public double DovizTutari { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MUSTERIKODU")]
        public string MusteriKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SIPARISTURU")]
        public string SiparisTuru { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SATIRNO")]
        public int SatirNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TUTAR")]
        public double Tutar { get; set; }

        /// <summary>
        /// N2 formats with the current culture. For example, 1234.5 shows as "1,234.50" under an
        /// English culture and "1.234,50" under a Turkish one.
        /// </summary>
        public string DisplayText => $"{StokKodu} - {Miktar:N2}";
    }

    /// <summary>
    /// Report row whose column names contain spaces and Turkish letters such as dotted İ and Ş.
    /// Each attribute string must match the result column exactly, character for character, or that
    /// property is not bound.
    /// </summary>
    public class SiparisIslemeLogoDto
    {
        [System.ComponentModel.DataAnnotations.Schema.Column("FİŞ NO")]
        public string FisNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MÜŞTERİ_SİPNO")]
        public string MusteriSipNo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MÜŞTERİ")]
        public string Musteri { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SEVKCARİ")]
        public string SevkCari { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MAMUL KODU")]
        public string MamulKodu { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MAMUL ADI")]
        public string MamulAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TÜR")]
        public string Tur { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SİPARİŞ TARİHİ")]
        public DateTime SiparisTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TESLİM TARİHİ")]
        public DateTime TeslimTarihi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("TESLİM AYI")]
        public int TeslimAyi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MİKTAR")]
        public double Miktar { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MİKTAR_KG")]
        public double MiktarKg { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SEVKEDİLEN")]
        public double SevkEdilen { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("SEVKEDİLEN_KG")]
        public double SevkEdilenKg { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KALAN")]
        public double Kalan { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KALAN_KG")]
        public double KalanKg { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MERKEZ DEPO")]
        public double MerkezDepo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DURUM")]
        public string Durum { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPO")]
        public int Depo { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("DEPO_ADI")]
        public string DepoAdi { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("KANAL")]
        public string Kanal { get; set; }

        [System.ComponentModel.DataAnnotations.Schema.Column("MÜŞTERİ TEMSİLCİSİ")]
        public string MusteriTemsilcisi { get; set; }

        public string DisplayText => $"{FisNo} - {MamulKodu}";
    }

    /// <summary>
    /// Form state for one IxvonorEntegrasyon. The entity's fields are copied into bindable
    /// properties so edits touch only the view model until Save writes them back. The parameterless
    /// constructor starts a new record, and the other constructor edits the entity it is given.
    /// </summary>
    public class EntegrasyonEditViewModel : BaseViewModel
    {
        /// <summary>
        /// Owned by this instance alone, so anything saved here is independent of the context used
        /// by the list view model.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly Data.Repositories.GenericRepository<IxvonorEntegrasyon> _repository;
        private IxvonorEntegrasyon _entegrasyon;
        private int _firmaId;
        private string _donemNo;
        private int _fabrikaKodu;
        private int _bolum;
        private bool _aktif;
        private string _firmaCariKodu;

        /// <summary>
        /// The entity Save writes into. When opened from the list's Edit, this is the very instance
        /// selected in the list, not a copy.
        /// </summary>
        public IxvonorEntegrasyon Entegrasyon
        {
            get => _entegrasyon;
            set
            {
                _entegrasyon = value;
                OnPropertyChanged(nameof(Entegrasyon));
            }
        }

        public int FirmaId
        {
            get => _firmaId;
            set
            {
                _firmaId = value;
                OnPropertyChanged(nameof(FirmaId));
            }
        }

        public string DonemNo
        {
            get => _donemNo;
            set
            {
                _donemNo = value;
                OnPropertyChanged(nameof(DonemNo));
            }
        }

        public int FabrikaKodu
        {
            get => _fabrikaKodu;
            set
            {
                _fabrikaKodu = value;
                OnPropertyChanged(nameof(FabrikaKodu));
            }
        }

        public int Bolum
        {
            get => _bolum;
            set
            {
                _bolum = value;
                OnPropertyChanged(nameof(Bolum));
            }
        }

        public bool Aktif
        {
            get => _aktif;
            set
            {
                _aktif = value;
                OnPropertyChanged(nameof(Aktif));
            }
        }

        public string FirmaCariKodu
        {
            get => _firmaCariKodu;
            set
            {
                _firmaCariKodu = value;
                OnPropertyChanged(nameof(FirmaCariKodu));
            }
        }

        public ICommand SaveCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// Raised after a save that passes validation and after Cancel. It is not raised when
        /// validation stops the save.
        /// </summary>
        public event Action RequestClose;

        public EntegrasyonEditViewModel()
        {
            // ConfigurationManager returns null for a missing entry, so an absent
            // "IxvonorConnection" setting makes this line throw before any state is set.
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new Data.Repositories.GenericRepository<IxvonorEntegrasyon>(_context);
            Entegrasyon = new IxvonorEntegrasyon();
            // New records default to active. Every other field keeps its type default, so FirmaId
            // starts at 0 and must be set before Save accepts it.
            Aktif = true;

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Nothing to fetch, because both constructors have already filled the form.
        /// </summary>
        public override Task LoadAsync() => Task.CompletedTask;

        public EntegrasyonEditViewModel(IxvonorEntegrasyon entegrasyon)
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new Data.Repositories.GenericRepository<IxvonorEntegrasyon>(_context);
            Entegrasyon = entegrasyon;
            // Must follow the Entegrasyon assignment. Otherwise the bound properties keep their
            // defaults and a save would overwrite the record with them.
            LoadFromEntity();

            SaveCommand = new RelayCommand(Save);
            CancelCommand = new RelayCommand(Cancel);
        }

        /// <summary>
        /// Copies the six editable fields into the bindable properties. A null entity leaves all of
        /// them at their defaults.
        /// </summary>
        private void LoadFromEntity()
        {
            if (Entegrasyon != null)
            {
                FirmaId = Entegrasyon.FirmaId;
                DonemNo = Entegrasyon.DonemNo;
                FabrikaKodu = Entegrasyon.FabrikaKodu;
                Bolum = Entegrasyon.Bolum;
                Aktif = Entegrasyon.Aktif;
                FirmaCariKodu = Entegrasyon.FirmaCariKodu;
            }
        }

        /// <summary>
        /// Validates, copies the form back into the entity, then adds or updates it depending on
        /// whether it already has a key.
        /// </summary>
        private void Save()
        {
            // A FirmaId of 0 is treated as unset. The method returns before touching the entity,
            // and without raising RequestClose, so the form stays open showing the message.
            if (FirmaId == 0)
            {
                StatusMessage = "Firma ID zorunludur";
                return;
            }

            Entegrasyon.FirmaId = FirmaId;
            Entegrasyon.DonemNo = DonemNo;
            Entegrasyon.FabrikaKodu = FabrikaKodu;
            Entegrasyon.Bolum = Bolum;
            Entegrasyon.Aktif = Aktif;
            // Blank or whitespace-only input is stored as null. Anything else is trimmed and
            // passed through MetinYardimcisi.BuyukHarf, so " ab1 " is handled as "ab1".
            Entegrasyon.FirmaCariKodu = string.IsNullOrWhiteSpace(FirmaCariKodu) ? null : MetinYardimcisi.BuyukHarf(FirmaCariKodu.Trim());
            // Called on every save that passes validation, before the repository call, whether or
            // not FirmaCariKodu changed.
            FirmaCariHelper.Sifirla();

            // A LogicalRef of 0 marks a record not yet stored. Only that path sets the creation
            // stamp and calls Add, while any other key sets the update stamp and calls Update.
            if (Entegrasyon.LogicalRef == 0)
            {
                Entegrasyon.KayitZamani = DateTime.Now;
                // Falls back to 0 when there is no session user.
                Entegrasyon.KayitEdenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Add(Entegrasyon);
            }
            else
            {
                Entegrasyon.GuncellemeZamani = DateTime.Now;
                Entegrasyon.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                _repository.Update(Entegrasyon);
            }

            // Reached only if the repository call did not throw. An exception skips both the
            // message and RequestClose.
            StatusMessage = "Kaydetme başarılı";
            RequestClose?.Invoke();
        }

        /// <summary>
        /// Nothing needs reverting, because the entity has not been written to. Edits live only in
        /// this view model's properties.
        /// </summary>
        private void Cancel()
        {
            StatusMessage = "İptal edildi";
            RequestClose?.Invoke();
        }
    }

    /// <summary>
    /// Backs the integration list: loading, text search, add and edit through a modal form, and
    /// soft delete by clearing Aktif.
    /// </summary>
    public class EntegrasyonListViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly Data.Repositories.GenericRepository<IxvonorEntegrasyon> _repository;
        /// <summary>
        /// Created once in the constructor and afterwards only cleared and refilled. Bound views
        /// follow the collection's change events rather than a property swap.
        /// </summary>
        private ObservableCollection<IxvonorEntegrasyon> _entegrasyonlar;
        private IxvonorEntegrasyon _selectedEntegrasyon;
        private string _searchText;

        public ObservableCollection<IxvonorEntegrasyon> Entegrasyonlar
        {
            get => _entegrasyonlar;
            set
            {
                _entegrasyonlar = value;
                OnPropertyChanged(nameof(Entegrasyonlar));
            }
        }

        public IxvonorEntegrasyon SelectedEntegrasyon
        {
            get => _selectedEntegrasyon;
            set
            {
                _selectedEntegrasyon = value;
                OnPropertyChanged(nameof(SelectedEntegrasyon));
            }
        }

        /// <summary>
        /// Every change queries the database at once through FilterData. Setting it to blank
        /// reloads the full list.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                FilterData();
            }
        }

        public ICommand LoadCommand { get; }
        public ICommand AddCommand { get; }
        public ICommand EditCommand { get; }
        public ICommand DeleteCommand { get; }
        public ICommand RefreshCommand { get; }

        public EntegrasyonListViewModel()
        {
            var connectionString = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"].ConnectionString;
            _context = new IxvonorDbContext(connectionString);
            _repository = new Data.Repositories.GenericRepository<IxvonorEntegrasyon>(_context);
            Entegrasyonlar = new ObservableCollection<IxvonorEntegrasyon>();

            LoadCommand = new RelayCommand(Load);
            AddCommand = new RelayCommand(Add);
            // Both commands stay disabled until a row is selected.
            EditCommand = new RelayCommand(Edit, CanEditOrDelete);
            DeleteCommand = new RelayCommand(Delete, CanEditOrDelete);
            RefreshCommand = new RelayCommand(Load);
        }

        /// <summary>
        /// Runs the load synchronously on the caller's thread and returns an already completed
        /// task.
        /// </summary>
        public override Task LoadAsync()
        {
            Load();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Replaces the list contents with a fresh read, then reports the count, for example "3
        /// entegrasyon yüklendi". The more specific SqlException handler must come before the
        /// general one. Either failure leaves the list as it stood before the read.
        /// </summary>
        private void Load()
        {
            try
            {
                // AsNoTracking keeps the loaded items untracked by _context, so later edits to
                // them are not picked up unless passed to the repository.
                var data = _repository.GetAll().AsNoTracking().ToList();
                Entegrasyonlar.Clear();
                foreach (var item in data)
                {
                    Entegrasyonlar.Add(item);
                }
                StatusMessage = $"{Entegrasyonlar.Count} entegrasyon yüklendi";
            }
            catch (System.Data.SqlClient.SqlException ex)
            {
                StatusMessage = "Veritabanı bağlantı hatası: " + ex.Message;
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
        }

        /// <summary>
        /// ShowDialog blocks until the form closes, and the list reloads only when it returns true.
        /// Any other result leaves the list as it was.
        /// </summary>
        private void Add()
        {
            var view = new EntegrasyonEditView();
            var vm = new EntegrasyonEditViewModel();
            view.DataContext = vm;
            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        /// <summary>
        /// Hands the selected instance itself to the form, so a save writes into the object shown
        /// in the list. The reload then replaces it with fresh copies.
        /// </summary>
        private void Edit()
        {
            if (SelectedEntegrasyon == null) return;

            var view = new EntegrasyonEditView();
            var vm = new EntegrasyonEditViewModel(SelectedEntegrasyon);
            view.DataContext = vm;
            if (view.ShowDialog() == true)
            {
                Application.Current.Dispatcher.Invoke(() => Load());
            }
        }

        /// <summary>
        /// Soft delete: the record is kept with Aktif set to false and an update stamp. Load has no
        /// Aktif filter of its own, so the row may still appear, now inactive.
        /// </summary>
        private void Delete()
        {
            if (SelectedEntegrasyon == null) return;

            SelectedEntegrasyon.Aktif = false;
            SelectedEntegrasyon.GuncellemeZamani = DateTime.Now;
            SelectedEntegrasyon.GuncelleyenKullanici = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
            _repository.Update(SelectedEntegrasyon);
            Load();
            // Set after Load, so it overwrites the count message Load just wrote.
            StatusMessage = "Entegrasyon silindi (pasif yapıldı)";
        }

        private bool CanEditOrDelete() => SelectedEntegrasyon != null;

        /// <summary>
        /// Searches FirmaId and DonemNo by substring in the database. The results replace the list
        /// without changing StatusMessage.
        /// </summary>
        private void FilterData()
        {
            // An empty search falls back to the full list instead of querying with a blank
            // pattern.
            if (string.IsNullOrWhiteSpace(SearchText))
            {
                Load();
                return;
            }

            // FirmaId is compared as text, so "12" matches FirmaId 312 as well as a DonemNo of
            // "2012". Case matching follows the database collation.
            var filtered = _repository.GetAll().AsNoTracking()
                .Where(e => 
                    e.FirmaId.ToString().Contains(SearchText) ||
                    e.DonemNo.Contains(SearchText))
                .ToList();

            Entegrasyonlar.Clear();
            foreach (var item in filtered)
            {
                Entegrasyonlar.Add(item);
            }
        }
    }

    /// <summary>
    /// This class and the five after it share one shape, a LogicalRef and preformatted DisplayText,
    /// but are separate types.
    /// </summary>
    public class EntegrasyonDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    public class CesitDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    public class RenkDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    public class KaliteDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    public class PartiDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

    public class SiparisMasterDisplayItem
    {
        public int LogicalRef { get; set; }
        public string DisplayText { get; set; }
    }

}
