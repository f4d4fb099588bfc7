/*
 * Window code-behind that only loads its XAML-defined content at construction.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class SerbestUretimWindow : Window
    {
        public SerbestUretimWindow()
        {
            InitializeComponent();
        }
    }
}
