namespace IXVONOR.WPF.Views
{
    /// <summary>
    /// Adres ekleme/düzenleme penceresi; KAYDET/İPTAL davranışı BaseEditDialog'dan gelir.
    /// </summary>
    public partial class AdresEditView : BaseEditDialog
    {
        public AdresEditView()
        {
            InitializeComponent();
        }
    }
}
