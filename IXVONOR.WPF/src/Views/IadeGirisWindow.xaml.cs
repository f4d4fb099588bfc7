/*
 * The window closes when Escape reaches Window_KeyDown; everything else about it comes from its
 * XAML via InitializeComponent.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    /// <summary>İade girişi penceresi — Esc ile kapanır.</summary>
    public partial class IadeGirisWindow : Window
    {
        public IadeGirisWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == Key.Escape) Close();
        }
    }
}
