/*
 * Checks three rules from the production code. GgnSecimKurali.Karar decides whether to pick, drop
 * or clear the selected GGN for a producer code. SqlQueryHelper builds a select column list from
 * Column attributes. AiGuvenlikServisi.MiroliaAdminGerekiryorsa lets only one user name through.
 * The admin check reads the static CurrentUserSession, so the class joins the CurrentUserSession
 * collection and puts the previous user back afterwards.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Helpers;
using IXVONOR.Data.Context;
using IXVONOR.Services.AI;
using IXVONOR.Services.Auth;
using Xunit;

namespace IXVONOR.Tests
{
    [Collection("CurrentUserSession")]
    public class GgnSorguVeYonetimTests
    {
        /// <summary>
        /// Carries only the producer code, which Karar reads through the key selector passed to it.
        /// </summary>
        private class Ggn { public string MusteriKodu; public Ggn(string k) { MusteriKodu = k; } }

        private class StokSatiri
        {
            /// <summary>
            /// The SQL column comes from the Column attribute, so STOKKODU is selected and aliased
            /// back to the property name StokKodu.
            /// </summary>
            [Column("STOKKODU")] public string StokKodu { get; set; }
            public int Miktar { get; set; }
            public string DisplayText => StokKodu;
        }

        [Fact]
        public void GgnSecimi_UreticininGgnSayisinaGoreKararVerir()
        {
            // b1 and b2 differ only by case and padding, yet both are counted for producer U2, so
            // Karar trims and ignores case when matching codes; the same holds for "u1" finding
            // a1.
            var a1 = new Ggn("U1"); var b1 = new Ggn("U2"); var b2 = new Ggn(" u2 "); var c = new Ggn("U3");
            var tum = new List<Ggn> { a1, b1, b2, c };

            // Tek GGN: otomatik seçilir.
            Assert.Equal(GgnSecimSonucu.TekGgnSecildi,
                GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "u1", c, out var secilen, out _));
            Assert.Same(a1, secilen);

            // Birden çok GGN ve seçili olan onlardan değil: seçim düşer, kullanıcı seçer.
            Assert.Equal(GgnSecimSonucu.CokluGgnSecimBekleniyor,
                GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "U2", c, out secilen, out var adaylar));
            Assert.Null(secilen);
            // Two candidates come back because the padded, lower-case b2 counts for U2 just like
            // b1.
            Assert.Equal(2, adaylar.Count);

            // Üreticinin GGN'si yok, seçili GGN başka üreticinin: temizlenir.
            Assert.Equal(GgnSecimSonucu.BaskaUreticininGgnsiTemizlendi,
                GgnSecimKurali.Karar(tum, g => g.MusteriKodu, "U9", c, out secilen, out _));
            Assert.Null(secilen);
        }

        [Fact]
        public void SqlQueryHelper_KolonlariOzellikAdinaTakmaAdlar_HaricleriAtlar()
        {
            // DisplayText is left out because it is named as an exclusion, while Miktar has no
            // Column attribute and so uses its property name on both sides of AS.
            Assert.Equal("[STOKKODU] AS [StokKodu], [Miktar] AS [Miktar]",
                SqlQueryHelper.GetSelectColumns<StokSatiri>("DisplayText"));
        }

        [Fact]
        public void YonetimPaneli_YalnizMiroliaKullanicisinaAcilir()
        {
            // The user is static session state, so it is saved here and restored in finally even
            // when an assertion throws.
            var onceki = CurrentUserSession.User;
            try
            {
                CurrentUserSession.User = new IxvonorKullanici { KullaniciAdi = "operator" };
                Assert.Throws<UnauthorizedAccessException>(() => AiGuvenlikServisi.MiroliaAdminGerekiryorsa());
                // Padding and upper case still pass, so the check trims the name and compares it
                // without regard to case.
                CurrentUserSession.User = new IxvonorKullanici { KullaniciAdi = " MIROLIA " };
                AiGuvenlikServisi.MiroliaAdminGerekiryorsa();
            }
            finally { CurrentUserSession.User = onceki; }
        }
    }
}
