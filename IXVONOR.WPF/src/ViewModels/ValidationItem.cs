/*
 * Holds one field in a confirmation list and derives its mark, its color string and its display
 * text from whether it is selected.
 */
namespace IXVONOR.WPF.ViewModels
{
    public class ValidationItem
    {
        public string AlanAdi { get; set; }
        public bool Secili { get; set; }
        public string SeciliDeger { get; set; }
        public string Gosterge { get { return Secili ? "✓" : "✗"; } }
        public string Renk { get { return Secili ? "#2E7D32" : "#DC2626"; } }
        public string Metin { get { return Secili ? AlanAdi + ": " + SeciliDeger : AlanAdi + " seçilmedi"; } }
    }
}
