/*
 * A quick-add dialog that creates a colour for the one season given at construction. Kaydet trims
 * the typed code and looks up an existing record with the same code and season. If it finds one,
 * it reuses that record instead of inserting a duplicate. Either way, the resulting code is put in
 * SonEklenenKodu for the caller and the first open RenkEkleWindow is closed. Failures are reported
 * in StatusMessage and a warning box, and the window stays open.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    public class RenkEkleViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private string _kodu;
        private readonly int _sezonId;

        public string Kodu
        {
            get => _kodu;
            set
            {
                _kodu = value;
                OnPropertyChanged(nameof(Kodu));
            }
        }

        /// <summary>
        /// Kayıt sonrası: çağıranın eklenen/bulunan rengi seçebilmesi için.
        /// </summary>
        public string SonEklenenKodu { get; private set; }

        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }

        public RenkEkleViewModel(int sezonId)
        {
            _sezonId = sezonId;
            // The connection string comes from the user session, not from the application config
            // file that the other colour view models read.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            
            // Kaydet is enabled only while Kodu has non-whitespace text; WPF re-evaluates this
            // through RequerySuggested.
            KaydetCommand = new RelayCommand(Kaydet, () => !string.IsNullOrWhiteSpace(Kodu));
            IptalCommand = new RelayCommand(Iptal);
        }

        public override System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Kaydet()
        {
            try
            {
                // A null Kodu becomes an empty string, and surrounding spaces are removed, so "  X
                // " is looked up and stored as "X".
                string kod = (Kodu ?? "").Trim();
                // Normalleştirme yok: '-', '-1', 'BEYAZ' farklı renk. Yalnız aynı koddan birden çok kayıt düşmesin.
                var mevcut = _context.Set<IxvonorRenkler>().FirstOrDefault(x => x.Kodu == kod && x.SezonId == _sezonId);

                // Reuses the stored record: SonEklenenKodu takes the code as stored, and no new
                // row is added.
                if (mevcut != null)
                {
                    // Duplicate veri yasak — kullanılabilir olanı eşleştir, yeni kayıt düşürme.
                    SonEklenenKodu = mevcut.Kodu;
                    BilgiMesajWindow.Goster("Renk Zaten Var", $"'{mevcut.Kodu}' bu sezonda zaten tanımlı; mevcut renk seçildi.", BilgiMesajWindow.BilgiTipi.Bilgi);
                    // Closes the first RenkEkleWindow in the application's window list; if none is
                    // open, nothing is closed.
                    var wnd = Application.Current.Windows.OfType<RenkEkleWindow>().FirstOrDefault();
                    wnd?.Close();
                    return;
                }

                var yeniRenk = new IxvonorRenkler
                {
                    Kodu = kod,
                    SezonId = _sezonId,
                    Aktif = true,
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0
                };

                // The entity stays in the set only if SaveChanges succeeds.
                _context.Set<IxvonorRenkler>().Add(yeniRenk);
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // On a failed save, the entity is removed from the set so a retry on the same
                    // context does not insert it a second time. The rethrow then reaches the outer
                    // catch.
                    _context.Set<IxvonorRenkler>().Remove(yeniRenk);
                    throw;
                }

                // Set only after a successful save, so a failed attempt leaves the previous value,
                // which is null if nothing was ever saved.
                SonEklenenKodu = yeniRenk.Kodu;
                var win = Application.Current.Windows.OfType<RenkEkleWindow>().FirstOrDefault();
                win?.Close();
            }
            catch (Exception ex)
            {
                StatusMessage = $"Kayıt hatası: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", $"Kayıt hatası: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Closes the window without touching SonEklenenKodu.
        /// </summary>
        private void Iptal()
        {
            var win = Application.Current.Windows.OfType<RenkEkleWindow>().FirstOrDefault();
            win?.Close();
        }
    }
}
