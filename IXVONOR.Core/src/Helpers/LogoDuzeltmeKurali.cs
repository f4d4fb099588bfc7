/*
 * Filters a list of changed field names down to those in a fixed set.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// Değişen alanlardan yalnızca LOGO'ya aktarılanlar tekilleştirilerek döndürülür;
    /// bunların dışındaki alanlar listeye alınmaz.
    /// </summary>
    public static class LogoDuzeltmeKurali
    {
        /// <summary>
        /// Matching is exact and ordinal, so case, spacing and Turkish letters must equal these
        /// labels; "stok" or "Sele sayısı" would be dropped.
        /// </summary>
        private static readonly string[] Alanlar =
        {
            "Stok", "Birim", "Miktar", "Net", "Depo",
            "Tarih", "Belge No", "Müşteri", "Sele Sayısı"
        };

        /// <summary>
        /// Null input yields an empty list, and duplicates collapse to their first occurrence;
        /// ["Net", "Not", "Net"] gives ["Net"].
        /// </summary>
        public static List<string> LogoAlanlari(IEnumerable<string> degisenAlanlar)
        {
            return (degisenAlanlar ?? Enumerable.Empty<string>())
                .Where(a => Alanlar.Contains(a, System.StringComparer.Ordinal))
                .Distinct()
                .ToList();
        }
    }
}
