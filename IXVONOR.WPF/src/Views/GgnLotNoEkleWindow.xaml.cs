/*
 * Window code-behind that only loads its XAML layout and has no event handlers or state of its
 * own.
 */
using System.Windows;
using System.Windows.Controls;
using IXVONOR.Services;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.ViewModels;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// GGN/Lot No ekleme penceresi
    /// </summary>
    public partial class GgnLotNoEkleWindow : Window
    {
        public GgnLotNoEkleWindow()
        {
            InitializeComponent();
        }
    }
}
