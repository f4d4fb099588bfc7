/*
 * Creates a new batch row for one stock item, then updates the raw-material intake window and
 * closes the dialog. The stock id and code are fixed in the constructor, and the batch code and
 * description come from bindings. Kaydet checks the input, builds the entity and saves it through
 * a context that belongs to this dialog. It then reloads the intake window's batch list and
 * selects the new batch there.
 */
using System;
using System.Linq;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.WPF.Views;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Small add-batch dialog opened from raw-material intake for a stock item that is already
    /// fixed. It saves straight through its own context.
    /// </summary>
    public class PartiEkleViewModel : BaseViewModel
    {
        private readonly IxvonorDbContext _context;
        private readonly int _stokId;
        private readonly string _stokKodu;

        /// <summary>
        /// Display-only text. The stock code is shown as passed in and is never looked up again.
        /// </summary>
        public string StokBilgisi => "Stok: " + _stokKodu;

        private string _partiKodu;
        public string PartiKodu
        {
            get => _partiKodu;
            set { _partiKodu = value; OnPropertyChanged(nameof(PartiKodu)); }
        }

        private string _aciklama;
        public string Aciklama
        {
            get => _aciklama;
            set { _aciklama = value; OnPropertyChanged(nameof(Aciklama)); }
        }

        public System.Windows.Input.ICommand KaydetCommand { get; }
        public System.Windows.Input.ICommand IptalCommand { get; }

        public PartiEkleViewModel(int stokId, string stokKodu)
        {
            // Each dialog opens its own context from the session connection string and keeps it
            // for its lifetime.
            _context = new IxvonorDbContext(CurrentUserSession.ConnectionString);
            _stokId = stokId;
            _stokKodu = stokKodu;

            // Save is enabled only while a batch code is entered. Kaydet checks the code again
            // anyway.
            KaydetCommand = new RelayCommand(Kaydet, () => !string.IsNullOrWhiteSpace(PartiKodu));
            IptalCommand = new RelayCommand(Iptal);
        }

        /// <summary>
        /// There is nothing to load, so this only resets the busy flag and the ready status.
        /// </summary>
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
                // StokId validation
                if (_stokId == 0)
                {
                    // A zero id means no stock item was passed in, so the dialog stays open and
                    // nothing is written.
                    StatusMessage = "Hata: Stok bilgisi bulunamadı.";
                    BilgiMesajWindow.Goster("Hata", "Stok bilgisi bulunamadı. Lütfen tekrar deneyin.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // PartiKodu validation
                if (string.IsNullOrWhiteSpace(PartiKodu))
                {
                    StatusMessage = "Hata: Parti kodu boş olamaz.";
                    BilgiMesajWindow.Goster("Hata", "Parti kodu boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                // The recording user falls back to 0 when no session user is set, and the
                // timestamp is local time.
                var parti = new IxvonorPartiler
                {
                    KayitZamani = DateTime.Now,
                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef ?? 0,
                    StokId = _stokId,
                    PartiKodu = PartiKodu,
                    Aciklama = Aciklama,
                    Aktif = true
                };

                // Saved directly through the context, with no repository. SaveChanges makes the
                // row visible before the intake screen reloads.
                _context.Set<IxvonorPartiler>().Add(parti);
                try
                {
                    _context.SaveChanges();
                }
                catch
                {
                    // Removing the still-pending entity takes it out of the context, so a retry
                    // does not save it a second time with the next entity.
                    _context.Set<IxvonorPartiler>().Remove(parti);
                    throw;
                }
                StatusMessage = "Parti başarıyla kaydedildi.";
                BilgiMesajWindow.Goster("Başarılı", "Parti başarıyla kaydedildi.", BilgiMesajWindow.BilgiTipi.Basari);

                // HammaddeGiris PartiSecimi'ndeki partileri guncelle
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // Dispatcher.Invoke runs this on the UI thread and waits, so the intake list
                    // is refreshed before this dialog closes.
                    var girisWindow = Application.Current.Windows.OfType<HammaddeGirisWindow>().FirstOrDefault();
                    if (girisWindow?.DataContext is HammaddeGirisViewModel vm)
                    {
                        // After the reload, the new batch is matched by code. If several batches
                        // share the code the first is selected, and if none matches the current
                        // selection is kept.
                        vm.LoadPartiler();
                        // Yeni olusan partiyi sec
                        var yeniParti = vm.Partiler.FirstOrDefault(p => p.PartiKodu == PartiKodu);
                        if (yeniParti != null)
                            vm.SeciliParti = yeniParti;
                    }
                });

                // Closes the first open add-batch window found, not necessarily the one bound to
                // this view model.
                var partiWindow = Application.Current.Windows.OfType<PartiEkleWindow>().FirstOrDefault();
                partiWindow?.Close();
            }
            catch (Exception ex)
            {
                // Validation-free failures, including the rethrown save error, end here. The
                // dialog stays open so the user can correct the input and try again.
                StatusMessage = "Kayıt hatası: " + ex.Message;
                BilgiMesajWindow.Goster("Hata", "Kayıt hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void Iptal()
        {
            // Cancel closes the dialog without saving anything.
            var partiWindow = Application.Current.Windows.OfType<PartiEkleWindow>().FirstOrDefault();
            partiWindow?.Close();
        }
    }
}
