/*
 * Turns a failed Logo transfer record into a plain-language guide entry. Olustur tests the raw
 * error text against an ordered chain of patterns, and the first hit picks one case method that
 * fills the category, the responsible party, the cause, numbered steps and a verification note.
 * Sirala and KategoriOzeti order and group these entries by the rank in SorumluSirasi. MetinRaporu
 * renders them into one text report, preceded by an optional login-failure block that
 * BaglantiRehberi builds from the single BaglantiSql row. The small reader helpers turn null or
 * DBNull columns into neutral defaults so entries can be built straight from query rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using IXVONOR.Core.Enums;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// LogoAktarım hata kayıtları için sade dil açıklama, sorumlu taraf ve adım adım
    /// çözüm üretir. Sorumlu kodları: LOGO / IKISI / IXVONOR / YAZILIM.
    /// </summary>
    public static class LogoHataRehberi
    {
        /// <summary>
        /// Default prefix that marks raw-material stock codes. Olustur falls back to it when the
        /// caller passes a blank prefix, and the 'Hammadde belirlenemedi' branch compares the stock
        /// code against it with StartsWith.
        /// </summary>
        public const string VarsayilanHammaddeOneki = "150.01.";

        /// <summary>
        /// Display labels for the four responsible-party codes. Each case method sets SorumluKodu
        /// and the matching label together, so a new code needs a label here and a slot in
        /// SorumluSirasi, or it sorts last with rank 99.
        /// </summary>
        public const string SorumluLogo = "Logo yöneticisi (Logo iş ortağı)";
        public const string SorumluIxvonor = "IXVONOR kullanıcısı (Etiket Düzenle yetkili)";
        public const string SorumluIkisi = "IXVONOR kullanıcısı + Logo yöneticisi";
        public const string SorumluYazilim = "Norvelia (yazılım desteği)";

        /// <summary>
        /// Turkish culture used for number and date formatting and for lowercasing Logo messages,
        /// so 'İ' and 'I' fold the Turkish way before the keyword checks in LogoRedetti.
        /// </summary>
        private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");
        /// <summary>
        /// Sort rank used by both Sirala and KategoriOzeti. Index 0 ('LOGO') sorts first and index
        /// 3 ('YAZILIM') last; a code missing from the array is given rank 99 and sorts after all
        /// of them.
        /// </summary>
        private static readonly string[] SorumluSirasi = { "LOGO", "IKISI", "IXVONOR", "YAZILIM" };

        /// <summary>
        /// Menu paths pasted into step texts; changing one changes every guide entry that cites it.
        /// </summary>
        private const string MenuMalzemeler = "Logo Tiger 3 → Malzeme Yönetimi → Ana Kayıtlar → Malzemeler";
        private const string MenuMarkalar = "Logo Tiger 3 → Malzeme Yönetimi → Ana Kayıtlar → Markalar";
        private const string MenuReceteler = "Logo Tiger 3 → Üretim Kontrol → Ana Kayıtlar → Ürün Reçeteleri";
        private const string MenuMalzemeFisleri = "Logo Tiger 3 → Malzeme Yönetimi → Hareketler → Malzeme Fişleri";
        /// <summary>
        /// Shared closing step appended by most Logo-side and software-side cases. A fix made only
        /// in Logo leaves the label unchanged, so the record is not retried on its own and the user
        /// must trigger the retry.
        /// </summary>
        private const string AdimYenidenDene =
            "Düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (ya da Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE').";

        /// <summary>Son 24 saatteki Logo giriş (LOGIN) hatalarının sayısı, zamanları ve son mesajı.</summary>
        public const string BaglantiSql = @"
SELECT (SELECT COUNT(*) FROM IXVONOR_LOGOAKTARIM_LOG WHERE SEVIYE = 'HATA' AND ASAMA = 'LOGIN' AND ZAMAN >= DATEADD(HOUR, -24, GETDATE())) AS ADET,
       (SELECT MAX(ZAMAN) FROM IXVONOR_LOGOAKTARIM_LOG WHERE SEVIYE = 'HATA' AND ASAMA = 'LOGIN' AND ZAMAN >= DATEADD(HOUR, -24, GETDATE())) AS SON,
       (SELECT MAX(ZAMAN) FROM IXVONOR_LOGOAKTARIM_LOG WHERE SEVIYE = 'BILGI' AND ASAMA = 'LOGIN' AND ZAMAN >= DATEADD(HOUR, -24, GETDATE())) AS SONBASARILI,
       (SELECT TOP 1 MESAJ FROM IXVONOR_LOGOAKTARIM_LOG WHERE SEVIYE = 'HATA' AND ASAMA = 'LOGIN' ORDER BY LOGICALREF DESC) AS MESAJ";

        /// <summary>
        /// Reads a column by name and returns an empty string for null or DBNull. Other values are
        /// converted with the invariant culture, so the result does not depend on the machine's
        /// locale.
        /// </summary>
        internal static string Str(IDataRecord r, string ad)
        {
            var o = r[ad];
            return o == null || o is DBNull ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Same null/DBNull rule as Str, but the default is 0. A non-numeric value, or one outside
        /// the int range, makes Convert.ToInt32 throw.
        /// </summary>
        internal static int Int(IDataRecord r, string ad)
        {
            var o = r[ad];
            return o == null || o is DBNull ? 0 : Convert.ToInt32(o, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// 64-bit variant of Int with the same null and DBNull handling, defaulting to 0L.
        /// </summary>
        internal static long Long(IDataRecord r, string ad)
        {
            var o = r[ad];
            return o == null || o is DBNull ? 0L : Convert.ToInt64(o, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Floating-point variant, defaulting to 0d; the invariant culture means a text value must
        /// use '.' as its decimal separator.
        /// </summary>
        internal static double Dbl(IDataRecord r, string ad)
        {
            var o = r[ad];
            return o == null || o is DBNull ? 0d : Convert.ToDouble(o, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Returns null rather than a default date for null or DBNull. That lets ZamanMetni print
        /// '-' and lets BaglantiRehberi treat a missing time as unknown.
        /// </summary>
        internal static DateTime? Zaman(IDataRecord r, string ad)
        {
            var o = r[ad];
            return o == null || o is DBNull ? null : Convert.ToDateTime(o, CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Formats with Turkish separators and at most two decimals: 1234.5 becomes '1.234,5', 2.0
        /// becomes '2' and 0.126 becomes '0,13'.
        /// </summary>
        private static string Sayi(double d)
        {
            return d.ToString("#,0.##", Tr);
        }
        /// <summary>
        /// Renders day.month.year with a 24-hour clock in Turkish culture; a missing value prints
        /// '-', and the Ozet and report lines rely on that.
        /// </summary>
        private static string ZamanMetni(DateTime? t)
        {
            return t.HasValue ? t.Value.ToString("dd.MM.yyyy HH:mm", Tr) : "-";
        }

        /// <summary>Evrak tipi numarası → okunur ad.</summary>
        public static string EvrakTipiAdi(int tip)
        {
            // Unknown numbers are not rejected: 7 yields 'Tip 7', so an entry can still name a
            // type that has no case here.
            switch (tip)
            {
                case 2: return "İş Emri Üretimi";
                case 9: return "Araç Yükleme";
                case 12: return "Hammadde Giriş";
                case 13: return "Hammadde Döküm";
                case 14: return "2. Kalite Üretim";
                case 15: return "Market Üretim";
                case 17: return "Serbest Üretim";
                case 18: return "Hal Giriş";
                case 20: return "Hal Üretim";
                case 21: return "Cari Sevk Hal";
                case 22: return "Cari Sevk Market";
                case 23: return "Cari Sevk 2. Kalite";
                case 24: return "Fire";
                case 30: return "İade Girişi";
                default: return "Tip " + tip;
            }
        }

        /// <summary>
        /// Only queue states 3 and 12 get their own label; every other value is shown as 'Hata'.
        /// State 12 also sends Olustur straight to the cancellation case, whatever the error text
        /// says.
        /// </summary>
        private static string DurumAdi(int durum)
        {
            switch (durum)
            {
                case 3: return "Atlandı (deneme sınırı)";
                case 12: return "İptal atlandı";
                default: return "Hata";
            }
        }

        /// <summary>
        /// Three outcomes: a code with a name gives the quoted 'CODE NAME', a code without a name
        /// flags the card as nameless, and a blank code says the card was not found. The result is
        /// embedded in cause and step sentences.
        /// </summary>
        private static string StokMetni(LogoHataBaglami b)
        {
            if (!string.IsNullOrWhiteSpace(b.StokKodu))
                return string.IsNullOrWhiteSpace(b.StokAdi)
                    ? "'" + b.StokKodu + "' (adı BOŞ kart)"
                    : "'" + b.StokKodu + " " + b.StokAdi + "'";
            return "(stok kartı bulunamadı)";
        }

        /// <summary>Rapor/e-posta için tek satır etiket künyesi.</summary>
        private static string EtiketKunye(LogoHataBaglami b)
        {
            // Joins label number, date, stock text, quantity with unit, net kg, depot and
            // operator, with '-' for a blank operator. Example: Miktar 12, BirimKodu 'KASA' and
            // Net 96.4 produce '12 KASA, net 96,4 kg'.
            return "etiket " + b.EtiketNumarasi
                + ", tarih " + ZamanMetni(b.Tarih)
                + ", stok " + StokMetni(b) + ", "
                + Sayi(b.Miktar) + " " + b.BirimKodu + ", net " + Sayi(b.Net) + " kg, "
                + "depo " + b.DepoNo + ", operatör " + (string.IsNullOrWhiteSpace(b.Operator) ? "-" : b.Operator);
        }

        /// <summary>
        /// Verification text for cases fixed by editing the label. The edit itself puts the record
        /// up for another attempt, so no manual retry is described.
        /// </summary>
        private static string DogrulamaIxvonor()
        {
            return "Etiket Düzenle'de kaydedilen etiket bir sonraki aktarım turunda (en geç 30 saniye) "
                + "kendiliğinden yeniden denenir; ayrıca 'yeniden dene' gerekmez. Aktarım başarılı olunca kayıt "
                + "bu listeden düşer. Silinen etiket 'Atlandı' olarak kapanır.";
        }

        /// <summary>
        /// Verification text for Logo-side fixes, which leave the label unchanged and so need a
        /// manual retry. It quotes the transfer voucher number so the user can look for the
        /// resulting voucher in Logo.
        /// </summary>
        private static string DogrulamaLogo(LogoHataBaglami b)
        {
            return "Logo'daki düzeltme etiketi değiştirmediği için kayıt KENDİLİĞİNDEN yeniden denenmez: "
                + "düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (aynı sorunlu tüm "
                + "kayıtlar için Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE') yapılmalıdır. Başarılı olursa Logo'da "
                + "'" + b.FisNo + "' numaralı fiş(ler) oluşur ve kayıt bu listeden düşer; yine hata verirse "
                + "yeni hata metni bu rehberde görünür.";
        }

        /// <summary>
        /// Case-insensitive ordinal substring test that treats a null text as no match, so each
        /// rule in Olustur can be written without null guards.
        /// </summary>
        private static bool Icerir(string metin, string aranan)
        {
            return metin != null && metin.IndexOf(aranan, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>Üretim/fire benzeri fiş tipleri.</summary>
        private static bool UretimTipi(int tip)
        {
            // True for types 2, 14, 15, 17, 20 and 24, which EvrakTipiAdi names as production
            // variants and Fire.
            return tip == 2 || tip == 14 || tip == 15 || tip == 17 || tip == 20 || tip == 24;
        }

        /// <summary>
        /// Tek bir kayıt için hata metnine göre rehber kaydı üretir.
        /// </summary>
        public static LogoHataRehberKaydi Olustur(LogoHataBaglami b, string hammaddeOneki = VarsayilanHammaddeOneki)
        {
            // A null context is rejected up front because every branch below dereferences it.
            if (b == null) throw new ArgumentNullException("b");
            // A blank prefix falls back to the default, so callers can pass a configured value
            // without checking it first.
            var onek = string.IsNullOrWhiteSpace(hammaddeOneki) ? VarsayilanHammaddeOneki : hammaddeOneki;
            var tipAdi = EvrakTipiAdi(b.EvrakTipi);
            // Copies the identifying fields every entry needs, whichever case later fills
            // Kategori, Neden, Adimlar and Dogrulama.
            var k = new LogoHataRehberKaydi
            {
                KuyrukRef = b.KuyrukRef, Etiket = b.EtiketNumarasi, EvrakTipi = tipAdi,
                FisNo = b.FisNo, Durum = DurumAdi(b.Durum), SonDeneme = ZamanMetni(b.SonDeneme),
                EtiketTarihi = ZamanMetni(b.Tarih), StokKodu = b.StokKodu, StokAdi = b.StokAdi,
                HamHata = b.Hata
            };
            // Summary line shared by all cases, ending for example in '3 deneme, son deneme
            // <time>.'; with no last attempt recorded, the time reads '-'.
            k.Ozet = tipAdi + " etiketi Logo'ya aktarılamadı — " + EtiketKunye(b)
                + ". LogoAktarım fiş no: " + b.FisNo + "; "
                + string.Format("{0} deneme, son deneme {1}.", b.DenemeSayisi, ZamanMetni(b.SonDeneme));

            // A null error text becomes empty so the case methods can run Regex and ToLower on it.
            // With empty text no pattern matches, and the record falls through to Tanimsiz unless
            // Durum is 12 or Silinmis is set.
            var h = b.Hata ?? "";

            // 1) İPTAL / TEMİZLİK — etikete bağlı Logo fişi iptal edilemedi
            if (b.Durum == 12 || Icerir(h, "SPECODE") || Icerir(h, "İptal edilemedi")
                || Icerir(h, "iptali doğrulanamadı") || Icerir(h, "SQL fallback sonrası"))
            {
                // Checked first: state 12 or any cancellation keyword wins over every later rule,
                // even when the text also mentions a missing movement or stock code.
                IptalHatasi(k, b, h);
                return k;
            }

            // 2) SİLİNMİŞ ETİKET — kuyrukta var ama kaynak hareket yok
            if ((Icerir(h, "Hareket bulunamadı") && !Icerir(h, "İrsaliye grubunda hareket bulunamadı")) || b.Silinmis)
            {
                // The group-level phrase is excluded in the condition above because it also
                // contains 'hareket bulunamadı'. Without the exclusion, Araç Yükleme group errors
                // would be reported as deleted labels instead of reaching rule 7.
                EtiketSilinmis(k, b);
                return k;
            }

            // 3) STOK KARTI YOK — etikette stok kodu çözülemedi
            if (Icerir(h, "Stok kodu çözülemedi") || (!b.StokKartiVar && Icerir(h, "Hammadde belirlenemedi")))
            {
                // 'Hammadde belirlenemedi' lands here only when the stock card is missing. With a
                // card present, the same text goes on to the product and raw-material split in
                // rule 8.
                StokKartiYok(k, b);
                return k;
            }

            // 4) AKTARIM AYARI YOK — evrak tipi için aktif kural yok
            if (Icerir(h, "Aktif aktarım ayarı yok"))
            {
                // Routed to the software party because the missing rule lives in the transfer
                // settings table. The step names the type number so the user can find that row in
                // the settings tab.
                Yazilim(k, b,
                    "Aktarım ayarı eksik: bu evrak tipi için aktif ayar yok",
                    "LogoAktarım, '" + tipAdi + "' (tip " + b.EvrakTipi + ") için "
                    + "IXVONOR_LOGOAKTARIM_AYAR tablosunda aktif bir kural bulamadı; hangi fiş türüyle ve "
                    + "hangi ambarlarla yazılacağını bilmediği için etiketi aktarmadı.",
                    "LogoAktarım → Ayarlar sekmesinde tip " + b.EvrakTipi + " (" + tipAdi + ") satırının "
                    + "'Aktif' kutusunun işaretli olduğunu kontrol edin → KAYDET.",
                    "Satır hiç yoksa Norvelia'e bildirin (tip için fiş türü eşlemesi yazılımda tanımlanmalıdır).",
                    AdimYenidenDene);
                return k;
            }


            // 5) FİŞ NO SINIRI — 16 karakteri aşan fiş numarası
            if (Icerir(h, "Revizyon fiş no") || Icerir(h, "karakteri aşıyor"))
            {
                // Only the explanatory steps are passed, with no retry step, because the text says
                // Logo was not touched and the voucher-number rule itself has to change first.
                Yazilim(k, b,
                    "Fiş numarası Logo sınırını (16 karakter) aşıyor",
                    "Logo'da fiş numarası en çok 16 karakter olabilir. Bu etiket için üretilen fiş "
                    + "numarası sınırı aştığı için LogoAktarım Logo'ya HİÇ dokunmadan durdu (eski fiş "
                    + "iptal edilmedi, yeni fiş yazılmadı).",
                    "Logo tarafında yapılacak bir şey yoktur; kayıt güvendedir.",
                    "Bu rehberdeki sistem hata metnini ve etiket numarasını (" + b.EtiketNumarasi
                    + ") Norvelia'e iletin; fiş numarası kuralı yazılımda kısaltılmalıdır.");
                return k;
            }

            // 6) CARİ EKSİK — irsaliye/iade irsaliyesi cari ister
            if (Icerir(h, "Cari kodu boş"))
            {
                // The same case is also reached from LogoRedetti when a Logo rejection mentions
                // 'cari' or 'arp'.
                CariEksik(k, b);
                return k;
            }

            // 7) ARAÇ YÜKLEME GRUP — grup anahtarı çözülemedi ya da iş emri yükleme kalmadı
            if (Icerir(h, "Grup anahtarı") || Icerir(h, "İrsaliye grubunda hareket bulunamadı"))
            {
                // Catches group-key errors and the group-level missing-movement phrase that rule 2
                // deliberately passed over.
                Yazilim(k, b,
                    "Araç yükleme irsaliye grubu çözülemedi",
                    "Araç Yükleme irsaliyesi iş emri bazında tek fiş olarak yazılır. Bu kaydın "
                    + "iş emri bağlantısı çözülemedi ya da iş emrinde kilitli (kaydedilmiş) yükleme "
                    + "satırı kalmadı.",
                    "IXVONOR → Araç Yükleme ekranında ilgili iş emrinin yüklemesinin KAYDEDİLMİŞ "
                    + "(kilitli) olduğunu ve satırlarının silinmediğini kontrol edin.",
                    "Yükleme iptal edildiyse kaydın hata listesinde kalması normaldir; Norvelia'e "
                    + "bildirip kapatılmasını isteyin.",
                    AdimYenidenDene);
                return k;
            }

            // 8) ÜRÜN / HAMMADDE AYRIMI
            if (Icerir(h, "Hammadde belirlenemedi"))
            {
                if (string.IsNullOrWhiteSpace(b.StokAdi) || b.StokKodu == "1")
                    KuklaKart(k, b);
                else if (b.StokKodu.StartsWith(onek, StringComparison.OrdinalIgnoreCase))
                    HammaddeUrunOlarakSecilmis(k, b, onek);
                else
                    MarkaBos(k, b, onek);
                return k;
            }

            // 9) MARKA HAMMADDE KODU, LOGO KARTI DEĞİL
            if (Icerir(h, "MARKA alanındaki hammadde kodu")
                || (Icerir(h, "ana birim bulunamadı") && !string.IsNullOrWhiteSpace(b.MarkaKodu) && !b.MarkaKartiVar))
            {
                // This must come before rule 10 because both rules match 'ana birim bulunamadı'.
                // Here the match counts only when the product carries a MARKA code that is not
                // itself a Logo card, or when the text names the MARKA explicitly.
                MarkaKartiYok(k, b);
                return k;
            }

            // 10) ANA BİRİM BULUNAMADI — hammadde var ama birim çözülemedi
            if (Icerir(h, "ana birim bulunamadı"))
            {
                // Remaining unit errors: the raw material was resolved, but its base unit could
                // not be read.
                AnaBirimYok(k, b, h);
                return k;
            }

            // 11) BEKLENMEYEN PROGRAM HATASI
            if (Icerir(h, "Beklenmeyen hata"))
            {
                // Unexpected errors get a single plain retry first, then escalation, then a check
                // for a half-written voucher under the transfer number.
                Yazilim(k, b,
                    "Beklenmeyen yazılım hatası",
                    "LogoAktarım fişi yazarken öngörülmeyen bir hata aldı (program hatası ya da geçici "
                    + "bağlantı sorunu).",
                    "Önce bir kez yeniden deneyin: LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE'. "
                    + "Geçici bir sorunsa aktarılır.",
                    "Yine aynı hata çıkarsa bu rehberdeki sistem hata metnini (tamamını) ve etiket "
                    + "numarasını Norvelia'e iletin.",
                    "Logo'da '" + b.FisNo + "' numaralı yarım yazılmış bir fiş olup olmadığını kontrol edin "
                    + "(" + MenuMalzemeFisleri + "); varsa Norvelia ile birlikte değerlendirin.");
                return k;
            }

            // 12) LOGO FİŞİ RET — (Kod:/fişi:/Fire)
            if (Icerir(h, "Kod:") || Icerir(h, "fişi:") || Icerir(h, "Fire "))
            {
                // Markers taken from Logo rejection texts; LogoRedetti narrows them further by
                // keyword. They are tested late so the more specific patterns above win.
                LogoRedetti(k, b, h);
                return k;
            }

            // 13) TANIMSIZ
            Tanimsiz(k, b);
            // Fallback entry for any text that none of the rules recognise.
            return k;
        }

        // --- Durum blokları --------------------------------------------------

        private static void KuklaKart(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            // Waste labels get a different edit step, pointing to a waste stock whose MARKA names
            // the raw material; other types get a generic choose-the-real-product step.
            var fire = b.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.Fire;
            k.Kategori = "Yanlış ürün: etiket adı boş (kukla) Logo kartına basılmış";
            // Shared responsibility: the label is fixed in the app, while the nameless card is
            // retired on the Logo side.
            k.SorumluKodu = "IKISI"; k.Sorumlu = SorumluIkisi;
            k.Neden = "Etiket, Logo'da adı boş olan " + StokMetni(b) + " stok kartına basılmış. Bu kart gerçek "
                + "bir ürün değildir: MARKA alanı ve reçetesi olmadığı için LogoAktarım, fişte sarf edilecek "
                + "hammaddeyi bulamaz ve fişi yazamaz. Kiosk ekranları eskiden ürün listesinin İLK satırını "
                + "kendiliğinden seçiyordu; liste ada göre sıralı olduğu için adı boş kart en başta duruyordu "
                + "(16 Eyl 2026 sürümüyle bu otomatik seçim kaldırıldı).";
            k.Adimlar.Add("Etiketin gerçekte hangi ürün olduğunu üretim/depo sorumlusuyla netleştirin: " + EtiketKunye(b) + ".");
            k.Adimlar.Add(fire
                ? "IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → 'Stok' alanında fire edilen meyvenin FİRE stoğunu "
                  + "seçin (örnek: '152.02.01.995 KİRAZ FİRE'; bu fire kartının Logo'da MARKA alanında ilgili "
                  + "hammadde kodu dolu olmalıdır) → birim ve net ağırlığı kontrol edin → KAYDET."
                : "IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → 'Stok' alanında gerçek ürünü "
                  + "seçin → birim ve miktarın ürüne uygun olduğunu kontrol edin → KAYDET.");
            k.Adimlar.Add("Etiket yanlışlıkla basıldıysa ve fiziksel karşılığı yoksa: IXVONOR → Etiket Düzeltme → "
                + "etiketi silin. Etiket Logo'ya hiç aktarılmadığı için Logo'da iptal gerekmez; kayıt aktarım "
                + "listesinde 'Atlandı' olarak kapanır.");
            k.Adimlar.Add("(Logo yöneticisi — tekrarını önlemek için) " + MenuMalzemeler + " → " + StokMetni(b)
                + " kartını açın → 'Kullanım Dışı' olarak işaretleyin → Kaydet. Adı boş olup gerçekten kullanılan "
                + "kartlara (ör. 152.04.01.151) açıklama girin; böylece kiosk ürün listelerinde boş satır kalmaz.");
            // Verification follows the label-edit path, since the main fix here is editing the
            // label.
            k.Dogrulama = DogrulamaIxvonor();
        }

        /// <summary>
        /// Reached when the chosen product's stock code starts with the raw-material prefix. The
        /// whole fix is on the label, so only the app user is responsible, and verification relies
        /// on the automatic retry.
        /// </summary>
        private static void HammaddeUrunOlarakSecilmis(LogoHataRehberKaydi k, LogoHataBaglami b, string onek)
        {
            k.Kategori = "Yanlış ürün: hammadde kartı üretilen ürün olarak seçilmiş";
            k.SorumluKodu = "IXVONOR"; k.Sorumlu = SorumluIxvonor;
            // k.EvrakTipi already holds the readable type name set in Olustur, so the sentence
            // reads, for example, 'Market Üretim etiketinde'.
            k.Neden = StokMetni(b) + " bir HAMMADDE kartıdır ('" + onek + "' ile başlar). " + k.EvrakTipi
                + " etiketinde üretilen ÜRÜN (mamul) olarak seçilmiş. LogoAktarım üretim fişinde ürünün hangi "
                + "hammaddeden üretildiğini (sarf) arar; hammadde kartının kendisinin bir hammaddesi olmadığı için "
                + "fiş yazılamaz. Kioskta ürün listesinden yanlış satır seçilmiş olabilir.";
            k.Adimlar.Add("Etiketin gerçekte hangi ürün olduğunu netleştirin: " + EtiketKunye(b) + ".");
            k.Adimlar.Add("IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → 'Stok' alanında üretilen ürünü seçin "
                + "(örneğin aynı meyvenin '152.' ile başlayan market/hal ürünü) → birim ve miktarı kontrol edin → KAYDET.");
            k.Adimlar.Add("Etiket yanlışlıkla basıldıysa: IXVONOR → Etiket Düzeltme → etiketi silin "
                + "(Logo'ya aktarılmadığı için Logo'da iptal gerekmez).");
            k.Adimlar.Add("(Önlem) Kiosk sezon parametrelerinde bu üretim ekranının stok ek kriteri '" + onek
                + "' ile başlayan hammadde kartlarını listelemeyecek şekilde düzenlenebilir — gerekirse Norvelia'den destek isteyin.");
            k.Dogrulama = DogrulamaIxvonor();
        }

        private static void MarkaBos(LogoHataRehberKaydi k, LogoHataBaglami b, string onek)
        {
            // More than one prefixed recipe line makes coklu true, which changes the category, the
            // cause sentence and whether the recipe alternative is offered. Otherwise the cause
            // reports that no prefixed line exists.
            var coklu = b.ReceteHammaddeSayisi > 1;
            var fire = b.EvrakTipi == (int)NorveliaVeLogoEvrakTipi.Fire;
            k.Kategori = coklu
                ? "Logo kartı eksik: MARKA boş ve reçetede birden fazla hammadde var"
                : "Logo kartı eksik: ürünün hammadde eşleşmesi (MARKA) yok";
            // Responsibility is Logo's because the product card itself lacks the mapping.
            k.SorumluKodu = "LOGO"; k.Sorumlu = SorumluLogo;
            k.Neden = "LogoAktarım, " + k.EvrakTipi + " fişinde sarf edilecek hammaddeyi ürün kartının MARKA "
                + "alanından okur: MARKA KODU = hammadde STOK KODU (örnek: ürün '152.02.01.001' için MARKA "
                + "'150.01.01.001'). MARKA boşsa ürün reçetesindeki '" + onek + "' ile başlayan TEK kalemi kullanır. "
                + StokMetni(b) + " kartında MARKA boş ve reçetede "
                + (coklu
                    ? b.ReceteHammaddeSayisi + " adet '" + onek + "' kalemi var (hangisinin sarf edileceği belirsiz)."
                    : "'" + onek + "' kalemi yok.")
                + " Bu yüzden hammadde belirlenemiyor.";
            k.Adimlar.Add("Önce etiketin DOĞRU ürüne basıldığını teyit edin. Ürün yanlışsa Logo'yu değiştirmeyin; IXVONOR kullanıcısı Etiket Düzenle'den doğru ürünü seçsin (" + EtiketKunye(b) + ").");
            // BenzerHammaddeler is appended only when non-blank, as a list of candidate cards from
            // the same group.
            k.Adimlar.Add(MenuMalzemeler + " → " + StokMetni(b) + " kartını açın ve bu ürünün hangi hammaddeden üretildiğini belirleyin."
                + (string.IsNullOrWhiteSpace(b.BenzerHammaddeler) ? "" : " Aynı ürün grubundaki hammadde kartları: " + b.BenzerHammaddeler + "."));
            k.Adimlar.Add(MenuMarkalar + " listesinde KODU hammadde stok koduyla BİREBİR aynı olan bir marka olup olmadığına bakın. Yoksa 'Ekle': Kodu = hammadde stok kodu (örnek '150.01.14.001'), Açıklama = hammadde adı → Kaydet.");
            k.Adimlar.Add(StokMetni(b) + " kartında 'Marka' alanına bu markayı seçin → Kaydet. Aynı hammaddeden üretilen diğer ürün kartlarında da MARKA'nın dolu olduğunu kontrol edin (boş olanlar aynı hatayı verecektir).");
            // The recipe alternative is offered only when coklu is false, because adding a line to
            // a recipe that already has several prefixed lines would keep the lookup ambiguous.
            if (!coklu)
                k.Adimlar.Add("Alternatif (MARKA kullanılmayacaksa): " + MenuReceteler + " → " + StokMetni(b)
                    + " reçetesine hammaddeyi '" + onek + "' kodlu TEK kalem olarak ekleyin. Reçetede birden fazla '"
                    + onek + "' kalemi olursa yine hata verir; MARKA yöntemi önceliklidir.");
            // Waste labels get one extra step about the waste stock's MARKA.
            if (fire)
                k.Adimlar.Add("Bu bir FİRE etiketidir: Logo'da fire stoğunun (ör. 'KİRAZ FİRE') MARKA'sı, fire edilen meyvenin hammadde kodunu göstermelidir.");
            // The retry step comes last, after all the Logo edits are listed.
            k.Adimlar.Add(AdimYenidenDene);
            k.Dogrulama = DogrulamaLogo(b);
        }

        private static void MarkaKartiYok(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            // Takes the code from the context first. If it is blank, the code is pulled from the
            // quotes after 'hammadde kodu' in the error text; with no match, Groups[1].Value is
            // empty, so the sentences show ''.
            var kod = string.IsNullOrWhiteSpace(b.MarkaKodu) ? Regex.Match(b.Hata ?? "", @"hammadde kodu '([^']+)'").Groups[1].Value : b.MarkaKodu;
            // Count of other products sharing the MARKA, clamped at zero: 4 users give 3, while 1
            // or 0 give 0, which drops the 'other products' sentence from option A.
            var diger = Math.Max(0, b.AyniMarkaUrunSayisi - 1);
            k.Kategori = "Logo kartı hatalı: MARKA'daki hammadde kodu Logo'da stok kartı değil";
            k.SorumluKodu = "LOGO"; k.Sorumlu = SorumluLogo;
            // With more than one product on the MARKA, the cause quotes the exact count; otherwise
            // it speaks of other cards in general.
            k.Neden = StokMetni(b) + " kartının MARKA alanında '" + kod + "' yazıyor. LogoAktarım bu değeri sarf "
                + "edilecek HAMMADDE STOK KODU olarak kullanır; ancak Logo'da '" + kod + "' kodlu bir malzeme "
                + "kartı yok (ya da ana birimi tanımsız). "
                + (b.AyniMarkaUrunSayisi > 1
                    ? "Bu MARKA'yı kullanan " + b.AyniMarkaUrunSayisi + " aktif ürün kartının HEPSİ, üretim ve fire etiketlerinde aynı hatayı verecektir."
                    : "Bu MARKA'yı kullanan diğer ürün kartları da aynı hatayı verecektir.");
            k.Adimlar.Add("Doğru hammadde kodunu belirleyin." + (string.IsNullOrWhiteSpace(b.BenzerHammaddeler) ? "" : " Logo'da bu gruptaki mevcut hammadde kartları: " + b.BenzerHammaddeler + "."));
            k.Adimlar.Add("SEÇENEK A — doğru hammadde kartı zaten varsa (önerilen): " + MenuMarkalar + "'da KODU o hammadde stok koduyla aynı olan markayı bulun (yoksa ekleyin). "
                + "Ardından " + MenuMalzemeler + " → " + StokMetni(b) + " kartını açıp 'Marka' alanını bu markayla değiştirin → Kaydet."
                + (diger > 0 ? " '" + kod + "' markasını kullanan diğer " + diger + " ürün kartında da aynısını yapın (Malzemeler listesinde Marka kolonuna göre sıralayıp bulabilirsiniz)." : ""));
            k.Adimlar.Add("SEÇENEK B — '" + kod + "' gerçekten ayrı bir hammadde ise: " + MenuMalzemeler + " → Ekle: kart türü Hammadde, Kodu '" + kod + "', uygun açıklama, birim seti ana birimi KG → Kaydet. Bu durumda ürün kartlarına dokunmanız gerekmez.");
            k.Adimlar.Add("DİKKAT: '" + kod + "' markasının KODUNU değiştirmeyin; bu markayı kullanan tüm ürünleri birlikte etkiler ve geçmiş kayıtlarla tutarlılığı bozar.");
            // The bulk-retry hint is appended only when several products share the MARKA.
            k.Adimlar.Add(AdimYenidenDene + (b.AyniMarkaUrunSayisi > 1 ? " Aynı MARKA'lı diğer ürünlerin hatalı etiketleri için 'TÜMÜNÜ YENİDEN DENE' kullanın." : ""));
            k.Dogrulama = DogrulamaLogo(b);
        }

        private static void AnaBirimYok(LogoHataRehberKaydi k, LogoHataBaglami b, string h)
        {
            // Extracts the raw-material code quoted after "Hammadde '" in the error text. When it
            // is absent, a placeholder phrase keeps the sentences readable.
            var hammadde = Regex.Match(h, @"Hammadde '([^']+)'").Groups[1].Value;
            if (string.IsNullOrWhiteSpace(hammadde)) hammadde = "(hata metnindeki hammadde)";
            k.Kategori = "Logo kartı eksik: sarf edilecek hammaddenin ana birimi yok";
            k.SorumluKodu = "LOGO"; k.Sorumlu = SorumluLogo;
            k.Neden = StokMetni(b) + " için sarf edilecek hammadde '" + hammadde + "' bulundu, ancak bu hammaddenin "
                + "ana birimi (KG gibi) IXVONOR stok görünümünde okunamadı. Hammadde kartı pasif (kullanım dışı) "
                + "olabilir, birim seti atanmamış olabilir ya da kart silinmiş olabilir.";
            k.Adimlar.Add(MenuMalzemeler + " → '" + hammadde + "' kartını açın; kart YOKSA ürünün reçetesini/MARKA'sını doğru hammaddeye yönlendirin (Markalar ve Ürün Reçeteleri).");
            k.Adimlar.Add("Kart varsa 'Kullanım Dışı' işaretli olmadığını kontrol edin.");
            k.Adimlar.Add("Kartın 'Birim Seti' alanında bir birim setinin seçili olduğunu ve ana birimin (genellikle KG) tanımlı olduğunu kontrol edin → Kaydet.");
            k.Adimlar.Add("Kart Logo'da doğru olduğu halde hata sürüyorsa kart IXVONOR stok görünümünün kriterine takılıyor olabilir — Norvelia'e bildirin.");
            k.Adimlar.Add(AdimYenidenDene);
            k.Dogrulama = DogrulamaLogo(b);
        }

        private static void StokKartiYok(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            k.Kategori = "Etiketteki stok kartı Logo'da bulunamadı";
            // Both parties are named because either the card is restored in Logo or the label is
            // re-pointed in the app. The verification text covers both paths by adding the
            // manual-retry note.
            k.SorumluKodu = "IKISI"; k.Sorumlu = SorumluIkisi;
            k.Neden = "Etiketteki stok (STOKID) Logo'da bir malzeme kartına karşılık gelmiyor. Kart Logo'da "
                + "silinmiş, başka firmaya ait ya da IXVONOR stok görünümünden çıkarılmış olabilir.";
            k.Adimlar.Add("(Logo yöneticisi) " + MenuMalzemeler + "'de kartın silinip silinmediğini kontrol edin; yanlışlıkla silindiyse aynı kodla geri açın.");
            k.Adimlar.Add("Kart kalıcı olarak kaldırıldıysa: IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi
                + " → geçerli bir stok seçin → KAYDET (" + EtiketKunye(b) + ").");
            k.Adimlar.Add("Etiket geçersizse IXVONOR → Etiket Düzeltme → etiketi silin.");
            k.Adimlar.Add("Logo'da kart geri açıldıysa: Düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (ya da Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE').");
            k.Dogrulama = DogrulamaIxvonor() + " Logo'da kart geri açıldıysa 'yeniden dene' gerekir.";
        }

        private static void EtiketSilinmis(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            // Normally this closes by itself as skipped. The steps matter only when a half-written
            // voucher with the transfer number still exists in Logo, recognised by the 'ETK:' note
            // on its lines.
            k.Kategori = "Etiket IXVONOR'de silinmiş";
            k.SorumluKodu = "IXVONOR"; k.Sorumlu = SorumluIxvonor;
            k.Neden = "Etiket aktarım kuyruğuna alındıktan sonra IXVONOR'de silinmiş; aktarılacak bir hareket kalmadı.";
            k.Adimlar.Add("Normalde işlem gerekmez: LogoAktarım bir sonraki turda Logo'da bu numarayla fiş olmadığını doğrular ve kaydı 'Atlandı' olarak kapatır.");
            k.Adimlar.Add("Kayıt listeden düşmüyorsa Logo'da '" + b.FisNo + "' numaralı yarım yazılmış bir fiş vardır: Logo yöneticisi "
                + MenuMalzemeFisleri + " → fiş no '" + b.FisNo + "' → satır açıklamasında 'ETK:" + b.EtiketNumarasi + "' olduğunu doğrulayıp fişi iptal etmeli.");
            k.Adimlar.Add("Etiket yanlışlıkla silindiyse IXVONOR yöneticisi etiketi geri almalı (Etiket Düzeltme / ilgili ekranın geri al işlemi); geri alınan etiket yeniden aktarılır.");
            k.Dogrulama = "Kayıt bir sonraki turda 'Atlandı' olarak kapanır ve bu listeden düşer.";
        }

        private static void CariEksik(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            // Shared case: the customer is chosen on the label, but the Logo account card must
            // also exist. It is reused as-is by LogoRedetti.
            k.Kategori = "Müşteri (cari) eksik: irsaliye kesilemiyor";
            k.SorumluKodu = "IKISI"; k.Sorumlu = SorumluIkisi;
            k.Neden = "İrsaliye ve iade irsaliyesi bir cari hesap ister. Etikette müşteri seçilmemiş ya da seçilen "
                + "müşteri Logo cari kartıyla eşleşmiyor.";
            k.Adimlar.Add("IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → 'Müşteri' alanında doğru cariyi seçin → KAYDET.");
            k.Adimlar.Add("(Logo yöneticisi) Logo Tiger 3 → Finans → Cari Hesaplar'da müşteri kartının var ve kullanımda olduğunu, kodunun değişmediğini kontrol edin.");
            k.Adimlar.Add("Cari Logo'da yeni açıldıysa IXVONOR müşteri listesinin güncellenmesi için ekranı yeniden açın; sonra etiketi düzenleyin.");
            k.Dogrulama = DogrulamaIxvonor();
        }

        private static void IptalHatasi(LogoHataRehberKaydi k, LogoHataBaglami b, string h)
        {
            // Responsibility is set before branching, so both sub-cases share it.
            k.SorumluKodu = "LOGO"; k.Sorumlu = SorumluLogo;
            // SPECODE texts mean the voucher's special code did not mark it as the transfer's own.
            // The steps therefore confirm ownership through the 'ETK:' note before any manual
            // cancel.
            if (Icerir(h, "SPECODE"))
            {
                k.Kategori = "Logo iptali durduruldu: fiş IXVONOR'ye ait görünmüyor";
                k.Neden = "Silinen ya da düzeltilen etiketin Logo'daki '" + b.FisNo + "' numaralı fişi iptal edilmek istendi; "
                    + "ancak fişin özel kodu (AUXIL_CODE) 'MBT' değil. Bu numarada IXVONOR dışında girilmiş bir fiş "
                    + "olabileceği için LogoAktarım güvenlik gereği fişe DOKUNMADI.";
                k.Adimlar.Add("Logo Tiger 3 → Malzeme Yönetimi → Hareketler → Malzeme Fişleri (irsaliye ise "
                    + "Satış → Hareketler → Satış İrsaliyeleri) → fiş no '" + b.FisNo + "' ile arayın.");
                k.Adimlar.Add("Fiş satırlarının açıklamasında 'ETK:" + b.EtiketNumarasi + "' geçip geçmediğine bakın.");
                k.Adimlar.Add("Fiş bu etikete aitse fişi elle iptal edin (fiş üzerinde sağ tık → İptal Et) — irsaliyede yalnız etiketin satırını çıkarın.");
                k.Adimlar.Add("Fiş bu etikete ait DEĞİLSE fişe DOKUNMAYIN; etiket numarası ve fiş no ile Norvelia'e bildirin.");
                k.Adimlar.Add("İptal tamamlanınca: Düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (ya da Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE').");
            }
            else
            {
                // Other cancellation failures list the Logo-side blockers and quote the attempt
                // count from DenemeSayisi.
                k.Kategori = "Logo fişi iptal edilemedi";
                k.Neden = "Silinen ya da düzeltilen etiketin '" + b.FisNo + "' numaralı Logo fişini LogoAktarım "
                    + b.DenemeSayisi + " kez iptal etmeyi " + "denedi, Logo kabul etmedi. Olası sebepler: fiş faturalanmış "
                    + "ya da başka bir belgeye bağlanmış, fiş tarihi kilitli bir döneme düşüyor, fiş Logo'da başka bir kullanıcıda açık.";
                k.Adimlar.Add("Logo Tiger 3 → Malzeme Yönetimi → Hareketler → Malzeme Fişleri (irsaliye ise "
                    + "Satış İrsaliyeleri) → fiş no '" + b.FisNo + "' → fişin faturaya bağlı olup olmadığını kontrol edin; bağlıysa önce fatura bağlantısını/faturayı düzeltin.");
                k.Adimlar.Add("Fiş tarihinin kilitli bir döneme düşüp düşmediğini kontrol edin; gerekiyorsa tarih kilidini geçici olarak kaldırın.");
                k.Adimlar.Add("Fişi Logo'da elle iptal edin (sağ tık → İptal Et); irsaliyede yalnız etiketin satırını çıkarın.");
                k.Adimlar.Add("Ardından: Düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (ya da Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE'). LogoAktarım iptalin yapıldığını doğrulayıp kaydı kapatır.");
            }
            // Verification is shared by both branches and mentions the re-queue under a revised
            // voucher number for edited labels.
            k.Dogrulama = "Fiş Logo'da iptal edildikten sonra 'yeniden dene' ile LogoAktarım iptali doğrular; kayıt listeden düşer. Düzeltilen bir etiketse aynı turda yeni fiş numarasıyla (…-R1) yeniden aktarım sırasına girer.";
        }

        /// <summary>Logo ret kalıpları: dönem/tarih, eksi stok, birim, ambar, işyeri, cari.</summary>
        private static void LogoRedetti(LogoHataRehberKaydi k, LogoHataBaglami b, string h)
        {
            // Defaults to Logo responsibility; the cari branch overrides this through CariEksik.
            k.SorumluKodu = "LOGO"; k.Sorumlu = SorumluLogo;
            // Turkish lowercasing turns, for example, 'DÖNEM KİLİTLİ' into 'dönem kilitli',
            // matching the lowercase keywords. The checks below use case-sensitive Contains on
            // this lowered text.
            var mesaj = h.ToLower(Tr);

            // Branches are tried in order and the first keyword hit wins; a message containing
            // both 'birim' and 'ambar' is reported as a unit problem.
            if (mesaj.Contains("dönem") || mesaj.Contains("kilit") || mesaj.Contains("kapalı") || mesaj.Contains("kapali"))
            {
                k.Kategori = "Logo fişi kabul etmedi: tarih / dönem kilidi";
                k.Neden = "Etiket tarihi (" + ZamanMetni(b.Tarih) + ") Logo'da kayıt girişine kapalı bir tarihe ya da döneme düşüyor.";
                k.Adimlar.Add("Logo'da firma/dönemin açık olduğunu ve tarih kilidini (kayıt girişine kapalı tarih) kontrol edin; gerekiyorsa kilidi bu tarih için açın.");
                k.Adimlar.Add("Etiket tarihinin doğru olduğundan emin olun; yanlışsa IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → Tarih → KAYDET (bu durumda kayıt kendiliğinden yeniden denenir).");
            }
            else if (mesaj.Contains("eksi") || mesaj.Contains("negatif") || mesaj.Contains("yetersiz"))
            {
                k.Kategori = "Logo fişi kabul etmedi: stok eksiye düşüyor";
                // Names the label's depot. The first step points to inbound records, because their
                // pending errors must be cleared before this outbound voucher can pass.
                k.Neden = "Fiş, " + b.DepoNo + " numaralı ambardaki stok miktarını eksiye düşürüyor ve Logo'da eksi stok kontrolü açık.";
                k.Adimlar.Add("Ambar " + b.DepoNo + "'a mal GİREN kayıtların (hammadde girişi, döküm, üretim) Logo'ya aktarılmış olduğunu bu rehberde kontrol edin — önce onların hataları giderilmelidir.");
                k.Adimlar.Add("Logo'da ilgili stok kartının ambar bazlı miktarını kontrol edin (Malzeme Yönetimi → Raporlar → Malzeme Ambar Durum).");
                k.Adimlar.Add("Gerçek stok doğruysa eksi stok kontrolü parametresini firma politikasına göre değerlendirin.");
            }
            else if (mesaj.Contains("birim"))
            {
                k.Kategori = "Logo fişi kabul etmedi: birim tanımsız";
                // Quotes both the label's unit code and the stock text, so the Logo user knows
                // which unit set to inspect.
                k.Neden = "Fişteki birim ('" + b.BirimKodu + "') " + StokMetni(b) + " kartının birim setinde tanımlı değil.";
                k.Adimlar.Add(MenuMalzemeler + " → " + StokMetni(b) + " → Birim Seti: '" + b.BirimKodu + "' biriminin sette olduğunu ve çevrim katsayısını kontrol edin.");
                k.Adimlar.Add("Etiketin birimi yanlışsa IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → Birim → KAYDET.");
            }
            else if (mesaj.Contains("ambar"))
            {
                k.Kategori = "Logo fişi kabul etmedi: ambar tanımsız ya da yetkisiz";
                // The ambar branch covers both the label's depot and the source or target depot
                // from the transfer settings, since either can be rejected.
                k.Neden = "Fişteki ambar (" + b.DepoNo + " ya da LogoAktarım ayarındaki kaynak/hedef ambar) Logo'da tanımlı "
                    + "değil ya da NORVELIA kullanıcısının bu ambara yetkisi yok.";
                k.Adimlar.Add("Logo'da " + b.DepoNo + " numaralı ambarın tanımlı olduğunu kontrol edin.");
                k.Adimlar.Add("Logo Sistem İşletmeni → Kullanıcılar → NORVELIA kullanıcısının ambar ve işyeri yetkilerini kontrol edin.");
                k.Adimlar.Add("LogoAktarım → Ayarlar sekmesinde tip " + b.EvrakTipi + " satırının kaynak/hedef ambarlarının doğru olduğunu kontrol edin.");
            }
            else if (mesaj.Contains("işyeri") || mesaj.Contains("division"))
            {
                k.Kategori = "Logo fişi kabul etmedi: işyeri (bölüm) tanımsız ya da yetkisiz";
                k.Neden = "Fişteki işyeri numarası Logo'da tanımlı değil ya da NORVELIA kullanıcısının yetkisi yok.";
                k.Adimlar.Add("LogoAktarım → Ayarlar → tip " + b.EvrakTipi + " satırındaki kaynak/hedef işyeri numaralarını kontrol edin.");
                k.Adimlar.Add("Logo Sistem İşletmeni → Kullanıcılar → NORVELIA kullanıcısının işyeri yetkilerini kontrol edin.");
            }
            else if (mesaj.Contains("cari") || mesaj.Contains("arp"))
            {
                // Delegates entirely and returns early. This path therefore gets CariEksik's
                // shared responsibility and label-edit verification, not the retry step and
                // DogrulamaLogo added at the end.
                CariEksik(k, b);
                return;
            }
            else
            {
                // Fallback for Logo rejections that match none of the keywords; the raw message is
                // the only source of the cause.
                k.Kategori = "Logo fişi kabul etmedi (Logo doğrulama hatası)";
                k.Neden = "Logo Objects fişi kaydetmeyi reddetti. Sebep, sistem hata metnindeki Logo mesajında yazar "
                    + "(parantez içindeki ID ve 'Kod' değerleri Logo Objects doğrulama kodlarıdır).";
                k.Adimlar.Add("Sistem hata metnindeki Logo mesajını okuyun; hangi alanın reddedildiğini gösterir.");
                // Repeats the voucher's values so the Logo user can reproduce the rejection in a
                // draft that is not saved.
                k.Adimlar.Add("Gerekirse aynı bilgilerle Logo'da elle deneme fişi açarak (KAYDETMEDEN) reddedilen alanı görün: tarih " + ZamanMetni(b.Tarih) + ", "
                    + "ambar " + b.DepoNo + ", stok " + StokMetni(b) + ", miktar " + Sayi(b.Miktar) + " " + b.BirimKodu + ", net " + Sayi(b.Net) + " kg.");
                k.Adimlar.Add("Eksik/hatalı tanımı (kart, birim, ambar, yetki, tarih kilidi) Logo'da tamamlayın.");
                k.Adimlar.Add("Çözülemezse sistem hata metninin tamamını ve etiket numarasını Norvelia'e iletin.");
            }
            // Reached by every branch except cari, which has already returned.
            k.Adimlar.Add(AdimYenidenDene);
            k.Dogrulama = DogrulamaLogo(b);
        }

        /// <summary>
        /// Common filler for software-side cases: the caller supplies the category, the cause and
        /// any number of steps, which are added in the given order. The verification text is fixed.
        /// </summary>
        private static void Yazilim(LogoHataRehberKaydi k, LogoHataBaglami b, string kategori, string neden, params string[] adimlar)
        {
            k.Kategori = kategori;
            k.SorumluKodu = "YAZILIM"; k.Sorumlu = SorumluYazilim;
            k.Neden = neden;
            k.Adimlar.AddRange(adimlar);
            k.Dogrulama = "Ayar/yazılım düzeltmesinden sonra 'yeniden dene' ile kayıt aktarılır ve listeden düşer.";
        }

        private static void Tanimsiz(LogoHataRehberKaydi k, LogoHataBaglami b)
        {
            // Responsibility is shared because the unknown text could point to either side; the
            // steps ask the reader to classify it first.
            k.Kategori = "Tanımlanmamış hata";
            k.SorumluKodu = "IKISI"; k.Sorumlu = SorumluIkisi;
            k.Neden = "Bu hata metni rehberin tanıdığı kalıplardan biri değil. Sebep sistem hata metninde yazar.";
            k.Adimlar.Add("Sistem hata metnini okuyun: Logo kaynaklı bir ret mi (kart, birim, ambar, tarih), yoksa etiket verisi mi (stok, müşteri, miktar)?");
            k.Adimlar.Add("Etiket verisi hatalıysa: IXVONOR → Etiket Düzenle → etiket no " + b.EtiketNumarasi + " → düzeltin → KAYDET (" + EtiketKunye(b) + ").");
            k.Adimlar.Add("Logo tanımı eksikse Logo'da tamamlayıp: Düzeltmeden sonra LogoAktarım → Hata Rehberi → 'SEÇİLİYİ YENİDEN DENE' (ya da Hatalı Kayıtlar → 'TÜMÜNÜ YENİDEN DENE').");
            k.Adimlar.Add("Anlaşılamazsa sistem hata metninin tamamını ve etiket numarasını Norvelia'e iletin (rehbere yeni kural eklenir).");
            k.Dogrulama = "Etiket düzenlendiyse kayıt kendiliğinden, Logo'da düzeltme yapıldıysa 'yeniden dene' ile tekrar denenir; başarılı olunca listeden düşer.";
        }

        // --- Toplama + Logo bağlantı rehberi ---------------------------------

        /// <summary>Önce aksiyon alan sorumluya göre (Logo önce), sonra kategori, sonra etiket no ile sıralar.</summary>
        public static List<LogoHataRehberKaydi> Sirala(IEnumerable<LogoHataRehberKaydi> kayitlar)
        {
            // A null input yields an empty list. Entries are sorted by rank in SorumluSirasi (99
            // for unknown codes), then by category in ordinal string order, then by label number.
            // Codes YAZILIM, LOGO and X come out as LOGO, YAZILIM, X.
            return (kayitlar ?? Enumerable.Empty<LogoHataRehberKaydi>())
                .OrderBy(k => { var i = Array.IndexOf(SorumluSirasi, k.SorumluKodu); return i < 0 ? 99 : i; })
                .ThenBy(k => k.Kategori, StringComparer.Ordinal)
                .ThenBy(k => k.Etiket)
                .ToList();
        }

        /// <summary>Aynı sorunlu kayıtların toplu düzeltilmesi (Logo'da ürün-hammadde eşleşmesi vb.) için özet.</summary>
        public static List<LogoHataKategoriOzeti> KategoriOzeti(IEnumerable<LogoHataRehberKaydi> kayitlar)
        {
            // Groups on category, code and label together, so the same category under two
            // responsible parties gives two rows. OrnekEtiketler lists up to ten label numbers in
            // ascending order, so 12 labels show the first 10 followed by ', …'. Rows are sorted
            // by rank, then by larger count first.
            return (kayitlar ?? Enumerable.Empty<LogoHataRehberKaydi>())
                .GroupBy(k => new { k.Kategori, k.SorumluKodu, k.Sorumlu })
                .Select(g => new LogoHataKategoriOzeti
                {
                    Kategori = g.Key.Kategori, SorumluKodu = g.Key.SorumluKodu, Sorumlu = g.Key.Sorumlu,
                    Adet = g.Count(),
                    OrnekEtiketler = string.Join(", ", g.Select(x => x.Etiket)
                        .OrderBy(x => x).Take(10))
                        + (g.Count() > 10 ? ", …" : "")
                })
                .OrderBy(o => { var i = Array.IndexOf(SorumluSirasi, o.SorumluKodu); return i < 0 ? 99 : i; })
                .ThenByDescending(o => o.Adet)
                .ToList();
        }

        /// <summary>BaglantiSql sonucundan Logo bağlantı rehberi üretir.</summary>
        public static LogoBaglantiDurumu BaglantiRehberi(IDataRecord r)
        {
            // Reads the four aliases produced by BaglantiSql: ADET, SON, SONBASARILI and MESAJ.
            // The record must come from that query so the name lookups find these columns.
            return BaglantiRehberi(Int(r, "ADET"), Zaman(r, "SON"), Zaman(r, "SONBASARILI"), Str(r, "MESAJ"));
        }

        /// <summary>Elle test edilebilir çekirdek.</summary>
        public static LogoBaglantiDurumu BaglantiRehberi(int adet, DateTime? son, DateTime? sonBasarili, string mesaj)
        {
            // No login failures in the window means no connection section. Null is returned, and
            // MetinRaporu then leaves the block out.
            if (adet <= 0) return null;
            // Resolved only when both times exist and the latest success is strictly later:
            // failure 10:05 with success 10:06 is resolved, but equal times or a missing success
            // time leave it unresolved.
            var cozuldu = sonBasarili.HasValue && son.HasValue && sonBasarili.Value > son.Value;
            var d = new LogoBaglantiDurumu
            {
                Adet24Saat = adet, SonZaman = ZamanMetni(son), SonMesaj = mesaj ?? "", Cozuldu = cozuldu
            };
            // The second sentence switches on cozuldu, between 'working again' and 'no success
            // since'.
            d.Ozet = string.Format("Son 24 saatte {0} kez Logo'ya bağlanılamadı (son hata {1}). ", adet, ZamanMetni(son))
                + (cozuldu
                    ? "Sonrasında bağlantı yeniden kuruldu (" + ZamanMetni(sonBasarili) + "); şu an çalışıyor."
                    : "Son hatadan sonra başarılı bağlantı YOK — aktarım duruyor olabilir.");
            // A blank message prints '(yok)', so the cause sentence never ends empty.
            d.Neden = "LogoAktarım her turda Logo Objects ile NORVELIA kullanıcısı olarak firma/döneme giriş yapar. "
                + "Giriş reddedilirse o turdaki hiçbir etiket aktarılamaz (kayıtlar kuyrukta bekler, kaybolmaz). "
                + "Logo'nun döndürdüğü mesaj: " + (string.IsNullOrWhiteSpace(mesaj) ? "(yok)" : mesaj);
            // Fixed troubleshooting steps, in the order the report numbers them.
            d.Adimlar.Add("LogoAktarım → 'LOGO SERVİSİNİ YENİDEN BAŞLAT' (LogoLObjectRestService; uygulama yönetici olarak çalışıyor olmalı).");
            d.Adimlar.Add("Logo'da NORVELIA kullanıcısının asılı kalmış açık oturumu olup olmadığını kontrol edin (Logo Sistem İşletmeni → aktif kullanıcılar); varsa oturumu kapatın.");
            d.Adimlar.Add("Logo lisansında eşzamanlı kullanıcı sayısının dolmadığını kontrol edin.");
            d.Adimlar.Add("Aktif firma/dönemin Logo'da açık olduğunu ve SQL Server'a (192.168.16.18) erişilebildiğini kontrol edin.");
            d.Adimlar.Add("Hata sürerse mesajdaki Logo hata kodunu (varsa) Logo iş ortağı destek kaydına ekleyin.");
            return d;
        }

        /// <summary>Gönderim/kaydetme için metin rapor: bağlantı durumu, kategori özeti ve kayıt ayrıntıları.</summary>
        public static string MetinRaporu(IList<LogoHataRehberKaydi> kayitlar, LogoBaglantiDurumu baglanti,
            string firmaDonem, DateTime olusturma)
        {
            // A null list is treated as empty, so the header still prints '0 hatalı etiket'.
            kayitlar = kayitlar ?? new List<LogoHataRehberKaydi>();
            var sb = new StringBuilder();
            sb.AppendLine("=== IXVONOR → LOGO AKTARIM HATA REHBERİ ===");
            sb.AppendLine("Oluşturma: " + olusturma.ToString("dd.MM.yyyy HH:mm", Tr) + " · " + firmaDonem
                + " · " + kayitlar.Count + " hatalı etiket");
            sb.AppendLine();

            // The connection block appears only when BaglantiRehberi produced a status, which
            // means at least one failure in the window.
            if (baglanti != null)
            {
                sb.AppendLine("--- LOGO BAĞLANTISI ---");
                sb.AppendLine(baglanti.Ozet);
                sb.AppendLine("Neden: " + baglanti.Neden);
                for (var i = 0; i < baglanti.Adimlar.Count; i++)
                    sb.AppendLine("  " + (i + 1) + ". " + baglanti.Adimlar[i]);
                sb.AppendLine();
            }

            // With no records, the report ends after the header and the optional connection block,
            // skipping the summary and the details.
            if (kayitlar.Count == 0)
            {
                sb.AppendLine("Hatalı etiket yok.");
                return sb.ToString();
            }

            sb.AppendLine("--- ÖZET (kategori · sorumlu · adet) ---");
            // The summary is regrouped here from the list, independent of the order of kayitlar.
            foreach (var o in KategoriOzeti(kayitlar))
                sb.AppendLine("  • " + o.Kategori + " · " + o.Sorumlu + " · " + o.Adet + " etiket (" + o.OrnekEtiketler + ")");
            sb.AppendLine();

            var sira = 0;
            // Details are printed in the order given, so pass the list through Sirala first to get
            // responsibility order; sira numbers the records from 1.
            foreach (var k in kayitlar)
            {
                sira++;
                sb.AppendLine(new string('-', 78));
                sb.AppendLine("[" + sira + "] Etiket " + k.Etiket + " · " + k.EvrakTipi + " · Fiş no " + k.FisNo + " · " + k.Durum);
                sb.AppendLine("Kategori : " + k.Kategori);
                sb.AppendLine("Sorumlu  : " + k.Sorumlu);
                sb.AppendLine("Özet     : " + k.Ozet);
                sb.AppendLine("Neden    : " + k.Neden);
                sb.AppendLine("Yapılacaklar:");
                // Steps are numbered from 1 in insertion order, which is why the case methods add
                // their retry step last.
                for (var i = 0; i < k.Adimlar.Count; i++)
                    sb.AppendLine("  " + (i + 1) + ". " + k.Adimlar[i]);
                sb.AppendLine("Nasıl doğrulanır: " + k.Dogrulama);
                // The raw error text comes last, so the text that was matched can be checked
                // against the chosen category.
                sb.AppendLine("Sistem hata metni: " + k.HamHata);
            }
            return sb.ToString();
        }
    }
}
