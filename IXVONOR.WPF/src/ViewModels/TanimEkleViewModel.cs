/*
 * Dialog model for adding a definition by its code alone. Kaydet rejects a null, empty or
 * whitespace code with a status message and otherwise passes the code to the save delegate given
 * at construction. Only when that delegate returns true is the code stored in SonEklenenKodu and
 * RequestClose raised with true; on false SonEklenenKodu keeps its earlier value. Cancel raises
 * RequestClose with false and saves nothing.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Basitleştirilmiş tanım kartı — sadece kod.
    /// Kaydetme işlevi dışarıdan gelen Func ile yapılır; Func false döndürürse pencere kapanmaz.
    /// </summary>
    public class TanimEkleViewModel : BaseViewModel
    {
        private string _kodu;
        private readonly Func<string, bool> _kaydet;

        /// <summary>Başarıyla kaydedilen kod (OK sonrası alınır).</summary>
        public string SonEklenenKodu { get; private set; }

        /// <summary>Pencere başlığı.</summary>
        public string Baslik { get; }

        public string KoduHint { get; }

        public string Kodu { get => _kodu; set { _kodu = value; OnPropertyChanged(nameof(Kodu)); } }

        public ICommand KaydetCommand { get; }
        public ICommand IptalCommand { get; }

        public event Action<bool> RequestClose;

        public TanimEkleViewModel(string baslik, string koduHint, Func<string, bool> kaydet)
        {
            Baslik = baslik;
            KoduHint = koduHint;
            _kaydet = kaydet;
            KaydetCommand = new RelayCommand(Kaydet);
            IptalCommand = new RelayCommand(() => RequestClose?.Invoke(false));
        }

        public override Task LoadAsync() => Task.CompletedTask;

        private void Kaydet()
        {
            if (string.IsNullOrWhiteSpace(Kodu)) { StatusMessage = "Kod zorunludur"; return; }
            if (_kaydet(Kodu)) { SonEklenenKodu = Kodu; RequestClose?.Invoke(true); }
        }
    }
}
