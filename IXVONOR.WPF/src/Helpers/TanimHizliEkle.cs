/*
 * Opens a modal dialog for quickly adding a region, quality or variety definition to the selected
 * season, and saves it through Entity Framework. Ac checks the season, picks the dialog texts for
 * the type, and gives the dialog view model a callback that calls Kaydet with the type and season
 * already bound, so the dialog only supplies the code. When the dialog closes with true, the
 * caller's refresh action runs. Kaydet reports its own errors and returns false, so only failures
 * outside it reach Ac's error callback.
 */
using System;
using System.Linq;
using System.Windows;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.ViewModels;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.Helpers
{
    public static class TanimHizliEkle
    {
        /// <summary>
        /// These values select both the dialog texts in Basliklar and the entity set in Kaydet. Any
        /// other string gets generic texts and cannot be saved.
        /// </summary>
        public const string Bolge = "BOLGE";
        public const string Kalite = "KALITE";
        public const string Cesit = "CESIT";

        public static void Ac(string tip, int? sezonId, Action listeyiYenile, Action<string> hataBildir = null)
        {
            try
            {
                // Without a season nothing opens and hataBildir is not called; the user only sees
                // a warning.
                if (!sezonId.HasValue)
                {
                    BilgiMesajWindow.Goster("Sezon Seçilmedi", "Tanım eklemek için önce sezon seçilmelidir.", BilgiMesajWindow.BilgiTipi.Uyari);
                    return;
                }

                string baslik, hint;
                Basliklar(tip, out baslik, out hint);

                var evrakVm = new TanimEkleViewModel(baslik, hint, kodu => Kaydet(kodu, tip, sezonId.Value));
                var wnd = new TanimEkleWindow(evrakVm);
                // The currently active window becomes the owner, so the dialog stays above it. If
                // no window is active, the dialog opens without an owner.
                var owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                if (owner != null) wnd.Owner = owner;
                if (wnd.ShowDialog() == true && listeyiYenile != null)
                    listeyiYenile();
            }
            catch (Exception ex)
            {
                if (hataBildir != null) hataBildir("Hata: " + ex.Message);
            }
        }

        private static void Basliklar(string tip, out string baslik, out string hint)
        {
            switch (tip)
            {
                case Bolge: baslik = "Bölge Ekle"; hint = "Bölge Kodu"; break;
                case Kalite: baslik = "Kalite Ekle"; hint = "Kalite Kodu"; break;
                case Cesit: baslik = "Çeşit Ekle"; hint = "Çeşit Kodu"; break;
                default: baslik = "Tanım Ekle"; hint = "Kod"; break;
            }
        }

        private static bool Kaydet(string kodu, string tip, int sezonId)
        {
            try
            {
                // Without a logged-in user the record is stamped with user id 0. The entered code
                // is stored as both Kodu and Adi.
                int userId = CurrentUserSession.User?.LogicalRef ?? 0;
                var now = DateTime.Now;
                using (var ctx = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                {
                    switch (tip)
                    {
                        case Bolge:
                            ctx.Set<IxvonorBolgeler>().Add(new IxvonorBolgeler
                            {
                                Kodu = kodu, Adi = kodu, SezonId = sezonId, Aktif = true, KayitZamani = now, KayitEdenKullanici = userId
                            });
                            break;
                        case Kalite:
                            ctx.Set<IxvonorKaliteKodlari>().Add(new IxvonorKaliteKodlari
                            {
                                Kodu = kodu, Adi = kodu, SezonId = sezonId, Aktif = true, KayitZamani = now, KayitEdenKullanici = userId
                            });
                            break;
                        case Cesit:
                            ctx.Set<IxvonorCesitler>().Add(new IxvonorCesitler
                            {
                                Kodu = kodu, Adi = kodu, SezonId = sezonId, Aktif = true, KayitZamani = now, KayitEdenKullanici = userId
                            });
                            break;
                        // An unknown type returns false before SaveChanges, so nothing is written.
                        default: return false;
                    }
                    ctx.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Kayıt Hatası", ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
                return false;
            }
        }
    }
}
