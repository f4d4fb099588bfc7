/*
 * Window with no logic beyond loading its XAML content.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class HammaddeGirisEtiketiWindow : Window
    {
        public HammaddeGirisEtiketiWindow()
        {
            InitializeComponent();
        }
    }
}
