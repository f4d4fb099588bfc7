/*
 * View with a close handler that shuts whichever window currently contains this control.
 */
using System.Windows;
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    public partial class SevkiyatHazirOnayiView : UserControl
    {
        public SevkiyatHazirOnayiView()
        {
            InitializeComponent();
        }

        private void Kapat_Click(object sender, RoutedEventArgs e)
        {
            // The null-conditional call makes the click do nothing when the view is not hosted in
            // a window.
            System.Windows.Window.GetWindow(this)?.Close();
        }
    }
}
