/*
 * Monitoring window that starts its view model when activated, stops it when deactivated or
 * closed, and closes on Escape.
 */
using System.Windows;
using System.Windows.Input;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Üretim İzleme penceresi.
    /// Pencere etkinken izleme çalışır; pasifleşince veya kapanınca durur.
    /// </summary>
    public partial class UretimIzlemeWindow : Window
    {
        public UretimIzlemeWindow()
        {
            InitializeComponent();
            // Focus switching pauses and resumes monitoring, so it restarts on each activation.
            Activated += (s, e) => (DataContext as UretimIzlemeViewModel)?.Baslat();
            Deactivated += (s, e) => (DataContext as UretimIzlemeViewModel)?.Durdur();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
                Close();
        }

        /// <summary>
        /// Durdur is also called on close so monitoring stops whatever activation events came
        /// before.
        /// </summary>
        protected override void OnClosed(System.EventArgs e)
        {
            (DataContext as UretimIzlemeViewModel)?.Durdur();
            base.OnClosed(e);
        }
    }
}
