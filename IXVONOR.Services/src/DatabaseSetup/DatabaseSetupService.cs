/*
 * Prepares the application's SQL Server database in stages. It first checks that it can connect
 * and that three core tables exist. It then applies every .sql file from the first usable script
 * folder, in path order, after rewriting firm and period placeholders and the fixed 126/01 table
 * prefixes. Each script is split on GO lines and run batch by batch on one open connection; errors
 * saying an object or key already exists are passed over so that a rerun can proceed. Setup ends
 * by making sure the built-in admin user and its permission row exist with all flags set.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace IXVONOR.Services.DatabaseSetup
{
    public class DatabaseSetupService : IDatabaseSetupService
    {
        private readonly string _connectionString;
        private readonly Data.Context.IxvonorDbContext _context;

        public DatabaseSetupService(string connectionString)
        {
            _connectionString = connectionString;
            _context = new Data.Context.IxvonorDbContext(connectionString);
        }

        /// <summary>
        /// Veritabanının var olup olmadığını kontrol eder
        /// </summary>
        public async Task<bool> CheckDatabaseExistsAsync()
        {
            try
            {
                // The connection test uses the constructor's connection string, not the one passed
                // to SetupDatabaseAsync. Any failure, such as an unreachable server, a bad login
                // or an unknown catalog, returns false instead of throwing.
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Gerekli tabloların var olup olmadığını kontrol eder
        /// </summary>
        public async Task<bool> CheckTablesExistAsync()
        {
            try
            {
                using (SqlConnection connection = new SqlConnection(_connectionString))
                {
                    await connection.OpenAsync();
                    
                    // Ana tabloları kontrol et
                    string checkQuery = @"
                        SELECT COUNT(*) 
                        FROM INFORMATION_SCHEMA.TABLES 
                        WHERE TABLE_NAME IN ('IXVONOR_KULLANICILAR', 'IXVONOR_AI_MODELLER', 'IXVONOR_SIPARISPARTILER')";
                    
                    SqlCommand command = new SqlCommand(checkQuery, connection);
                    int tableCount = Convert.ToInt32(await command.ExecuteScalarAsync());
                    
                    // The result is true only when all three names are found; for example, if the
                    // orders-batches table is missing, the count is 2 and the method returns
                    // false.
                    return tableCount == 3; // 3 ana tablo var mı?
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Veritabanı kurulumunu başlatır ve SQL scriptlerini uygular
        /// </summary>
        public async Task SetupDatabaseAsync(string connectionString, Action<string> progressCallback, string firmCode = "126", string periodCode = "01")
        {
            // With the default firmCode "126" and periodCode "01", the prefix replacements further
            // down turn each name into itself, so scripts run unchanged.
            progressCallback?.Invoke("Veritabanı bağlantısı kontrol ediliyor...");

            // Veritabanı bağlantısını kontrol et
            bool dbExists = await CheckDatabaseExistsAsync();
            if (!dbExists)
            {
                throw new Exception("Veritabanına bağlanılamadı. Lütfen bağlantı ayarlarını kontrol edin.");
            }

            progressCallback?.Invoke("SQL scriptleri yükleniyor...");

            // SQL scriptlerinin bulunduğu klasör (önce çalışma dizinine göre, yoksa proje kökünden denenir)
            string scriptFolder = FindScriptFolder();

            if (string.IsNullOrEmpty(scriptFolder) || !Directory.Exists(scriptFolder))
            {
                throw new Exception("SQL scriptleri klasörü bulunamadı.");
            }

            // Tüm .sql dosyalarını sıralı olarak oku ve uygula
            var scriptFiles = Directory.GetFiles(scriptFolder, "*.sql")
                .OrderBy(f => f)
                .ToList();

            // The files were sorted by full path, so scripts in one folder run in name order; for
            // example, 01_tables.sql runs before 02_views.sql.
            progressCallback?.Invoke($"{scriptFiles.Count} SQL script bulundu. Uygulanıyor...");

            // This connection comes from the method's parameter, while the connection test and
            // CreateDefaultAdminUserAsync use the constructor's string. No transaction wraps the
            // batches, so batches that already ran stay applied if a later one fails.
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                await connection.OpenAsync();

                foreach (var scriptFile in scriptFiles)
                {
                    string scriptName = Path.GetFileName(scriptFile);
                    progressCallback?.Invoke($"Uygulanıyor: {scriptName}");

                    // In the replacement chain, the longer LG_126_01_ prefix is replaced before
                    // LG_126_; otherwise it would match first. With firm "200" and period "02",
                    // LG_126_01_STLINE becomes LG_200_02_STLINE and LG_126_ITEMS becomes
                    // LG_200_ITEMS, whereas the reverse order would give LG_200_01_STLINE.
                    string scriptContent = File.ReadAllText(scriptFile);
                    
                    // {FIRM} ve {PERIOD} placeholder'larını değiştir
                    scriptContent = scriptContent.Replace("{FIRM}", firmCode)
                                                  .Replace("{PERIOD}", periodCode)
                                                  .Replace("LG_126_01_", $"LG_{firmCode}_{periodCode}_")
                                                  .Replace("LV_126_01_", $"LV_{firmCode}_{periodCode}_")
                                                  .Replace("LG_126_", $"LG_{firmCode}_")
                                                  .Replace("FIRMNR=126", $"FIRMNR={firmCode}")
                                                  .Replace("FIRMNR = 126", $"FIRMNR = {firmCode}");

                    // GO komutlarına göre ayır ve sırayla çalıştır
                    string[] sqlBatches = SplitSqlBatches(scriptContent);

                    // The counter also counts skipped blank batches, so the number in an error
                    // message matches the batch's position in the split result.
                    int batchIndex = 0;
                    foreach (string batch in sqlBatches)
                    {
                        batchIndex++;
                        if (string.IsNullOrWhiteSpace(batch)) continue;

                        try
                        {
                            using (SqlCommand command = new SqlCommand(batch, connection))
                            {
                                // Each batch may run for up to 300 seconds, instead of the
                                // 30-second default of SqlCommand.
                                command.CommandTimeout = 300;
                                await command.ExecuteNonQueryAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            string errorDetail = $"Script: {scriptName}, Batch #{batchIndex}, Hata: {ex.Message}";
                            // "already exists" ve "duplicate" hataları atlanabilir
                            if (ex.Message.Contains("already exists") || 
                                ex.Message.Contains("zaten var") || 
                                ex.Message.Contains("Cannot insert duplicate") ||
                                ex.Message.Contains("already an object"))
                            {
                                // The failed batch is treated as done and the loop moves on to the
                                // next one. Matching is done on the message text, in both English
                                // and Turkish.
                                continue;
                            }
                            // Any other error stops setup with the script name and batch number,
                            // and the admin user step below is never reached.
                            throw new Exception(errorDetail, ex);
                        }
                    }
                }
            }

            progressCallback?.Invoke("SQL scriptleri başarıyla uygulandı.");

            // Admin kullanıcısını oluştur
            await CreateDefaultAdminUserAsync();

            progressCallback?.Invoke("Varsayılan admin kullanıcısı oluşturuldu.");
        }

        /// <summary>
        /// SQL scriptlerinin bulunduğu klasörü belirler.
        ///  1) Çalışma dizini altındaki SQLScripts (dağıtılmış kurulum)
        ///  2) Yan projedeki IXVONOR.Data/SQLScripts (geliştirme ortamı)
        ///  3) IXVONOR_SQL_SCRIPTS_PATH ortam değişkeni (özel konfigürasyon)
        /// </summary>
        private string FindScriptFolder()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;

            // Candidates are tried in this order, and the first folder that exists and contains at
            // least one .sql file wins. The environment variable comes last, so it only takes
            // effect when none of the relative folders qualify.
            string[] adaylar =
            {
                Path.Combine(baseDir, "SQLScripts"),
                Path.Combine(baseDir, "..", "..", "..", "IXVONOR.Data", "SQLScripts"),
                Path.Combine(baseDir, "..", "..", "..", "..", "IXVONOR.Data", "SQLScripts"),
                Path.Combine(baseDir, "..", "SQLScripts"),
                Path.Combine(baseDir, "..", "..", "SQLScripts"),
                Environment.GetEnvironmentVariable("IXVONOR_SQL_SCRIPTS_PATH") ?? string.Empty
            };

            foreach (string aday in adaylar)
            {
                // An unset environment variable becomes an empty string and is skipped here.
                if (string.IsNullOrEmpty(aday)) continue;
                try
                {
                    // GetFullPath can throw on a malformed path; the catch below skips that
                    // candidate and moves on.
                    string tam = Path.GetFullPath(aday);
                    if (Directory.Exists(tam) && Directory.GetFiles(tam, "*.sql").Length > 0)
                    {
                        return tam;
                    }
                }
                catch { /* yol çözümü başarısız olursa adayı atla */ }
            }

            // A null result makes SetupDatabaseAsync throw "folder not found".
            return null;
        }

        /// <summary>
        /// SQL script'ini GO komutlarına göre ayırır.
        /// GO bir satırda tek başına varsa batch sonu demektir.
        /// </summary>
        private string[] SplitSqlBatches(string script)
        {
            List<string> batches = new List<string>();
            System.Text.StringBuilder currentBatch = new System.Text.StringBuilder();

            // Splitting on both "\r\n" and "\n" handles scripts saved with either line-ending
            // style.
            string[] lines = script.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            
            foreach (string line in lines)
            {
                string trimmedLine = line.Trim();
                
                // GO komutu (tek başına, büyük/küçük harf duyarsız)
                if (string.Equals(trimmedLine, "GO", StringComparison.OrdinalIgnoreCase))
                {
                    // Consecutive GO lines do not add empty batches. Only a line that is exactly
                    // GO after trimming ends a batch, so a line such as "GO 5" stays inside the
                    // batch text.
                    if (currentBatch.Length > 0)
                    {
                        batches.Add(currentBatch.ToString());
                        currentBatch.Clear();
                    }
                }
                else
                {
                    // AppendLine re-adds a line ending, so "A\nGO\nB" yields two batches: "A" and
                    // "B", each followed by a newline.
                    currentBatch.AppendLine(line);
                }
            }

            // Son batch'i ekle
            if (currentBatch.Length > 0)
            {
                // A script without a trailing GO still has its last batch run. A batch made only
                // of blank lines is kept here, and the caller skips it.
                batches.Add(currentBatch.ToString());
            }

            return batches.ToArray();
        }

        /// <summary>
        /// Varsayılan admin kullanıcısını oluşturur (kullanıcı adı: mirolia)
        /// </summary>
        public async Task CreateDefaultAdminUserAsync()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(_connectionString))
                {
                    await conn.OpenAsync();

                    // Önce admin kullanıcısı var mı kontrol et
                    int userId = 0;
                    // ExecuteScalar returns null when no row matches, so userId stays 0, which
                    // means "create the user".
                    using (SqlCommand cmd = new SqlCommand("SELECT LOGICALREF FROM IXVONOR_KULLANICILAR WHERE KULLANICIADI = 'mirolia'", conn))
                    {
                        object result = await cmd.ExecuteScalarAsync();
                        if (result != null)
                        {
                            userId = Convert.ToInt32(result);
                        }
                    }

                    // Kullanıcı yoksa oluştur
                    if (userId == 0)
                    {
                        // Running INSERT and SCOPE_IDENTITY in the same batch returns the new
                        // row's identity, which becomes userId.
                        using (SqlCommand cmd = new SqlCommand(
                            "INSERT INTO IXVONOR_KULLANICILAR (ADISOYADI, KULLANICIADI, SIFRE, AKTIF, KAYITZAMANI) " +
                            "VALUES ('NORVELIA', 'mirolia', '00', 1, GETDATE()); " +
                            "SELECT SCOPE_IDENTITY();", conn))
                        {
                            object result = await cmd.ExecuteScalarAsync();
                            userId = Convert.ToInt32(result);
                        }
                    }

                    // SIPARISPARTILER kolonu var mı kontrol et
                    bool hasSiparisPartileri = false;
                    // The SIPARISPARTILER column is optional, so the INSERT below only names it
                    // when this check finds it. That keeps the insert valid on schemas that lack
                    // the column.
                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT COUNT(*) FROM sys.columns WHERE object_id = OBJECT_ID('IXVONOR_YETKILER') AND name = 'SIPARISPARTILER'", conn))
                    {
                        object result = await cmd.ExecuteScalarAsync();
                        hasSiparisPartileri = Convert.ToInt32(result) > 0;
                    }

                    // Admin yetkileri var mı kontrol et
                    bool yetkilerVar = false;
                    // userId is an int, so putting it into the SQL text directly can only add
                    // digits.
                    using (SqlCommand cmd = new SqlCommand(
                        $"SELECT COUNT(*) FROM IXVONOR_YETKILER WHERE KULLANICIID = {userId}", conn))
                    {
                        yetkilerVar = Convert.ToInt32(await cmd.ExecuteScalarAsync()) > 0;
                    }

                    if (!yetkilerVar)
                    {
                        // Tüm yetkileri olan admin oluştur
                        string columnList = hasSiparisPartileri ? ", SIPARISPARTILER" : "";
                        string valueList = hasSiparisPartileri ? ", 1" : "";

                        // Columns and values line up by position. The fifteen 1s cover YONETICI
                        // and the fourteen permission flags, so adding a column to the list also
                        // needs a matching value.
                        string insertYetkiler = $@"INSERT INTO IXVONOR_YETKILER 
                            (KULLANICIID, YONETICI, HAMMADDEGIRIS, HAMMADDEDOKUM, CARISEVKIKINCIKALITE, IKINCIKALITEURETIM, HALGIRIS, PALETBOZMA, URETIM, HALURETIM, FIRE, ARACYERLESTIRME, CARISEVKMARKET, MARKETURETIM, CARISEVKHAL, RAPORLAR, KAYITZAMANI{columnList})
                            VALUES ({userId}, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, GETDATE(){valueList})";

                        using (SqlCommand cmd = new SqlCommand(insertYetkiler, conn))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    else
                    {
                        // Mevcut admin kullanıcısının SIPARISPARTILER yetkisi 0 ise 1 yap
                        if (hasSiparisPartileri)
                        {
                            // Only a row whose flag is NULL or 0 is changed, so running setup
                            // again leaves an already-granted flag as it is.
                            using (SqlCommand cmd = new SqlCommand(
                                $"UPDATE IXVONOR_YETKILER SET SIPARISPARTILER = 1 WHERE KULLANICIID = {userId} AND (SIPARISPARTILER IS NULL OR SIPARISPARTILER = 0)", conn))
                            {
                                await cmd.ExecuteNonQueryAsync();
                            }
                        }
                    }

                    // Yönetici yetkilerini güncelle (migration sonrası yeni yetkiler aktif olacak)
                    try
                    {
                        // This runs in its own try block, so if any of these columns is missing,
                        // the UPDATE fails on its own and the user and permission work above still
                        // stands.
                        using (SqlCommand cmd = new SqlCommand(
                            $@"UPDATE IXVONOR_YETKILER SET
                            SIPARISOLUSTUR=1, ISEMRIOLUSTUR=1, SERBESTISEMRI=1, ISEMRIDEGISTIR=1, ETIKETDUZELTME=1,
                            HAMMADDEENVANTER=1, SERBESTURETIM=1, SEVKIYATHAZIRONAYI=1, YUKLEMERAPORU=1, BEKLEYENSIPARISLER=1,
                            BITMISURUNGIRIS=1, BITMISURUNCIKIS=1, IADEGIRISI=1, FDHAMMADDEGIRIS=1, FDURETIMSONRASITRANSFER=1,
                            FDPAKETLEMESONRASITRANSFER=1, GUNLUKURETIMRAPORLARI=1, URETIMIZLEME=1, FDRAPORLARI=1, LOGRAPORU=1
                            WHERE KULLANICIID = {userId}",
                            conn))
                        {
                            await cmd.ExecuteNonQueryAsync();
                        }
                    }
                    catch (Exception) { /* Migration henüz çalışmamış olabilir, sorun değil */ }
                }
            }
            catch (Exception ex)
            {
                // Any failure above, including a failed connection, is rethrown with a prefix, and
                // the original exception is kept as the inner exception.
                throw new Exception($"Admin kullanıcısı oluşturulurken hata: {ex.Message}", ex);
            }
        }
    }
}
