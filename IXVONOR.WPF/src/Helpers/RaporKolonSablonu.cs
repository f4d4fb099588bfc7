/*
 * Decides which report columns are shown for a document type and what captions they carry. Each
 * known type maps to one of four field templates. The visible list is the core columns followed by
 * the template fields, with repeats removed. -1 selects a light "all types" set, and unmapped
 * types get a general set. Baslik maps a field name to its display caption and falls back to the
 * name itself.
 */
using System.Collections.Generic;
using System.Linq;

namespace IXVONOR.WPF.Helpers
{
    public static class RaporKolonSablonu
    {
        /// <summary>
        /// Sentinel for "all document types". It is not a key in _sablonlar, so GorunurKolonlar
        /// checks for it first.
        /// </summary>
        public const int TumuEvrakTipi = -1;

        // --- Başlık sözlüğü: alan adı → kolon başlığı ---
        private static readonly Dictionary<string, string> _basliklar = new Dictionary<string, string>
        {
            { "HareketId", "Hareket Ref" },       { "EtiketNumarasi", "Etiket No" },
            { "BagliEtiketNumarasi", "Bağlı Etiket No" },
            { "Tarih", "Tarih" },                 { "KayitZamani", "Kayıt Zamanı" },
            { "GuncellemeZamani", "Güncelleme Zamanı" },
            { "EvrakTipiAdi", "Evrak Tipi" },     { "GirisCikisTipi", "G/Ç" },
            { "NormalIade", "Normal/İade" },
            { "MusteriKodu", "Müşteri Kodu" },    { "MusteriUnvan", "Müşteri Ünvanı" },
            { "StokKodu", "Stok Kodu" },          { "StokAdi", "Stok Adı" },
            { "Miktar", "Miktar" },               { "BirimKodu", "Birim" },
            { "NetAgirlik", "Net Ağırlık" },      { "BrutAgirlik", "Brüt Ağırlık" },
            { "Dara", "Dara" },    { "OrjNet", "Orj. Net" },           { "OrjBrut", "Orj. Brüt" },
            { "PaletAgirlik", "Palet Ağırlığı" }, { "TransPaletAgirlik", "Transpalet Ağırlığı" },
            { "SeleAgirlik", "Sele Ağırlığı" },   { "SeleSayisi", "Sele Sayısı" },
            { "DepoNo", "Depo No" },              { "DepoAdi", "Depo" },
            { "AdresKodu", "Adres Kodu" },        { "Bolge", "Bölge" },
            { "Kalite", "Kalite" },               { "Cesit", "Çeşit" },
            { "Renk", "Renk" },                   { "Uretici", "Üretici" },
            { "Parti", "Parti" },                 { "Makine", "Makine" },
            { "Plaka", "Plaka" },                 { "GgnLotNo", "GGN Lot No" },
            { "Vardiya", "Vardiya" },             { "SiparisNo", "Sipariş No" },
            { "IsEmriNo", "İş Emri No" },         { "BelgeNo", "Belge No" },
            { "FisNo", "Fiş No" },                { "LogoFisNo", "Logo Fiş No" },
            { "LojistikFirma", "Lojistik Firma" },{ "Sezon", "Sezon" },
            { "FirmaNo", "Firma No" },            { "DonemNo", "Dönem No" },
            { "Kullanici", "Kullanıcı" },         { "KayitEden", "Kaydeden" },
            { "Guncelleyen", "Güncelleyen" },     { "EntegrasyonId", "Entegrasyon Ref" },
            { "KioskId", "Kiosk Ref" },           { "AktarimId", "Aktarım Ref" },
            { "ManuelKayit", "Manuel Kayıt" },    { "Satildi", "Satıldı" },
            { "Aktarildi", "Aktarıldı" },         { "Kilitli", "Kilitli" },
            { "Aciklama", "Açıklama" },
            { "Silindi", "Silindi" }
        };

        /// <summary>
        /// Null or whitespace is returned unchanged, and unknown names pass through as they are.
        /// For example, "StokAdi" gives "Stok Adı", while "Foo" stays "Foo".
        /// </summary>
        public static string Baslik(string alanAdi) =>
            string.IsNullOrWhiteSpace(alanAdi) ? alanAdi :
            (_basliklar.TryGetValue(alanAdi, out var b) ? b : alanAdi);

        // --- Şablonlar ---
        // Her zaman görünen çekirdek kolonlar.
        private static readonly string[] Cekirdek =
        {
            "EtiketNumarasi", "Tarih", "StokKodu", "StokAdi", "Miktar",
            "BirimKodu", "NetAgirlik", "BrutAgirlik"
        };

        /// <summary>
        /// Shared by reference by every production type in the map, so changing this array changes
        /// all of them at once.
        /// </summary>
        private static readonly string[] UretimAlanlari =
        {
            "Dara", "SeleSayisi", "PaletAgirlik", "TransPaletAgirlik",
            "Parti", "Kalite", "Cesit", "Makine", "Vardiya", "IsEmriNo",
            "DepoAdi", "Sezon"
        };

        /// <summary>
        /// Template for shipment/outgoing types; it adds customer, order and transport fields to
        /// the core.
        /// </summary>
        private static readonly string[] SevkAlanlari =
        {
            "MusteriKodu", "MusteriUnvan", "SiparisNo", "Plaka", "LojistikFirma",
            "BelgeNo", "DepoAdi", "Parti", "Kalite", "Sezon"
        };

        /// <summary>
        /// Template for incoming types; it adds producer, lot and crate fields to the core.
        /// </summary>
        private static readonly string[] GirisAlanlari =
        {
            "MusteriUnvan", "Uretici", "GgnLotNo", "Parti", "Kalite", "Cesit",
            "SeleSayisi", "Dara", "DepoAdi", "BelgeNo", "Sezon"
        };

        /// <summary>
        /// Template for transfer types; it adds location and work-order fields to the core.
        /// </summary>
        private static readonly string[] TransferAlanlari =
        {
            "DepoAdi", "AdresKodu", "Bolge", "Parti",
            "IsEmriNo", "BelgeNo", "Sezon"
        };

        // Evrak tipi → şablon
        private static readonly Dictionary<int, string[]> _sablonlar = new Dictionary<int, string[]>
        {
            // ÜRETİM
            { 2,  UretimAlanlari },
            { 20, UretimAlanlari },
            { 15, UretimAlanlari },
            { 14, UretimAlanlari },
            { 17, UretimAlanlari },
            { 13, UretimAlanlari },
            { 19, UretimAlanlari },
            { 24, UretimAlanlari },

            // GİRİŞ
            { 12, GirisAlanlari },
            { 25, GirisAlanlari },
            { 18, GirisAlanlari },
            { 28, GirisAlanlari },
            { 30, GirisAlanlari },
            { 0,  GirisAlanlari },
            { 5,  GirisAlanlari },

            // SEVK/ÇIKIŞ
            { 21, SevkAlanlari },
            { 22, SevkAlanlari },
            { 23, SevkAlanlari },
            { 29, SevkAlanlari },
            { 11, SevkAlanlari },
            { 7,  SevkAlanlari },
            { 6,  SevkAlanlari },

            // TRANSFER/DEVİR
            { 1,  TransferAlanlari },
            { 26, TransferAlanlari },
            { 27, TransferAlanlari },
            { 9,  TransferAlanlari },
            { 10, TransferAlanlari }
        };

        // "Tümü" seçiliyken gösterilen hafif genel küme.
        private static readonly string[] TumuAlanlari =
        {
            "EvrakTipiAdi", "MusteriUnvan", "DepoAdi", "Parti", "BelgeNo", "Sezon"
        };

        /// <summary>
        /// Used for any type that is not in the map, such as 3, 4, 8 or 16. It differs from the
        /// "all" set by having Kalite in place of EvrakTipiAdi.
        /// </summary>
        private static readonly string[] GenelAlanlari =
        {
            "MusteriUnvan", "DepoAdi", "Parti", "Kalite", "BelgeNo", "Sezon"
        };

        /// <summary>
        /// Şu anki evrak türü seçimine göre GÖSTERİLECEK kolon anahtarları (sıra önemli).
        /// Bilinmeyen/özel evrak → GenelAlanlari; "Tümü" → hafif genel küme.
        /// </summary>
        public static IList<string> GorunurKolonlar(int evrakTipi)
        {
            string[] alanlar;
            // The sentinel is tested first; on a miss TryGetValue leaves alanlar null, and the
            // general set then replaces it.
            if (evrakTipi == TumuEvrakTipi)
                alanlar = TumuAlanlari;
            else if (!_sablonlar.TryGetValue(evrakTipi, out alanlar))
                alanlar = GenelAlanlari;

            // Core columns always come first, and Distinct ensures that a field present in both
            // lists is shown once. For example, type 21 gives 8 core plus 10 shipment fields,
            // which is 18 columns. A new list is returned on each call.
            return Cekirdek.Concat(alanlar).Distinct().ToList();
        }
    }
}
