using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Effects;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Üretim İş Emri Etiket Görüntüleme penceresi
    /// </summary>
    public partial class UretimEtiketiWindow : Window
    {
        /// <summary>
        /// Only builds the XAML; no view model is created or set here.
        /// </summary>
        public UretimEtiketiWindow()
        {
            InitializeComponent();
        }
    }
}
