/*
 * Shows a countdown window that closes itself after a given number of seconds, moving a progress
 * bar and the remaining-seconds text forward once per second from a dispatcher timer.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Giriş/ekran/rapor yüklemelerinde BeklemeAyarlari'ndaki süre (saniye) kadar gösterilen
    /// bekleme penceresi; süre dolunca kendini kapatır.
    /// </summary>
    public partial class YuklemeBeklemeWindow : Window
    {
        private readonly DispatcherTimer _zamanlayici;
        private readonly int _saniye;
        private int _gecen;

        public YuklemeBeklemeWindow(int saniye)
        {
            InitializeComponent();
            // Zero or negative input is raised to 1, so the window waits at least one tick before
            // closing itself.
            _saniye = Math.Max(1, saniye);
            Ilerleme.Maximum = _saniye;
            KalanText.Text = _saniye + " sn";
            _zamanlayici = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _zamanlayici.Tick += (s, e) =>
            {
                _gecen++;
                Ilerleme.Value = _gecen;
                KalanText.Text = (_saniye - _gecen) + " sn";
                if (_gecen >= _saniye) Close();
            };
            // The countdown starts on Loaded, not in the constructor, so it only runs once the
            // window is on screen.
            Loaded += (s, e) => _zamanlayici.Start();
            // Stopping the timer on Closed ends its ticks after the window goes, including when it
            // is closed before time runs out.
            Closed += (s, e) => _zamanlayici.Stop();
        }
    }
}
