/*
 * Exercises five rules. Kiosk buttons are grouped and ordered by title. A GGN list is reordered so
 * the producer's entries come first. Karar leaves the selection as it is in several cases. A label
 * movement row shows status and direction texts. Deleting a movement gives a result when no
 * database is reachable. Each test builds its own data, so the tests share no state and need no
 * collection.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using IXVONOR.Core.Helpers;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.ViewModels;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>Giriş ekranları, kiosk menüsü ve etiket düzeltmenin WPF'siz ve SQL Server'sız çalışan kuralları.</summary>
    public class GirisVeEtiketKurallariTests
    {
        /// <summary>
        /// Holds a code, which is used for ordering, and a producer code, which is used for
        /// matching.
        /// </summary>
        private class Ggn
        {
            public string Kodu; public string MusteriKodu;
            public Ggn(string kodu, string musteriKodu) { Kodu = kodu; MusteriKodu = musteriKodu; }
        }

        [Fact]
        public void KioskButonlari_BolumlereAyrilir_BilinmeyenBaslikDigerdeSonaDuser()
        {
            // Each of these four titles falls into a different section, so the check covers four
            // of the group names.
            Assert.Equal("Hammadde İşlemleri", KioskIslemGruplari.Grup("Hammadde Döküm"));
            Assert.Equal("Etiket İşlemleri", KioskIslemGruplari.Grup("Etiket Düzeltme"));
            Assert.Equal("Depo / Stok İşlemleri", KioskIslemGruplari.Grup("İade Girişi"));
            Assert.Equal("Freeze-Dry (FD) İşlemleri", KioskIslemGruplari.Grup("FD Paketleme Sonrası Transfer"));

            // Bölümler sabit sırada: sipariş 1 … raporlar 9; adı bilinmeyen başlık "Diğer" bölümünde, 99 ile en sonda.
            var siralar = new[] { "Sipariş Oluştur", "İş Emri Oluştur", "Hammadde Girişi", "Serbest Üretim", "Etiket Düzeltme",
                                  "Bitmiş Ürün Giriş", "Araç Yükleme", "FD Hammadde Giriş", "Stok Raporu" }
                .Select(b => KioskIslemGruplari.Sira(KioskIslemGruplari.Grup(b))).ToArray();
            Assert.Equal(Enumerable.Range(1, 9), siralar);
            // A lower-case title lands in Diğer, so title matching is case-sensitive; a null title
            // is accepted and goes there too.
            Assert.Equal(KioskIslemGruplari.Diger, KioskIslemGruplari.Grup("hammadde girişi"));
            Assert.Equal(KioskIslemGruplari.Diger, KioskIslemGruplari.Grup(null));
            Assert.Equal(99, KioskIslemGruplari.Sira(KioskIslemGruplari.Diger));
            // Any section name that Sira does not know gets 99, the same as Diğer, so unknown
            // sections sort last.
            Assert.Equal(99, KioskIslemGruplari.Sira("Yeni Bölüm"));
        }

        [Fact]
        public void UreticininGgnleri_KodSirasiylaBasaAlinir_DigerleriSirasiniKorur()
        {
            // x belongs to U9 and y has no producer; b and a belong to U1 once b's code is trimmed
            // and its case is ignored.
            var x = new Ggn("X1", "U9"); var b = new Ggn("b-2", " u1 "); var y = new Ggn("Y1", null); var a = new Ggn("A-1", "U1");
            var liste = new ObservableCollection<Ggn> { x, b, y, a };

            GgnSecimKurali.UreticininGgnleriniOneAl(liste, g => g.MusteriKodu, g => g.Kodu, "u1");
            // a and b move to the front ordered by Kodu, A-1 before b-2, while x and y keep their
            // earlier relative order behind them.
            Assert.Equal(new[] { a, b, x, y }, liste);

            // Üretici kodu boşsa liste olduğu gibi kalır.
            GgnSecimKurali.UreticininGgnleriniOneAl(liste, g => g.MusteriKodu, g => g.Kodu, "  ");
            // A producer code of only spaces counts as empty, so the list is left untouched.
            Assert.Equal(new[] { a, b, x, y }, liste);
        }

        [Fact]
        public void GgnKarari_SeciliGgnUreticininkilerdenBiriyseVeyaKodBossaDegismez()
        {
            var a = new Ggn("A", "U1"); var b = new Ggn("B", "U1"); var c = new Ggn("C", null);
            var tum = new List<Ggn> { a, b, c };

            // b is already one of U1's two GGNs, so the result is Degismedi and the candidate list
            // still holds both a and b.
            Assert.Equal(GgnSecimSonucu.Degismedi, GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "U1", b, out var secilen, out var adaylar));
            Assert.Same(b, secilen);
            Assert.Equal(2, adaylar.Count);

            // Tek GGN zaten seçiliyse yeniden seçilmez.
            Assert.Equal(GgnSecimSonucu.Degismedi, GgnSecimKurali.Karar(new List<Ggn> { a, c }, g => g.MusteriKodu, "U1", a, out secilen, out _));
            Assert.Same(a, secilen);

            // A blank producer code gives Degismedi with an empty candidate list and keeps the
            // current selection.
            Assert.Equal(GgnSecimSonucu.Degismedi, GgnSecimKurali.Karar(tum, g => g.MusteriKodu, " ", c, out secilen, out adaylar));
            Assert.Same(c, secilen);
            Assert.Empty(adaylar);

            // Üreticinin GGN'si yok; seçili GGN'nin carisi yoksa seçim korunur.
            Assert.Equal(GgnSecimSonucu.Degismedi, GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "U7", c, out secilen, out _));
            Assert.Same(c, secilen);
        }

        [Fact]
        public void EtiketHareketi_DurumVeYonMetni()
        {
            Assert.Equal("AKTİF", new EtiketHareketSatiri().Durum);
            // With several flags set, the text lists them in the order Silindi, Satildi, Kilitli,
            // joined by a middle dot.
            Assert.Equal("SİLİNDİ · SATILDI · KİLİTLİ", new EtiketHareketSatiri { Kilitli = true, Satildi = true, Silindi = true }.Durum);
            // With Satildi set, Aktarildi adds nothing to the text.
            Assert.Equal("SATILDI", new EtiketHareketSatiri { Satildi = true, Aktarildi = true }.Durum);

            Assert.Equal("ÇIKIŞ", new EtiketHareketSatiri { GirisCikisTipi = "C" }.GirisCikis);
            Assert.Equal("GİRİŞ", new EtiketHareketSatiri { GirisCikisTipi = "G" }.GirisCikis);
            // Codes other than C and G are shown as they are.
            Assert.Equal("X", new EtiketHareketSatiri { GirisCikisTipi = "X" }.GirisCikis);
        }

        [Fact]
        public void HareketSilme_VeritabaniYoksaHataFirlatmazBasarisizDoner()
        {
            // The id 1 has no role here; the outcome comes only from the database being
            // unreachable.
            Assert.Equal(SilmeSonucu.Basarisiz, HareketSilici.Sil(1));
        }
    }
}
