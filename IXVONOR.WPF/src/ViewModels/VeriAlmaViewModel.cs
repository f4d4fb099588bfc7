/*
 * Copies master data, season filter parameters and stock movements from a source SQL Server
 * database into the target database of the current session, for one allowed user name only. Each
 * of three commands starts one import, which resets shared progress properties, does its work on a
 * worker thread through Task.Run and reports through ProgressValue, ProgressMaximum, TotalRecords,
 * ProcessedRecords, CurrentTable, StatusMessage and ErrorMessage. The master-data import runs
 * per-table methods in a fixed order, with a season map loaded first. The movement import caches
 * every lookup table once, syncs producers with the ERP customer cards, then inserts new movements
 * in batches of 1000.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.Services.Config;
using IXVONOR.Data.Context;
using System.Data.SqlClient;
using IXVONOR.Core.Entities;

using System.Data.Entity;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// The three imports share the progress, status and error properties of one instance. Each
    /// import resets most of them at its start and clears IsImporting and CurrentTable in its
    /// finally block. Per-table methods set these properties straight from the worker thread, while
    /// the movement import mostly goes through UpdateUI.
    /// </summary>
    public class VeriAlmaViewModel : BaseViewModel
    {
        /// <summary>
        /// Backing fields for the bound properties below. Each setter stores the value and then
        /// calls OnPropertyChanged, whatever thread the caller is on, so the per-table import
        /// methods running inside Task.Run write them from the worker thread.
        /// </summary>
        private int _progressValue;
        private int _progressMaximum;
        private string? _currentTable;
        private bool _isImporting;
        private string? _errorMessage;
        private int _processedRecords;
        private int _totalRecords;

        /// <summary>
        /// ProgressValue is advanced by one per row in the table methods and the season parameter
        /// import, but is set to the running row count every 1000 rows in the movement import.
        /// ProgressMaximum is set to the row count of whichever table is being processed.
        /// </summary>
        public int ProgressValue { get => _progressValue; set { _progressValue = value; OnPropertyChanged(); } }
        public int ProgressMaximum { get => _progressMaximum; set { _progressMaximum = value; OnPropertyChanged(); } }
        /// <summary>
        /// Names the table being worked on. The master-data catch builds its error text from it, so
        /// after a failure it tells which step threw. Every top-level import sets it back to an
        /// empty string in its finally block.
        /// </summary>
        public string? CurrentTable { get => _currentTable; set { _currentTable = value; OnPropertyChanged(); } }
        /// <summary>
        /// IsImporting is set to true at the start of each top-level import and to false in its
        /// finally block. The commands' CanExecute functions test only the user name and do not
        /// read this flag.
        /// </summary>
        public bool IsImporting { get => _isImporting; set { _isImporting = value; OnPropertyChanged(); } }
        /// <summary>
        /// Holds only the latest error text. In the master-data tables every failing row overwrites
        /// it, so after a run it shows the last failure seen, while the log file keeps one entry
        /// for each of them.
        /// </summary>
        public string? ErrorMessage { get => _errorMessage; set { _errorMessage = value; OnPropertyChanged(); } }
        /// <summary>
        /// ProcessedRecords rises with ProgressValue. It counts rows that ended in an insert or a
        /// skip of an existing entry, and in the movement import it also counts rows that failed.
        /// </summary>
        public int ProcessedRecords { get => _processedRecords; set { _processedRecords = value; OnPropertyChanged(); } }
        /// <summary>
        /// In the master-data run TotalRecords is a sum over all tables. In the other two imports
        /// it is the row count of their single source table.
        /// </summary>
        public int TotalRecords { get => _totalRecords; set { _totalRecords = value; OnPropertyChanged(); } }

        // Only the "mirolia" user may run the imports.
        public bool IsMiroliaKullanici => string.Equals(
            CurrentUserSession.User?.KullaniciAdi, "mirolia", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Appends one entry for each call, and AppendAllText opens and closes the file each time.
        /// With an exception it adds two more lines: the message, then ToString, which holds the
        /// message again with the exception type and stack trace. A failure to write the file is
        /// not caught here and goes to whatever catch surrounds the caller.
        /// </summary>
        private void LogError(string message, Exception? ex = null)
        {
            // Only time of day is logged. The start line gives the date.
            string log = $"{DateTime.Now:HH:mm:ss} - {message}";
            if (ex != null)
            {
                log += $"\r\n  Exception: {ex.Message}";
                log += $"\r\n  Full Exception: {ex.ToString()}";
            }
            // Every entry ends with CRLF. The exception lines start with CRLF and two spaces, so
            // they appear indented under the time-stamped line they belong to.
            File.AppendAllText(_logFilePath, log + "\r\n");
        }

        /// <summary>
        /// Runs the master-data import, from seasons through to addresses, as one run with one
        /// shared set of counters.
        /// </summary>
        public ICommand ImportSabitKartlarCommand { get; }

        /// <summary>
        /// Runs the movement import, which reads every row of ZZZ_ADRESYERLESIM and inserts those
        /// whose source ID is not yet in the target.
        /// </summary>
        public ICommand ImportHareketlerCommand { get; }

        /// <summary>
        /// Runs the season filter parameter import from ZZZ_SEZONEKKRITER into
        /// IxvonorSezonParametreleri.
        /// </summary>
        public ICommand ImportSezonParametreleriCommand { get; }

        /// <summary>
        /// Connection string of the source database, read once when the object is built. Each
        /// source query opens its own SqlConnection with it and disposes it when its using block
        /// ends.
        /// </summary>
        private readonly string _sourceConnectionString;

        /// <summary>
        /// The log file lives in the application's base directory. The three imports and every
        /// LogError call therefore write to the same file, and the master-data import recreates it.
        /// </summary>
        private readonly string _logFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "import_log.txt");

        /// <summary>
        /// The source connection string is read once here. A configuration change made after this
        /// view model is built is not seen until a new instance is created.
        /// </summary>
        public VeriAlmaViewModel()
        {
            _sourceConnectionString = ConfigHelper.GetKaynakBaglantiStringi();

            // CanExecute is checked with the same user test, and each import checks it again
            // before doing any work.
            ImportSabitKartlarCommand = new RelayCommand(async () => await SafeExecuteAsync(ImportSabitKartlarAsync, "ImportSabitKartlar"), () => IsMiroliaKullanici);
            ImportHareketlerCommand = new RelayCommand(async () => await SafeExecuteAsync(ImportHareketlerAsync, "ImportHareketler"), () => IsMiroliaKullanici);
            ImportSezonParametreleriCommand = new RelayCommand(async () => await SafeExecuteAsync(ImportSezonParametreleriAsync, "ImportSezonParametreleri"), () => IsMiroliaKullanici);
        }

        /// <summary>
        /// Returns true and sets the messages when the current user may not import. Callers must
        /// return at once when this is true.
        /// </summary>
        private bool MiroliaDegilseEngelle()
        {
            // The user is read from the session at the moment of each call, not stored. A change
            // of session user after construction is therefore seen by both this guard and the
            // CanExecute functions.
            if (!IsMiroliaKullanici)
            {
                ErrorMessage = "Bu işlem yalnızca 'mirolia' kullanıcısı tarafından yapılabilir.";
                StatusMessage = "Yetkisiz işlem engellendi.";
                return true;
            }
            return false;
        }

        /// <summary>
        /// Nothing is loaded in advance. Every database access in this class happens only when one
        /// of the three commands runs.
        /// </summary>
        public override Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Lets code on a worker thread change bound properties. The season parameter import uses
        /// it for its totals, and the movement import uses it for nearly every status and progress
        /// change.
        /// </summary>
        private void UpdateUI(Action action)
        {
            // When there is no application dispatcher, the action runs on the calling thread. With
            // a dispatcher, BeginInvoke queues it and returns without waiting.
            if (System.Windows.Application.Current?.Dispatcher != null)
            {
                // BeginInvoke does not wait, so a lambda that reads a captured local sees its
                // value when the dispatcher runs it, not when it was queued. For example, an
                // update queued at batchChecker 1000 may show 1003 if three more rows were
                // processed before the dispatcher ran it.
                System.Windows.Application.Current.Dispatcher.BeginInvoke(action);
            }
            else
            {
                action();
            }
        }

        // SABIT KARTLARI DB -> SERVER
        private async Task ImportSabitKartlarAsync()
        {
            // The user check comes before the try block. A refused run therefore leaves
            // IsImporting, CurrentTable and the counters exactly as they were.
            if (MiroliaDegilseEngelle()) return;
            try
            {
                IsImporting = true;
                ErrorMessage = "";
                // ProgressMaximum is not reset here. Each table method sets it from its own row
                // count before its loop starts.
                ProgressValue = 0;
                ProcessedRecords = 0;
                TotalRecords = 0;
                // This overwrites the log file. The other two imports append to it.
                File.WriteAllText(_logFilePath, $"Import started at {DateTime.Now}\r\n");
                StatusMessage = "Sabit kartlar aktarımı başlatılıyor...";

                // The steps run in order on a worker thread. Any exception from a step ends the
                // remaining steps, because only Bolgeler rethrows and the rest catch per row.
                await Task.Run(async () =>
                {
                    // Seasons are loaded, and created if needed, before the tables that take a
                    // season id.
                    var sezonDict = await LoadSezonDictAsync();

                    // BOLGELER
                    await ImportBolgelerAsync(sezonDict);
                    // RENKLER
                    await ImportRenklerAsync(sezonDict);
                    // KALITE KODLARI
                    await ImportKaliteKodlariAsync(sezonDict);
                    // VARDIYALAR
                    await ImportVardiyalarAsync();
                    // CESITLER
                    await ImportCesitlerAsync(sezonDict);
                    // MAKINELER
                    await ImportMakinelerAsync();
                    // PALETLER
                    await ImportPaletlerAsync();
                    // TRANSPALETLER
                    await ImportTransPaletlerAsync();
                    // SELELER
                    await ImportSelelerAsync();
                    // PLAKALAR
                    await ImportPlakalarAsync();
                    
                    // The tables after this point take no season id. Partiler and Adresler resolve
                    // stock and warehouse ids through the firm views at query time.
                    await ImportKullanicilarAsync();
                    // Batches resolve their stock id through GetStokIdByKodu, which runs one view
                    // query and opens one connection for each source row.
                    await ImportPartilerAsync();
                    // Addresses resolve their warehouse id through GetDepoIdByKodu, which likewise
                    // runs one query for each source row.
                    await ImportAdreslerAsync();
                });

                // This line runs only when no step threw. Rows that failed inside a table loop are
                // logged, but they do not change this success message.
                StatusMessage = "Sabit kartlar aktarımı başarıyla tamamlandı!";
            }
            catch (Exception ex)
            {
                // CurrentTable still names the step that threw at this point, because the finally
                // block that clears it runs after this catch.
                ErrorMessage = $"Hata ({CurrentTable}): {ex.Message}";
                StatusMessage = "Aktarım sırasında hata oluştu!";
            }
            finally
            {
                // Both flags are reset on success and on failure, which leaves the view ready for
                // another run.
                IsImporting = false;
                CurrentTable = "";
            }
        }

        // SEZON PARAMETRELERI (ZZZ_SEZONEKKRITER -> IxvonorSezonParametreleri)
        //
        // Kriter metinlerindeki kaynak kolon adları, stok/müşteri view'larındaki kolon adlarına çevrilir:
        //   STOK_KODU   -> STOKKODU
        //   STOK_ADI    -> STOKADI
        //   GRUP_KODU   -> GRUPKODU
        //   CARI_KOD    -> KODU
        //   CARI_UNVAN  -> UNVAN
        //   CARI_ADI    -> UNVAN
        private static readonly (string KaynakKolon, string HedefKolon)[] _kriterKolonEslemesi = new[]
        {
            ("STOK_KODU", "STOKKODU"),
            ("STOK_ADI", "STOKADI"),
            ("GRUP_KODU", "GRUPKODU"),
            ("CARI_KOD", "KODU"),
            ("CARI_UNVAN", "UNVAN"),
            ("CARI_ADI", "UNVAN"),
        };

        /// <summary>
        /// Rewrites the source column names inside free-text filter criteria to the view column
        /// names, working through the pairs of _kriterKolonEslemesi in their listed order. Text
        /// inside quotes is rewritten as well, because the pattern does not look at quoting. For
        /// example, "STOK_KODU LIKE 'A%' AND CARI_UNVAN = 'X'" becomes "STOKKODU LIKE 'A%' AND
        /// UNVAN = 'X'".
        /// </summary>
        private static string KriterNormalize(string? kriter)
        {
            // Null or whitespace criteria are returned unchanged, not as empty text, so a stored
            // null stays null.
            if (string.IsNullOrWhiteSpace(kriter)) return kriter!;
            string k = kriter!;
            // No target name contains any source name, so one replacement cannot produce text for
            // a later pair to match. CARI_UNVAN and CARI_ADI both become UNVAN.
            foreach (var (kaynak, hedef) in _kriterKolonEslemesi)
            {
                // Word boundaries stop a longer column name from being partly rewritten. The
                // matching ignores case, and output always uses the target spelling. For example,
                // "cari_kod = 'X'" becomes "KODU = 'X'".
                k = Regex.Replace(k, $@"\b{kaynak}\b", hedef, RegexOptions.IgnoreCase);
            }
            // Only the final text is trimmed, after all replacements.
            return k.Trim();
        }

        /// <summary>
        /// The ISEMRITIPI text is compared after trimming and converting to upper case. Unknown or
        /// empty values give null, and the caller skips those rows.
        /// </summary>
        private static int? MapIsEmriTipiToEvrakTipi(string? isEmriTipi)
        {
            // The switch compares normalised text, so " haluretim " and "HALURETIM" give the same
            // result, and a null input is treated as empty text.
            switch ((isEmriTipi ?? "").Trim().ToUpperInvariant())
            {
                // The caller casts each returned integer to NorveliaVeLogoEvrakTipi, so every
                // value here has to be a member of that enum.
                case "HALURETIM": return 20;
                case "HALCIKIS": return 11;
                case "HALGIRIS": return 18;
                case "HAMMADDE": return 12;
                case "2.KALITE": return 14;
                case "2.KALITEMARKET": return 15;
                case "PLANLI": return 17;
                case "HAMMADDE_FD": return 25;
                case "URETIM_FD": return 26;
                case "PAKETLEME_FD": return 27;
                default: return null;
            }
        }

        /// <summary>
        /// This builds a map from season code to LogicalRef, for active seasons only (AKTIF = 1). A
        /// missing active season is created in the target on first sight. Inactive seasons are left
        /// out, so rows that name them get no season id.
        /// </summary>
        private async Task<Dictionary<string, int>> LoadSezonDictAsync()
        {
            // Keys are compared without regard to case, so source rows naming "s1" or "S1" find
            // the same season. Every method that receives this map relies on that.
            var sezonDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            using (var sourceConn = new SqlConnection(_sourceConnectionString))
            {
                await sourceConn.OpenAsync();
                // ISNULL turns a NULL AKTIF into 0. Only seasons marked exactly 1 in the source
                // qualify.
                using (var sezonCmd = new SqlCommand("SELECT SEZON, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_SEZON", sourceConn))
                using (var sezonReader = await sezonCmd.ExecuteReaderAsync())
                {
                    while (await sezonReader.ReadAsync())
                    {
                        // SEZON is used as read, with no trimming. A NULL SEZON is read as DBNull,
                        // whose ToString gives an empty string, and the row is then passed over.
                        string? sezon = sezonReader["SEZON"]?.ToString();
                        // The ?? does not replace DBNull, because the reader returns DBNull.Value
                        // and not null. The ISNULL in the query is what keeps Convert.ToInt32 from
                        // getting DBNull.
                        int sezonAktif = Convert.ToInt32(sezonReader["AKTIF"] ?? 0);
                        if (!string.IsNullOrEmpty(sezon) && sezonAktif == 1)
                        {
                            // A new context is opened and saved for each season row. Each created
                            // season's LogicalRef is therefore known before the next row is read.
                            using (var sDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                            {
                                // The match on Kodu runs as a query in the target database, not in
                                // memory. Its case and trailing-space rules are therefore those of
                                // that column.
                                var existingSezon = sDb.Sezonlar.FirstOrDefault(s => s.Kodu == sezon);
                                if (existingSezon == null)
                                {
                                    // A season created here uses its code as its name too, and is
                                    // always active, which matches the only source rows that can
                                    // reach this point.
                                    var newSezon = new IXVONOR.Core.Entities.IxvonorSezonlar
                                    {
                                        Kodu = sezon,
                                        Adi = sezon,
                                        Aktif = true,
                                        KayitZamani = DateTime.Now
                                    };
                                    sDb.Sezonlar.Add(newSezon);
                                    // SaveChanges fills the database-generated LogicalRef on
                                    // newSezon, and that value is stored in the map on the next
                                    // line.
                                    sDb.SaveChanges();
                                    sezonDict[sezon] = newSezon.LogicalRef;
                                }
                                else
                                {
                                    sezonDict[sezon] = existingSezon.LogicalRef;
                                }
                            }
                        }
                    }
                }
            }
            // When no season is active in the source, the map is empty, and every SezonId that
            // callers take from it stays null.
            return sezonDict;
        }

        /// <summary>
        /// This imports season filter parameters. A row is skipped when its work-order type has no
        /// mapping, its season is not active or not known, or a parameter with the same (season,
        /// document type) already exists.
        /// </summary>
        private async Task ImportSezonParametreleriAsync()
        {
            // The four counters are declared outside the worker lambda, so the closing status
            // message can read them after the await.
            if (MiroliaDegilseEngelle()) return;
            int eklenen = 0, atlanan = 0, sezonYok = 0, tipYok = 0;
            try
            {
                IsImporting = true;
                ErrorMessage = "";
                ProgressValue = 0;
                // Unlike the master-data import, this one also resets ProgressMaximum, because it
                // has only one table and sets the maximum once from its row count.
                ProgressMaximum = 0;
                ProcessedRecords = 0;
                TotalRecords = 0;
                CurrentTable = "Sezon Parametreleri";
                StatusMessage = "Sezon parametreleri aktarılıyor...";
                File.AppendAllText(_logFilePath, $"\r\nSezon Parametreleri Import started at {DateTime.Now}\r\n");

                await Task.Run(async () =>
                {
                    // This uses the same loader as the master-data import, so this import also
                    // creates any active source season that the target lacks before it reads the
                    // parameters.
                    var sezonDict = await LoadSezonDictAsync();

                    // All source rows are buffered first, so the source connection is closed
                    // before the first write to the target.
                    var kayitlar = new List<(string? Sezon, string? IsEmriTipi, string? StokKriter, string? MusteriKriter, int Aktif)>();
                    using (var sourceConnection = new SqlConnection(_sourceConnectionString))
                    {
                        await sourceConnection.OpenAsync();
                        var query = "SELECT SEZON, ISEMRITIPI, STOKEKKRITER, MUSTERIEKKRITER, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_SEZONEKKRITER";
                        using (var command = new SqlCommand(query, sourceConnection))
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // The text columns are kept exactly as read. Trimming, type
                                // mapping and criteria normalisation happen later, row by row.
                                kayitlar.Add((
                                    reader["SEZON"]?.ToString(),
                                    reader["ISEMRITIPI"]?.ToString(),
                                    reader["STOKEKKRITER"]?.ToString(),
                                    reader["MUSTERIEKKRITER"]?.ToString(),
                                    Convert.ToInt32(reader["AKTIF"] ?? 0)));
                            }
                        }
                    }

                    // The totals go through UpdateUI because this code runs on the worker thread.
                    // Since BeginInvoke does not wait, they may appear in the view a moment after
                    // the loop has started.
                    UpdateUI(() =>
                    {
                        TotalRecords = kayitlar.Count;
                        ProgressMaximum = kayitlar.Count;
                    });

                    // One context serves the whole loop, and saved entities stay tracked in it.
                    // The catch below detaches only the unsaved inserts.
                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        // Existing (SezonId, EvrakTipi) pairs are loaded once. Each inserted pair
                        // is added right away, so duplicates within the source are also skipped.
                        var existingKeys = new HashSet<(int? SezonId, int EvrakTipi)>(
                            targetDb.Set<IxvonorSezonParametreleri>()
                                .Select(x => new { x.SezonId, x.EvrakTipi })
                                .ToList()
                                .Select(x => (x.SezonId, (int)x.EvrakTipi)));

                        // Every row that does not throw ends in one of four outcomes, each counted
                        // once: unknown type, unknown season, existing key or inserted. A row that
                        // throws is written only to the log and is missing from all four totals.
                        foreach (var kayit in kayitlar)
                        {
                            try
                            {
                                // IsEmriTipi text -> evrak tipi (int). Tip hiçbir şablonla eşleşmiyorsa atlanır.
                                int? evrakTipi = MapIsEmriTipiToEvrakTipi(kayit.IsEmriTipi);
                                if (evrakTipi == null)
                                {
                                    tipYok++;
                                    // The raw text is logged in quotes, so leading or trailing
                                    // spaces are visible in the log.
                                    LogError($"Bilinmeyen ISEMRITIPI atlandı: '{kayit.IsEmriTipi}' (SEZON={kayit.Sezon})");
                                    // These counters are updated from the worker thread directly,
                                    // not through UpdateUI, unlike in the movement import.
                                    ProgressValue++; ProcessedRecords++;
                                    continue;
                                }

                                int? sezonId = null;
                                // The season text is trimmed here before lookup. The Kodu stored
                                // below is trimmed the same way.
                                if (!string.IsNullOrWhiteSpace(kayit.Sezon) && sezonDict.TryGetValue(kayit.Sezon.Trim(), out int kayitSezonId)) sezonId = kayitSezonId;
                                // A null here means the season text was empty, or named a season
                                // that is inactive or unknown. All of these cases add to sezonYok.
                                if (sezonId == null)
                                {
                                    sezonYok++;
                                    LogError($"Sezon bulunamadı, atlandı: '{kayit.Sezon}' (ISEMRITIPI={kayit.IsEmriTipi})");
                                    ProgressValue++; ProcessedRecords++;
                                    continue;
                                }

                                // The key pairs the nullable season id with the integer type,
                                // which matches the tuple type of existingKeys. sezonId is never
                                // null at this point.
                                var anahtar = (sezonId, evrakTipi.Value);
                                // A pair that already exists is left untouched: its criteria,
                                // active flag and Kodu are not updated from the source.
                                if (existingKeys.Contains(anahtar))
                                {
                                    atlanan++;
                                    ProgressValue++; ProcessedRecords++;
                                    continue;
                                }

                                // Kodu stores the same trimmed season text that was used for the
                                // lookup. DepoEkKriter is always null because the query reads no
                                // warehouse criterion. KayitEdenKullanici is the LogicalRef of the
                                // session user who passed the user check.
                                var yeni = new IxvonorSezonParametreleri
                                {
                                    Kodu = kayit.Sezon?.Trim(),
                                    EvrakTipi = (IXVONOR.Core.Enums.NorveliaVeLogoEvrakTipi)evrakTipi.Value,
                                    StokEkKriter = KriterNormalize(kayit.StokKriter),
                                    MusteriEkKriter = KriterNormalize(kayit.MusteriKriter),
                                    DepoEkKriter = null,
                                    SezonId = sezonId,
                                    Aktif = kayit.Aktif == 1,
                                    KayitZamani = DateTime.Now,
                                    KayitEdenKullanici = CurrentUserSession.User?.LogicalRef
                                };
                                targetDb.Set<IxvonorSezonParametreleri>().Add(yeni);
                                // Each parameter is saved on its own. A failing row is logged and
                                // skipped, and the rows before it stay saved.
                                targetDb.SaveChanges();
                                // The key is added only after a successful save. A row that failed
                                // to save therefore does not block a later row with the same pair.
                                existingKeys.Add(anahtar);
                                eklenen++;
                                ProgressValue++; ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                // If SaveChanges fails, the unsaved entity is dropped from this
                                // context, so the next SaveChanges does not try to write it again.
                                BekleyenEklemeleriAyir(targetDb);
                                // If writing the log throws here, that exception leaves the loop
                                // and ends the whole import through the outer catch. The entity
                                // has already been detached by then.
                                LogError($"Hata (Sezon Param - {kayit.Sezon}/{kayit.IsEmriTipi}): {ex.Message}", ex);
                                ProgressValue++; ProcessedRecords++;
                            }
                        }
                    }
                });

                // This runs after the awaited worker task has finished, so the four counters hold
                // their final values.
                StatusMessage = $"Sezon parametreleri tamamlandı. Eklenen: {eklenen}, Atlanan(mevcut): {atlanan}, Sezon bulunamadı: {sezonYok}, Tip eşlenemedi: {tipYok}.";
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Hata (Sezon Parametreleri): {ex.Message}";
                StatusMessage = "Aktarım sırasında hata oluştu!";
                // Errors outside the row loop end the import here. These include a failed season
                // load, a failed source read and a failure to load the existing keys.
                LogError("ImportSezonParametreleriAsync genel hata", ex);
            }
            finally
            {
                IsImporting = false;
                CurrentTable = "";
            }
        }

        /// <summary>
        /// Imports regions from ZZZ_BOLGELER. Of the table methods, only this one has an outer
        /// catch. Its row catch does not detach the unsaved entity, but the context is disposed
        /// right after the loop, so that entity is never saved later.
        /// </summary>
        private async Task ImportBolgelerAsync(Dictionary<string, int> sezonDict)
        {
            // CurrentTable and StatusMessage are set directly from the worker thread here, not
            // through UpdateUI, as in all the table methods.
            CurrentTable = "Bölgeler";
            StatusMessage = "Bölgeler aktarılıyor...";
            try
            {
                using (var sourceConnection = new SqlConnection(_sourceConnectionString))
                {
                    await sourceConnection.OpenAsync();
                    // ISNULL turns a NULL AKTIF into 0, so the Convert.ToInt32 below never
                    // receives DBNull.
                    var query = "SELECT BOLGEKODU, BOLGEADI, SEZON, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_BOLGELER";
                    using (var command = new SqlCommand(query, sourceConnection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        // Rows are buffered while the reader is open. The target writes run later
                        // but still inside the reader's using block, so the source connection
                        // stays open while they run.
                        var records = new List<(string? Kodu, string? Adi, string? Sezon, int Aktif)>();
                        while (await reader.ReadAsync())
                        {
                            records.Add((reader["BOLGEKODU"]?.ToString(), reader["BOLGEADI"]?.ToString(), reader["SEZON"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));
                        }

                        // ProgressMaximum is set for each table, so the bar starts again from zero
                        // at every table of the run.
                        ProgressMaximum = records.Count;
                        ProgressValue = 0;

                        // One context is used for all rows of the table, and each insert is saved
                        // as soon as it is added.
                        using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                        {
                            foreach (var record in records)
                            {
                                try
                                {
                                    // Rows with an empty code are skipped without advancing
                                    // progress. The bar can then end below its maximum.
                                    if (string.IsNullOrEmpty(record.Kodu)) continue;

                                    int? sezonId = null;
                                    // The season key is used as read, without trimming. The map
                                    // only holds active seasons, so any other season leaves
                                    // SezonId null.
                                    if (!string.IsNullOrEmpty(record.Sezon) && sezonDict.ContainsKey(record.Sezon)) sezonId = sezonDict[record.Sezon];

                                    // The check is by code only. An existing entry keeps its name,
                                    // season and active flag, and is never updated.
                                    if (!targetDb.Bolgeler.Any(x => x.Kodu == record.Kodu))
                                    {
                                        // KayitZamani is the local time of the insert and is not
                                        // taken from the source.
                                        var entity = new IXVONOR.Core.Entities.IxvonorBolgeler
                                        {
                                            Kodu = record.Kodu,
                                            Adi = record.Adi,
                                            SezonId = sezonId,
                                            Aktif = record.Aktif == 1,
                                            KayitZamani = DateTime.Now
                                        };

                                        targetDb.Bolgeler.Add(entity);
                                        // Saving each row means a later source row with the same
                                        // code finds it through the Any query, which runs against
                                        // the database. For example, two rows with code B1 give
                                        // one insert and one skip.
                                        targetDb.SaveChanges();
                                    }
                                    // Progress moves the same way for inserted rows and for rows
                                    // already present in the target.
                                    ProgressValue++;
                                    ProcessedRecords++;
                                }
                                catch (Exception ex)
                                {
                                    // The message includes the code, so both ErrorMessage and the
                                    // log entry name the failing row.
                                    string msg = $"Hata (Bölgeler - {record.Kodu}): {ex.Message}";
                                    ErrorMessage = msg;
                                    LogError(msg, ex);
                                    // The first failing region stops the region loop. Regions
                                    // already saved stay, and the import goes on with colours.
                                    break;
                                }
                            }
                        }
                        // TotalRecords adds up the row counts of all tables in this run.
                        // ProgressMaximum is reset for each table.
                        TotalRecords += records.Count;
                    }
                }
            }
            catch (Exception ex)
            {
                // This catch only covers reading the source and opening the connection. It stores
                // the message and rethrows, so the outer handler ends the run.
                ErrorMessage = $"Bölgeler aktarım hatası: {ex.Message}";
                throw;
            }
        }

        /// <summary>
        /// Imports colours from ZZZ_RENKLER, one row at a time like regions. A failing row is
        /// logged, its unsaved insert is detached, and the loop goes on. Errors while reading the
        /// source are not caught here and end the master-data run.
        /// </summary>
        private async Task ImportRenklerAsync(Dictionary<string, int> sezonDict)
        {
            CurrentTable = "Renkler";
            StatusMessage = "Renkler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                // A colour has only a code: RENK is stored as Kodu, and no name column is read or
                // set.
                var query = "SELECT RENK, SEZON, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_RENKLER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? Kodu, string? Sezon, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["RENK"]?.ToString(), reader["SEZON"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                // An empty colour code, or a NULL one, which reads as empty, is
                                // skipped before progress moves, as in the other tables keyed by
                                // code.
                                if (string.IsNullOrEmpty(record.Kodu)) continue;
                                int? sezonId = null;
                                // The season is set only when the source text matches an active
                                // season key, ignoring case. Otherwise SezonId stays null.
                                if (!string.IsNullOrEmpty(record.Sezon) && sezonDict.ContainsKey(record.Sezon)) sezonId = sezonDict[record.Sezon];

                                if (!targetDb.Renkler.Any(x => x.Kodu == record.Kodu))
                                {
                                    targetDb.Renkler.Add(new IXVONOR.Core.Entities.IxvonorRenkler
                                    {
                                        Kodu = record.Kodu,
                                        SezonId = sezonId,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Renkler - {record.Kodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                // Detaching keeps the failed colour out of the next row's
                                // SaveChanges on this same context. For example, if colour R1
                                // fails to save, row R2 would otherwise try to write R1 again and
                                // fail as well.
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    // The count added is the number of buffered rows, so skipped, empty and failed
                    // rows are included in the run total.
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports quality codes from ZZZ_KALITEKODLARI with the same row-by-row pattern as
        /// colours. The name comes from the KaliteAdi column.
        /// </summary>
        private async Task ImportKaliteKodlariAsync(Dictionary<string, int> sezonDict)
        {
            CurrentTable = "Kalite Kodları";
            StatusMessage = "Kalite kodları aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT KALITEKODU, KaliteAdi, SEZON, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_KALITEKODLARI";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? Kodu, string? Adi, string? Sezon, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["KALITEKODU"]?.ToString(), reader["KaliteAdi"]?.ToString(), reader["SEZON"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.Kodu)) continue;
                                int? sezonId = null;
                                if (!string.IsNullOrEmpty(record.Sezon) && sezonDict.ContainsKey(record.Sezon)) sezonId = sezonDict[record.Sezon];

                                // Duplicates are found by code alone, so a second source row with
                                // the same code and a different season is skipped.
                                if (!targetDb.KaliteKodlari.Any(x => x.Kodu == record.Kodu))
                                {
                                    targetDb.KaliteKodlari.Add(new IXVONOR.Core.Entities.IxvonorKaliteKodlari
                                    {
                                        Kodu = record.Kodu,
                                        Adi = record.Adi,
                                        SezonId = sezonId,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Kalite Kodları - {record.Kodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports shifts from ZZZ_VARDIYALAR. The shift name is the only key and is stored as
        /// Kodu. Shifts take no season, so this method gets no season map.
        /// </summary>
        private async Task ImportVardiyalarAsync()
        {
            CurrentTable = "Vardiyalar";
            StatusMessage = "Vardiyalar aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT VardiyaAdi, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_VARDIYALAR";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? Kodu, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["VardiyaAdi"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.Kodu)) continue;

                                if (!targetDb.Vardiyalar.Any(x => x.Kodu == record.Kodu))
                                {
                                    targetDb.Vardiyalar.Add(new IXVONOR.Core.Entities.IxvonorVardiyalar
                                    {
                                        Kodu = record.Kodu,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Vardiyalar - {record.Kodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports varieties from ZZZ_CESITLER with a season. Only CESITKODU is read, and it fills
        /// both the code and the name of each new variety.
        /// </summary>
        private async Task ImportCesitlerAsync(Dictionary<string, int> sezonDict)
        {
            CurrentTable = "Çeşitler";
            StatusMessage = "Çeşitler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT CESITKODU, SEZON, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_CESITLER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? Kodu, string? Adi, string? Sezon, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["CESITKODU"]?.ToString(), reader["CESITKODU"]?.ToString(), reader["SEZON"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.Kodu)) continue;
                                int? sezonId = null;
                                if (!string.IsNullOrEmpty(record.Sezon) && sezonDict.ContainsKey(record.Sezon)) sezonId = sezonDict[record.Sezon];

                                if (!targetDb.Cesitler.Any(x => x.Kodu == record.Kodu))
                                {
                                    targetDb.Cesitler.Add(new IXVONOR.Core.Entities.IxvonorCesitler
                                    {
                                        Kodu = record.Kodu,
                                        Adi = record.Adi,
                                        SezonId = sezonId,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Çeşitler - {record.Kodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports machines from ZZZ_MAKINELER. The movement import later looks machines up by this
        /// code through its URETIM column.
        /// </summary>
        private async Task ImportMakinelerAsync()
        {
            CurrentTable = "Makineler";
            StatusMessage = "Makineler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT MAKINEKODU, MakineAdi, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_MAKINELER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? Kodu, string? Adi, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["MAKINEKODU"]?.ToString(), reader["MakineAdi"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.Kodu)) continue;

                                if (!targetDb.Makineler.Any(x => x.Kodu == record.Kodu))
                                {
                                    targetDb.Makineler.Add(new IXVONOR.Core.Entities.IxvonorMakineler
                                    {
                                        Kodu = record.Kodu,
                                        Adi = record.Adi,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Makineler - {record.Kodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports pallet types from ZZZ_PALETLER. Each type is just a weight and an active flag,
        /// so no row is skipped for an empty code.
        /// </summary>
        private async Task ImportPaletlerAsync()
        {
            CurrentTable = "Paletler";
            StatusMessage = "Paletler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT PaletAgirlik, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_PALETLER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(double Agirlik, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["PaletAgirlik"] is DBNull ? 0 : Convert.ToDouble(reader["PaletAgirlik"]), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                // Pallet types are keyed by exact weight. A NULL weight is read
                                // as 0.
                                if (!targetDb.Paletler.Any(x => x.Agirlik == record.Agirlik))
                                {
                                    targetDb.Paletler.Add(new IXVONOR.Core.Entities.IxvonorPaletler
                                    {
                                        Agirlik = record.Agirlik,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    // The weight is compared for equality in the database query. A
                                    // weight read twice finds the first insert and is not added
                                    // again.
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                // N2 formats the weight with two decimals, using the separators of
                                // the current culture, in the message and the log.
                                string msg = $"Hata (Paletler - {record.Agirlik:N2}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports pallet-truck types from ZZZ_TRANSPALETLER with the same weight-keyed pattern as
        /// pallets. A NULL weight is stored as a 0 entry.
        /// </summary>
        private async Task ImportTransPaletlerAsync()
        {
            CurrentTable = "Transpaletler";
            StatusMessage = "Transpaletler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT TranspaletAgirlik, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_TRANSPALETLER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(double Agirlik, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["TranspaletAgirlik"] is DBNull ? 0 : Convert.ToDouble(reader["TranspaletAgirlik"]), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                // Two source rows with a NULL weight both become 0, so the second
                                // one is skipped as an existing entry.
                                if (!targetDb.TransPaletler.Any(x => x.Agirlik == record.Agirlik))
                                {
                                    targetDb.TransPaletler.Add(new IXVONOR.Core.Entities.IxvonorTransPaletler
                                    {
                                        Agirlik = record.Agirlik,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Transpaletler - {record.Agirlik:N2}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports Seleler entries from ZZZ_SELELER, keyed by weight with the same pattern as
        /// pallets and pallet trucks.
        /// </summary>
        private async Task ImportSelelerAsync()
        {
            CurrentTable = "Seleler";
            StatusMessage = "Seleler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT SeleAgirlik, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_SELELER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(double Agirlik, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["SeleAgirlik"] is DBNull ? 0 : Convert.ToDouble(reader["SeleAgirlik"]), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (!targetDb.Seleler.Any(x => x.Agirlik == record.Agirlik))
                                {
                                    targetDb.Seleler.Add(new IXVONOR.Core.Entities.IxvonorSeleler
                                    {
                                        Agirlik = record.Agirlik,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Seleler - {record.Agirlik:N2}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports plates from ZZZ_PLAKALAR. The query reads only the plate text, so the records
        /// list holds plain strings.
        /// </summary>
        private async Task ImportPlakalarAsync()
        {
            CurrentTable = "Plakalar";
            StatusMessage = "Plakalar aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT PLAKA FROM ZZZ_PLAKALAR";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<string?>();
                    while (await reader.ReadAsync()) records.Add(reader["PLAKA"]?.ToString());

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                // A NULL plate is read as DBNull, whose ToString gives an empty
                                // string. NULL and empty plates are therefore both skipped here
                                // without moving progress.
                                if (string.IsNullOrEmpty(record)) continue;

                                // Plates have no active column in the source, so every imported
                                // plate is active.
                                if (!targetDb.Plakalar.Any(x => x.Kodu == record))
                                {
                                    targetDb.Plakalar.Add(new IXVONOR.Core.Entities.IxvonorPlakalar
                                    {
                                        Kodu = record,
                                        Aktif = true,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Plakalar - {record}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports users from ZZZ_KULLANICILAR, keyed by user name. The user name also fills
        /// AdiSoyadi, and the SIFRE text is copied into Sifre as read, with no change in this
        /// method.
        /// </summary>
        private async Task ImportKullanicilarAsync()
        {
            CurrentTable = "Kullanıcılar";
            StatusMessage = "Kullanıcılar aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT KULLANICIADI, SIFRE, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_KULLANICILAR";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? KullaniciAdi, string? Sifre, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["KULLANICIADI"]?.ToString(), reader["SIFRE"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var targetDb = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.KullaniciAdi)) continue;

                                // A user that already exists with the same name keeps its stored
                                // password and active flag. Nothing is updated for it.
                                if (!targetDb.Kullanicilar.Any(x => x.KullaniciAdi == record.KullaniciAdi))
                                {
                                    targetDb.Kullanicilar.Add(new IXVONOR.Core.Entities.IxvonorKullanici
                                    {
                                        AdiSoyadi = record.KullaniciAdi,
                                        KullaniciAdi = record.KullaniciAdi,
                                        Sifre = record.Sifre,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    targetDb.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Kullanıcılar - {record.KullaniciAdi}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(targetDb);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports batches from ZZZ_PARTILER. Each stock code is resolved to a stock id with one
        /// view query for each row, before the duplicate check.
        /// </summary>
        private async Task ImportPartilerAsync()
        {
            CurrentTable = "Partiler";
            StatusMessage = "Partiler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT PartiNo, STOKKODU, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_PARTILER";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    var records = new List<(string? PartiNo, string? StokKodu, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["PartiNo"]?.ToString(), reader["STOKKODU"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.PartiNo)) continue;
                                
                                int? stokId = null;
                                // GetStokIdByKodu returns null both for an unknown code and for a
                                // failed query. Both cases therefore give StokId 0 on the next
                                // line.
                                if (!string.IsNullOrEmpty(record.StokKodu)) stokId = await GetStokIdByKodu(record.StokKodu);
                                // A batch whose stock code is missing or not found is stored with
                                // StokId 0. Duplicates are checked on the (code, stock) pair.
                                int resolvedStokId = stokId ?? 0;

                                // The duplicate check is on the pair. Batch P1 under stock 10 and
                                // batch P1 under stock 0 are two separate entries.
                                if (!context.Partiler.Any(x => x.PartiKodu == record.PartiNo && x.StokId == resolvedStokId))
                                {
                                    context.Partiler.Add(new IXVONOR.Core.Entities.IxvonorPartiler
                                    {
                                        PartiKodu = record.PartiNo,
                                        StokId = resolvedStokId,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    context.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Partiler - {record.PartiNo}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(context);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Imports address codes from ZZZ_ADRESKODLARI. Each code is tied to a warehouse id
        /// resolved from the firm's warehouse view.
        /// </summary>
        private async Task ImportAdreslerAsync()
        {
            CurrentTable = "Adresler";
            StatusMessage = "Adresler aktarılıyor...";
            using (var sourceConnection = new SqlConnection(_sourceConnectionString))
            {
                await sourceConnection.OpenAsync();
                var query = "SELECT DEPOKODU, ADRESKODU, ISNULL(AKTIF,0) AS AKTIF FROM ZZZ_ADRESKODLARI";
                using (var command = new SqlCommand(query, sourceConnection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // A NULL DEPOKODU becomes 0. A value that cannot be converted to an integer
                    // makes Convert.ToInt32 throw while the rows are read, outside any row catch,
                    // which ends the master-data run.
                    var records = new List<(int DepoId, string? AdresKodu, int Aktif)>();
                    while (await reader.ReadAsync()) records.Add((reader["DEPOKODU"] is DBNull ? 0 : Convert.ToInt32(reader["DEPOKODU"]), reader["ADRESKODU"]?.ToString(), Convert.ToInt32(reader["AKTIF"] ?? 0)));

                    ProgressMaximum = records.Count;
                    ProgressValue = 0;

                    using (var context = new IxvonorDbContext(CurrentUserSession.ConnectionString))
                    {
                        foreach (var record in records)
                        {
                            try
                            {
                                if (string.IsNullOrEmpty(record.AdresKodu)) continue;
                                
                                // DEPOKODU is read as an integer and passed as text. An unknown
                                // warehouse gives id 0, and the address is stored under it.
                                int depoId = await GetDepoIdByKodu(record.DepoId.ToString());

                                // Duplicates are checked on the pair of code and warehouse id, so
                                // the same address code in two warehouses gives two entries.
                                if (!context.Adresler.Any(x => x.Code == record.AdresKodu && x.DepoId == depoId))
                                {
                                    context.Adresler.Add(new IXVONOR.Core.Entities.IxvonorAdresler
                                    {
                                        DepoId = depoId,
                                        Code = record.AdresKodu,
                                        Aktif = record.Aktif == 1,
                                        KayitZamani = DateTime.Now
                                    });
                                    context.SaveChanges();
                                }
                                ProgressValue++;
                                ProcessedRecords++;
                            }
                            catch (Exception ex)
                            {
                                string msg = $"Hata (Adresler - {record.AdresKodu}): {ex.Message}";
                                ErrorMessage = msg;
                                LogError(msg, ex);
                                BekleyenEklemeleriAyir(context);
                            }
                        }
                    }
                    TotalRecords += records.Count;
                }
            }
        }

        /// <summary>
        /// Looks up a stock's LogicalRef by code in the firm's stock view. Any exception, from
        /// opening the connection to converting the result, is swallowed and gives null.
        /// </summary>
        private async Task<int?> GetStokIdByKodu(string stokKodu)
        {
            try
            {
                // With no firm selected in the session, this uses a fixed default firm number. The
                // value is built into the view name, not passed as a parameter.
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                string query = $"SELECT LOGICALREF FROM VIEW_IXVONOR_STOKLAR_{firma} WHERE STOKKODU = @StokKodu";
                // The ERP view is queried through the default context's connection string, not the
                // session's.
                using (var context = new IxvonorDbContext())
                {
                    // A new SqlConnection is opened from that connection string and closed for
                    // each call, so every batch row costs one connection and one query.
                    using (var connection = new SqlConnection(context.Database.Connection.ConnectionString))
                    {
                        await connection.OpenAsync();
                        using (var cmd = new SqlCommand(query, connection))
                        {
                            // The stock code is sent as a parameter and not built into the SQL.
                            // Only the firm number is part of the SQL text.
                            cmd.Parameters.AddWithValue("@StokKodu", stokKodu);
                            var result = await cmd.ExecuteScalarAsync();
                            // ExecuteScalar gives null when no row matches, so the method returns
                            // null. A DBNull LOGICALREF makes Convert.ToInt32 throw, and the catch
                            // then returns null as well.
                            return result != null ? Convert.ToInt32(result) : null;
                        }
                    }
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Has the same shape as the stock lookup, but for warehouses, and returns 0 instead of
        /// null when nothing is found or any error occurs.
        /// </summary>
        private async Task<int> GetDepoIdByKodu(string depoKodu)
        {
            try
            {
                int firma = CurrentUserSession.SeciliFirmaNo ?? 126;
                string query = $"SELECT LOGICALREF FROM VIEW_IXVONOR_DEPOLAR_{firma} WHERE DEPONO = @DepoKodu";
                using (var context = new IxvonorDbContext())
                {
                    using (var connection = new SqlConnection(context.Database.Connection.ConnectionString))
                    {
                        await connection.OpenAsync();
                        using (var cmd = new SqlCommand(query, connection))
                        {
                            // The warehouse number arrives as the text of an integer, so warehouse
                            // 5 is sent as "5", not "005".
                            cmd.Parameters.AddWithValue("@DepoKodu", depoKodu);
                            var result = await cmd.ExecuteScalarAsync();
                            // result is DBNull only if LOGICALREF is NULL. No row gives null,
                            // which maps to 0.
                            return result != null ? Convert.ToInt32(result) : 0;
                        }
                    }
                }
            }
            catch { return 0; }
        }

        // HAREKETLERI DB -> SERVER
        private async Task ImportHareketlerAsync()
        {
            // The user check runs first. The real work is in ImportHareketlerInternalAsync, which
            // has its own catch, so this catch only sees exceptions that get past that handler.
            if (MiroliaDegilseEngelle()) return;
            try
            {
                IsImporting = true;
                ErrorMessage = "";
                // ProgressMaximum is not reset here. The internal method sets it from the source
                // row count once the source has been read.
                ProgressValue = 0;
                ProcessedRecords = 0;
                TotalRecords = 0;
                StatusMessage = "Hareketler aktarımı başlatılıyor...";

                // The internal method runs on this worker thread, so it sends nearly all
                // bound-property changes through UpdateUI.
                await Task.Run(async () =>
                {
                    await ImportHareketlerInternalAsync();
                });
            }
            catch (Exception ex)
            {
                ErrorMessage = $"Hata (Hareketler): {ex.Message}";
                StatusMessage = "Aktarım sırasında hata oluştu!";
                LogError("ImportHareketlerAsync genel hata", ex);
            }
            finally
            {
                IsImporting = false;
                CurrentTable = "";
            }
        }

        // Lookup tablolarını satır başına sorgu yerine tek geçişte önbelleğe alır.
        private async Task ImportHareketlerInternalAsync()
        {
            // This is the only bound property this method sets without UpdateUI.
            CurrentTable = "Hareketler";
            try
            {
                // --- Mevcut içeri aktarma logu (import_log.txt) ---
                System.IO.File.AppendAllText(_logFilePath, $"\r\nHareketler Import started at {DateTime.Now}\r\n");
                // The session's connection string is used both for the raw lookup connection and
                // for the context that writes the movements.
                string targetConnectionString = CurrentUserSession.ConnectionString;

                UpdateUI(() => StatusMessage = "Lookup tabloları yükleniyor...");

                // --- Lookup önbelleği: tüm lookup tablolarını TEK geçişte yükle ---
                // Döngü içinde satır başına DB sorgusu yerine dictionary kullanılır.
                var stokDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var adresDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Batch keys pair the stock id with the batch code, because the same batch code
                // can belong to more than one stock.
                var partiDict = new Dictionary<(int StokId, string PartiKodu), int>();
                var bolgeDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var kaliteDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var vardiyaDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var plakaDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var cesitDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var renkDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var ggnDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                var ureticiDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Server Logo müşteri kayıtlarından: üretici adı (definition) -> cari kodu (Logo "Müşteri Kodu").
                var ureticiMusteriKoduByAdi = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                var musteriDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Warehouses are keyed by number, not text, to match the integer parse of DEPOKODU
                // in the loop.
                var depoDict = new Dictionary<int, int>();
                // Units are held per stock code and also by unit code alone. The second map is the
                // fallback used in the loop.
                var birimByStokKodu = new Dictionary<string, Dictionary<string, int>>(StringComparer.OrdinalIgnoreCase);
                var birimByKodu = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Maps a source ID to the target LogicalRef of a movement that was already
                // imported. Rows added during this run are stored with -1, because the loop only
                // tests whether a key is present.
                var aktarimIdToLogicalRef = new Dictionary<int, int>(); // Already transferred records cache

                var makineDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                // Seasons here come straight from IXVONOR_SEZONLAR, inactive ones included. The
                // map built by LoadSezonDictAsync holds only active seasons.
                var sezonDict = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

                // Tüm lookup'lar tek bir SqlConnection üzerinden adım adım yüklenir.
                using (var targetConn = new SqlConnection(targetConnectionString))
                {
                    // All lookups share one open connection, so each reader must be fully read and
                    // disposed before the next command runs on it.
                    async Task FillLookupAsync(string sql, Action<SqlDataReader> addRow)
                    {
                        using (var cmd = new SqlCommand(sql, targetConn))
                        using (var r = await cmd.ExecuteReaderAsync())
                        {
                            while (await r.ReadAsync())
                                addRow(r);
                        }
                    }

                    // The connection stays open until the using block ends, which is after the
                    // last lookup and after the producer sync that also runs on it.
                    await targetConn.OpenAsync();

                    // View adları firma numarasıyla FirmaViewAdi("<baz>") üzerinden oluşturulur.
                    await FillLookupAsync($"SELECT STOKKODU, LOGICALREF FROM {FirmaViewAdi("VIEW_IXVONOR_STOKLAR")} WHERE STOKKODU IS NOT NULL", r => { string s = r["STOKKODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !stokDict.ContainsKey(s)) stokDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Each lookup keeps the first LogicalRef read for a code. A later row with the
                    // same code, in any letter case, is ignored.
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_MAKINELER WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !makineDict.ContainsKey(s)) makineDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Season codes loaded here are matched later against the SEZON text as read,
                    // without trimming.
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_SEZONLAR WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !sezonDict.ContainsKey(s)) sezonDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Addresses are keyed by code alone. The same code in two warehouses resolves
                    // to whichever row was read first.
                    await FillLookupAsync("SELECT CODE, LOGICALREF FROM IXVONOR_ADRESLER WHERE CODE IS NOT NULL", r => { string s = r["CODE"]?.ToString(); if (!string.IsNullOrEmpty(s) && !adresDict.ContainsKey(s)) adresDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Batches are keyed by (STOKID, PARTIKODU), so the same batch code under two
                    // stocks gives two entries. The key is case sensitive, unlike the string
                    // lookups.
                    await FillLookupAsync("SELECT PARTIKODU, STOKID, LOGICALREF FROM IXVONOR_PARTILER WHERE PARTIKODU IS NOT NULL", r => { string pk = r["PARTIKODU"]?.ToString(); int sid = Convert.ToInt32(r["STOKID"]); if (!string.IsNullOrEmpty(pk) && !partiDict.ContainsKey((sid, pk))) partiDict[(sid, pk)] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Regions, quality codes, plates, varieties, colours, GGN lots, producers,
                    // machines and seasons loaded here can grow during the loop when a row names a
                    // code that is not yet known.
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_BOLGELER WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !bolgeDict.ContainsKey(s)) bolgeDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_KALITEKODLARI WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !kaliteDict.ContainsKey(s)) kaliteDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Shifts are never created in the loop, so this list alone decides which shift
                    // codes get an id.
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_VARDIYALAR WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !vardiyaDict.ContainsKey(s)) vardiyaDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_PLAKALAR WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !plakaDict.ContainsKey(s)) plakaDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_CESITLER WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !cesitDict.ContainsKey(s)) cesitDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_RENKLER WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !renkDict.ContainsKey(s)) renkDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    await FillLookupAsync("SELECT KODU, LOGICALREF FROM IXVONOR_GGNLOTNOLAR WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !ggnDict.ContainsKey(s)) ggnDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // The second producer load after the sync adds only names that are not already
                    // present, so entries from this first load are kept.
                    await FillLookupAsync("SELECT ADI, LOGICALREF FROM IXVONOR_URETICILER WHERE ADI IS NOT NULL", r => { string u = r["ADI"]?.ToString(); if (!string.IsNullOrEmpty(u) && !ureticiDict.ContainsKey(u)) ureticiDict[u] = Convert.ToInt32(r["LOGICALREF"]); });

                    // Üretici adı -> müşteri kodu eşlemesi server'daki Logo CLCARD tablosundan okunur.
                    int firmaNoMusteri = CurrentUserSession.SeciliFirmaNo ?? 126;
                    // The ERP table name pads the firm number to three digits. For example, firm 5
                    // gives LG_005_CLCARD.
                    string clcardTabloAdi = $"LG_{firmaNoMusteri:000}_CLCARD";
                    // Only customer cards with SPECODE 'MUS' are read. When several cards have the
                    // same trimmed name, the first one read wins.
                    await FillLookupAsync($"SELECT CODE, DEFINITION_ FROM {clcardTabloAdi} WHERE SPECODE='MUS' AND DEFINITION_ IS NOT NULL",
                        r => { string ad = r["DEFINITION_"]?.ToString()?.Trim(); string kod = r["CODE"]?.ToString(); if (!string.IsNullOrEmpty(ad) && !ureticiMusteriKoduByAdi.ContainsKey(ad)) ureticiMusteriKoduByAdi[ad] = kod; });

                    // Hatayı yutan senkron: üreticilerin MUSTERIKODU alanı CLCARD ile güncellenir,
                    // CLCARD'da olup IXVONOR_URETICILER'de olmayan üreticiler eklenir.
                    try
                    {
                        // The two counts feed the status message. If either command throws, the
                        // catch shows the error in the status and the import goes on to the next
                        // lookups.
                        int mkGuncel, mkYeni;
                        // Producers are matched to customer cards by trimmed name. Only rows whose
                        // code differs are updated, so the count returned is the number of codes
                        // that actually changed.
                        using (var cmdMk = new SqlCommand(
                            $@"UPDATE u SET u.MUSTERIKODU = c.CODE
                               FROM IXVONOR_URETICILER u
                               INNER JOIN {clcardTabloAdi} c
                                   ON LTRIM(RTRIM(c.DEFINITION_)) = LTRIM(RTRIM(u.ADI)) AND c.SPECODE = 'MUS'
                               WHERE ISNULL(u.MUSTERIKODU, '') <> c.CODE", targetConn))
                        { mkGuncel = await cmdMk.ExecuteNonQueryAsync(); }

                        // This inserts every customer card whose trimmed name has no producer yet.
                        // It runs after the update, so existing producers are not also counted as
                        // new.
                        using (var cmdMkIns = new SqlCommand(
                            $@"INSERT INTO IXVONOR_URETICILER (ADI, MUSTERIKODU, AKTIF, KAYITZAMANI)
                               SELECT LTRIM(RTRIM(c.DEFINITION_)), c.CODE, 1, GETDATE()
                               FROM {clcardTabloAdi} c
                               WHERE c.SPECODE = 'MUS' AND c.DEFINITION_ IS NOT NULL
                                 AND NOT EXISTS (SELECT 1 FROM IXVONOR_URETICILER u
                                                 WHERE LTRIM(RTRIM(u.ADI)) = LTRIM(RTRIM(c.DEFINITION_)))", targetConn))
                        { mkYeni = await cmdMkIns.ExecuteNonQueryAsync(); }
                        // ExecuteNonQuery returns the number of rows affected, so these are the
                        // counts of codes that changed and of producers that were added.
                        UpdateUI(() => StatusMessage = $"Üretici müşteri kodu: {mkGuncel} güncellendi, {mkYeni} eklendi. Aktarım sürüyor...");
                    }
                    catch (Exception exMk) { UpdateUI(() => StatusMessage = "Üretici müşteri kodu senkron UYARISI: " + exMk.Message); }
                    // The producer lookup is filled again after the sync, so producers inserted
                    // by it are found too. The customer lookup is also loaded after the sync.
                    await FillLookupAsync("SELECT ADI, LOGICALREF FROM IXVONOR_URETICILER WHERE ADI IS NOT NULL", r => { string u = r["ADI"]?.ToString(); if (!string.IsNullOrEmpty(u) && !ureticiDict.ContainsKey(u)) ureticiDict[u] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Customers are keyed by the view's KODU, which the loop matches against the
                    // source ASILCARI column.
                    await FillLookupAsync($"SELECT KODU, LOGICALREF FROM {FirmaViewAdi("VIEW_IXVONOR_MUSTERILER")} WHERE KODU IS NOT NULL", r => { string s = r["KODU"]?.ToString(); if (!string.IsNullOrEmpty(s) && !musteriDict.ContainsKey(s)) musteriDict[s] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Warehouses are keyed by DEPONO as an integer. A NULL DEPONO would make
                    // Convert throw and stop the whole lookup load.
                    await FillLookupAsync($"SELECT DEPONO, LOGICALREF FROM {FirmaViewAdi("VIEW_IXVONOR_DEPOLAR")}", r => { int dn = Convert.ToInt32(r["DEPONO"]); if (!depoDict.ContainsKey(dn)) depoDict[dn] = Convert.ToInt32(r["LOGICALREF"]); });
                    // Rows with an empty stock or unit code are not added under a stock. The
                    // fallback by unit code keeps the first LogicalRef seen for each code,
                    // whatever stock it came from.
                    await FillLookupAsync($"SELECT STOKKODU, BIRIMKODU, LOGICALREF FROM {FirmaViewAdi("VIEW_IXVONOR_STOKBIRIMLERI")} WHERE STOKKODU IS NOT NULL AND BIRIMKODU IS NOT NULL", r =>
                    {
                        string sk = r["STOKKODU"]?.ToString();
                        string bk = r["BIRIMKODU"]?.ToString();
                        // LOGICALREF is converted before the emptiness checks, so a NULL
                        // LOGICALREF throws even on a row that would otherwise be left out.
                        int lr = Convert.ToInt32(r["LOGICALREF"]);
                        if (!string.IsNullOrEmpty(sk) && !string.IsNullOrEmpty(bk))
                        {
                            // The inner dictionary also ignores case, so "KG" and "kg" are the
                            // same unit for a given stock.
                            if (!birimByStokKodu.ContainsKey(sk)) birimByStokKodu[sk] = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
                            if (!birimByStokKodu[sk].ContainsKey(bk)) birimByStokKodu[sk][bk] = lr;
                        }
                        if (!string.IsNullOrEmpty(bk) && !birimByKodu.ContainsKey(bk)) birimByKodu[bk] = lr;
                    });
                    // Server'da zaten aktarılmış kayıtların AktarimId'lerini yükle (kaynak Id -> server LogicalRef önbelleği).
                    await FillLookupAsync("SELECT AKTARIMID, LOGICALREF FROM IXVONOR_HAREKETLER WHERE AKTARIMID IS NOT NULL", r =>
                    {
                        // A source ID that appears twice in the target keeps the LogicalRef read
                        // first. Only whether the ID is present matters to the loop.
                        int aktarimId = Convert.ToInt32(r["AKTARIMID"]);
                        if (!aktarimIdToLogicalRef.ContainsKey(aktarimId))
                            aktarimIdToLogicalRef[aktarimId] = Convert.ToInt32(r["LOGICALREF"]);
                    });
                }

                UpdateUI(() => StatusMessage = $"Lookup yüklendi. Stok:{stokDict.Count}, Adres:{adresDict.Count}, Parti:{partiDict.Count}, Musteri:{musteriDict.Count}. Kaynak okunuyor...");

                // The rows stay attached to their DataTable after the source connection closes, so
                // the loop can still read their columns.
                var sourceRecords = new List<System.Data.DataRow>();

                using (var sourceConn = new SqlConnection(_sourceConnectionString))
                {
                    await sourceConn.OpenAsync();
                    // Every row of the source table is read, with no filter. Rows marked as
                    // transferred or deleted are included, and those flags are copied into the
                    // target rather than used to skip rows.
                    string query = @"SELECT ID,ETIKETNUMARASI,ADRESKODU,STOKKODU,PARTINO,URETIMTARIHI,BIRIMKODU,MIKTAR,
                        GIRISCIKISTIPI,EVRAKTIPI,FISNO,BELGENUMARASI,BOLGEKODU,KALITE,VARDIYA,PLAKA,CESIT,
                        RENK,GGNLOTNO,ACIKLAMA,LOGOFISNO,ORJNET,ORJBRUT,NETAGIRLIK,BRUTAGIRLIK,
                        PALET,TRANSPALET,SATILDI,SILINDIMI,MANUELKAYIT,DEPOKODU,SELESAYISI,URETICI,ASILCARI,AKTARILDI,FIRMANO,DONEMNO,
                        URETIM,
                        SEZON
                        FROM ZZZ_ADRESYERLESIM";

                    using (var command = new SqlCommand(query, sourceConn))
                    using (var adapter = new SqlDataAdapter(command))
                    {
                        var dt = new System.Data.DataTable();
                        // The whole source table is loaded into memory before any insert, so the
                        // source connection is closed during the write loop.
                        adapter.Fill(dt);
                        foreach (System.Data.DataRow row in dt.Rows)
                        {
                            sourceRecords.Add(row);
                        }
                    }
                }

                // These updates go through the dispatcher one at a time. ProgressMaximum reads
                // TotalRecords when it runs, after the earlier update has set it.
                UpdateUI(() => TotalRecords = sourceRecords.Count);
                UpdateUI(() => ProgressMaximum = TotalRecords);
                UpdateUI(() => StatusMessage = $"{TotalRecords} kayıt okundu. Aktarım başlıyor...");

                int processed = 0;
                // updated counts rows whose source ID is already in the target. Those rows are
                // skipped and not changed in any way.
                int updated = 0;
                int inserted = 0;
                // errors counts rows whose processing threw, including a row at which a batch save
                // threw.
                int errors = 0;

                // A single context tracks every movement and lookup entry inserted during the run,
                // and saved entries stay tracked until it is disposed.
                using (var targetDb = new IxvonorDbContext(targetConnectionString))
                {
                    // batchChecker counts every source row that reaches the end of an iteration:
                    // inserted, skipped or failed. Rows that throw before the skip check are also
                    // counted, in the catch. The progress bar uses this counter, so it ends at
                    // TotalRecords.
                    int batchChecker = 0;
                    foreach (var row in sourceRecords)
                    {
                        try
                        {
                            // A NULL ID makes Convert.ToInt32 throw, and the catch then counts the
                            // row as an error.
                            int aktarimId = Convert.ToInt32(row["ID"]);
                            // A NULL EVRAKTIPI gives empty text, which does not parse and
                            // therefore becomes Yok.
                            var evrakTipText = row["EVRAKTIPI"]?.ToString()?.Trim();
                            Core.Enums.NorveliaVeLogoEvrakTipi evrakTipi;
                            // The EVRAKTIPI text is parsed as an enum member name, ignoring case.
                            // Text that does not parse becomes Yok. The original
                            // text is still kept in EvrakTipiAdi.
                            if (!Enum.TryParse<Core.Enums.NorveliaVeLogoEvrakTipi>(evrakTipText, true, out evrakTipi))
                            {
                                evrakTipi = Core.Enums.NorveliaVeLogoEvrakTipi.Yok;
                            }

                            int kaynakDepoNo = 0;
                            int.TryParse(row["DEPOKODU"]?.ToString(), out kaynakDepoNo);
                            int targetDepoId = 0;
                            // If the warehouse number is not found, DepoId stays 0 and the row is
                            // still imported. DEPOKODU values that are not numeric also parse to
                            // 0.
                            if (!depoDict.TryGetValue(kaynakDepoNo, out targetDepoId))
                            {
                                // Eşlenemeyen depo satırı 0 ile aktarılır; loga yazılır.
                                LogError($"DEPONO={kaynakDepoNo} bulunamadı (SrcId={aktarimId})");
                            }

                            // STOKKODU is used as read, without trimming, for both the stock
                            // lookup and the unit lookup.
                            string stokCode = row["STOKKODU"]?.ToString();
                            int targetStokId = 0;
                            // If the stock code is empty or not in the stock view, StokId is 0. An
                            // empty code is not logged; only a code that cannot be found is.
                            if (!string.IsNullOrEmpty(stokCode) && !stokDict.TryGetValue(stokCode, out targetStokId))
                            {
                                // Stok view'da yoksa hareket yine aktarılır ama StokId=0 kalır; loga yazılır.
                                LogError($"Stok bulunamadı: {stokCode} (SrcId={aktarimId})");
                            }

                            // A unit is resolved first as a unit of this stock, then by unit code
                            // alone. The fallback gives the first LogicalRef loaded for that code,
                            // whatever stock it belongs to. If neither matches, BirimId is 0.
                            string? birimKodu = row["BIRIMKODU"]?.ToString() ?? "";
                            int birimId = 0;
                            // This tests containment before indexing, so a stock code without
                            // units does not throw. An empty unit code only matches if the stock
                            // has a unit with an empty code, which the loader never adds.
                            if (!string.IsNullOrEmpty(stokCode) && birimByStokKodu.ContainsKey(stokCode) && birimByStokKodu[stokCode].ContainsKey(birimKodu))
                                birimId = birimByStokKodu[stokCode][birimKodu];
                            else if (!string.IsNullOrEmpty(birimKodu))
                                birimByKodu.TryGetValue(birimKodu, out birimId);

                            string adresCode = row["ADRESKODU"]?.ToString();
                            int? targetAdresId = null;
                            // AdresKodu keeps the source text even when no address matches and
                            // AdresId stays null.
                            if (!string.IsNullOrEmpty(adresCode) && adresDict.TryGetValue(adresCode, out int outAdresId)) targetAdresId = outAdresId;

                            // The batch number is trimmed, unlike most other codes in this loop,
                            // so " P1 " and "P1" are the same batch.
                            string partiNo = row["PARTINO"]?.ToString()?.Trim();
                            int? partiId = null;
                            // A batch is looked up or created only when both a batch number and a
                            // resolved stock id exist. If the stock code is unknown, PartiId stays
                            // null, because the batch key is the pair (StokId, PartiKodu).
                            if (!string.IsNullOrEmpty(partiNo) && targetStokId > 0)
                            {
                                var key = (targetStokId, partiNo);
                                if (partiDict.TryGetValue(key, out int outPartiId))
                                    partiId = outPartiId;
                                else
                                {
                                    // Yeni parti EntegrasyonId=1 ile oluşturulur.
                                    var newParti = targetDb.Partiler.FirstOrDefault(p => p.StokId == targetStokId && p.PartiKodu == partiNo);
                                    // The database is checked before a batch is created, so a
                                    // batch that exists in the target but was not in the start-up
                                    // lookup is reused, not created again.
                                    if (newParti != null)
                                    {
                                        partiDict[key] = newParti.LogicalRef;
                                        partiId = newParti.LogicalRef;
                                    }
                                    else
                                    {
                                        // EntegrasyonId 1 is set on batches created here and on
                                        // every movement row built below.
                                        var yeniParti = new IxvonorPartiler
                                        {
                                            PartiKodu = partiNo,
                                            StokId = targetStokId,
                                            EntegrasyonId = 1,
                                            Aktif = true,
                                            KayitZamani = DateTime.Now
                                        };
                                        targetDb.Partiler.Add(yeniParti);
                                        // Each new lookup entry is saved at once, not in the
                                        // 1000-row batch, because its generated LogicalRef is
                                        // needed on this row. This save also writes any pending
                                        // movement rows, ahead of the batch boundary.
                                        targetDb.SaveChanges();
                                        partiDict[key] = yeniParti.LogicalRef;
                                        partiId = yeniParti.LogicalRef;
                                    }
                                }
                            }

                            // Region codes are matched without regard to case. An unknown code
                            // creates an active region whose name is its code and which has no
                            // season.
                            string bolgeKodu = row["BOLGEKODU"]?.ToString();
                            int? targetBolgeId = null;
                            if (!string.IsNullOrEmpty(bolgeKodu))
                            {
                                if (bolgeDict.TryGetValue(bolgeKodu, out int outBolgeId))
                                    targetBolgeId = outBolgeId;
                                else
                                {
                                    var yeniBolge = new IxvonorBolgeler { Kodu = bolgeKodu, Adi = bolgeKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Bolgeler.Add(yeniBolge);
                                    targetDb.SaveChanges();
                                    // Caching the new id means a later row with the same code
                                    // reuses it without a second insert. For example, two rows
                                    // naming region R9 cause one insert.
                                    bolgeDict[bolgeKodu] = yeniBolge.LogicalRef;
                                    targetBolgeId = yeniBolge.LogicalRef;
                                }
                            }

                            // Quality codes come from the KALITE column and are created like
                            // regions when the code is unknown.
                            string kaliteKodu = row["KALITE"]?.ToString();
                            int? targetKaliteId = null;
                            if (!string.IsNullOrEmpty(kaliteKodu))
                            {
                                if (kaliteDict.TryGetValue(kaliteKodu, out int outKaliteId))
                                    targetKaliteId = outKaliteId;
                                else
                                {
                                    var yeniKalite = new IxvonorKaliteKodlari { Kodu = kaliteKodu, Adi = kaliteKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.KaliteKodlari.Add(yeniKalite);
                                    targetDb.SaveChanges();
                                    kaliteDict[kaliteKodu] = yeniKalite.LogicalRef;
                                    targetKaliteId = yeniKalite.LogicalRef;
                                }
                            }

                            string vardiyaKodu = row["VARDIYA"]?.ToString();
                            int? targetVardiyaId = null;
                            // Shifts, addresses and customers are only looked up and never
                            // created. An unknown code leaves the id null, while the shift code
                            // text is still stored.
                            if (!string.IsNullOrEmpty(vardiyaKodu) && vardiyaDict.TryGetValue(vardiyaKodu, out int outVardiyaId)) targetVardiyaId = outVardiyaId;

                            // Plates, varieties, colours and GGN lots below follow the same
                            // find-or-create pattern, each with its own cache and an immediate
                            // save.
                            string plakaKodu = row["PLAKA"]?.ToString();
                            int? targetPlakaId = null;
                            if (!string.IsNullOrEmpty(plakaKodu))
                            {
                                if (plakaDict.TryGetValue(plakaKodu, out int outPlakaId))
                                    targetPlakaId = outPlakaId;
                                else
                                {
                                    var yeniPlaka = new IxvonorPlakalar { Kodu = plakaKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Plakalar.Add(yeniPlaka);
                                    targetDb.SaveChanges();
                                    plakaDict[plakaKodu] = yeniPlaka.LogicalRef;
                                    targetPlakaId = yeniPlaka.LogicalRef;
                                }
                            }

                            string cesitKodu = row["CESIT"]?.ToString();
                            int? targetCesitId = null;
                            if (!string.IsNullOrEmpty(cesitKodu))
                            {
                                if (cesitDict.TryGetValue(cesitKodu, out int outCesitId))
                                    targetCesitId = outCesitId;
                                else
                                {
                                    var yeniCesit = new IxvonorCesitler { Kodu = cesitKodu, Adi = cesitKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Cesitler.Add(yeniCesit);
                                    targetDb.SaveChanges();
                                    cesitDict[cesitKodu] = yeniCesit.LogicalRef;
                                    targetCesitId = yeniCesit.LogicalRef;
                                }
                            }

                            string renkKodu = row["RENK"]?.ToString();
                            int? targetRenkId = null;
                            if (!string.IsNullOrEmpty(renkKodu))
                            {
                                if (renkDict.TryGetValue(renkKodu, out int outRenkId))
                                    targetRenkId = outRenkId;
                                else
                                {
                                    // New colours get a code only, as in the colour table import.
                                    var yeniRenk = new IxvonorRenkler { Kodu = renkKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Renkler.Add(yeniRenk);
                                    targetDb.SaveChanges();
                                    renkDict[renkKodu] = yeniRenk.LogicalRef;
                                    targetRenkId = yeniRenk.LogicalRef;
                                }
                            }

                            string ggnLotKodu = row["GGNLOTNO"]?.ToString();
                            int? targetGgnLotId = null;
                            if (!string.IsNullOrEmpty(ggnLotKodu))
                            {
                                if (ggnDict.TryGetValue(ggnLotKodu, out int outGgnId))
                                    targetGgnLotId = outGgnId;
                                else
                                {
                                    // In this class, GGN lots are created only by this loop, since
                                    // the master-data import has no step for them.
                                    var yeniGgn = new IxvonorGgnLotNolar { Kodu = ggnLotKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.GgnLotNolar.Add(yeniGgn);
                                    targetDb.SaveChanges();
                                    ggnDict[ggnLotKodu] = yeniGgn.LogicalRef;
                                    targetGgnLotId = yeniGgn.LogicalRef;
                                }
                            }

                            // The producer name is used as read for the cache key, but trimmed for
                            // the customer-code lookup.
                            string ureticiAdi = row["URETICI"]?.ToString();
                            int? targetUreticiId = null;
                            if (!string.IsNullOrEmpty(ureticiAdi))
                            {
                                // Producer ids are stored negated. A producer with LogicalRef 42
                                // gets UreticiId -42, both here and when the producer is newly
                                // created below.
                                if (ureticiDict.TryGetValue(ureticiAdi, out int outUreticiId))
                                    targetUreticiId = -outUreticiId;
                                else
                                {
                                    // Müşteri Kodu: eşleşen server müşteri tanımı varsa onun Logo kodu, yoksa null.
                                    var yeniUretici = new IxvonorUreticiler
                                    {
                                        Adi = ureticiAdi,
                                        MusteriKodu = ureticiMusteriKoduByAdi.TryGetValue(ureticiAdi.Trim(), out var mk) ? mk : null,
                                        Aktif = true,
                                        KayitZamani = DateTime.Now,
                                    };
                                    targetDb.Ureticiler.Add(yeniUretici);
                                    targetDb.SaveChanges();
                                    ureticiDict[ureticiAdi] = yeniUretici.LogicalRef;
                                    targetUreticiId = -yeniUretici.LogicalRef;
                                }
                            }

                            // ASILCARI is matched against customer codes as read. No customer is
                            // created for an unknown code, and MusteriId then stays null.
                            string asilCariKodu = row["ASILCARI"]?.ToString();
                            int? targetMusteriId = null;
                            if (!string.IsNullOrEmpty(asilCariKodu) && musteriDict.TryGetValue(asilCariKodu, out int outMusteriId)) targetMusteriId = outMusteriId;

                            // The URETIM column holds a machine code. An unknown machine is
                            // created with its code also as its name.
                            string uretimKodu = row["URETIM"]?.ToString();
                            int? targetMakineId = null;
                            if (!string.IsNullOrEmpty(uretimKodu))
                            {
                                if (makineDict.TryGetValue(uretimKodu, out int outMakineId))
                                    targetMakineId = outMakineId;
                                else
                                {
                                    var yeniMakine = new IxvonorMakineler { Kodu = uretimKodu, Adi = uretimKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Makineler.Add(yeniMakine);
                                    targetDb.SaveChanges();
                                    makineDict[uretimKodu] = yeniMakine.LogicalRef;
                                    targetMakineId = yeniMakine.LogicalRef;
                                }
                            }

                            // An unknown season is created here as active, whatever its state in
                            // the source, unlike the master-data import, which creates only
                            // seasons marked active.
                            string sezonKodu = row["SEZON"]?.ToString();
                            int? targetSezonId = null;
                            if (!string.IsNullOrEmpty(sezonKodu))
                            {
                                if (sezonDict.TryGetValue(sezonKodu, out int outSezonId))
                                    targetSezonId = outSezonId;
                                else
                                {
                                    var yeniSezon = new IXVONOR.Core.Entities.IxvonorSezonlar { Kodu = sezonKodu, Adi = sezonKodu, Aktif = true, KayitZamani = DateTime.Now };
                                    targetDb.Sezonlar.Add(yeniSezon);
                                    targetDb.SaveChanges();
                                    sezonDict[sezonKodu] = yeniSezon.LogicalRef;
                                    targetSezonId = yeniSezon.LogicalRef;
                                }
                            }

                            // Null label numbers become 0, and null weights and amounts also
                            // become 0. Pallet, pallet-truck and crate values stay null instead.
                            long etiket = row["ETIKETNUMARASI"] == DBNull.Value ? 0 : Convert.ToInt64(row["ETIKETNUMARASI"]);
                            // A missing production date becomes the import time, so these rows get
                            // the run's timestamp as Tarih.
                            DateTime uretimTarihi = row["URETIMTARIHI"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(row["URETIMTARIHI"]);
                            double miktar = row["MIKTAR"] == DBNull.Value ? 0 : Convert.ToDouble(row["MIKTAR"]);
                            double orjNet = row["ORJNET"] == DBNull.Value ? 0 : Convert.ToDouble(row["ORJNET"]);
                            double orjBrut = row["ORJBRUT"] == DBNull.Value ? 0 : Convert.ToDouble(row["ORJBRUT"]);
                            double netAgirlik = row["NETAGIRLIK"] == DBNull.Value ? 0 : Convert.ToDouble(row["NETAGIRLIK"]);
                            double brutAgirlik = row["BRUTAGIRLIK"] == DBNull.Value ? 0 : Convert.ToDouble(row["BRUTAGIRLIK"]);
                            double? paletAgirlik = row["PALET"] != DBNull.Value ? Convert.ToDouble(row["PALET"]) : null;
                            double? transPaletAgirlik = row["TRANSPALET"] != DBNull.Value ? Convert.ToDouble(row["TRANSPALET"]) : null;
                            // Flags are true only when the value is exactly 1. NULL and any other
                            // value give false.
                            bool satildi = row["SATILDI"] != DBNull.Value && Convert.ToInt32(row["SATILDI"]) == 1;
                            bool silindimi = row["SILINDIMI"] != DBNull.Value && Convert.ToInt32(row["SILINDIMI"]) == 1;
                            bool manuelKayit = row["MANUELKAYIT"] != DBNull.Value && Convert.ToInt32(row["MANUELKAYIT"]) == 1;
                            bool aktarildi = row["AKTARILDI"] != DBNull.Value && Convert.ToInt32(row["AKTARILDI"]) == 1;
                            int? seleSayisi = row["SELESAYISI"] != DBNull.Value ? Convert.ToInt32(row["SELESAYISI"]) : null;
                            // Free-text fields are copied as read. A NULL column becomes an empty
                            // string, because the ToString of DBNull is empty.
                            string girisCikisTipi = row["GIRISCIKISTIPI"]?.ToString();
                            string fisNo = row["FISNO"]?.ToString();
                            string belgeNo = row["BELGENUMARASI"]?.ToString();
                            string aciklama = row["ACIKLAMA"]?.ToString();
                            string logoFisNo = row["LOGOFISNO"]?.ToString();
                            // Firm and period come from the row when present. Otherwise they come
                            // from the session, with the same fixed fallbacks used elsewhere in
                            // this class.
                            int firmaNo = row["FIRMANO"] != DBNull.Value ? Convert.ToInt32(row["FIRMANO"]) : (CurrentUserSession.SeciliFirmaNo ?? 126);
                            // A non-null DONEMNO is kept as text, for example "1" stays "1" and is
                            // not padded to "01".
                            string donemNo = row["DONEMNO"] != DBNull.Value ? row["DONEMNO"]?.ToString() : (CurrentUserSession.SeciliDonemNo ?? "01");

                            // --- Batch preflight check (AKTARIMID lookup) ---
                            if (aktarimIdToLogicalRef.TryGetValue(aktarimId, out int existingLogicalRef))
                            {
                                // The skip check comes after all the lookups, so a skipped row may
                                // already have created batches, regions or other lookup entries
                                // above.
                                updated++;
                                batchChecker++;
                                // Skipped rows also advance batchChecker, so a save can fall on a
                                // skipped row. It then writes whatever inserts are pending.
                                if (batchChecker % 1000 == 0)
                                {
                                    targetDb.SaveChanges();
                                    UpdateUI(() => {
                                        ProgressValue = batchChecker;
                                        ProcessedRecords = batchChecker;
                                        StatusMessage = $"Aktarılıyor... {inserted} eklendi, {updated} güncellendi (atlanıyor), {errors} hata";
                                    });
                                }
                                continue;
                            }

                            // NormalIade is always Normal and KioskId is always 0 for imported
                            // rows. Tarih takes the production date.
                            var hareket = new IxvonorHareketler
                            {
                                AktarimId = aktarimId,
                                EtiketNumarasi = etiket,
                                KayitZamani = DateTime.Now,
                                Tarih = uretimTarihi,
                                DepoId = targetDepoId,
                                DepoNo = kaynakDepoNo,
                                AdresId = targetAdresId,
                                AdresKodu = adresCode,
                                StokId = targetStokId,
                                PartiId = partiId,
                                BirimId = birimId,
                                BirimKodu = birimKodu,
                                Miktar = miktar,
                                GirisCikisTipi = girisCikisTipi,
                                NormalIade = (int)IXVONOR.Core.Enums.NormalIade.Normal,
                                EvrakTipi = evrakTipi,
                                EvrakTipiAdi = evrakTipText,
                                EntegrasyonId = 1,
                                KioskId = 0,
                                FisNo = fisNo,
                                BelgeNo = belgeNo,
                                MusteriId = targetMusteriId,
                                BolgeId = targetBolgeId,
                                KaliteId = targetKaliteId,
                                MakineId = targetMakineId,
                                SezonId = targetSezonId,
                                Sezon = sezonKodu,
                                VardiyaKodu = vardiyaKodu,
                                VardiyaId = targetVardiyaId,
                                PlakaId = targetPlakaId,
                                CesitId = targetCesitId,
                                RenkId = targetRenkId,
                                GgnLotNoId = targetGgnLotId,
                                UreticiId = targetUreticiId,
                                Aciklama = aciklama,
                                LogoFisNo = logoFisNo,
                                OrjNet = orjNet,
                                OrjBrut = orjBrut,
                                NetAgirlik = netAgirlik,
                                BrutAgirlik = brutAgirlik,
                                PaletAgirlik = paletAgirlik,
                                TransPaletAgirlik = transPaletAgirlik,
                                Satisildi = satildi,
                                Silindimi = silindimi,
                                ManuelKayit = manuelKayit,
                                SeleSayisi = seleSayisi,
                                Aktarildi = aktarildi,
                                Firmano = firmaNo,
                                Donemno = donemNo
                            };

                            // The row waits in the context until a SaveChanges. If a later save
                            // fails, the exception can name this row.
                            targetDb.Hareketler.Add(hareket);
                            // Mark in cache to avoid duplicate check within the same loop!
                            aktarimIdToLogicalRef[aktarimId] = -1; 
                            inserted++;
                            batchChecker++;

                            // Pending inserts are written every 1000 rows counted by batchChecker.
                            // That counter includes skipped and failed rows, so a batch can hold
                            // fewer than 1000 new rows. If this save throws, the catch below
                            // counts the failure against the current row, and the failing entities
                            // are dropped from the context.
                            if (batchChecker % 1000 == 0)
                            {
                                targetDb.SaveChanges();
                                UpdateUI(() => {
                                    ProgressValue = batchChecker;
                                    ProcessedRecords = batchChecker;
                                    StatusMessage = $"Aktarılıyor... {inserted} eklendi, {updated} güncellendi, {errors} hata";
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // The message shows 0 as the source ID when ID is NULL.
                            string errorMsg = $"Hata (Hareketler - SrcId={(row["ID"] != DBNull.Value ? row["ID"] : 0)}): {ex.Message}";
                            UpdateUI(() => ErrorMessage = errorMsg);
                            LogError(errorMsg, ex);
                            // Entities are detached only after a save failure or a validation
                            // failure. Other errors, such as a failed conversion, leave the
                            // context as it is.
                            if (ex is System.Data.Entity.Infrastructure.DbUpdateException || ex is System.Data.Entity.Validation.DbEntityValidationException)
                                BekleyenEklemeleriAyir(targetDb, ex);
                            // A failed batch save counts as one error, although it may have
                            // covered many rows.
                            errors++;
                            batchChecker++;
                        }
                    }
                    // This final save writes the rows left over after the last multiple of 1000.
                    // For example, with 2500 source rows, rows 2001 to 2500 are only written here.
                    targetDb.SaveChanges();

                    UpdateUI(() => {
                        ProgressValue = batchChecker;
                        ProcessedRecords = batchChecker;
                    });
                }

                string finalMsg = $"Hareketler aktarımı tamamlandı! {inserted} eklendi, {updated} güncellendi, {errors} hata.";
                UpdateUI(() => StatusMessage = finalMsg);
                // The summary is appended to the log only when the loop finishes. A run stopped by
                // the outer catch leaves only its error entry.
                System.IO.File.AppendAllText(_logFilePath, finalMsg + "\r\n");
            }
            catch (Exception ex)
            {
                UpdateUI(() => {
                    ErrorMessage = $"Hata (Hareketler): {ex.Message}";
                    StatusMessage = "Aktarım sırasında hata oluştu!";
                });
                // Errors while loading lookups, reading the source or during the final save end
                // the import here, and the row loop stops at that point.
                LogError("ImportHareketlerInternalAsync genel hata", ex);
            }
        }

        /// <summary>
        /// Drops unsaved inserts from the context after a failed save. When the exception names the
        /// failing entries, only those and pending non-movement rows are dropped, so the other
        /// pending movement rows stay queued for the next save.
        /// </summary>
        private static void BekleyenEklemeleriAyir(System.Data.Entity.DbContext db, Exception hata = null)
        {
            // Collects the entities named by the exception. A validation exception lists the
            // entries of its errors, and an update exception lists the entries that failed. Any
            // other exception, or none, gives an empty list.
            var hatali = ((hata as System.Data.Entity.Validation.DbEntityValidationException)?.EntityValidationErrors.Select(r => r.Entry)
                ?? (hata as System.Data.Entity.Infrastructure.DbUpdateException)?.Entries
                ?? Enumerable.Empty<System.Data.Entity.Infrastructure.DbEntityEntry>()).Select(e => e.Entity).ToList();
            // With an empty list, every Added entry is detached. Otherwise the named entries and
            // every Added entry that is not a movement are detached. For example, a failed save
            // with three pending movements and one pending colour, naming one movement, detaches
            // that movement and the colour and leaves two movements queued.
            foreach (var entry in db.ChangeTracker.Entries().Where(e => e.State == System.Data.Entity.EntityState.Added
                && (hatali.Count == 0 || hatali.Contains(e.Entity) || !(e.Entity is IxvonorHareketler))).ToList())
                entry.State = System.Data.Entity.EntityState.Detached;
        }

        /// <summary>
        /// Builds a view name for the selected firm. For example, "VIEW_IXVONOR_STOKLAR" with firm
        /// 7 gives "VIEW_IXVONOR_STOKLAR_7". There is no zero padding, unlike the CLCARD table
        /// name.
        /// </summary>
        internal static string FirmaViewAdi(string baseViewName)
        {
            // The firm number is read from the session on every call, so a change of firm between
            // calls gives different view names.
            int? firmaNo = CurrentUserSession.SeciliFirmaNo;
            if (!firmaNo.HasValue)
            {
                // With no firm selected, the same fixed fallback firm number used elsewhere in
                // this class is added to the name.
                return baseViewName + "_126";
            }
            return $"{baseViewName}_{firmaNo}";
        }
    }
}
