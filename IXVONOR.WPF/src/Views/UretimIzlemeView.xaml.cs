/*
 * Monitoring view whose only code-behind action closes the window that hosts it.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    public partial class UretimIzlemeView : UserControl
    {
        public UretimIzlemeView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when not inside a window.
            Window.GetWindow(this)?.Close();
        }
    }
}
