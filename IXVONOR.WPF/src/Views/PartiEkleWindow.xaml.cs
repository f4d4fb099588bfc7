/*
 * Window that only loads its XAML layout and has no logic of its own.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// PartiEkleWindow.xaml etkileşim mantığı
    /// </summary>
    public partial class PartiEkleWindow : Window
    {
        public PartiEkleWindow()
        {
            InitializeComponent();
        }
    }
}
