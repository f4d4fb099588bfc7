// Stand-in for small types of the DevExpress WPF grid family that IXVONOR.WPF names:
// DevExpress.Xpf.Editors.Settings.TextEditSettings, DevExpress.XtraGrid.ColumnGroupInterval and
// DevExpress.Data.SummaryItemType. Only the members IXVONOR.WPF uses.
namespace DevExpress.Xpf.Editors.Settings
{
    /// <summary>Bir kolonun hücrelerinin gösterim biçimi (ör. "N2", "dd.MM.yyyy HH:mm").</summary>
    public class TextEditSettings
    {
        public string DisplayFormat { get; set; }
    }
}

namespace DevExpress.XtraGrid
{
    /// <summary>Kolona göre gruplamada değerlerin aralığı (Date: tarihin gün kısmı).</summary>
    public enum ColumnGroupInterval
    {
        Default,
        Date
    }
}

namespace DevExpress.Data
{
    /// <summary>Toplam satırındaki hesabın türü.</summary>
    public enum SummaryItemType
    {
        Sum,
        Count
    }
}
