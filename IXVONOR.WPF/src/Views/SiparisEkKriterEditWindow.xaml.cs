/*
 * Window code-behind whose only work is loading its XAML-defined content.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class SiparisEkKriterEditWindow : Window
    {
        public SiparisEkKriterEditWindow()
        {
            InitializeComponent();
        }
    }
}
