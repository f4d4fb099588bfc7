using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVONOR.WPF.Helpers;
using MiniExcelLibs;
using UglyToad.PdfPig;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// RaporExporter'ın dosya yazan yarısı (ExcelKaydet / PdfKaydet); kaydetme diyaloğu WPF ister, o sınanmaz.
    /// </summary>
    [Collection("PdfYaziTipi")]
    public class RaporTests : IDisposable
    {
        private static readonly string[] Basliklar = { "Etiket No", "Stok Adı", "Net" };

        // İkinci satır kısa: eksik hücre boş yazılmalı.
        private static readonly List<object[]> Satirlar = new List<object[]>
        {
            new object[] { 1001L, "Domates", 12.5 },
            new object[] { 1002L, "Kırmızı Biber" }
        };

        private readonly string _klasor = Path.Combine(Path.GetTempPath(), "ixvonor_rapor_" + Guid.NewGuid().ToString("N"));

        public RaporTests() => Directory.CreateDirectory(_klasor);

        public void Dispose() => Directory.Delete(_klasor, true);

        [Fact]
        public void Excel_satirlari_basliklarin_altina_yazar_kisa_satiri_bos_doldurur()
        {
            var yol = Path.Combine(_klasor, "rapor.xlsx");

            RaporExporter.ExcelKaydet(yol, Basliklar, Satirlar);

            var okunan = MiniExcel.Query(yol, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(2, okunan.Count);
            Assert.Equal(1001d, Convert.ToDouble(okunan[0]["Etiket No"]));
            Assert.Equal("Domates", okunan[0]["Stok Adı"]);
            Assert.Equal(12.5d, Convert.ToDouble(okunan[0]["Net"]));
            Assert.Equal("Kırmızı Biber", okunan[1]["Stok Adı"]);
            Assert.Null(okunan[1]["Net"]);
        }

        [Fact]
        public void Pdf_baslik_ve_satirlari_yazar()
        {
            var yol = Path.Combine(_klasor, "rapor.pdf");
            var odunc = ArialOdunc();
            try
            {
                RaporExporter.PdfKaydet(yol, "STOK RAPORU", Basliklar, Satirlar, new[] { false, false, true });
            }
            finally
            {
                if (odunc != null) File.Delete(odunc);
            }

            string metin;
            using (var pdf = PdfDocument.Open(yol))
                metin = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            Assert.Contains("STOK RAPORU", metin);
            Assert.Contains("Toplam Kayıt: 2", metin);
            Assert.Contains("Domates", metin);
            Assert.Contains("Kırmızı", metin);
            Assert.Contains(12.5.ToString("N2"), metin);
        }

        /// <summary>
        /// PdfKaydet, sistem yazı tipi klasöründeki arial.ttf'i gömer. Onun bulunmadığı makinede (Mono/Linux)
        /// test süresince DejaVu Sans o adla oraya konur; döndürülen yol test sonunda silinir.
        /// </summary>
        private static string ArialOdunc()
        {
            var klasor = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var arial = Path.Combine(klasor, "arial.ttf");
            if (File.Exists(arial)) return null;
            Directory.CreateDirectory(klasor);
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", arial);
            return arial;
        }
    }
}
