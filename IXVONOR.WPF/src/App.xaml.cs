using System.Linq;
using System.Windows;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF
{
    public partial class App : Application
    {
        /// <summary>
        /// Açılışta güncelleme kontrolü; yeni sürüm yoksa, sunucuya ulaşılamazsa ya da indirme
        /// başarısızsa normal açılışa (giriş ekranı) devam edilir.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            var yeni = await GuncellemeServisi.YeniSurumBulAsync();
            if (yeni != null && await GuncellemeServisi.IndirVeGuncelleyiciyiBaslatAsync(yeni))
            {
                // Güncelleyici bu sürecin kapanmasını bekliyor.
                Shutdown();
                return;
            }

            var giris = new LoginWindow();
            giris.Show();

            // Başarısız indirmede ilerleme penceresi gizli kalır; kapatılmazsa son görünür pencere
            // kapandığında uygulama bitmez.
            foreach (var pencere in Windows.OfType<Window>().Where(p => p != giris).ToList())
                pencere.Close();
        }
    }
}
