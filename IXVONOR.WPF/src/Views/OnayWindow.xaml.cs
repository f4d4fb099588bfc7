/*
 * Shows a modal confirmation dialog through the static Goster method and tells the caller whether
 * the user confirmed. Goster fills in the title, message and button text, and for irreversible
 * actions recolors the header and button red and shows a delete icon. It then attaches the dialog
 * to the currently active window and blocks in ShowDialog. The click handlers set _onaylandi
 * before closing, so Goster can read it once the dialog returns.
 */
using System.Linq;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Uygulama içinde çağrılan onay penceresi
    /// </summary>
    public partial class OnayWindow : Window
    {
        /// <summary>
        /// Stays false unless Onayla_Click runs, so closing the window any other way returns false.
        /// </summary>
        private bool _onaylandi;

        public OnayWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Onay penceresini gösterir
        /// </summary>
        /// <param name="baslik">Pencere başlığı</param>
        /// <param name="mesaj">Onay mesajı</param>
        /// <param name="onayButonMetni">Onayla butonundaki metin</param>
        /// <param name="tehlikeliIslem">Silme gibi geri alınamaz işlemlerde kırmızı renklendirme uygular</param>
        /// <returns>Kullanıcı Onayla derse true, İptal derse false döner</returns>
        public static bool Goster(string baslik, string mesaj, string onayButonMetni = "ONAYLA VE DEVAM ET", bool tehlikeliIslem = false)
        {
            var window = new OnayWindow();
            window.BaslikText.Text = baslik;
            window.MesajText.Text = mesaj;
            window.OnaylaButton.Content = onayButonMetni;

            if (tehlikeliIslem)
            {
                // One brush instance is shared by the header background, the button background and
                // the button border.
                var kirmiziBrighs = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#DC2626"));
                window.HeaderBorder.Background = kirmiziBrighs;
                window.OnaylaButton.Background = kirmiziBrighs;
                window.OnaylaButton.BorderBrush = kirmiziBrighs;
                window.IconCtrl.Kind = PackIconKind.DeleteForeverOutline;
            }

            // Uses the first active window as owner; when none is active the dialog opens without
            // an owner and keeps its default placement.
            var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            if (owner != null && owner != window)
            {
                window.Owner = owner;
                window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            window.ShowDialog();
            return window._onaylandi;
        }

        private void Onayla_Click(object sender, RoutedEventArgs e)
        {
            _onaylandi = true;
            Close();
        }

        private void Iptal_Click(object sender, RoutedEventArgs e)
        {
            _onaylandi = false;
            Close();
        }
    }
}
