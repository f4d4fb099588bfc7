/*
 * Soft-deletes one movement row and stamps the update time and the current user id. The
 * LOGODANSILINSINMI value read back through OUTPUT picks the result.
 */
using System;
using System.Data.SqlClient;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Helpers
{
    public static class HareketSilici
    {
        /// <summary>
        /// Hareket kaydını silindi olarak işaretler (SILINIDIMI=1).
        /// AKTARILDI=1 ise ayrıca LOGODANSILINSINMI=1 yazılır (logo servisi Logo'dan silecek).
        /// </summary>
        public static SilmeSonucu Sil(int logicalRef)
        {
            try
            {
                string connStr = IXVONOR.Services.Auth.CurrentUserSession.ConnectionString;
                // With no logged-in user, 0 is recorded as the updater.
                int kullaniciId = IXVONOR.Services.Auth.CurrentUserSession.User?.LogicalRef ?? 0;
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // Rows already deleted are skipped, so a repeat call outputs nothing. A row
                    // that was not transferred keeps its earlier LOGODANSILINSINMI, and that
                    // earlier value drives the result.
                    using (var cmd = new SqlCommand(
                        @"UPDATE IXVONOR_HAREKETLER
                                SET SILINIDIMI = 1,
                                    LOGODANSILINSINMI = CASE WHEN ISNULL(AKTARILDI,0) = 1 THEN 1 ELSE LOGODANSILINSINMI END,
                                    GUNCELLEMEZAMANI = @now, GUNCELLEYENKULLANICI = @kul
                                OUTPUT ISNULL(inserted.LOGODANSILINSINMI, 0)
                                WHERE LOGICALREF = @ref AND ISNULL(SILINIDIMI,0) = 0", conn))
                    {
                        cmd.Parameters.AddWithValue("@now", DateTime.Now);
                        cmd.Parameters.AddWithValue("@kul", kullaniciId);
                        cmd.Parameters.AddWithValue("@ref", logicalRef);
                        object result = cmd.ExecuteScalar();
                        // No output row means the reference is missing or was already deleted.
                        if (result == null) return SilmeSonucu.Basarisiz;
                        return Convert.ToInt32(result) == 1 ? SilmeSonucu.LogoIptaleIsaretlendi : SilmeSonucu.Silindi;
                    }
                }
            }
            catch (Exception) { return SilmeSonucu.Basarisiz; }
        }
    }
}
