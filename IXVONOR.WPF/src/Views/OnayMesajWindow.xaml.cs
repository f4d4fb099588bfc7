using System.Linq;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Evet/Hayır seçenekli onay mesaj penceresi.
    /// 
    /// Kullanım:
    ///   var cevap = OnayMesajWindow.Onayla("Silme Onayı", "Palet (A-3-1) silinsin mi?");
    /// </summary>
    public partial class OnayMesajWindow : Window
    {
        /// <summary>
        /// Stays false unless EVET is clicked, so closing with the title bar or Esc (HAYIR is
        /// IsCancel) reads as "no".
        /// </summary>
        private bool _sonuc;

        public OnayMesajWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Onay mesaj penceresini gösterir.
        /// </summary>
        /// <param name="baslik">Mesaj başlığı</param>
        /// <param name="mesaj">Asıl iletilecek mesaj</param>
        /// <param name="evetMetni">Evet butonundaki metin (default "EVET, SİL")</param>
        /// <returns>Kullanıcı EVET'i basarsa true</returns>
        public static bool Onayla(string baslik, string mesaj, string evetMetni = "EVET, SİL")
        {
            var window = new OnayMesajWindow();
            window.BaslikText.Text = baslik;
            window.MesajText.Text = mesaj;
            window.EvetButton.Content = evetMetni;

            // The currently active window becomes the owner so the dialog centers over it. With no
            // active window, the XAML's CenterScreen stays in effect.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            // A window cannot own itself, so the owner must be a different window.
            if (owner != null && owner != window)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // ShowDialog blocks until a button handler closes the window, so _sonuc is final by
            // the next line.
            window.ShowDialog();
            return window._sonuc;
        }

        private void Evet_Click(object sender, RoutedEventArgs e)
        {
            _sonuc = true;
            Close();
        }

        private void Hayir_Click(object sender, RoutedEventArgs e)
        {
            _sonuc = false;
            Close();
        }
    }
}
