/*
 * Maps a document type, or a theme key the caller chose, to one of a fixed list of report colour
 * themes. Each theme keeps three colours parsed from hex strings and hands them out as frozen
 * brushes. Getir tries the caller's key first and otherwise defers to VarsayilanTema, which looks
 * the type up in a private table and falls back to the first listed theme.
 */
using System.Collections.Generic;
using System.Windows.Media;

namespace IXVONOR.WPF.Helpers
{
    public static class RaporTemasi
    {
        public class Tema
        {
            public string Anahtar { get; set; }
            public string Ad { get; set; }
            public Color Vurgu { get; set; }
            public Color BaslikZemin { get; set; }
            public Color YumusakZemin { get; set; }

            /// <summary>
            /// Each access builds a new brush. Freezing makes it immutable, so WPF can share it
            /// across threads and skips change notification.
            /// </summary>
            public SolidColorBrush VurguFircasi => Donmus(Vurgu);
            public SolidColorBrush BaslikZeminFircasi => Donmus(BaslikZemin);
            public SolidColorBrush YumusakZeminFircasi => Donmus(YumusakZemin);

            private static SolidColorBrush Donmus(Color c)
            {
                var s = new SolidColorBrush(c);
                s.Freeze();
                return s;
            }
        }

        /// <summary>
        /// ColorConverter parses each hex string into a Color. A string it cannot parse throws
        /// while the static list is being initialized.
        /// </summary>
        private static Tema Yap(string anahtar, string ad, string vurgu, string baslik, string yumusak)
        {
            return new Tema
            {
                Anahtar = anahtar,
                Ad = ad,
                Vurgu = (Color)ColorConverter.ConvertFromString(vurgu),
                BaslikZemin = (Color)ColorConverter.ConvertFromString(baslik),
                YumusakZemin = (Color)ColorConverter.ConvertFromString(yumusak)
            };
        }

        /// <summary>
        /// Order matters here: index 0 is what VarsayilanTema returns for any type that is not
        /// mapped.
        /// </summary>
        public static readonly IList<Tema> Temalar = new List<Tema>
        {
            Yap("mavi", "Mavi (Genel)", "#2563EB", "#DBEAFE", "#EFF6FF"),
            Yap("yesil", "Yeşil (Üretim)", "#15803D", "#DCFCE7", "#F0FDF4"),
            Yap("mor", "Mor (Giriş)", "#7C3AED", "#EDE9FE", "#F5F3FF"),
            Yap("turuncu", "Turuncu (Sevk)", "#EA580C", "#FFEDD5", "#FFF7ED"),
            Yap("camgobegi", "Camgöbeği (Transfer)", "#0891B2", "#CFFAFE", "#ECFEFF"),
            Yap("kirmizi", "Kırmızı (Fire/İade)", "#DC2626", "#FEE2E2", "#FEF2F2"),
            Yap("gri", "Gri (Nötr)", "#475569", "#E2E8F0", "#F8FAFC")
        };

        /// <summary>
        /// Maps document type numbers to theme keys. Every key used here exists in Temalar, and
        /// types that are not listed fall through to the first theme.
        /// </summary>
        private static readonly Dictionary<int, string> _varsayilan = new Dictionary<int, string>
        {
            {2, "yesil"}, {20, "yesil"}, {15, "yesil"}, {14, "yesil"}, {17, "yesil"}, {13, "yesil"}, {19, "yesil"},
            {12, "mor"}, {25, "mor"}, {18, "mor"}, {28, "mor"}, {0, "mor"}, {5, "mor"},
            {21, "turuncu"}, {22, "turuncu"}, {23, "turuncu"}, {29, "turuncu"}, {11, "turuncu"}, {7, "turuncu"}, {6, "turuncu"},
            {1, "camgobegi"}, {26, "camgobegi"}, {27, "camgobegi"}, {9, "camgobegi"}, {10, "camgobegi"},
            {24, "kirmizi"}, {30, "kirmizi"}
        };

        /// <summary>
        /// Kullanıcının seçtiği tema varsa onu döndürür, yoksa evrak tipine göre varsayılanı.
        /// </summary>
        public static Tema Getir(int evrakTipi, string anahtar = null)
        {
            // Blank keys skip the search. A non-blank key is compared case-sensitively, and a key
            // that matches no theme also falls back to the document-type default.
            if (!string.IsNullOrWhiteSpace(anahtar))
                foreach (var t in Temalar)
                    if (t.Anahtar == anahtar) return t;

            return VarsayilanTema(evrakTipi);
        }

        public static Tema VarsayilanTema(int evrakTipi)
        {
            string a;
            // -1 never reaches the table, so it yields the first theme. For example, type 12 maps
            // to "mor" and returns that theme, while type 3 is not in the table and returns
            // Temalar[0].
            if (evrakTipi != -1 && _varsayilan.TryGetValue(evrakTipi, out a))
                foreach (var t in Temalar)
                    if (t.Anahtar == a) return t;

            return Temalar[0];
        }
    }
}
