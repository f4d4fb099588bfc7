using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class MarketUretimEtiketiWindow : Window
    {
        /// <summary>
        /// Window shell only; content and behaviour come from its markup.
        /// </summary>
        public MarketUretimEtiketiWindow()
        {
            InitializeComponent();
        }
    }
}
