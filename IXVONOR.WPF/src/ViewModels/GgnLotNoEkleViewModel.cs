/*
 * Backs a dialog that adds a GGN lot number, optionally bound to the producer (customer) code and
 * title given to the constructor. Kaydet resolves the entry in a fixed order. It first reuses a
 * record with the same code and producer, reactivating it if it is passive. When a producer is
 * known, it next claims a record with the same code that has no producer. Only after both checks
 * fail does it insert a new record. Each success path stores the chosen record's LogicalRef in
 * SecilecekLogicalRef, shows an information window and calls Kapat. A failure is reported in
 * StatusMessage and a warning window, and the dialog stays open.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class GgnLotNoEkleViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        /// <summary>
        /// Trimmed, or null when blank; null means new records are stored without a producer, and
        /// it also drives UreticiVar.
        /// </summary>
        private readonly string _musteriKodu;
        private readonly string _unvan;

        private string _kodu;
        private string _aciklama;

        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        /// <summary>
        /// Aktif bir üretici (müşteri) seçiliyken açıldıysa true.
        /// Bu durumda kaydedilen GGN, o üreticiye bağlanır.
        /// </summary>
        public bool UreticiVar => _musteriKodu != null;
        /// <summary>
        /// Example: code "120" with a blank title gives "Üretici: 120", and with title "X" gives
        /// "Üretici: 120 - X"; without a producer the result is an empty string.
        /// </summary>
        public string UreticiBilgi => UreticiVar
            ? "Üretici: " + _musteriKodu + (string.IsNullOrWhiteSpace(_unvan) ? "" : " - " + _unvan)
            : "";

        /// <summary>Kayıt sonrası çağıranın seçmesi için eklenen/bulunan kaydın LogicalRef'i.</summary>
        public int? SecilecekLogicalRef { get; private set; }

        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }

        /// <summary>Bağlam belirtilmeden açıldığında her zaman genel GGN olarak kaydeder (üreticiye bağlamaz).</summary>
        public GgnLotNoEkleViewModel() : this(null, null)
        {
        }

        /// <summary>Aktif müşteri/üretici bilgisiyle açılır; yeni GGN o üreticiye bağlanır.</summary>
        public GgnLotNoEkleViewModel(string musteriKodu, string unvan)
        {
            _musteriKodu = string.IsNullOrWhiteSpace(musteriKodu) ? null : musteriKodu.Trim();
            _unvan = string.IsNullOrWhiteSpace(unvan) ? null : unvan.Trim();
            // The context uses the session's connection string and lives as long as the view
            // model, so entities found or added in Kaydet stay tracked by it.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);

            // Kaydet is offered only while Kodu has non-whitespace text.
            KaydetCommand = new RelayCommand(Kaydet, () => !string.IsNullOrWhiteSpace(Kodu));
            IptalCommand = new RelayCommand(Kapat);
        }

        public override Task LoadAsync()
        {
            // Resets the busy flag and status text each time the dialog is loaded.
            IsBusy = false;
            StatusMessage = "Hazır";
            return Task.CompletedTask;
        }

        private void Kaydet()
        {
            string kod;
            try
            {
                // The trimmed code is used for every lookup and for storage, e.g. " AB1 " becomes
                // "AB1", and a null Kodu becomes "".
                kod = (Kodu ?? "").Trim();
                var ggnSet = _context.Set<IxvonorGgnLotNolar>();
                int userRef = CurrentUserSession.User?.LogicalRef ?? 0;

                // 1) Aynı üreticiye zaten kayıtlıysa (aynı kod + aynı üretici) tekrar ekleme;
                //    pasifse aktif et ve seçmek için LogicalRef'i sakla.
                var ayni = ggnSet.FirstOrDefault(x => x.Kodu == kod && x.MusteriKodu == _musteriKodu);
                if (ayni != null)
                {
                    // Only a passive match is written; an already active match is selected without
                    // saving.
                    if (!ayni.Aktif)
                    {
                        ayni.Aktif = true;
                        ayni.GuncellemeZamani = DateTime.Now;
                        ayni.GuncelleyenKullanici = userRef;
                        _context.SaveChanges();
                    }
                    SecilecekLogicalRef = ayni.LogicalRef;
                    BilgiMesajWindow.Goster("GGN Zaten Tanımlı",
                        UreticiVar
                            ? "'" + kod + "' bu üretici için zaten tanımlı; mevcut kayıt seçildi."
                            : "'" + kod + "' zaten tanımlı; mevcut kayıt seçildi.",
                        BilgiMesajWindow.BilgiTipi.Bilgi);
                    Kapat();
                    return;
                }

                IxvonorGgnLotNolar entity;
                // The orphan step runs only when a producer is known, because without one there is
                // nothing to bind the orphan to.
                if (UreticiVar)
                {
                    // 2) Aynı kod üreticisiz (yetim) kayıtlıysa yeni kayıt açmak yerine o kaydı bu üreticiye bağla.
                    var yetim = ggnSet.FirstOrDefault(x => x.Kodu == kod && (x.MusteriKodu == null || x.MusteriKodu == ""));
                    if (yetim != null)
                    {
                        yetim.MusteriKodu = _musteriKodu;
                        // The title is overwritten only when one was supplied, and the description
                        // only fills an empty one, so existing text on the orphan is kept.
                        if (_unvan != null) yetim.Unvan = _unvan;
                        if (string.IsNullOrWhiteSpace(yetim.Aciklama) && !string.IsNullOrWhiteSpace(Aciklama))
                            yetim.Aciklama = Aciklama.Trim();
                        yetim.Aktif = true;
                        yetim.GuncellemeZamani = DateTime.Now;
                        yetim.GuncelleyenKullanici = userRef;
                        _context.SaveChanges();
                        SecilecekLogicalRef = yetim.LogicalRef;
                        BilgiMesajWindow.Goster("GGN Üreticiye Bağlandı",
                            "'" + kod + "' daha önce üreticisiz tanımlıydı; " + _musteriKodu + " üreticisine bağlandı.",
                            BilgiMesajWindow.BilgiTipi.Basari);
                        Kapat();
                        return;
                    }
                }

                // A blank description is stored as null, and the producer fields take the
                // constructor's normalized values, possibly null.
                entity = new IxvonorGgnLotNolar
                {
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = userRef,
                    Kodu = kod,
                    Aciklama = string.IsNullOrWhiteSpace(Aciklama) ? null : Aciklama.Trim(),
                    MusteriKodu = _musteriKodu,
                    Unvan = _unvan,
                    Aktif = true
                };

                ggnSet.Add(entity);
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // If saving fails, the added entity is taken back out of the set so a later
                    // Kaydet on the same context does not try to insert it again; the exception
                    // then reaches the outer handler.
                    ggnSet.Remove(entity);
                    throw;
                }
                // Read only after SaveChanges has written the row, so the caller selects the
                // stored record.
                SecilecekLogicalRef = entity.LogicalRef;
                StatusMessage = "GGN Lot No başarıyla kaydedildi.";
                BilgiMesajWindow.Goster("Başarılı",
                    UreticiVar
                        ? "GGN Lot No kaydedildi ve " + _musteriKodu + " üreticisine bağlandı."
                        : "GGN Lot No başarıyla kaydedildi.",
                    BilgiMesajWindow.BilgiTipi.Basari);

                Kapat();
            }
            catch (Exception ex)
            {
                // The status shows the top-level message and the window shows the innermost one
                // from GetBaseException; Kapat is not called, so the user can correct the entry
                // and retry.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Kayıt hatası: " + ex.GetBaseException().Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Kapat()
        {
            // Closes the first open GgnLotNoEkleWindow in the application rather than a window
            // tied to this instance; if none is open, nothing happens.
            var window = Application.Current.Windows.OfType<GgnLotNoEkleWindow>().FirstOrDefault();
            window?.Close();
        }
    }
}
