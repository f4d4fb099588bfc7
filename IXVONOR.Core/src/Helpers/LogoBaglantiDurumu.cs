/*
 * Holds a summary of LOGO connection errors: a count, the last time and message as text, a
 * resolved flag, and a summary, cause and steps for display. Strings default to empty and the step
 * list to an empty list, so readers need no null checks.
 */
using System.Collections.Generic;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// LOGO bağlantı hatalarının son 24 saatlik özeti.
    /// </summary>
    public class LogoBaglantiDurumu
    {
        public int Adet24Saat { get; set; }
        public string SonZaman { get; set; } = "";
        public string SonMesaj { get; set; } = "";
        public bool Cozuldu { get; set; }
        public string Ozet { get; set; } = "";
        public string Neden { get; set; } = "";
        public List<string> Adimlar { get; set; } = new List<string>();
    }
}
