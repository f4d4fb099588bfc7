/*
 * Turns a string into a frozen QR-code bitmap and shows it as a square WPF Image scaled without
 * smoothing. Olustur generates a PNG through QRCoder and loads it, Gorsel sizes it, and
 * Keskinlestir sets the render options. Blank text or any generation failure gives null at both
 * levels.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QRCoder;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// QR kod üretimi (QRCoder ile PNG → WPF görseli).
    /// </summary>
    public static class QrKodHelper
    {
        /// <summary>
        /// Pixels per QR module in the generated PNG, so the source bitmap has 8 pixels for each
        /// module edge.
        /// </summary>
        private const int ModulPiksel = 8;

        public static ImageSource Olustur(string metin)
        {
            if (string.IsNullOrWhiteSpace(metin)) return null;

            try
            {
                // Uses error-correction level Q. Each generator, data, PNG and stream object is
                // disposed at the end of this block.
                using (var gen = new QRCodeGenerator())
                using (var data = gen.CreateQrCode(metin, QRCodeGenerator.ECCLevel.Q))
                using (var png = new PngByteQRCode(data))
                using (var ms = new MemoryStream(png.GetGraphic(ModulPiksel, true)))
                {
                    var bmp = new BitmapImage();
                    bmp.BeginInit();
                    // OnLoad reads the whole stream during EndInit, so the bitmap stays valid
                    // after the MemoryStream is disposed.
                    bmp.CacheOption = BitmapCacheOption.OnLoad;
                    bmp.StreamSource = ms;
                    bmp.EndInit();
                    // Freezing makes the bitmap read-only and usable from threads other than the
                    // one that created it.
                    bmp.Freeze();
                    return bmp;
                }
            }
            catch (Exception)
            {
                // Any failure during generation or decoding becomes null, so callers only have to
                // check for null.
                return null;
            }
        }

        public static Image Gorsel(string metin, double kenarDip)
        {
            var kaynak = Olustur(metin);
            if (kaynak == null) return null;

            var img = new Image
            {
                Source = kaynak,
                Width = kenarDip,
                Height = kenarDip,
                HorizontalAlignment = HorizontalAlignment.Center,
                Stretch = Stretch.Fill
            };
            Keskinlestir(img);
            return img;
        }

        // Büyütmede bulanıklaşmasın: en yakın komşu ölçekleme, kenar yumuşatma kapalı.
        public static void Keskinlestir(Image img)
        {
            if (img == null) return;
            RenderOptions.SetBitmapScalingMode(img, BitmapScalingMode.NearestNeighbor);
            RenderOptions.SetEdgeMode(img, EdgeMode.Aliased);
        }
    }
}
