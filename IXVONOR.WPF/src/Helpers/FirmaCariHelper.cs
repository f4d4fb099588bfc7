using System;
using System.Data.SqlClient;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Seçili firmanın kendi cari kodunu (IXVONOR_ENTEGRASYON.FIRMACARIKODU) ve bu kodun müşteri
    /// view'undaki LOGICALREF değerini bir kez okuyup önbelleğe alır.
    /// </summary>
    public static class FirmaCariHelper
    {
        private static readonly object _kilit = new object();
        private static bool _okundu;
        private static string _kod;
        private static int? _cariId;

        /// <summary>Bir sonraki <see cref="Kod"/>/<see cref="CariId"/> çağrısında DB'den tekrar okunmasını zorlar.</summary>
        public static void Sifirla()
        {
            // Call this after the selected company changes; otherwise values from the earlier
            // company stay cached.
            lock (_kilit) { _okundu = false; _kod = null; _cariId = null; }
        }

        /// <summary>Seçili firmanın cari kodu. Okunamıyorsa/boşsa null.</summary>
        public static string Kod()
        {
            Yukle();
            return _kod;
        }

        /// <summary>
        /// Seçili firmanın cari kodunun, firma no'suna ait <c>VIEW_IXVONOR_MUSTERILER_{firmaNo}</c> view'undaki
        /// <c>LOGICALREF</c> değeri. Bulunamazsa/okunamıyorsa null.
        /// </summary>
        public static int? CariId()
        {
            Yukle();
            return _cariId;
        }

        private static void Yukle()
        {
            lock (_kilit)
            {
                // The flag is set before the query, so a failed or empty read is cached too and is
                // not retried until Sifirla.
                if (_okundu) return;
                _okundu = true; _kod = null; _cariId = null;
                string cs = CurrentUserSession.ConnectionString;
                // Without a connection string both values stay null.
                if (string.IsNullOrWhiteSpace(cs)) return;
                try
                {
                    using (var cn = new SqlConnection(cs))
                    {
                        cn.Open();
                        int? entRef = CurrentUserSession.SeciliFirmaLogicalRef;
                        using (var cmd = new SqlCommand(entRef.HasValue
                            ? "SELECT TOP 1 FIRMACARIKODU FROM IXVONOR_ENTEGRASYON WHERE LOGICALREF = @ref"
                            : "SELECT TOP 1 FIRMACARIKODU FROM IXVONOR_ENTEGRASYON WHERE ISNULL(AKTIF,1) = 1 ORDER BY LOGICALREF", cn))
                        {
                            if (entRef.HasValue) cmd.Parameters.AddWithValue("@ref", entRef.Value);
                            object v = cmd.ExecuteScalar();
                            _kod = (v == null || v == DBNull.Value) ? null : v.ToString().Trim();
                        }
                        if (string.IsNullOrWhiteSpace(_kod)) return;
                        // Seçili firma no'sundaki müşteri view'ı KODU ile sorgulanır; kayıt yoksa _cariId null kalır.
                        int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                        // KODU is trimmed on the database side, matching the trimmed _kod.
                        using (var cmd = new SqlCommand($"SELECT TOP 1 LOGICALREF FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} WHERE LTRIM(RTRIM(KODU)) = @kodu", cn))
                        {
                            cmd.Parameters.AddWithValue("@kodu", _kod);
                            object v = cmd.ExecuteScalar();
                            if (v != null && v != DBNull.Value) _cariId = Convert.ToInt32(v);
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { IXVONOR.WPF.Services.ErrorLogger.Warning("Firma cari kodu okunamadı: " + ex.Message, nameof(FirmaCariHelper), null); } catch { }
                }
            }
        }
    }
}
