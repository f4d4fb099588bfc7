/*
 * Computes a product's tare weight from recipe data for a given stock code and unit. The short
 * overload fills in the session's connection string and selected company number, using 126 when
 * none is selected. The full overload runs one scalar query and returns 0 on every failure.
 */
using System;
using System.Data.SqlClient;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.Helpers
{
    public static class UrunDaraHesaplayici
    {
        public static double UrunDaraHesaplaLogoReceteden(string stokKodu, string birimKodu)
        {
            return UrunDaraHesaplaLogoReceteden(
                stokKodu, birimKodu,
                CurrentUserSession.ConnectionString,
                CurrentUserSession.SeciliFirmaNo ?? 126);
        }

        public static double UrunDaraHesaplaLogoReceteden(string stokKodu, string birimKodu, string connectionString, int firmaNo)
        {
            if (string.IsNullOrWhiteSpace(stokKodu) || string.IsNullOrWhiteSpace(birimKodu) || string.IsNullOrWhiteSpace(connectionString))
                return 0;

            try
            {
                // The company number is written into the table and view names, while the stock
                // code and unit name go in as parameters. The result sums unit weight × component
                // quantity × CONVFACT2 over the recipe rows. For example, rows 0.5 × 2 and 1 × 1
                // with CONVFACT2 10 give (1 + 1) × 10 = 20.
                string sql = string.Format(@"
                    SELECT SUM(V.BIRIMAGIRLIK * V.STOKALTMIKTAR * IM.CONVFACT2) AS SONUC
                    FROM LG_{0}_ITEMS S,
                         LG_{1}_ITMUNITA IM,
                         LG_{2}_UNITSETL B,
                         VIEW_IXVONOR_RECETELER_{3} V
                    WHERE IM.UNITLINEREF = B.LOGICALREF
                      AND IM.ITEMREF = S.LOGICALREF
                      AND V.USTSTOKKODU = S.CODE
                      AND S.CODE = @StokKodu
                      AND B.NAME = @BirimKodu
                      AND V.DEPONR <> 8",
                    firmaNo, firmaNo, firmaNo, firmaNo);

                using (var conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(sql, conn))
                    {
                        cmd.Parameters.AddWithValue("@StokKodu", stokKodu);
                        cmd.Parameters.AddWithValue("@BirimKodu", birimKodu);
                        object result = cmd.ExecuteScalar();
                        // SUM over no matching rows returns NULL, which arrives as DBNull. So an
                        // unknown code or unit yields 0, the same as blank input or an exception.
                        if (result == null || result == DBNull.Value)
                            return 0;
                        return Convert.ToDouble(result);
                    }
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}
