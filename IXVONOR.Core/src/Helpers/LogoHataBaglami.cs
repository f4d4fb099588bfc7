/*
 * Loads the diagnostic context of failed rows in a LOGO transfer queue and maps each result row to
 * a typed object. The query joins every queue row to its movement, stock card and brand, and
 * derives flags, counts and a list of candidate raw-material codes. Before it is executed, the
 * {ITEMS}, {RECETEVIEW} and {MARK} placeholders must be replaced with table names, and @Onek,
 * @FirmaNo and @DonemNo must be supplied. Oku reads columns by alias, so the aliases in Sql and
 * the names in Oku must stay identical.
 */
using System;
using System.Data;

namespace IXVONOR.Core.Helpers
{
    /// <summary>
    /// LOGO aktarım kuyruğundaki hatalı satırın teşhis girdisi.
    /// </summary>
    public class LogoHataBaglami
    {
        /// <summary>
        /// The LEFT JOINs keep a queue row even when its movement, card or brand is missing, and
        /// ISNULL turns such gaps into 0 or ''. Only statuses 2, 3 and 12 for the given firm and
        /// period are returned, rows whose error starts with "Etiket silindi" are excluded, and the
        /// newest attempt comes first. In BENZERHAMMADDE, STUFF removes the leading ", " from up to
        /// six "code name" pairs, and FOR XML with .value undoes XML escaping. A missing pattern
        /// makes LIKE NULL match nothing, which yields ''.
        /// </summary>
        public const string Sql = @"
SELECT q.LOGICALREF AS KUYRUKREF, CAST(q.DURUM AS INT) AS DURUM, q.EVRAKTIPI, q.ETIKETNUMARASI,
       ISNULL(q.FISNO, '') AS FISNO, ISNULL(q.HATA, '') AS HATA, ISNULL(q.DENEMESAYISI, 0) AS DENEMESAYISI, q.SONDENEME,
       h.TARIH, ISNULL(h.KULLANICIKODU, '') AS OPERATOR, CAST(ISNULL(h.SILINIDIMI, 0) AS INT) AS SILINMIS,
       ISNULL(h.BIRIMKODU, '') AS BIRIMKODU, CAST(ISNULL(h.MIKTAR, 0) AS FLOAT) AS MIKTAR,
       CAST(ISNULL(h.NETAGIRLIK, 0) AS FLOAT) AS NET, ISNULL(h.DEPONO, 0) AS DEPONO,
       CASE WHEN i.LOGICALREF IS NULL THEN 0 ELSE 1 END AS STOKKARTIVAR,
       ISNULL(i.CODE, '') AS STOKKODU, ISNULL(i.NAME, '') AS STOKADI, ISNULL(i.CARDTYPE, 0) AS KARTTIPI,
       ISNULL(m.CODE, '') AS MARKAKODU,
       CASE WHEN m.CODE IS NOT NULL AND EXISTS (SELECT 1 FROM {ITEMS} x WHERE x.CODE = m.CODE) THEN 1 ELSE 0 END AS MARKAKARTIVAR,
       CASE WHEN ISNULL(i.MARKREF, 0) > 0
            THEN (SELECT COUNT(*) FROM {ITEMS} y WHERE y.MARKREF = i.MARKREF AND y.ACTIVE = 0) ELSE 0 END AS AYNIMARKAURUN,
       CASE WHEN i.CODE IS NULL THEN 0
            ELSE (SELECT COUNT(DISTINCT r.STOKALTKODU) FROM {RECETEVIEW} r
                  WHERE r.USTSTOKKODU = i.CODE AND r.STOKALTKODU LIKE @Onek + '%') END AS RECETEHAMMADDE,
       ISNULL(STUFF((SELECT TOP 6 N', ' + x.CODE + N' ' + ISNULL(x.NAME, N'')
                     FROM {ITEMS} x
                     WHERE x.ACTIVE = 0 AND x.CODE LIKE @Onek + '%'
                       AND x.CODE LIKE COALESCE(
                             CASE WHEN LEN(ISNULL(m.CODE, '')) > 0
                                  THEN LEFT(m.CODE, LEN(m.CODE) - CHARINDEX('.', REVERSE(m.CODE))) + '.%' END,
                             @Onek + PARSENAME(i.CODE, 2) + '.%')
                     ORDER BY x.CODE
                     FOR XML PATH(''), TYPE).value('.', 'nvarchar(max)'), 1, 2, N''), N'') AS BENZERHAMMADDE
FROM IXVONOR_LOGOAKTARIM q
LEFT JOIN IXVONOR_HAREKETLER h ON h.LOGICALREF = q.HAREKETID
LEFT JOIN {ITEMS} i ON i.LOGICALREF = h.STOKID
LEFT JOIN {MARK} m ON m.LOGICALREF = i.MARKREF
WHERE q.DURUM IN (2, 3, 12) AND q.FIRMANO = @FirmaNo AND q.DONEMNO = @DonemNo
  AND ISNULL(q.HATA, '') NOT LIKE N'Etiket silindi%'
ORDER BY q.SONDENEME DESC";

        public int KuyrukRef { get; set; }
        public int Durum { get; set; }
        public int EvrakTipi { get; set; }
        public long EtiketNumarasi { get; set; }
        public string FisNo { get; set; } = "";
        public string Hata { get; set; } = "";
        public int DenemeSayisi { get; set; }
        /// <summary>
        /// SONDENEME and TARIH are not wrapped in ISNULL in the query, and TARIH is NULL when no
        /// movement row joins.
        /// </summary>
        public DateTime? SonDeneme { get; set; }
        public DateTime? Tarih { get; set; }
        public string Operator { get; set; } = "";
        public bool Silinmis { get; set; }
        public string BirimKodu { get; set; } = "";
        public double Miktar { get; set; }
        public double Net { get; set; }
        public int DepoNo { get; set; }
        /// <summary>
        /// Set from STOKKARTIVAR, which is 1 only when the movement's stock id found a card.
        /// </summary>
        public bool StokKartiVar { get; set; }
        public string StokKodu { get; set; } = "";
        public string StokAdi { get; set; } = "";
        public int KartTipi { get; set; }
        public string MarkaKodu { get; set; } = "";
        /// <summary>
        /// Set from MARKAKARTIVAR, which is 1 when some item card's code equals the brand code.
        /// </summary>
        public bool MarkaKartiVar { get; set; }
        /// <summary>
        /// Counts items with the same MARKREF and ACTIVE = 0; it is 0 when the card has no brand
        /// reference.
        /// </summary>
        public int AyniMarkaUrunSayisi { get; set; }
        public int ReceteHammaddeSayisi { get; set; }
        public string BenzerHammaddeler { get; set; } = "";

        /// <summary>
        /// The three flags are true only for the value 1, and the codes, name and candidate list
        /// are trimmed after they are read.
        /// </summary>
        public static LogoHataBaglami Oku(IDataRecord r) => new LogoHataBaglami
        {
            KuyrukRef = LogoHataRehberi.Int(r, "KUYRUKREF"),
            Durum = LogoHataRehberi.Int(r, "DURUM"),
            EvrakTipi = LogoHataRehberi.Int(r, "EVRAKTIPI"),
            EtiketNumarasi = LogoHataRehberi.Long(r, "ETIKETNUMARASI"),
            FisNo = LogoHataRehberi.Str(r, "FISNO"),
            Hata = LogoHataRehberi.Str(r, "HATA"),
            DenemeSayisi = LogoHataRehberi.Int(r, "DENEMESAYISI"),
            SonDeneme = LogoHataRehberi.Zaman(r, "SONDENEME"),
            Tarih = LogoHataRehberi.Zaman(r, "TARIH"),
            Operator = LogoHataRehberi.Str(r, "OPERATOR"),
            Silinmis = LogoHataRehberi.Int(r, "SILINMIS") == 1,
            BirimKodu = LogoHataRehberi.Str(r, "BIRIMKODU"),
            Miktar = LogoHataRehberi.Dbl(r, "MIKTAR"),
            Net = LogoHataRehberi.Dbl(r, "NET"),
            DepoNo = LogoHataRehberi.Int(r, "DEPONO"),
            StokKartiVar = LogoHataRehberi.Int(r, "STOKKARTIVAR") == 1,
            StokKodu = LogoHataRehberi.Str(r, "STOKKODU").Trim(),
            StokAdi = LogoHataRehberi.Str(r, "STOKADI").Trim(),
            KartTipi = LogoHataRehberi.Int(r, "KARTTIPI"),
            MarkaKodu = LogoHataRehberi.Str(r, "MARKAKODU").Trim(),
            MarkaKartiVar = LogoHataRehberi.Int(r, "MARKAKARTIVAR") == 1,
            AyniMarkaUrunSayisi = LogoHataRehberi.Int(r, "AYNIMARKAURUN"),
            ReceteHammaddeSayisi = LogoHataRehberi.Int(r, "RECETEHAMMADDE"),
            BenzerHammaddeler = LogoHataRehberi.Str(r, "BENZERHAMMADDE").Trim()
        };
    }
}
