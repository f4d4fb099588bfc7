/*
 * Backs the dialog that adds a plate to one logistics firm fixed at construction, with only the
 * code and description entered by the user. Kaydet inserts an active record through its own
 * database context and stores the new key in EklenenPlakaId. It then reaches the first open
 * HammaddeGirisWindow's view model to reload its plates and select the new one, and finally closes
 * the first open PlakaEkleWindow. Errors are shown as a warning and leave the dialog open.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Data.Context;
using IXVONOR.Core.Entities;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    public class PlakaEkleViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly int _lojistikId;
        private readonly string _lojistikKodu;
        
        private string _plakaKodu;
        public string PlakaKodu
        {
            get => _plakaKodu;
            set { _plakaKodu = value; OnPropertyChanged(nameof(PlakaKodu)); }
        }

        private string _aciklama;
        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }
        
        // Lojistik firma bilgisini göstermek için (readonly)
        public string LojistikFirmaBilgisi => $"Lojistik Firma: {_lojistikKodu}";

        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }
        
        // Kaydedilen plaka ID'si (dışarıdan erişim için)
        public int? EklenenPlakaId { get; private set; }

        public PlakaEkleViewModel(int lojistikId, string lojistikKodu)
        {
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _lojistikId = lojistikId;
            _lojistikKodu = lojistikKodu;

            // Saving is enabled only while PlakaKodu contains a non-whitespace character.
            KaydetCommand = new RelayCommand(Kaydet, () => !string.IsNullOrWhiteSpace(PlakaKodu));
            IptalCommand = new RelayCommand(Iptal);
        }

        public override System.Threading.Tasks.Task LoadAsync()
        {
            // Resets the busy flag and status each time the view loads; there is nothing to fetch.
            IsBusy = false;
            StatusMessage = "Hazır";
            return System.Threading.Tasks.Task.CompletedTask;
        }

        private void Kaydet()
        {
            try
            {
                // Yeni plaka oluştur
                var yeniPlaka = new IxvonorPlakalar
                {
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                    LojistikId = _lojistikId,
                    Kodu = PlakaKodu,
                    Aciklama = Aciklama,
                    Aktif = true
                };

                _context.Set<IxvonorPlakalar>().Add(yeniPlaka);
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // The added entity is removed so a later SaveChanges on this context does not
                    // send it again; the exception then goes to the outer handler.
                    _context.Set<IxvonorPlakalar>().Remove(yeniPlaka);
                    throw;
                }
                
                // Oluşturulan plaka ID'sini kaydet
                EklenenPlakaId = yeniPlaka.LogicalRef;

                StatusMessage = "Plaka başarıyla kaydedildi.";
                BilgiMesajWindow.Goster("Başarılı", "Plaka başarıyla kaydedildi.", BilgiMesajWindow.BilgiTipi.Basari);
                
                // Ana pencere (Hammadde Giriş) ViewModel'ine ulaş, plakaları yenile ve yeni plakayı seç
                Application.Current.Dispatcher.Invoke(() => {
                    // Dispatcher.Invoke runs this on the UI thread. Only the first
                    // HammaddeGirisWindow is considered, and nothing happens if none is open or
                    // its DataContext is another type.
                    var hammaddeGirisVm = Application.Current.Windows
                        .OfType<HammaddeGirisWindow>()
                        .FirstOrDefault()?.DataContext as HammaddeGirisViewModel;
                    
                    if (hammaddeGirisVm != null)
                    {
                        hammaddeGirisVm.LoadPlakalar(); 
                        // Matched by code after the reload, so if two plates share the code the
                        // first one in Plakalar is selected.
                        var plaka = hammaddeGirisVm.Plakalar.FirstOrDefault(p => p.Kodu == PlakaKodu);
                        if(plaka != null)
                        {
                            hammaddeGirisVm.SeciliPlaka = plaka;
                        }
                    }
                });

                // Pencereyi kapat
                Application.Current.Windows.OfType<PlakaEkleWindow>().FirstOrDefault()?.Close();
            }
            catch (Exception ex)
            {
                // Covers both database errors and failures in the window lookup above; either way
                // the dialog stays open and EklenenPlakaId may already be set.
                StatusMessage = $"Kayıt hatası: {ex.Message}";
                BilgiMesajWindow.Goster("Hata", $"Kayıt hatası: {ex.Message}", BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Iptal()
        {
            // Closes without saving, so EklenenPlakaId stays null.
            Application.Current.Windows.OfType<PlakaEkleWindow>().FirstOrDefault()?.Close();
        }
    }
}
