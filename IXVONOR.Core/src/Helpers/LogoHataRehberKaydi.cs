/*
 * Two display records for LOGO error guidance: one per failed queue entry, holding its diagnosis,
 * the responsible party and the resolution steps as text, and one per error category, holding a
 * count and sample labels. Every string defaults to empty and the step list to an empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// Bir hatanın düz metin olarak tutulan teşhis ve çözüm bilgileri.
    /// </summary>
    public class LogoHataRehberKaydi
    {
        public int KuyrukRef { get; set; }
        public long Etiket { get; set; }
        public string EvrakTipi { get; set; } = "";
        public string FisNo { get; set; } = "";
        public string Durum { get; set; } = "";
        public string SonDeneme { get; set; } = "";
        public string EtiketTarihi { get; set; } = "";
        public string StokKodu { get; set; } = "";
        public string StokAdi { get; set; } = "";
        public string Kategori { get; set; } = "";
        public string SorumluKodu { get; set; } = "";
        public string Sorumlu { get; set; } = "";
        public string Ozet { get; set; } = "";
        public string Neden { get; set; } = "";
        public List<string> Adimlar { get; set; } = new List<string>();
        /// <summary>
        /// Rebuilt from Adimlar on each read with numbering from 1, so ["a", "b"] gives ["1. a",
        /// "2. b"]; edits to the returned list are not kept.
        /// </summary>
        public List<string> AdimlarNumarali =>
            Adimlar.Select((a, i) => string.Format("{0}. {1}", i + 1, a)).ToList();
        public string Dogrulama { get; set; } = "";
        public string HamHata { get; set; } = "";
    }

    /// <summary>
    /// Groups errors by category for a summary row; OrnekEtiketler holds sample labels as one
    /// string.
    /// </summary>
    public class LogoHataKategoriOzeti
    {
        public int Adet { get; set; }
        public string Kategori { get; set; } = "";
        public string SorumluKodu { get; set; } = "";
        public string Sorumlu { get; set; } = "";
        public string OrnekEtiketler { get; set; } = "";
    }
}
