using System;

namespace IXVONOR.Core.Helpers
{
    public static class MetinYardimcisi
    {
        /// <summary>
        /// Girilen metni büyük harfe çevirir
        /// </summary>
        /// <param name="deger">Çevrilecek metin</param>
        /// <returns>Büyük harfe çevrilmiş metin</returns>
        public static string BuyukHarf(string deger)
        {
            // Null, empty and whitespace-only input comes back unchanged rather than as an empty
            // string, so callers must still handle null.
            if (string.IsNullOrWhiteSpace(deger))
            {
                return deger;
            }
            else
            {
                // Invariant casing keeps the result the same on any machine culture, so Turkish
                // dotted and dotless i are not mapped by locale rules.
                return deger.Trim().ToUpperInvariant();
            }
        }
    }
}
