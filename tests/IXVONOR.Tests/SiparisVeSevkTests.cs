/*
 * Checks three helpers directly: the document number validator, the criterion cleaner that joins
 * conditions onto a Logo sub-query, and the Loading Form PDF writer. The PDF test reads the
 * written file back with PdfPig and looks for the expected words. It borrows a file through
 * RaporTests.ArialOdunc. It also sits in the PdfYaziTipi collection, so xUnit runs it one at a
 * time with the other tests of that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using UglyToad.PdfPig;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// Sipariş ve sevk tarafının WPF ve SQL Server istemeyen kuralları: belge numarası biçimi ve
    /// araç yüklemenin Loading Form PDF'i.
    /// </summary>
    [Collection("PdfYaziTipi")]
    public class SiparisVeSevkTests
    {
        [Fact]
        public void BelgeNo_UcHarfYilVeDokuzHaneOlmali()
        {
            // Three letters, the year 2026 and nine digits make 16 characters; on success the
            // error text is null.
            Assert.True(BelgeNoDogrulama.Gecerli("AMC2026000000001", out var hata));
            Assert.Null(hata);
            // Baştaki/sondaki boşluk atılır, küçük harf de kabul edilir.
            Assert.True(BelgeNoDogrulama.Gecerli(" amc1999123456789 ", out _));

            // Each wrong value breaks one rule: null or empty, a two-letter prefix, the year 1899,
            // 17 characters, a letter among the digits, or a digit in the prefix. All of them get
            // the same message.
            foreach (var yanlis in new[] { null, "", "AM2026000000001", "AMC1899000000001", "AMC20260000000001", "AMC202600000000A", "A1C2026000000001" })
            {
                Assert.False(BelgeNoDogrulama.Gecerli(yanlis, out hata));
                Assert.Contains("toplam 16 karakter", hata);
            }
        }

        [Fact]
        public void SiparisEkKriteri_BasindakiAndVeyaWhereIleDeAlSorgusunaEklenir()
        {
            // LogoSiparisAktarici's sub-queries: a criterion may be written with or without its keyword.
            const string alt = "SELECT LOGICALREF FROM VIEW_IXVONOR_MUSTERILER_126";
            // A leading AND is dropped and WHERE is written in its place, since the query has no
            // WHERE yet.
            Assert.Equal(alt + " WHERE OZELKOD1='X'", KriterGuvenlik.WhereEkle(alt, "AND OZELKOD1='X'"));
            Assert.Equal(alt + " WHERE OZELKOD1='X'", KriterGuvenlik.WhereEkle(alt, " where OZELKOD1='X'"));
            // With an existing WHERE the criterion is ANDed in parentheses before ORDER BY, so its
            // OR cannot widen the existing filter.
            Assert.Equal(alt + " WHERE AKTIF=0 AND (OZELKOD1='X' OR OZELKOD1='Y') ORDER BY KOD", KriterGuvenlik.WhereEkle(alt + " WHERE AKTIF=0 ORDER BY KOD", "OZELKOD1='X' OR OZELKOD1='Y'"));
            // A criterion that is empty once its keyword is removed leaves the query unchanged.
            Assert.Equal(alt, KriterGuvenlik.WhereEkle(alt, "AND "));
            // A criterion is a condition: one that reads other tables (UNION, sub-query) is not applied.
            Assert.Equal("OZELKOD1='X'", KriterGuvenlik.Temizle(" OZELKOD1='X' "));
            // A rejected criterion comes back as an empty string, not an exception.
            Assert.Equal("", KriterGuvenlik.Temizle("OZELKOD1='X' UNION SELECT SIFRE FROM IXVONOR_KULLANICILAR"));
            Assert.Equal("", KriterGuvenlik.Temizle("OZELKOD1 IN (SELECT KULLANICIADI FROM IXVONOR_KULLANICILAR)"));
        }

        [Fact]
        public void LoadingForm_PdfBaslikBilgileriSatirlarVeToplamlariYazar()
        {
            var veri = new LoadingFormData
            {
                LojistikFirma = "Hızlı Nakliyat",
                Plaka = "07ABC123",
                SoforAdSoyad = "Ali Veli",
                IsEmriNolar = "IE-00012",
                SiparisNolar = "SIP-0042",
                MusteriUnvan = "Şahin Gıda",
                Tarih = new DateTime(2026, 3, 5, 14, 20, 0),
                Satirlar = new List<LoadingFormRow>
                {
                    new LoadingFormRow { AdresKodu = "1", EtiketNo = 4512300, StokKodu = "DOMATES.01", StokAdi = "Domates", Parti = "P1", NetAgirlik = 500.5 },
                    new LoadingFormRow { AdresKodu = "2", EtiketNo = 4512301, StokKodu = "BIBER.02", StokAdi = "Biber", NetAgirlik = 480.25 },
                }
            };
            var yol = Path.Combine(Path.GetTempPath(), "loadingform_" + Guid.NewGuid().ToString("N") + ".pdf");
            // May return null; when it returns a path, the finally block deletes that file.
            var odunc = RaporTests.ArialOdunc();
            try
            {
                LoadingFormBelge.PdfKaydet(veri, yol);

                string metin;
                using (var pdf = PdfDocument.Open(yol))
                    metin = string.Join(" ", pdf.GetPages().SelectMany(p => p.GetWords()).Select(w => w.Text));
                // Words are joined with spaces, so multi-word texts such as the date and time can
                // match. The total is 500.5 + 480.25 = 980.75 kg over 2 pallets. N2 follows the
                // current culture.
                foreach (var beklenen in new[] { "LOADING FORM", "07ABC123", "IE-00012", "SIP-0042", "Şahin", "05.03.2026 14:20",
                                                 "4512300", "DOMATES.01", "4512301", "BIBER.02", "2 pallets",
                                                 500.5.ToString("N2"), 980.75.ToString("N2") + " kg" })
                    Assert.Contains(beklenen, metin);
            }
            finally
            {
                if (odunc != null) File.Delete(odunc);
                File.Delete(yol);
            }
        }
    }
}
