using System.Data;
using System.Data.SqlClient;
using IXVONOR.Data.Context;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Tüm etiket ekranlarının ortak etiket numarası sayacı. Son verilen numara
    /// IXVONOR_SISTEMPARAMETRELERI'nde 'SON_ETIKET_NO' anahtarıyla tutulur; her çağrı sayacı
    /// kilitleyerek bir artırır, böylece aynı anda çalışan kioskler aynı numarayı alamaz.
    /// Sayaç, IXVONOR_HAREKETLER'deki en büyük etiket numarasının gerisinde kalmışsa oradan devam eder.
    /// Açık bir transaction içinde alınan numara, transaction geri alınırsa sayaçla birlikte geri alınır.
    /// </summary>
    public static class EtiketNoUretici
    {
        public const string SayacAnahtari = "SON_ETIKET_NO";

        private const string Sql = @"
SET NOCOUNT ON;
IF NOT EXISTS (SELECT 1 FROM IXVONOR_SISTEMPARAMETRELERI WITH (UPDLOCK, HOLDLOCK) WHERE ANAHTAR = @Anahtar)
    INSERT INTO IXVONOR_SISTEMPARAMETRELERI (ANAHTAR, DEGER) VALUES (@Anahtar, '0');
DECLARE @EnBuyuk BIGINT = (SELECT ISNULL(MAX(ETIKETNUMARASI), 0) FROM IXVONOR_HAREKETLER);
DECLARE @Yeni NVARCHAR(50);
UPDATE IXVONOR_SISTEMPARAMETRELERI WITH (UPDLOCK, HOLDLOCK)
   SET @Yeni = DEGER = CAST(CASE WHEN ISNULL(TRY_CAST(DEGER AS BIGINT), 0) > @EnBuyuk
                                 THEN TRY_CAST(DEGER AS BIGINT) ELSE @EnBuyuk END + 1 AS NVARCHAR(50))
 WHERE ANAHTAR = @Anahtar;
SELECT CAST(@Yeni AS BIGINT);";

        /// <summary>Context'in bağlantısı ve (varsa) açık transaction'ı üzerinden yeni numara alır.</summary>
        public static long YeniNumara(IxvonorDbContext context)
        {
            var conn = (SqlConnection)context.Database.Connection;
            bool acildi = conn.State != ConnectionState.Open;
            if (acildi) conn.Open();
            try
            {
                var tran = context.Database.CurrentTransaction?.UnderlyingTransaction as SqlTransaction;
                return YeniNumara(conn, tran);
            }
            finally
            {
                if (acildi) conn.Close();
            }
        }

        /// <summary>
        /// Açık bağlantı üzerinden yeni numara alır. Transaction verilmezse kendi kısa
        /// transaction'ında alır ve numara hemen kalıcı olur.
        /// </summary>
        public static long YeniNumara(SqlConnection conn, SqlTransaction transaction = null)
        {
            if (transaction != null) return Al(conn, transaction);
            using (var kendi = conn.BeginTransaction())
            {
                long no = Al(conn, kendi);
                kendi.Commit();
                return no;
            }
        }

        private static long Al(SqlConnection conn, SqlTransaction transaction)
        {
            using (var cmd = new SqlCommand(Sql, conn, transaction))
            {
                cmd.Parameters.AddWithValue("@Anahtar", SayacAnahtari);
                return (long)cmd.ExecuteScalar();
            }
        }
    }
}
