/*
 * Hosts the log report content and closes whichever window contains it when its close button is
 * clicked.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class LogRaporuView : UserControl
    {
        public LogRaporuView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            window?.Close();
        }
    }
}
