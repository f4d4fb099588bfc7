using System;
using System.Linq;
using System.Windows;
using MaterialDesignThemes.Wpf;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// İki alanlı giriş penceresi — küçük formlar için tek kullanımlık modal.
    /// Boş zorunlu alanlarda BilgiMesaj penceresiyle uyarır, geçerli girişte
    /// DialogResult = true atanır.
    /// </summary>
    public partial class IkiAlanGirisWindow : Window
    {
        /// <summary>
        /// True only when field 2 is both required and shown; set only by Goster.
        /// </summary>
        private bool _zorunluAlan2;

        public string Deger1 { get; private set; }
        public string Deger2 { get; private set; }

        public IkiAlanGirisWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Pencereyi açar ve sonucu döndürür.
        /// </summary>
        /// <param name="baslik">Pencere üstündeki başlık (örn. "Parça Böl")</param>
        /// <param name="alan1Etiket">1. alanın etiket metni (örn. "Ayrılacak Miktar")</param>
        /// <param name="alan2Etiket">2. alanın etiket metni — boş ise alan GÖSTERİLMEZ</param>
        /// <param name="zorunluAlan2">2. alan boş bırakılamaz mı</param>
        /// <param name="ikon">MaterialDesign PackIconKind string'i (default PlusCircle)</param>
        public static Sonuc Goster(string baslik, string alan1Etiket,
            string alan2Etiket = null, bool zorunluAlan2 = false, string ikon = "PlusCircle")
        {
            var w = new IkiAlanGirisWindow();
            w.BaslikText.Text = baslik;
            w.Alan1Etiket.Text = alan1Etiket;
            // An icon name that is not a PackIconKind leaves the icon set in XAML.
            if (Enum.TryParse<PackIconKind>(ikon, out var kind))
                w.IconCtrl.Kind = kind;

            if (string.IsNullOrEmpty(alan2Etiket))
            {
                w.Alan2Panel.Visibility = Visibility.Collapsed;
            }
            else
            {
                w.Alan2Etiket.Text = alan2Etiket;
            }
            // A required flag is dropped when field 2 is hidden, since it could never be filled.
            w._zorunluAlan2 = zorunluAlan2 && !string.IsNullOrEmpty(alan2Etiket);

            // Sahip pencere: o anki aktif pencere
            var ownerWindow = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
            // With no active window the dialog opens unowned at its default position.
            if (ownerWindow != null && ownerWindow != w)
            {
                w.Owner = ownerWindow;
                w.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            // Focus is requested before ShowDialog so typing starts in field 1.
            w.Alan1Box.Focus();
            // On cancel or a close without Kaydet, Onaylandi is false and both values stay null.
            bool onay = w.ShowDialog() == true;
            return new Sonuc
            {
                Onaylandi = onay,
                Deger1 = w.Deger1,
                Deger2 = w.Deger2
            };
        }

        private void Kaydet_Click(object sender, RoutedEventArgs e)
        {
            // Values are trimmed before the check and returned trimmed; an optional field 2 may
            // come back empty.
            string d1 = Alan1Box.Text?.Trim();
            if (string.IsNullOrWhiteSpace(d1))
            {
                BilgiMesajWindow.Goster("Eksik Bilgi", Alan1Etiket.Text + " boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            string d2 = Alan2Box.Text?.Trim();
            if (_zorunluAlan2 && string.IsNullOrWhiteSpace(d2))
            {
                BilgiMesajWindow.Goster("Eksik Bilgi", Alan2Etiket.Text + " boş olamaz.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            Deger1 = d1;
            Deger2 = d2;
            DialogResult = true;
            Close();
        }

        private void Vazgec_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>Goster'in dönüş değeri.</summary>
        public class Sonuc
        {
            public bool Onaylandi { get; set; }
            public string Deger1 { get; set; }
            public string Deger2 { get; set; }
        }
    }
}
