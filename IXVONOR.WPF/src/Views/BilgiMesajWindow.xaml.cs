/*
 * Shows a modal message window whose header colour, button colour and icon depend on the chosen
 * BilgiTipi. The static Goster method builds the window, fills its title and text, applies the
 * style, attaches it to the active window if there is one, and blocks until Tamam_Click closes it.
 */
using System.Windows;
using System.Windows.Media;
using System.Linq;
using MaterialDesignThemes.Wpf;

namespace IXVONOR.WPF.Views;

public partial class BilgiMesajWindow : Window
{
    public enum BilgiTipi
    {
        Bilgi = 0,
        Basari = 1,
        Uyari = 2
    }

    public BilgiMesajWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Both colour and icon come from the same switch, so every type gets one matching pair,
    /// applied through a single shared brush.
    /// </summary>
    public static void Goster(string baslik, string mesaj, BilgiTipi tip = BilgiTipi.Bilgi)
    {
        var window = new BilgiMesajWindow();
        window.BaslikText.Text = baslik;
        window.MesajText.Text = mesaj;

        Color renkKodu;
        PackIconKind ikonKodu;

        switch (tip)
        {
            case BilgiTipi.Basari:
                renkKodu = (Color)ColorConverter.ConvertFromString("#2E7D32");
                ikonKodu = PackIconKind.CheckCircle;
                break;
            case BilgiTipi.Uyari:
                renkKodu = (Color)ColorConverter.ConvertFromString("#DC2626");
                ikonKodu = PackIconKind.Warning;
                break;
            // Bilgi and any undefined enum value cast to BilgiTipi both fall through to this
            // style.
            default:
                renkKodu = (Color)ColorConverter.ConvertFromString("#1976D2");
                ikonKodu = PackIconKind.InformationOutline;
                break;
        }

        var brush = new SolidColorBrush(renkKodu);
        window.HeaderBorder.Background = brush;
        window.TamamButton.Background = brush;
        window.TamamButton.BorderBrush = brush;
        window.IconCtrl.Kind = ikonKodu;

        // The new window is not shown yet, so it cannot be the active one. If no window is active
        // or Application.Current is null, the dialog opens without an owner at its default
        // position.
        var owner = System.Windows.Application.Current?.Windows.OfType<Window>().FirstOrDefault(x => x.IsActive);
        if (owner is not null && owner != window)
        {
            window.Owner = owner;
            window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }

        // ShowDialog blocks the caller until the window closes.
        window.ShowDialog();
    }

    private void Tamam_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
