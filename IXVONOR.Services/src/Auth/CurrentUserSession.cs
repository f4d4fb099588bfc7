using IXVONOR.Core.Entities;

namespace IXVONOR.Services.Auth
{
    /// <summary>
    /// Uygulama çapında oturumu açmış kullanıcı bilgilerini tutar (static state).
    /// </summary>
    public static class CurrentUserSession
    {
        /// <summary>
        /// Oturum açan kullanıcının giriş bilgileri.
        /// Null ise kullanıcı henüz giriş yapmamış demektir.
        /// </summary>
        public static IxvonorKullanici User { get; set; }

        /// <summary>
        /// Oturum açan kullanıcının yetki seti.
        /// </summary>
        public static IxvonorYetki Permissions { get; set; }

        /// <summary>
        /// Kaynak veritabanı (LOGO ERP) bağlantı dizesi.
        /// </summary>
        public static string ConnectionString { get; set; }

        /// <summary>Giriş ekranında seçilen Logo firma numarası.</summary>
        public static int? SeciliFirmaNo { get; set; }

        /// <summary>Giriş ekranında seçilen dönem numarası.</summary>
        public static string SeciliDonemNo { get; set; }

        /// <summary>IXVONOR_FIRMALAR LOGICALREF değeri.</summary>
        public static int? SeciliFirmaLogicalRef { get; set; }

        /// <summary>Config'ten okunan KIOSK numarası.</summary>
        public static int? KioskNumarasi { get; set; }

        /// <summary>IXVONOR_KIOSKLAR veritabanındaki LOGICALREF değeri.</summary>
        public static int? KioskId { get; set; }

        /// <summary>Config'ten okunan COM port numarası.</summary>
        public static string ComPortNumarasi { get; set; }

        /// <summary>Giriş yapan kullanıcının kullanıcı adı (DB'den).</summary>
        public static string KullaniciAdi { get; set; }

        /// <summary>Giriş yapan kullanıcının IXVONOR_KULLANICILAR LOGICALREF değeri.</summary>
        public static int? KullaniciLogicalRef { get; set; }
        
        /// <summary>
        /// Kullanıcı yetkilendirilmiş mi?
        /// </summary>
        public static bool IsAuthenticated => User != null;

        /// <summary>
        /// Kullanıcı tam yetkili (admin) mi?
        /// </summary>
        public static bool IsAdmin => Permissions?.Yonetici ?? false;
    }
}
