/*
 * Window for adding a logistics company. It only loads its markup.
 */
using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class LojistikFirmaEkleWindow : Window
    {
        public LojistikFirmaEkleWindow()
        {
            InitializeComponent();
        }
    }
}
