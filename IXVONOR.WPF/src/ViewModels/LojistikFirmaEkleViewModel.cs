/*
 * Quick-add form for a logistics company. Kaydet inserts a new active record through its own
 * context, then finds an open HammaddeGirisWindow, has its view model reload the company list and
 * select the new entry by code, and finally closes the open LojistikFirmaEkleWindow. Saving is
 * allowed only while a code is entered.
 */
using System;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class LojistikFirmaEkleViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;

        public LojistikFirmaEkleViewModel()
        {
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            // The command re-evaluates its state whenever Kodu or Unvan changes, through the
            // handler below.
            KaydetCommand = new RelayCommand(Kaydet, () => !string.IsNullOrWhiteSpace(Kodu));
            
            this.PropertyChanged += (s, e) => {
                if (e.PropertyName == nameof(Kodu) || e.PropertyName == nameof(Unvan))
                    (KaydetCommand as RelayCommand)?.RaiseCanExecuteChanged();
            };

            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// Only resets busy state and status; the form starts empty.
        /// </summary>
        public override System.Threading.Tasks.Task LoadAsync()
        {
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private string _kodu;
        public string Kodu
        {
            get => _kodu;
            set { _kodu = value; OnPropertyChanged(nameof(Kodu)); }
        }

        private string _unvan;
        public string Unvan
        {
            get => _unvan;
            set { _unvan = value; OnPropertyChanged(nameof(Unvan)); }
        }

        private string _aciklama;
        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }

        private void Kaydet()
        {
            try
            {
                // A null title falls back to the code and a null description to an empty string;
                // code "L01" with no title saves title "L01".
                var firma = new IxvonorLojistikFirmasi
                {
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                    Kodu = Kodu,
                    Unvan = Unvan ?? Kodu,
                    Aciklama = Aciklama ?? "",
                    Aktif = true
                };

                _context.Set<IxvonorLojistikFirmasi>().Add(firma);
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // Removing the still-added entity detaches it, so a retry on this context does
                    // not send the failed insert again; the error then reaches the outer catch.
                    _context.Set<IxvonorLojistikFirmasi>().Remove(firma);
                    throw;
                }

                StatusMessage = "Lojistik Firma başarıyla kaydedildi.";
                BilgiMesajWindow.Goster("Başarılı", "Lojistik Firma başarıyla kaydedildi.", BilgiMesajWindow.BilgiTipi.Basari);
                
                // Reloads the entry screen's company list and selects the new company by code; if
                // several share the code, the first match wins.
                System.Windows.Application.Current.Dispatcher.Invoke(() => {
                    var girisWindow = System.Windows.Application.Current.Windows.OfType<HammaddeGirisWindow>().FirstOrDefault();
                    var girisVM = girisWindow?.DataContext as HammaddeGirisViewModel;
                    if (girisVM != null)
                    {
                        girisVM.LoadLojistikFirmalariOnly();
                        var eklenen = girisVM.LojistikFirmalari.FirstOrDefault(l => l.Kodu == Kodu);
                        if (eklenen != null) girisVM.SeciliLojistikFirma = eklenen;
                    }
                });

                // Only the first open add window is closed.
                var pencere = System.Windows.Application.Current.Windows.OfType<LojistikFirmaEkleWindow>().FirstOrDefault();
                pencere?.Close();
            }
            catch (Exception ex)
            {
                // On failure the window stays open and shows the message.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Kayıt hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Iptal()
        {
            var pencere = System.Windows.Application.Current.Windows.OfType<LojistikFirmaEkleWindow>().FirstOrDefault();
            pencere?.Close();
        }
    }
}
