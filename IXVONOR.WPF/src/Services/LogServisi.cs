/*
 * Writes audit rows to the IXVONOR_LOGS table and swallows failures so callers are not
 * interrupted. Aksiyon records one action row and Degisiklikler one row per changed field. Both
 * build LogKaydi entries and pass them, with a fresh 32-hex reference, to Yaz. Yaz opens one
 * connection from the current user session, stamps every row with the same user, kiosk, company,
 * machine and time, and inserts the rows one at a time. For rows about IXVONOR_HAREKETLER, Yaz
 * first calls HareketSnapshot to read that movement's latest row and appends it to the description
 * as name=value text.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Services
{
    /// <summary>
    /// Kayıt-takip servisi — her önemli insan aksiyonu (giriş, stok hareketi, etiket
    /// basımı, firma seçimi vb.) ve her kayıt değişikliği (alan ve
    /// eski/yeni değeriyle) <c>IXVONOR_LOGS</c> tablosuna işlenir.
    /// Asla exception atmaz: log hatası ana akışı bozmaz.
    /// Oturumun bağlantı dizesiyle doğrudan SQL bağlantısı kurulur.
    /// Not: double.ToString() _TR sisteminde virgülle döner (0,3300) — hareket
    /// özetinde InvariantCulture ile formatlanır.
    /// </summary>
    public static class LogServisi
    {
        /// <summary>
        /// Carrier for one row to insert; the constructor's parameter order matches the INSERT
        /// columns from ISLEMTIPI to ACIKLAMA.
        /// </summary>
        private class LogKaydi
        {
            /// <summary>
            /// Alan, Eski and Yeni stay null for action rows and become DBNull in the insert.
            /// </summary>
            public string IslemTipi, Islem, TabloAdi, Alan, Eski, Yeni, Aciklama;
            public int? KayitId;
            public long? EtiketNo;

            public LogKaydi(string it, string i, string t, int? kid, long? eno, string alan, string eski, string yeni, string acik)
            { IslemTipi = it; Islem = i; TabloAdi = t; KayitId = kid; EtiketNo = eno; Alan = alan; Eski = eski; Yeni = yeni; Aciklama = acik; }
        }

        /// <summary>Insan aksiyonu (INSERT/DELETE/ÖZEL — alan değeri yok).</summary>
        public static void Aksiyon(string islemTipi, string islem, string tabloAdi,
            int? kayitId, long? etiketNo, string aciklama = null)
        {
            // Each call gets its own reference, so separate actions are never grouped; any
            // exception from Yaz, including a failed connection, is dropped here.
            try { Yaz(NewRef(), new[] { new LogKaydi(islemTipi, islem, tabloAdi, kayitId, etiketNo, null, null, null, aciklama) }); }
            catch (Exception) { /* log hatası ana akışı bozmaz */ }
        }

        /// <summary>
        /// UPDATE — değişen her alan için ayrı IXVONOR_LOGS satırı (ALAN/ESKIDEGER/YENIDEGER).
        /// Aynı aksiyondaki tüm satırlar tek ISLEMREF altında gruplanır.
        /// </summary>
        public static void Degisiklikler(string islemTipi, string tabloAdi, int? kayitId, long? etiketNo,
            IEnumerable<LogAlanDegisiklik> degisiklikler, string aciklama = null)
        {
            try
            {
                // A null sequence counts as empty, and ToList enumerates it once so the count
                // check and the rows use the same items.
                var liste = (degisiklikler ?? Enumerable.Empty<LogAlanDegisiklik>()).ToList();
                // No changes means no row and no database connection.
                if (liste.Count == 0) return;
                string islemRef = NewRef();
                // Every row gets Islem 'Guncelleme' and the shared reference; the Select is lazy
                // and is only enumerated inside Yaz's insert loop.
                var kayitlar = liste.Select(d => new LogKaydi(islemTipi, "Guncelleme", tabloAdi,
                    kayitId, etiketNo, d.Alan, d.Eski, d.Yeni, aciklama));
                Yaz(islemRef, kayitlar);
            }
            catch (Exception) { }
        }

        private static string NewRef()
        {
            // The N format yields 32 hex digits without hyphens.
            return Guid.NewGuid().ToString("N"); // 32 hex — aynı aksiyondaki satırları bağlar
        }

        private static void Yaz(string islemRef, IEnumerable<LogKaydi> kayitlar)
        {
            string cs = CurrentUserSession.ConnectionString;
            // Without a connection string the call writes nothing and returns quietly.
            if (string.IsNullOrWhiteSpace(cs)) return;

            // Values from the User object win; when it is null, the session's separate fields are
            // used instead.
            int? kid = CurrentUserSession.User?.LogicalRef ?? CurrentUserSession.KullaniciLogicalRef;
            string kod = CurrentUserSession.User?.KullaniciAdi ?? CurrentUserSession.KullaniciAdi;
            int? kioskId = CurrentUserSession.KioskId;
            int? kioskNo = CurrentUserSession.KioskNumarasi;
            int? firmaNo = CurrentUserSession.SeciliFirmaNo;
            string makine = Environment.MachineName;

            // One connection and one timestamp serve every row of the call, so grouped rows share
            // both KAYITZAMANI and ISLEMREF.
            using (var conn = new SqlConnection(cs))
            {
                conn.Open();
                DateTime zaman = DateTime.Now;
                // Aynı log'un hareket snapshot'ı bir aksiyonda aynı kayıt için bir kez okunsun.
                var hareketCache = new Dictionary<string, string>();
                // Rows are inserted one by one with no transaction, so an error partway leaves the
                // earlier rows written and then reaches the caller's catch.
                foreach (var k in kayitlar)
                {
                    // IXVONOR_HAREKETLER kayıtlarında o kaydın SON durumu <c>alan=deger; ...</c> olarak
                    // AÇIKLAMA'ya eklenir (mevcut açıklama korunur, sadece ek).
                    string acik = k.Aciklama;
                    // The table name is compared case-insensitively, and a row needs an id or a
                    // label number to be looked up.
                    if (string.Equals(k.TabloAdi, "IXVONOR_HAREKETLER", StringComparison.OrdinalIgnoreCase)
                        && (k.KayitId.HasValue || k.EtiketNo.HasValue))
                    {
                        // The key joins both parts, e.g. id 42 gives '42|' and label 900 alone
                        // gives '|900', so several field rows for one movement cause a single
                        // query.
                        string hkey = (k.KayitId.HasValue ? k.KayitId.ToString() : "") + "|" + (k.EtiketNo.HasValue ? k.EtiketNo.ToString() : "");
                        // A null snapshot is cached as well, so a movement that cannot be read is
                        // not queried again within the call.
                        if (!hareketCache.TryGetValue(hkey, out string snapshot))
                        {
                            snapshot = HareketSnapshot(conn, k.KayitId, k.EtiketNo);
                            hareketCache[hkey] = snapshot;
                        }
                        // With no existing description the snapshot becomes the description;
                        // otherwise it is appended after ' || HAREKET: '.
                        if (!string.IsNullOrEmpty(snapshot))
                            acik = string.IsNullOrWhiteSpace(acik) ? snapshot : acik + " || HAREKET: " + snapshot;
                    }

                    // All values go in as parameters; nulls are turned into DBNull.Value, since a
                    // parameter whose value is null counts as not supplied.
                    using (var cmd = new SqlCommand(
                        @"INSERT INTO IXVONOR_LOGS
                (KAYITZAMANI, ISLEMREF, KULLANICIID, KULLANICIKODU, KIOSKID, KIOSKNO, ISLEMTIPI, ISLEM,
                 TABLOADI, KAYITID, ETIKETNUMARASI, ALAN, ESKIDEGER, YENIDEGER, ACIKLAMA, MAKINEADI, FIRMANO)
                VALUES (@zaman, @ref, @kid, @kkod, @kioskid, @kioskno, @itip, @islem,
                 @tablo, @kayit, @etiket, @alan, @eski, @yeni, @aciklama, @makine, @firma)", conn))
                    {
                        cmd.Parameters.AddWithValue("@zaman", zaman);
                        cmd.Parameters.AddWithValue("@ref", (object)islemRef ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@kid", (object)kid ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@kkod", (object)kod ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@kioskid", (object)kioskId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@kioskno", (object)kioskNo ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@itip", (object)k.IslemTipi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@islem", (object)k.Islem ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@tablo", (object)k.TabloAdi ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@kayit", (object)k.KayitId ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@etiket", (object)k.EtiketNo ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@alan", (object)k.Alan ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@eski", (object)k.Eski ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@yeni", (object)k.Yeni ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@aciklama", (object)acik ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@makine", (object)makine ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@firma", (object)firmaNo ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        /// <summary>Hareket (IXVONOR_HAREKETLER) satırının son durumunu <c>alan=deger; ...</c> olarak döndürür
        /// (NULL sütunlar atlanır). Hata ya da kayıt yoksa <c>null</c>.</summary>
        private static string HareketSnapshot(SqlConnection conn, int? kayitId, long? etiketNo)
        {
            try
            {
                string where;
                // A positive id takes precedence; an id of 0 or less falls back to the label
                // number, and with neither there is nothing to look up.
                if (kayitId.HasValue && kayitId.Value > 0) where = "LOGICALREF = @id";
                else if (etiketNo.HasValue) where = "ETIKETNUMARASI = @eno";
                else return null;

                // Only fixed fragments are joined into the SQL, and the value is bound below;
                // sorting by LOGICALREF descending picks the newest row when a label number
                // matches several.
                using (var cmd = new SqlCommand(
                    "SELECT TOP 1 * FROM IXVONOR_HAREKETLER WHERE " + where + " ORDER BY LOGICALREF DESC", conn))
                {
                    // Must mirror the branch above so the parameter name matches the chosen WHERE
                    // clause.
                    if (kayitId.HasValue && kayitId.Value > 0) cmd.Parameters.AddWithValue("@id", kayitId.Value);
                    else cmd.Parameters.AddWithValue("@eno", etiketNo.Value);

                    using (var rdr = cmd.ExecuteReader())
                    {
                        if (!rdr.Read()) return null;
                        var sb = new StringBuilder();
                        for (int i = 0; i < rdr.FieldCount; i++)
                        {
                            // NULL columns are skipped entirely, so the text lists only columns
                            // that have values.
                            if (rdr.IsDBNull(i)) continue;
                            object v = rdr.GetValue(i);
                            string vs;
                            // Dates use a fixed day.month.year pattern. Numbers use the invariant
                            // culture with up to four decimals, so 0.33 gives '0.33' rather than
                            // '0,33' and 1.23456 gives '1.2346'. Booleans become 1 or 0.
                            if (v is DateTime dt) vs = dt.ToString("dd.MM.yyyy HH:mm:ss");
                            else if (v is double dbl) vs = dbl.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                            else if (v is float f) vs = f.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                            else if (v is decimal m) vs = m.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
                            else if (v is bool b) vs = b ? "1" : "0";
                            else vs = v.ToString();
                            // Pairs are separated by '; ', giving e.g. 'A=1; B=x'.
                            if (sb.Length > 0) sb.Append("; ");
                            sb.Append(rdr.GetName(i)).Append('=').Append(vs);
                        }
                        return sb.ToString();
                    }
                }
            }
            catch (Exception) { return null; }
        }
    }

    /// <summary>
    /// One changed field for Degisiklikler; each instance becomes one row with ALAN, ESKIDEGER and
    /// YENIDEGER.
    /// </summary>
    public class LogAlanDegisiklik
    {
        public string Alan { get; set; }
        public string Eski { get; set; }
        public string Yeni { get; set; }
    }
}
