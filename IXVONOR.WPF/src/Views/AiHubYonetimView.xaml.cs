using System.Windows.Controls;

namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// AI Hub yönetimi: genel yapılandırma, modeller ve kullanıcı yetkileri (izinli tablolar).
    /// DataContext AiHubYonetimViewModel; veriyi MainWindowViewModel LoadAsync ile yükler.
    /// </summary>
    public partial class AiHubYonetimView : UserControl
    {
        public AiHubYonetimView()
        {
            InitializeComponent();
        }
    }
}
