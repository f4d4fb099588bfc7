using System.Data.Entity;

namespace IXVONOR.WPF.Helpers
{
    /// <summary>
    /// Transaction rollback'i sırasında oluşan hatayı yutar; böylece asıl hata maskelenmez.
    /// </summary>
    public static class GuvenliRollback
    {
        public static void Dene(DbContextTransaction transaction)
        {
            // A null transaction is allowed and does nothing.
            try { transaction?.Rollback(); } catch { }
        }
    }
}
