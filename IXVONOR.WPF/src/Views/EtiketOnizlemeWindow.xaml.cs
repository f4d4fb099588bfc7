using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.Views;

/// <summary>
/// Etiketlerin basılmadan önce nasıl çıkacağını gösteren önizleme penceresi.
/// Builder her seferinde taze bir elemana fabrika olarak çağrılır; pencerenin gösterdiği
/// eleman ile sonra basılan eleman birbirinden bağımsız nesnelerdir.
/// Kullanım: <see cref="Goster"/> önizlemeyi gösterir; pencere içinden
/// <see cref="EtiketYaziciOrtak.Yazdir"/> ile basılır.
/// </summary>
public partial class EtiketOnizlemeWindow : Window
{
    private readonly Func<Visual> _builder;
    private readonly string _isim;
    private readonly int _kopya;
    private bool _yazdirildi;

    private EtiketOnizlemeWindow(Func<Visual> builder, string baslik, string isim, int kopya = 1)
    {
        InitializeComponent();
        _builder = builder;
        _isim = isim;
        // The copy count is clamped to at least one, so zero or a negative number prints one copy.
        // For example, kopya = -3 gives 1.
        _kopya = Math.Max(1, kopya);
        if (!string.IsNullOrWhiteSpace(baslik))
            BaslikText.Text = "Önizleme · " + baslik + (_kopya > 1 ? $"  ({_kopya} nüsha basılır)" : "");
        // If the builder throws, the window still opens and shows the error text. A result that is
        // not a UIElement leaves the host empty.
        try
        {
            OnizlemeHost.Child = builder() as UIElement;
        }
        catch (Exception ex)
        {
            OnizlemeHost.Child = new System.Windows.Controls.TextBlock
            {
                Text = "Önizleme oluşturulamadı: " + ex.Message,
            };
        }
    }

    /// <summary>Önizlemeyi sahibinin (aktif pencere) üzerinde modal olarak gösterir.</summary>
    public static void Goster(Func<Visual> builder, string baslik, string yazdirmaIsmi = null, int kopya = 1)
    {
        var pencere = new EtiketOnizlemeWindow(builder, baslik, yazdirmaIsmi ?? "Etiket", kopya);
        // The active window becomes the owner so the dialog centres over it. With no active
        // window, the dialog opens unowned.
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        if (sahip != null && sahip != pencere)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        pencere.ShowDialog();
    }

    /// <summary>
    /// Önizlemeyi modal olarak gösterir; kullanıcı pencere içinden "YAZDIR" ile etiketi
    /// bastıysa true döner.
    /// </summary>
    public static bool GosterVeYazdirildiMi(Func<Visual> builder, string baslik, string yazdirmaIsmi = null, int kopya = 1)
    {
        var pencere = new EtiketOnizlemeWindow(builder, baslik, yazdirmaIsmi ?? "Etiket", kopya);
        var sahip = Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        if (sahip != null && sahip != pencere)
        {
            pencere.Owner = sahip;
            pencere.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        pencere.ShowDialog();
        // This is true only if Yazdir returned without throwing, so a failed print reports false.
        return pencere._yazdirildi;
    }

    private void Yazdir_Click(object sender, RoutedEventArgs e)
    {
        if (_yazdirildi) return; // çift tıklama koruması — yanlış çok sayıda nüsha basılmasın
        var btn = sender as System.Windows.Controls.Button;
        if (btn != null) btn.IsEnabled = false; // yazıcı sıraya alınırken tıklamaları kapat
        try
        {
            // The builder runs again for the print. If it throws, the catch below re-enables the
            // button so printing can be retried.
            EtiketYaziciOrtak.Yazdir(_builder(), _isim, _kopya);
            _yazdirildi = true;
        }
        catch (Exception ex)
        {
            if (btn != null) btn.IsEnabled = true;
            BilgiMesajWindow.Goster("Hata", "Yazdırma hatası: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
        }
    }

    private void Kapat_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape) Close();
    }
}
