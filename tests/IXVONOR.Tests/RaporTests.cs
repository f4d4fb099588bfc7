/*
 * Writes a two-row report, one row short, to Excel and PDF in a temporary folder for each test. It
 * then reads the files back with MiniExcel and PdfPig to check where each value landed. Other
 * tests check the RaporKolonSablonu column lists and titles, which LogDiff entries count as
 * changes, and the status texts of production and inventory rows. ArialOdunc supplies the font
 * file that the PDF export needs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.ViewModels;
using MiniExcelLibs;
using UglyToad.PdfPig;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// RaporExporter'ın dosya yazan yarısı (ExcelKaydet / PdfKaydet); kaydetme diyaloğu WPF ister, o sınanmaz.
    /// Ayrıca raporların WPF'siz kuralları: kolon şablonu, log farkı, satır durumları.
    /// </summary>
    [Collection("PdfYaziTipi")]
    public class RaporTests : IDisposable
    {
        /// <summary>
        /// The header texts become the keys that the Excel reader returns for each row.
        /// </summary>
        private static readonly string[] Basliklar = { "Etiket No", "Stok Adı", "Net" };

        // İkinci satır kısa: eksik hücre boş yazılmalı.
        private static readonly List<object[]> Satirlar = new List<object[]>
        {
            new object[] { 1001L, "Domates", 12.5 },
            new object[] { 1002L, "Kırmızı Biber" }
        };

        /// <summary>
        /// Each test instance gets its own GUID-named folder, and Dispose deletes it with every
        /// file inside.
        /// </summary>
        private readonly string _klasor = Path.Combine(Path.GetTempPath(), "ixvonor_rapor_" + Guid.NewGuid().ToString("N"));

        public RaporTests() => Directory.CreateDirectory(_klasor);

        public void Dispose() => Directory.Delete(_klasor, true);

        [Fact]
        public void Excel_satirlari_basliklarin_altina_yazar_kisa_satiri_bos_doldurur()
        {
            var yol = Path.Combine(_klasor, "rapor.xlsx");

            RaporExporter.ExcelKaydet(yol, Basliklar, Satirlar);

            // useHeaderRow makes the first row supply the dictionary keys, so two entries mean two
            // data rows under the header.
            var okunan = MiniExcel.Query(yol, useHeaderRow: true).Cast<IDictionary<string, object>>().ToList();
            Assert.Equal(2, okunan.Count);
            // The long 1001L comes back as a number, so it is compared as a double.
            Assert.Equal(1001d, Convert.ToDouble(okunan[0]["Etiket No"]));
            Assert.Equal("Domates", okunan[0]["Stok Adı"]);
            Assert.Equal(12.5d, Convert.ToDouble(okunan[0]["Net"]));
            Assert.Equal("Kırmızı Biber", okunan[1]["Stok Adı"]);
            // The missing third cell of the short row reads back as null, that is, an empty cell.
            Assert.Null(okunan[1]["Net"]);
        }

        [Fact]
        public void Pdf_baslik_ve_satirlari_yazar()
        {
            var yol = Path.Combine(_klasor, "rapor.pdf");
            // odunc is null when arial.ttf already existed, so only a file copied by this test is
            // deleted.
            var odunc = ArialOdunc();
            try
            {
                // Only the Net column gets true in the last array; the text check below expects
                // 12.5 in N2 form for the current culture.
                RaporExporter.PdfKaydet(yol, "STOK RAPORU", Basliklar, Satirlar, new[] { false, false, true });
            }
            finally
            {
                if (odunc != null) File.Delete(odunc);
            }

            string metin;
            // Words from every page are joined with spaces, so phrases such as STOK RAPORU can
            // still be found in the text.
            using (var pdf = PdfDocument.Open(yol))
                metin = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
            Assert.Contains("STOK RAPORU", metin);
            // The footer counts the rows, 2 here, including the short one.
            Assert.Contains("Toplam Kayıt: 2", metin);
            Assert.Contains("Domates", metin);
            Assert.Contains("Kırmızı", metin);
            Assert.Contains(12.5.ToString("N2"), metin);
        }

        [Fact]
        public void Kolon_sablonu_cekirdegi_once_koyar_sablonu_olmayan_tip_genel_kumeyi_alir()
        {
            var cekirdek = new[] { "EtiketNumarasi", "Tarih", "StokKodu", "StokAdi", "Miktar", "BirimKodu", "NetAgirlik", "BrutAgirlik" };

            // Type 2 gets the eight core columns and then twelve more, starting with Dara, for 20
            // in all.
            var uretim = RaporKolonSablonu.GorunurKolonlar(2);
            Assert.Equal(cekirdek, uretim.Take(8));
            Assert.Equal(20, uretim.Count);
            Assert.Equal("Dara", uretim[8]);

            // TumuEvrakTipi puts EvrakTipiAdi right after the core columns.
            Assert.Equal("EvrakTipiAdi", RaporKolonSablonu.GorunurKolonlar(RaporKolonSablonu.TumuEvrakTipi)[8]);
            // A type with no template, such as 99, gets the core plus a general set of six.
            Assert.Equal(new[] { "MusteriUnvan", "DepoAdi", "Parti", "Kalite", "BelgeNo", "Sezon" },
                RaporKolonSablonu.GorunurKolonlar(99).Skip(8));

            Assert.Equal("Net Ağırlık", RaporKolonSablonu.Baslik("NetAgirlik"));
            // A name with no known title is returned unchanged.
            Assert.Equal("EvrakTipi", RaporKolonSablonu.Baslik("EvrakTipi"));
        }

        [Fact]
        public void Log_farki_yalniz_bicimi_degisen_alani_yazar()
        {
            var fark = new LogDiff();
            // null and an empty string count as equal, as do 1.5 and 1.50, so neither entry is
            // kept.
            fark.Ekle("Aciklama", null, "");
            fark.Ekle("NetAgirlik", 1.5, 1.50);
            // Dördüncü ondalıktan ötesi ve aynı dakika içindeki saniye fark sayılmaz.
            fark.Ekle("Miktar", 10.00001, 10.0);
            // These two times are 30 seconds apart within the same minute, so they are not a
            // change.
            fark.Ekle("Tarih", new DateTime(2025, 3, 5, 14, 20, 0), new DateTime(2025, 3, 5, 14, 20, 30));
            Assert.False(fark.VarMi);

            // The same field can be added again; only real changes are kept, in the order added,
            // with numbers written as 1.5 and 2.25 and booleans as Evet or Hayır.
            fark.Ekle("NetAgirlik", 1.5, 2.25);
            fark.Ekle("Kilitli", false, true);
            Assert.Collection(fark.Liste,
                d => Assert.Equal(("NetAgirlik", "1.5", "2.25"), (d.Alan, d.Eski, d.Yeni)),
                d => Assert.Equal(("Kilitli", "Hayır", "Evet"), (d.Alan, d.Eski, d.Yeni)));
        }

        [Fact]
        public void Rapor_satir_durumlari_uretim_ve_cikisa_gore_belirlenir()
        {
            var asan = new GunlukUretimSatiri { Planlanan = 100, Uretilen = 120 };
            // Over-production clamps Kalan at 0, while Yuzde goes above 100: 120 / 100 gives 120.
            Assert.Equal(0, asan.Kalan);
            Assert.Equal(120, asan.Yuzde, 6);
            Assert.Equal("Tamamlandı", asan.Durum);
            var devam = new GunlukUretimSatiri { Planlanan = 100, Uretilen = 40 };
            Assert.Equal(60, devam.Kalan);
            Assert.Equal("Devam Ediyor", devam.Durum);
            Assert.Equal("Başlanmadı", new GunlukUretimSatiri { Planlanan = 5 }.Durum);
            // With Planlanan at 0, Yuzde is 0 instead of a division by zero.
            Assert.Equal(0, new GunlukUretimSatiri().Yuzde);

            // Envanter: çıkış varsa dökülmüş olsa da "Ham Çıkış Yapıldı"; filtre bu metinlerle eşleşir.
            Assert.Equal("Ham Çıkış Yapıldı", new HammaddeEnvanterSatiri { CikisAdet = 1 }.Durum);
            // A row with no exit that has not been poured gives Döküm Bekliyor.
            Assert.Equal("Döküm Bekliyor", new HammaddeEnvanterSatiri().Durum);
            Assert.Equal("Dökülmüş", new HammaddeEnvanterSatiri { Dokuldu = true }.Durum);
        }

        /// <summary>
        /// PdfKaydet, sistem yazı tipi klasöründeki arial.ttf'i gömer. Onun bulunmadığı makinede (Mono/Linux)
        /// test süresince DejaVu Sans o adla oraya konur; döndürülen yol test sonunda silinir. SiparisVeSevkTests de
        /// kullanır; ikisi aynı koleksiyondadır, birbirinin dosyasını silmesinler diye.
        /// </summary>
        internal static string ArialOdunc()
        {
            var klasor = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
            var arial = Path.Combine(klasor, "arial.ttf");
            // Returning null tells the caller that there is nothing to delete afterwards.
            if (File.Exists(arial)) return null;
            // The font folder is created in case it is missing, before the copy.
            Directory.CreateDirectory(klasor);
            // File.Copy throws if the DejaVu file is absent, and that fails the calling test.
            File.Copy("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", arial);
            return arial;
        }
    }
}
