/*
 * Page code-behind that only loads its XAML; no behaviour is defined here.
 */
using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Hammadde Girişi sayfası.
    /// </summary>
    public partial class HammaddeGirisView : UserControl
    {
        public HammaddeGirisView()
        {
            InitializeComponent();
        }
    }
}
