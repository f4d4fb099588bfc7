/*
 * Decides how a GGN selection should change when the producer code changes, and reorders a list so
 * that producer's GGNs come first. Both public methods match entries by reading each item's
 * customer code through the caller's delegate and comparing it with the producer code, after
 * trimming, using case-insensitive ordinal comparison. A blank or whitespace-only code is treated
 * as null, so it never matches a real producer code. Karar only reads its input sequence and
 * reports the outcome through the returned enum and two out parameters, while
 * UreticininGgnleriniOneAl moves items inside the given collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// Üreticiyle tek bir GGN kayıtlıysa otomatik seçilir;
    /// birden çoksa ve seçili GGN onlardan biri değilse seçim düşürülür ve kullanıcının elle seçmesi beklenir;
    /// hiç yoksa ve seçili GGN başka bir üreticininse seçim temizlenir.
    /// </summary>
    public static class GgnSecimKurali
    {
        public static GgnSecimSonucu Karar<T>(IEnumerable<T> tumGgnler, System.Func<T, string> musteriKodu,
            string ureticiKodu, T mevcut, out T secilecek, out List<T> ureticininGgnleri) where T : class
        {
            // Both out values are set before any early return, so callers always get the current
            // selection back and a non-null, possibly empty list.
            secilecek = mevcut;
            ureticininGgnleri = new List<T>();
            string kod = Normalize(ureticiKodu);
            // A blank producer code or a null source leaves the selection untouched.
            if (kod == null || tumGgnler == null) return GgnSecimSonucu.Degismedi;

            ureticininGgnleri = tumGgnler
                .Where(g => g != null && Esit(musteriKodu(g), kod))
                .ToList();

            if (ureticininGgnleri.Count == 1)
            {
                secilecek = ureticininGgnleri[0];
                // The != here compares references, because T is constrained to class; if the
                // single match is already the selected item, the result is Degismedi.
                return mevcut != secilecek ? GgnSecimSonucu.TekGgnSecildi : GgnSecimSonucu.Degismedi;
            }

            if (ureticininGgnleri.Count > 1)
            {
                // Contains uses the default equality comparer, so an overridden Equals decides
                // membership here, unlike the reference check above; a selected item among several
                // matches is kept.
                if (mevcut != null && ureticininGgnleri.Contains(mevcut)) return GgnSecimSonucu.Degismedi;
                secilecek = null;
                return GgnSecimSonucu.CokluGgnSecimBekleniyor;
            }

            // This is reached only when nothing matched the producer. Example: producer "A01" and
            // current code "B02" clear the selection; a current item with a blank code is kept.
            string mevcutKod = mevcut == null ? null : Normalize(musteriKodu(mevcut));
            if (mevcutKod != null && !Esit(mevcutKod, kod))
            {
                secilecek = null;
                return GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi;
            }

            return GgnSecimSonucu.Degismedi;
        }

        /// <summary>
        /// Üreticinin GGN'leri, sıra anahtarına göre sıralanıp listenin başına taşınır;
        /// geri kalanlar arkaya düşer.
        /// </summary>
        public static void UreticininGgnleriniOneAl<T>(ObservableCollection<T> liste,
            System.Func<T, string> musteriKodu, System.Func<T, string> siraAnahtari, string ureticiKodu) where T : class
        {
            string kod = Normalize(ureticiKodu);
            if (liste == null || kod == null) return;

            // A null sort key sorts as an empty string, so it comes first; OrderBy is stable, so
            // equal keys keep their list order.
            var oneAlinacaklar = liste
                .Where(g => g != null && Esit(musteriKodu(g), kod))
                .OrderBy(g => siraAnahtari(g) ?? "", System.StringComparer.OrdinalIgnoreCase)
                .ToList();

            // Each match is moved to the slot matching its sorted position, and non-matching items
            // keep their relative order. Example: [X, A2, Y, A1] gives A1 moved to 0, making [A1,
            // X, A2, Y], then A2 moved to 1, making [A1, A2, X, Y].
            for (int hedef = 0; hedef < oneAlinacaklar.Count; hedef++)
            {
                int mevcutIndex = liste.IndexOf(oneAlinacaklar[hedef]);
                // Items already in place are skipped, so they raise no move notification.
                if (mevcutIndex != hedef)
                {
                    liste.Move(mevcutIndex, hedef);
                }
            }
        }

        private static bool Esit(string a, string b) =>
            string.Equals(Normalize(a), Normalize(b), System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Trimming first means " A01 " and "a01" compare equal in Esit, while "" and "  " both
        /// become null.
        /// </summary>
        private static string Normalize(string s)
        {
            s = s?.Trim();
            return string.IsNullOrEmpty(s) ? null : s;
        }
    }
}
