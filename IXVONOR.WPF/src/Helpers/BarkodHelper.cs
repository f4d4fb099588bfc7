using System.Collections.Generic;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Code 39 (Code 3/9) barkod görseli. Etiket numarası gibi metinler, başta ve sonda '*'
    /// ile, geniş/dar oranı 3 olan çubuklara çevrilir.
    /// </summary>
    public static class BarkodHelper
    {
        // Her karakter 9 öğedir (çubuk, boşluk, çubuk, ... çubuk); 1 geniş, 0 dar öğedir.
        private static readonly Dictionary<char, string> _desenler = new Dictionary<char, string>
        {
            { '0', "000110100" }, { '1', "100100001" }, { '2', "001100001" }, { '3', "101100000" },
            { '4', "000110001" }, { '5', "100110000" }, { '6', "001110000" }, { '7', "000100101" },
            { '8', "100100100" }, { '9', "001100100" }, { 'A', "100001001" }, { 'B', "001001001" },
            { 'C', "101001000" }, { 'D', "000011001" }, { 'E', "100011000" }, { 'F', "001011000" },
            { 'G', "000001101" }, { 'H', "100001100" }, { 'I', "001001100" }, { 'J', "000011100" },
            { 'K', "100000011" }, { 'L', "001000011" }, { 'M', "101000010" }, { 'N', "000010011" },
            { 'O', "100010010" }, { 'P', "001010010" }, { 'Q', "000000111" }, { 'R', "100000110" },
            { 'S', "001000110" }, { 'T', "000010110" }, { 'U', "110000001" }, { 'V', "011000001" },
            { 'W', "111000000" }, { 'X', "010010001" }, { 'Y', "110010000" }, { 'Z', "011010000" },
            { '-', "010000101" }, { '.', "110000100" }, { ' ', "011000100" }, { '$', "010101000" },
            { '/', "010100010" }, { '+', "010001010" }, { '%', "000101010" }, { '*', "010010100" },
        };

        private const int GenisOran = 3;
        private const int SessizBolge = 10; // her iki yanda dar modül sayısı

        /// <summary>
        /// Metnin Code 39 modül dizisi: '1' çubuk, '0' boşluk modülü; dar öğe 1, geniş öğe 3
        /// modüldür, karakterler arasında 1 modül boşluk vardır. Başa ve sona '*' eklenir;
        /// küçük harfler büyütülür, Code 39'da olmayan karakterler atlanır.
        /// </summary>
        public static string Code39Desen(string kod)
        {
            var sb = new StringBuilder();
            var metin = "*" + (kod ?? "").ToUpperInvariant().Replace("*", "") + "*";
            foreach (char c in metin)
            {
                if (!_desenler.TryGetValue(c, out var desen)) continue;
                if (sb.Length > 0) sb.Append('0');
                for (int i = 0; i < desen.Length; i++)
                    sb.Append(i % 2 == 0 ? '1' : '0', desen[i] == '1' ? GenisOran : 1);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Barkodu çizer. barHeight çubuk yüksekliği, moduleWidth dar çubuk genişliğidir
        /// (WPF birimi, 1/96 inç). Genişlik sessiz bölgeler dahil desene göre hesaplanır.
        /// </summary>
        public static FrameworkElement Code39(string kod, double barHeight = 44, double moduleWidth = 1.5)
        {
            string desen = Code39Desen(kod);
            var canvas = new Canvas
            {
                Width = (desen.Length + 2 * SessizBolge) * moduleWidth,
                Height = barHeight,
                Background = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                SnapsToDevicePixels = true
            };
            RenderOptions.SetEdgeMode(canvas, EdgeMode.Aliased);

            // Art arda gelen çubuk modülleri tek dikdörtgen olarak çizilir.
            int i = 0;
            while (i < desen.Length)
            {
                if (desen[i] != '1') { i++; continue; }
                int bas = i;
                while (i < desen.Length && desen[i] == '1') i++;
                var cubuk = new Rectangle
                {
                    Width = (i - bas) * moduleWidth,
                    Height = barHeight,
                    Fill = Brushes.Black
                };
                Canvas.SetLeft(cubuk, (SessizBolge + bas) * moduleWidth);
                Canvas.SetTop(cubuk, 0);
                canvas.Children.Add(cubuk);
            }
            return canvas;
        }
    }
}
