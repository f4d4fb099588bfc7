/*
 * Keeps each user's saved report layout XML and colour theme per document type in
 * IXVONOR_RAPORGORUNUMLERI. Rows are keyed by the session user's LogicalRef and the document type.
 * Oku reads a row, Yaz upserts one and Sil deletes one. All three do nothing, or return null, when
 * there is no user, no connection string or any exception. SQL error 208 (invalid object name)
 * sets a static flag that makes every later call skip the database.
 */
using System;
using System.Data.SqlClient;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Helpers
{
    public static class RaporGorunumDeposu
    {
        /// <summary>
        /// Either property can be null when the column holds NULL.
        /// </summary>
        public class Gorunum
        {
            public string LayoutXml { get; set; }
            public string RenkTemasi { get; set; }
        }

        /// <summary>
        /// Process-wide and never reset in this class, so once the table is found missing it is not
        /// queried again until the application restarts.
        /// </summary>
        private static bool _tabloYok;

        // ====================== READ ======================
        public static Gorunum Oku(int evrakTipi)
        {
            if (_tabloYok) return null;

            // A missing user and a LogicalRef of 0 are both treated as "no user", and the method
            // returns before any connection is opened.
            int kul = CurrentUserSession.User?.LogicalRef ?? 0;
            if (kul == 0) return null;

            try
            {
                string cs = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs)) return null;

                using (var conn = new SqlConnection(cs))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        @"SELECT TOP 1 LAYOUTXML, RENKTEMASI
                                         FROM IXVONOR_RAPORGORUNUMLERI
                                         WHERE KULLANICIID = @Kul AND EVRAKTIPI = @Evrak", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kul", kul);
                        cmd.Parameters.AddWithValue("@Evrak", evrakTipi);
                        using (var dr = cmd.ExecuteReader())
                        {
                            // Having no saved row is reported as null, the same as every failure
                            // path.
                            if (!dr.Read()) return null;
                            return new Gorunum
                            {
                                LayoutXml = dr["LAYOUTXML"] != DBNull.Value ? dr["LAYOUTXML"].ToString() : null,
                                RenkTemasi = dr["RENKTEMASI"] != DBNull.Value ? dr["RENKTEMASI"].ToString() : null
                            };
                        }
                    }
                }
            }
            catch (SqlException ex)
            {
                // Only a missing table sets the flag; other SQL errors return null, and the next
                // call tries the database again.
                if (ex.Number == 208) _tabloYok = true;   // tablo yok → fallback çalışmaya devam etsin
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        // ====================== WRITE ======================
        // Boş (null) geçilen alan eskiyi silmez, sadece yenisi verilirse günceller — hafif yapı.
        public static void Yaz(int evrakTipi, string layoutXml, string renkTemasi)
        {
            if (_tabloYok) return;

            int kul = CurrentUserSession.User?.LogicalRef ?? 0;
            if (kul == 0) return;

            try
            {
                string cs = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs)) return;

                using (var conn = new SqlConnection(cs))
                {
                    conn.Open();

                    // The UPDATE runs first, and the INSERT happens only when it matched no row,
                    // all in one round trip. A NULL parameter keeps the stored column through the
                    // CASE. A new row stores NULL for an omitted value and VARSAYILAN = 1.
                    using (var cmd = new SqlCommand(
                        @"
UPDATE IXVONOR_RAPORGORUNUMLERI
   SET LAYOUTXML            = CASE WHEN @Layout IS NULL THEN LAYOUTXML  ELSE @Layout END,
       RENKTEMASI           = CASE WHEN @Tema   IS NULL THEN RENKTEMASI ELSE @Tema   END,
       GUNCELLEMEZAMANI     = GETDATE(),
       GUNCELLEYENKULLANICI = @Kul
 WHERE KULLANICIID = @Kul AND EVRAKTIPI = @Evrak;

IF @@ROWCOUNT = 0
INSERT INTO IXVONOR_RAPORGORUNUMLERI
       (KULLANICIID, EVRAKTIPI, LAYOUTXML, RENKTEMASI, VARSAYILAN, KAYITZAMANI, KAYITEDENKULLANICI)
VALUES (@Kul, @Evrak, @Layout, @Tema, 1, GETDATE(), @Kul);", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kul", kul);
                        cmd.Parameters.AddWithValue("@Evrak", evrakTipi);
                        // Null must be sent as DBNull so the SQL sees NULL and the CASE keeps the
                        // old value.
                        cmd.Parameters.AddWithValue("@Layout", (object)layoutXml ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@Tema", (object)renkTemasi ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                // All other failures are swallowed, so the caller gets no sign that the save did
                // not happen.
                if (ex.Number == 208) _tabloYok = true;   // tablo yok —sessiz devam
            }
            catch (Exception)
            {
            }
        }

        // Evrağa özel raporu sil → o evrak için varsayılan (jenerik) rapor görünür.
        public static void Sil(int evrakTipi)
        {
            if (_tabloYok) return;

            int kul = CurrentUserSession.User?.LogicalRef ?? 0;
            if (kul == 0) return;

            try
            {
                string cs = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(cs)) return;

                using (var conn = new SqlConnection(cs))
                {
                    conn.Open();
                    // Removes both the layout and the theme for this user and type, after which
                    // Oku returns null.
                    using (var cmd = new SqlCommand(
                        @"DELETE FROM IXVONOR_RAPORGORUNUMLERI
                                         WHERE KULLANICIID = @Kul AND EVRAKTIPI = @Evrak", conn))
                    {
                        cmd.Parameters.AddWithValue("@Kul", kul);
                        cmd.Parameters.AddWithValue("@Evrak", evrakTipi);
                        cmd.ExecuteNonQuery();
                    }
                }
            }
            catch (SqlException ex)
            {
                if (ex.Number == 208) _tabloYok = true;
            }
            catch (Exception)
            {
            }
        }
    }
}
