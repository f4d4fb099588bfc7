/*
 * Signs a user in by name and password, upgrades a legacy stored password to a fresh hash on
 * success, then loads that user's permission row and puts both into the shared static
 * CurrentUserSession, which Logout clears. Permission checks look up the row again by user id and
 * map a permission name to one of its boolean flags, with the administrator flag overriding every
 * other.
 */
using System.Linq;
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Data.Repositories;

namespace IXVONOR.Services.Auth
{
    public class AuthService : IAuthService
    {
        private readonly IxvonorDbContext _context;
        private readonly KullaniciRepository _kullaniciRepo;
        private readonly Repository<IxvonorYetki> _yetkiRepo;

        public AuthService(IxvonorDbContext context)
        {
            _context = context;
            _kullaniciRepo = new KullaniciRepository(context);
            _yetkiRepo = new Repository<IxvonorYetki>(context);
        }

        /// <summary>
        /// Returns null for an unknown name, an inactive account or a wrong password, and in those
        /// cases leaves CurrentUserSession untouched; the session is overwritten only after every
        /// check has passed.
        /// </summary>
        public IxvonorKullanici Authenticate(string kullaniciAdi, string sifre)
        {
            var user = _kullaniciRepo.GetByKullaniciAdi(kullaniciAdi);
            
            if (user == null || !user.Aktif)
                return null;

            // Güvenli doğrulama: yeni PBKDF2 hash'leri ve geriye dönük uyumlu düz metin
            if (!PasswordHasher.Verify(sifre, user.Sifre))
                return null;

            // Eski (düz metin) parolalar ilk başarılı girişte güçlü hash'e yükseltilir
            if (PasswordHasher.IsLegacyHash(user.Sifre))
            {
                // The password that was just verified is hashed, so the stored value changes
                // format while staying valid for the same password; SaveChanges runs only when
                // such an upgrade happened.
                user.Sifre = PasswordHasher.Hash(sifre);
                _context.SaveChanges();
            }
                
            // This is null when the user has no permission row; the session then holds null
            // Permissions, and IsAuthorized for that user returns false.
            var permissions = GetUserPermissions(user.LogicalRef);

            // Mevcut session'a atayalım
            CurrentUserSession.User = user;
            CurrentUserSession.Permissions = permissions;

            return user;
        }

        /// <summary>
        /// Clears only the static session; nothing is written to the database.
        /// </summary>
        public void Logout()
        {
            CurrentUserSession.User = null;
            CurrentUserSession.Permissions = null;
        }

        /// <summary>
        /// Takes the first matching row, so any further rows for the same user are ignored; a user
        /// with no row gives null.
        /// </summary>
        public IxvonorYetki GetUserPermissions(int kullaniciId)
        {
            return _yetkiRepo.Find(y => y.KullaniciId == kullaniciId).FirstOrDefault();
        }

        /// <summary>
        /// Reads the permission row fresh from the repository rather than from CurrentUserSession,
        /// so it works for any user id, not only the signed-in one. Example: a row with Yonetici
        /// true and Raporlar false still returns true for "Raporlar".
        /// </summary>
        public bool IsAuthorized(int kullaniciId, string permission)
        {
            var perms = GetUserPermissions(kullaniciId);
            if (perms == null) return false;

            // Admin her şeye erişebilir
            if (perms.Yonetici) return true;

            // Names are matched case-sensitively; "raporlar" or any name not listed falls to
            // default and returns false.
            switch (permission)
            {
                case "HammaddeGiris": return perms.HammaddeGiris;
                case "HammaddeDokum": return perms.HammaddeDokum;
                case "CariSevkIkinciKalite": return perms.CariSevkIkinciKalite;
                case "IkinciKaliteUretim": return perms.IkinciKaliteUretim;
                case "HalGiris": return perms.HalGiris;
                case "PaletBozma": return perms.PaletBozma;
                case "Uretim": return perms.Uretim;
                case "HalUretim": return perms.HalUretim;
                case "Fire": return perms.Fire;
                case "AracYerlestirme": return perms.AracYerlestirme;
                case "CariSevkMarket": return perms.CariSevkMarket;
                case "MarketUretim": return perms.MarketUretim;
                case "CariSevkHal": return perms.CariSevkHal;
                case "Raporlar": return perms.Raporlar;
                case "SiparisOlustur": return perms.SiparisOlustur;
                case "IsEmriOlustur": return perms.IsEmriOlustur;
                case "SiparisPartileri": return perms.SiparisPartileri;
                case "YapayZeka": return perms.YapayZeka;
                // "KullaniciYonetimi" has no flag of its own and is granted only through Yonetici;
                // because a true Yonetici has already returned above, this case yields false
                // whenever it is reached.
                case "KullaniciYonetimi": return perms.Yonetici;
                case "SerbestIsEmri": return perms.SerbestIsEmri;
                case "IsEmriDegistir": return perms.IsEmriDegistir;
                case "EtiketDuzeltme": return perms.EtiketDuzeltme;
                case "EtiketGuncelleme": return perms.EtiketGuncelleme;
                case "EtiketSilme": return perms.EtiketSilme;
                case "HammaddeEnvanter": return perms.HammaddeEnvanter;
                case "SerbestUretim": return perms.SerbestUretim;
                case "SevkiyatHazirOnayi": return perms.SevkiyatHazirOnayi;
                case "YuklemeRaporu": return perms.YuklemeRaporu;
                case "BekleyenSiparisler": return perms.BekleyenSiparisler;
                case "BitmisUrunGiris": return perms.BitmisUrunGiris;
                case "BitmisUrunCikis": return perms.BitmisUrunCikis;
                case "IadeGirisi": return perms.IadeGirisi;
                case "FdHammaddeGiris": return perms.FdHammaddeGiris;
                case "FdUretimSonrasiTransfer": return perms.FdUretimSonrasiTransfer;
                case "FdPaketlemeSonrasiTransfer": return perms.FdPaketlemeSonrasiTransfer;
                case "GunlukUretimRaporlari": return perms.GunlukUretimRaporlari;
                case "UretimIzleme": return perms.UretimIzleme;
                case "FdRaporlari": return perms.FdRaporlari;
                case "LogRaporu": return perms.LogRaporu;
                case "GecikenSiparisler": return perms.GecikenSiparisler;
                case "VardiyaRaporu": return perms.VardiyaRaporu;
                case "PartiIzlenebilirlik": return perms.PartiIzlenebilirlik;
                case "UretimOzetiRaporu": return perms.UretimOzetiRaporu;
                case "KirilimRaporu": return perms.KirilimRaporu;
                case "MusteriOzetiRaporu": return perms.MusteriOzetiRaporu;
                case "HareketDokumuRaporu": return perms.HareketDokumuRaporu;
                case "HammaddeVerimRaporu": return perms.HammaddeVerimRaporu;
                case "MustahsilRaporu": return perms.MustahsilRaporu;
                case "IptalEtiketRaporu": return perms.IptalEtiketRaporu;
                case "SahaMustahsil": return perms.SahaMustahsil;
                case "StokRaporu": return perms.StokRaporu;
                case "SilinenLogoEtiket": return perms.SilinenLogoEtiket;
                case "DuzeltilenLogoEtiket": return perms.DuzeltilenLogoEtiket;
                case "LogoHataRehberi": return perms.LogoHataRehberi;
                case "EtiketLogoDuzenle": return perms.EtiketLogoDuzenle;
                default: return false;
            }
        }
    }
}
