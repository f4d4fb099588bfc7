using System.Windows;

namespace IXVONOR.WPF.Views
{
    public partial class MarketUretimWindow : Window
    {
        /// <summary>
        /// Window shell only; content and behaviour come from its markup.
        /// </summary>
        public MarketUretimWindow()
        {
            InitializeComponent();
        }
    }
}
