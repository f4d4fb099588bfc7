/*
 * Code-behind for a window that only builds its XAML-defined content.
 */
using IXVONOR.WPF.ViewModels;
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class PlakaEkleWindow : Window
    {
        public PlakaEkleWindow() { InitializeComponent(); }
    }
}
