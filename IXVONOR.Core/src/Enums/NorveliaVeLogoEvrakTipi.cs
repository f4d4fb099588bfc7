namespace IXVONOR.Core.Enums
{
    /// <summary>
    /// Evrak tipleri — hem Norvelia hem LOGO evrakları tek yerden yönetilir.
    ///
    /// Norvelia = Norvelia uygulamasındaki iş akış evraklarıdır. Üretim, giriş/çıkış, sipariş, palet vb. gibi.
    ///
    /// ⚠️ UYARI: Bu enum değerleri VERİTABANINA int yazılıyor.
    /// </summary>
    public enum NorveliaVeLogoEvrakTipi
    {
        // ── Norvelia evrakları ──
        Mustahsil = 0,
        /// <summary>
        /// Values are stored as int, so existing numbers must not be changed or reused. New members
        /// should take unused numbers.
        /// </summary>
        DepoTransfer = 1,
        Uretim = 2,


        AlisSiparisi = 3,
        SatisSiparisi = 4,

        AlisIrsaliyesi = 5,
        SatisIrsaliyesi = 6,

        AracYukleme = 7,
        Rework1 = 8,

        AracYerlestirme1 = 9,
        AracYerlestirme2 = 10,

        HalCikis = 11,

        HammaddeGiris = 12,
        HammaddeDokum = 13,
        IkinciKaliteUretim = 14,

        MarketUretim = 15,
        Rework2 = 16,

        SerbestUretim = 17,
        HalGiris = 18,
        PaletBozma = 19,
        HalUretim = 20,

        CariSevkHal = 21,
        CariSevkMarket = 22,
        CariSevkIkinciKalite = 23,

        Fire = 24,

        HammddeGirisiFreezeDry = 25,
        UretimSonrasiTransferFreezeDry = 26,
        PaketlemeSonrasiTransferFreezeDry = 27,
        BitmisUrunGiris = 28,
        BitmisUrunCikis = 29,
        IadeGirisi = 30,

        // Firmanın kendi carisine yazılan bu etiketler de siparişe aktarılabilir (EtiketleriSipariseAktar).
        SevkiyatEmri = 31,
        ServisFisi = 32,

        /// <summary>
        /// 100 sits outside the 0–32 range so that new types can be added below it.
        /// </summary>
        Yok = 100
    }


    /// <summary>
    /// Normal evrak, iade evraklardan ayırmak için oluşturuldu.
    /// İade evrakları da norvelia de oluşturulup LOGO ya aktarılıyor.
    /// Bu sayede raporlarda normal ve iade evraklarda birebir ilişkilendirilebiliyor.
    /// </summary>
    public enum NormalIade
    {
        /// <summary>
        /// This is stored as an int alongside the document. Zero is the default, so unset rows read
        /// as Normal.
        /// </summary>
        Normal = 0,
        Iade = 1
    }
}
