/*
 * Preloads produced quantities per work order from the movements table in a single query, then
 * answers lookups from memory. Yukle sums the non-deleted inbound rows tied to a work order and
 * keeps two totals: one per work order and stock, and one per work order, stock and order line.
 * Getir picks between them based on whether an order id is given.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace IXVONOR.WPF.Helpers
{
    public class UretilenMiktarTablosu
    {
        private readonly Dictionary<string, double> _byStok = new Dictionary<string, double>();
        private readonly Dictionary<string, double> _bySiparis = new Dictionary<string, double>();

        public static UretilenMiktarTablosu Yukle(string connStr)
        {
            var t = new UretilenMiktarTablosu();
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                const string sql = @"SELECT ISEMRIID, STOKID, ISNULL(SIPARISDETAYID, 0) AS SDID, SUM(MIKTAR) AS TOPLAM
                            FROM IXVONOR_HAREKETLER
                            WHERE ISNULL(SILINIDIMI, 0) = 0 AND ISNULL(ISEMRIID, 0) > 0 AND GIRISCIKISTIPI = 'G'
                            GROUP BY ISEMRIID, STOKID, ISNULL(SIPARISDETAYID, 0)";
                using (var cmd = new SqlCommand(sql, conn))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        int iseId = Convert.ToInt32(r["ISEMRIID"]);
                        int stokId = Convert.ToInt32(r["STOKID"]);
                        int sdId = Convert.ToInt32(r["SDID"]);
                        double toplam = r["TOPLAM"] == DBNull.Value ? 0 : Convert.ToDouble(r["TOPLAM"]);

                        string kStok = iseId + "|" + stokId;
                        double cs;
                        t._byStok[kStok] = (t._byStok.TryGetValue(kStok, out cs) ? cs : 0) + toplam;

                        string kSd = iseId + "|" + stokId + "|" + sdId;
                        double sdT;
                        t._bySiparis[kSd] = (t._bySiparis.TryGetValue(kSd, out sdT) ? sdT : 0) + toplam;
                    }
                }
            }
            return t;
        }

        public double Getir(int isEmriId, int stokId, int siparisId, int siparisDetayId)
        {
            if (siparisId == 0)
            {
                double v; return _byStok.TryGetValue(isEmriId + "|" + stokId, out v) ? v : 0;
            }
            double s; return _bySiparis.TryGetValue(isEmriId + "|" + stokId + "|" + siparisDetayId, out s) ? s : 0;
        }
    }
}
