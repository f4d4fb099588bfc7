/*
 * Window that shows the log report and closes itself when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;

namespace IXVONOR.WPF.Views
{
    public partial class LogRaporuWindow : Window
    {
        public LogRaporuWindow()
        {
            InitializeComponent();
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // Other keys pass through without being marked handled.
            if (e.Key == Key.Escape)
            {
                Close();
            }
        }
    }
}
