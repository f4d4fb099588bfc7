/*
 * Prints a WPF element as a label on the default printer. The public entry first works out a
 * positive size in DIPs, from the explicit Width/Height, then ActualWidth/ActualHeight, then a
 * free measure. It then lays the element out at that size. The GDI path renders it once to a
 * bitmap, then scales and centres that bitmap on the page. If that path returns false or throws,
 * the WPF path prints the element with a PrintTicket whose media size is the closest printer
 * medium within 12 mm, or else the label's own size.
 */
using System;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Etiket yazdırma ortak çekirdeği.
    /// Önce WPF görseli bitmap'e çizilip System.Drawing.Printing.PrintDocument ile varsayılan
    /// yazıcıya basılır; bu yol başarısız olursa WPF PrintDialog ile yazdırılır.
    /// </summary>
    public static class EtiketYaziciOrtak
    {
        /// <summary>
        /// Converts millimetres to DIPs (1/96 inch); 12 mm gives 12 * 96 / 25.4 ≈ 45.35 DIP, the
        /// media tolerance used below.
        /// </summary>
        private static double Mm(double mm) { return mm * 96.0 / 25.4; }

        /// <summary>Görseli istenen kopya sayısı kadar (en az bir kez) yazdırır; tüm kopyalar başarılıysa true.</summary>
        public static bool Yazdir(Visual visual, string isim, int kopya)
        {
            bool ok = true;
            // Zero or negative counts still print once. &= keeps the loop going after a failure,
            // so every copy is attempted, and the result is false if any copy failed.
            for (int i = 0; i < Math.Max(1, kopya); i++) ok &= Yazdir(visual, isim);
            return ok;
        }

        /// <summary>Görseli ölçüp yerleştirir; önce GDI (PrintDocument) yolunu, o başarısız olursa
        /// WPF PrintDialog yolunu dener.</summary>
        public static bool Yazdir(Visual visual, string isim)
        {
            FrameworkElement fe = visual as FrameworkElement;
            if (fe == null) return false;
            // NaN (Auto) or a non-positive Width falls back to ActualWidth, which stays 0 for an
            // element that was never laid out.
            double wDip = !double.IsNaN(fe.Width) && fe.Width > 0 ? fe.Width : fe.ActualWidth;
            double hDip = !double.IsNaN(fe.Height) && fe.Height > 0 ? fe.Height : fe.ActualHeight;
            try
            {
                // Measuring with infinite space yields the element's natural size when neither
                // source gave a positive value.
                if (wDip <= 0 || hDip <= 0)
                {
                    fe.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));
                    wDip = fe.DesiredSize.Width;
                    hDip = fe.DesiredSize.Height;
                }
                // An element that is not in a window has no layout until Measure/Arrange run, and
                // an element without layout would render empty. Layout exceptions are swallowed
                // here, and the size check below decides the outcome.
                fe.Measure(new System.Windows.Size(wDip, hDip));
                fe.Arrange(new Rect(0, 0, wDip, hDip));
                fe.UpdateLayout();
            }
            catch (Exception) { }
            // A zero size can be neither rendered nor scaled, so neither print path is tried.
            if (wDip <= 0 || hDip <= 0) return false;

            try { if (GdiBas(fe, wDip, hDip)) return true; } catch (Exception) { /* aşağıda diyaloğa düş */ }
            return WpfBas(fe, wDip, hDip, isim);
        }

        /// <summary>Görseli RenderTargetBitmap ile bitmap'e çizip PrintDocument ile yazar.</summary>
        private static bool GdiBas(FrameworkElement fe, double wDip, double hDip)
        {
            using (PrintDocument pd = new PrintDocument())
            {
                // With no usable default printer, false sends the caller to the PrintDialog path.
                if (!pd.PrinterSettings.IsValid) return false;
                // Yazdırma ilerleme penceresi gösterilmez.
                pd.PrintController = new StandardPrintController();
                pd.OriginAtMargins = false;
                pd.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
                // The handler fills this once and reuses it for any further page, and the finally
                // below disposes it after printing.
                Bitmap bmp = null;
                pd.PrintPage += (s, e) =>
                {
                    // PageBounds is in hundredths of an inch, and DIP * 100 / 96 converts the
                    // label into the same units. Example: 340x454 DIP becomes 354x473. On a
                    // 400x600 page the scale is min(1.13, 1.27) = 1.13, which gives 400x534 with y
                    // offset 33. The scale can exceed 1 and enlarge the label.
                    Rectangle pb = e.PageBounds;
                    double scale = Math.Min(pb.Width / (wDip * 100.0 / 96.0),
                                            pb.Height / (hDip * 100.0 / 96.0));
                    int wPx = (int)Math.Round(wDip * 100.0 / 96.0 * scale);
                    int hPx = (int)Math.Round(hDip * 100.0 / 96.0 * scale);
                    int x = pb.X + (pb.Width - wPx) / 2, y = pb.Y + (pb.Height - hPx) / 2;
                    // Used when the printer resolution cannot be read.
                    double dpi = 300;
                    try
                    {
                        // Yazıcıdaki hedef piksel genişliğine yakın render çözünürlüğü
                        double hedefPiksel = wPx / 100.0 * e.Graphics.DpiX;
                        if (hedefPiksel > 0) {
                            // wPx / 100 * DpiX is the printer pixels across the image, and scaling
                            // by 96 / wDip turns that into a render dpi. Example: 400 at 203 dpi
                            // gives 812 px, and for 340 DIP that is about 229 dpi. The result is
                            // clamped to 150–600.
                            dpi = Math.Max(150, Math.Min(600, hedefPiksel * 96.0 / wDip));
                        }
                    }
                    catch (Exception) { }
                    // The render dpi comes from the first page that reaches this point.
                    if (bmp == null) bmp = GorseliBitmapaAl(fe, wDip, hDip, dpi);
                    // If rendering failed, the page is left without the image.
                    if (bmp == null) return;
                    // Nearest-neighbour sampling keeps bar and text edges hard instead of blending
                    // neighbouring pixels while scaling.
                    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
                    e.Graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
                    e.Graphics.DrawImage(bmp, new Rectangle(x, y, wPx, hPx));
                };
                // Exceptions from Print pass out of this method to the caller's catch, which then
                // tries the WPF path.
                try { pd.Print(); return true; }
                finally { if (bmp != null) bmp.Dispose(); }
            }
        }

        /// <summary>
        /// Pixel size is DIP * dpi / 96, rounded up; 340 DIP at 229 dpi gives 812 px. Returns null
        /// on any failure.
        /// </summary>
        private static System.Drawing.Bitmap GorseliBitmapaAl(FrameworkElement fe, double wDip, double hDip, double dpi)
        {
            try
            {
                RenderTargetBitmap rtb = new RenderTargetBitmap(
                    (int)Math.Ceiling(wDip * dpi / 96.0), (int)Math.Ceiling(hDip * dpi / 96.0),
                    dpi, dpi, PixelFormats.Pbgra32);
                rtb.Render(fe);
                PngBitmapEncoder png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                using (MemoryStream ms = new MemoryStream())
                {
                    png.Save(ms); ms.Position = 0;
                    // GDI+ bitmaps loaded from a stream need that stream alive, so the copy
                    // detaches the result from the MemoryStream disposed here.
                    using (Bitmap tmp = new Bitmap(ms)) return new Bitmap(tmp);
                }
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// WPF PrintDialog ile yazdırır. Yazıcının medyaları arasında etikete en yakın boyut
        /// bulunursa o, bulunamazsa etiketin kendi boyutu PrintTicket'a yazılır.
        /// </summary>
        private static bool WpfBas(FrameworkElement fe, double wDip, double hDip, string isim)
        {
            try
            {
                // The dialog is never shown; its PrintQueue and PrintTicket are used to print
                // directly.
                PrintDialog pd = new PrintDialog();
                try
                {
                    // Diyaloğun mevcut ticket'ı temel alınarak yalnız PageMediaSize değiştirilir.
                    PrintQueue q = pd.PrintQueue;
                    PrintTicket t = pd.PrintTicket ?? new PrintTicket();
                    // PageMediaSize takes 1/96-inch units, so the DIP size can be passed as is.
                    t.PageMediaSize = EnYakinYaziciMedyasi(q, wDip, hDip)
                        ?? new PageMediaSize(wDip, hDip);
                    // Driver kendi validasyonundan geçirsin (desteklenmeyen alanı düzeltir).
                    if (q != null)
                    {
                        // Merging onto the queue's default ticket lets the driver replace values
                        // it does not support.
                        var validated = q.MergeAndValidatePrintTicket(q.DefaultPrintTicket, t);
                        pd.PrintTicket = validated.ValidatedPrintTicket;
                    }
                    else pd.PrintTicket = t;
                }
                catch (Exception) { /* ticket ayarı başarısız olursa driver varsayılanıyla devam */ }
                pd.PrintVisual(fe, isim); return true;
            }
            catch (Exception ex)
            {
                // A failure of the message window itself is ignored, so false is still returned.
                try { IXVONOR.WPF.Views.BilgiMesajWindow.Goster("Yazıcı Hatası", "Yazdırma hatası:\n\n" + ex.Message,
                            IXVONOR.WPF.Views.BilgiMesajWindow.BilgiTipi.Uyari); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Yazıcının desteklediği medyalar arasında hedef boyuta en yakın olanı bulur
        /// (genişlik ve yükseklik farklarının toplamı en fazla 12 mm). Bulunamazsa null.
        /// </summary>
        private static PageMediaSize EnYakinYaziciMedyasi(PrintQueue queue, double wDip, double hDip)
        {
            // Without a queue the caller falls back to the label's own size.
            if (queue == null) return null;
            try
            {
                var caps = queue.GetPrintCapabilities();
                // Sizes lacking a positive width or height are dropped, since the distance needs
                // both.
                var list = caps?.PageMediaSizeCapability
                    ?.Where(s => s.Width.HasValue && s.Height.HasValue && s.Width.Value > 0 && s.Height.Value > 0)
                    .ToList();
                if (list == null || list.Count == 0) return null;
                // Yatay/dikey takası da hesaba katılır.
                double V(PageMediaSize s) =>
                    Math.Min(Math.Abs(s.Width.Value - wDip) + Math.Abs(s.Height.Value - hDip),
                             Math.Abs(s.Width.Value - hDip) + Math.Abs(s.Height.Value - wDip));
                // OrderBy is stable, so on equal distances the medium listed first wins.
                var en = list.OrderBy(V).First();
                // Example: for a 340x454 DIP label, a 384x576 medium scores min(44 + 122, 70 +
                // 236) = 166 > 45.35, so null is returned; a 340x453 medium scores 1 and is
                // chosen.
                return V(en) <= Mm(12) ? en : null;
            }
            catch (Exception) { return null; }
        }

    }
}
