using System.Threading.Tasks;

namespace IXVONOR.Services.DatabaseSetup
{
    /// <summary>
    /// Database bootstrap steps; the two checks let the caller decide whether SetupDatabaseAsync
    /// has to run.
    /// </summary>
    public interface IDatabaseSetupService
    {
        /// <summary>
        /// Checks if the database exists.
        /// </summary>
        Task<bool> CheckDatabaseExistsAsync();

        /// <summary>
        /// Checks if the database has tables (is configured).
        /// </summary>
        Task<bool> CheckTablesExistAsync();

        /// <summary>
        /// Creates database, applies schema, and initial data.
        /// </summary>
        Task SetupDatabaseAsync(string connectionString, System.Action<string> progressCallback,
            string firmCode = "126", string periodCode = "01");
            
        /// <summary>
        /// Creates default admin user if not exists.
        /// </summary>
        Task CreateDefaultAdminUserAsync();
    }
}
