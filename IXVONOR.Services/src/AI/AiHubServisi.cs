/*
 * Runs one AI chat turn for a stored conversation. It loads or creates the single configuration
 * row and the caller's permission row, and checks access and the daily limit. It then saves the
 * user's message, picks the configured model (or falls back to an active one), builds a system
 * prompt with recent history, and calls a provider chosen by name. When the user may query the
 * database and the reply holds tagged SQL, the SQL is extracted and vetted by AiGuvenlikServisi.
 * It runs inside a transaction that is always rolled back, and the rows are attached to the reply
 * and stored as JSON. Every method works through one shared context, so tracked entities and its
 * open connection persist between calls.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVONOR.Data.Context;
using IXVONOR.Core.Entities;
using IXVONOR.Services.AI.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVONOR.Services.AI
{
    public class AiHubServisi
    {
        /// <summary>
        /// Used both for Entity Framework queries and for raw ADO.NET commands issued on its
        /// underlying connection.
        /// </summary>
        private readonly IxvonorDbContext _context;

        public AiHubServisi(IxvonorDbContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Maps the provider name stored on a model to a new provider instance, matching exactly
        /// and case-sensitively, so "openai" throws NotSupportedException. MesajGonderAsync does
        /// not catch this, and by then the user's message is already saved.
        /// </summary>
        private IAiChatServisi SaglayiciGetir(string saglayiciAdi)
        {
            switch (saglayiciAdi)
            {
                case "OpenAI": return new OpenAiServisi();
                case "Claude": return new ClaudeServisi();
                case "Gemini": return new GeminiServisi();
                case "OpenRouter": return new OpenRouterServisi();
                case "Grok": return new GrokServisi();
                case "Ollama": return new OllamaServisi();
                case "Custom": return new OzelLlmServisi();
                default: throw new NotSupportedException("Desteklenmeyen AI Sağlayıcı: " + saglayiciAdi);
            }
        }

        /// <summary>
        /// Returns the first configuration row, creating a disabled default on first use. An
        /// existing row is reloaded because the query hands back the already tracked instance with
        /// its old values, so edits made elsewhere would otherwise not be seen by this context.
        /// </summary>
        public async Task<IxvonorAiYapilandirma> YapilandirmaGetirAsync()
        {
            var config = _context.AiYapilandirma.FirstOrDefault();
            if (config == null)
            {
                config = new IxvonorAiYapilandirma
                {
                    KayitZamani = DateTime.Now,
                    AiAktif = false,
                    SistemPrompt = "Sen IXVONOR asistanısın. Türkçe konuş.",
                    MaxTokenPerMesaj = 2000,
                    SicaklikParametresi = 0.3
                };
                _context.AiYapilandirma.Add(config);
                await _context.SaveChangesAsync();
            }
            else
            {
                await _context.Entry(config).ReloadAsync();
            }
            return config;
        }

        /// <summary>
        /// Task.Run only moves the synchronous query off the calling thread. The result holds
        /// active models ordered by Sira.
        /// </summary>
        public async Task<List<IxvonorAiModel>> AktifModelleriGetirAsync()
        {
            return await Task.Run(() =>
                _context.AiModeller
                    .Where(m => m.Aktif)
                    .OrderBy(m => m.Sira)
                    .ToList()
            );
        }

        /// <summary>
        /// Loads the user's permission row, or creates one that grants nothing but has a daily
        /// limit of 50. A first-time user therefore fails the text or voice check in
        /// YetkiDenetimiYapAsync.
        /// </summary>
        public async Task<IxvonorAiKullaniciYetkisi> KullaniciYetkisiGetirAsync(int kullaniciId)
        {
            var yetki = _context.AiKullaniciYetkileri
                .FirstOrDefault(y => y.KullaniciId == kullaniciId);

            if (yetki == null)
            {
                yetki = new IxvonorAiKullaniciYetkisi
                {
                    KullaniciId = kullaniciId,
                    KayitZamani = DateTime.Now,
                    AiChatYetkisi = false,
                    VoiceChatYetkisi = false,
                    RaporOlusturmaYetkisi = false,
                    LogoVeriSorgulama = false,
                    VeriErisimTablolari = "[]",
                    GunlukMesajLimiti = 50,
                    DevreDisi = false
                };
                _context.AiKullaniciYetkileri.Add(yetki);
                await _context.SaveChangesAsync();
            }
            return yetki;
        }

        /// <summary>
        /// Signals failure by throwing, not by a return value. A session user named sysadmin
        /// (trimmed, case-insensitive) skips every check, including the limit, whatever kullaniciId
        /// is passed. The remaining checks run in order: disabled flag, voice or text permission,
        /// then the daily limit.
        /// </summary>
        private async Task YetkiDenetimiYapAsync(int kullaniciId, bool sesliMi = false)
        {
            var sessionUser = IXVONOR.Services.Auth.CurrentUserSession.User;
            if (sessionUser != null && string.Equals(sessionUser.KullaniciAdi?.Trim(), "sysadmin", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var yetki = await KullaniciYetkisiGetirAsync(kullaniciId);

            if (yetki.DevreDisi)
                throw new UnauthorizedAccessException("AI erişiminiz yönetici tarafından kapatılmıştır.");

            if (sesliMi && !yetki.VoiceChatYetkisi)
                throw new UnauthorizedAccessException("Sesli sohbet yetkiniz bulunmamaktadır.");

            if (!sesliMi && !yetki.AiChatYetkisi)
                throw new UnauthorizedAccessException("AI Sohbet yetkiniz bulunmamaktadır.");

            // A limit of zero or less means unlimited. The count covers the user's messages across
            // all of their conversations since local midnight. It runs before the new message is
            // saved, so with a limit of 50 and 50 sent today, 50 >= 50 throws and the 51st is
            // refused.
            if (yetki.GunlukMesajLimiti > 0)
            {
                var bugun = DateTime.Today;
                var bugunkuMesajSayisi = _context.AiMesajlar
                    .Count(m => m.Sohbet.KullaniciId == kullaniciId && m.Rol == "user" && m.KayitZamani >= bugun);

                if (bugunkuMesajSayisi >= yetki.GunlukMesajLimiti)
                    throw new InvalidOperationException($"Günlük maksimum mesaj limitinize ulaştınız ({yetki.GunlukMesajLimiti} mesaj).");
            }
        }

        /// <summary>
        /// Configuration, conversation and model problems come back as AiCevap.Hata, while
        /// permission problems throw. The user's message is saved and counted before the provider
        /// call, so a failed or cancelled call leaves it stored with no assistant reply. Only
        /// replies marked Basarili are saved.
        /// </summary>
        public async Task<AiCevap> MesajGonderAsync(int sohbetId, string yeniMesaj, AiBaglam baglam, CancellationToken ct = default)
        {
            // 1. Yapılandırma & Yetki Denetimi
            var config = await YapilandirmaGetirAsync();
            if (!config.AiAktif)
                return AiCevap.Hata("AI Hub sistemi şu anda devre dışı.");

            await YetkiDenetimiYapAsync(baglam.KullaniciId, false);

            var sohbet = _context.AiSohbetler.Find(sohbetId);
            if (sohbet == null)
                return AiCevap.Hata("Sohbet oturumu bulunamadı.");

            // 2. Kullanıcı Mesajını Kaydet
            var userMsg = new IxvonorAiMesaj
            {
                SohbetId = sohbetId,
                Rol = "user",
                MetinIcerik = yeniMesaj,
                MesajZamani = DateTime.Now,
                KayitZamani = DateTime.Now,
                SonucTipi = "metin"
            };
            _context.AiMesajlar.Add(userMsg);
            await _context.SaveChangesAsync();

            // Eğer ilk mesajsa başlığı güncelle
            if (sohbet.ToplamMesajSayisi == 0 || sohbet.Baslik == "Yeni Sohbet")
            {
                // Sets the title from the message when the conversation is new or still titled
                // "Yeni Sohbet". A 40-character message becomes its first 27 characters plus
                // "...", 30 in total, while 30 characters or fewer are kept whole.
                sohbet.Baslik = yeniMesaj.Length > 30 ? yeniMesaj.Substring(0, 27) + "..." : yeniMesaj;
            }
            sohbet.SonMesajZamani = DateTime.Now;
            sohbet.ToplamMesajSayisi += 1;
            await _context.SaveChangesAsync();

            // 3. Model ve Sağlayıcı bilgilerini al
            IxvonorAiModel model = null;
            if (config.AktifModelId.HasValue)
            {
                model = _context.AiModeller.Find(config.AktifModelId.Value);
                if (model != null) await _context.Entry(model).ReloadAsync();
            }
            // If the configured model is missing or inactive, the first active model the query
            // returns is written back as AktifModelId so later calls use it directly. It is read
            // untracked, then fetched with Find and reloaded to get a fresh tracked instance keyed
            // by LogicalRef.
            if (model == null || !model.Aktif)
            {
                // Listelenen ilk aktif modeli kullan
                var ilkAktifModel = _context.AiModeller.AsNoTracking().FirstOrDefault(m => m.Aktif);
                if (ilkAktifModel != null)
                {
                    config.AktifModelId = ilkAktifModel.LogicalRef;
                    await _context.SaveChangesAsync();

                    model = _context.AiModeller.Find(ilkAktifModel.LogicalRef);
                    if (model != null) await _context.Entry(model).ReloadAsync();
                }
                else
                {
                    return AiCevap.Hata("Aktif bir AI modeli yapılandırılmamış veya aktif durumda değil. Lütfen yöneticinizle (sysadmin) görüşün.");
                }
            }

            // The URL falls back to the shared Ollama address only for Ollama models with a blank
            // URL. The stored key is decrypted on every call.
            var modelAyar = new AiModelAyar
            {
                Saglayici = model.Saglayici,
                // Ollama modelinde adres boşsa yönetim ekranındaki genel Ollama adresi kullanılır
                ApiUrl = string.IsNullOrWhiteSpace(model.ApiUrl) && model.Saglayici == "Ollama" ? config.OllamaBaseUrl : model.ApiUrl,
                ApiAnahtari = AiGuvenlikServisi.SifreCoz(model.ApiAnahtarSifreli),
                ModelKodu = model.ModelKodu,
                MaxToken = config.MaxTokenPerMesaj,
                Sicaklik = config.SicaklikParametresi
            };

            // 4. Geçmiş Mesajları Derle
            var gecmisMesajlar = await GecmisMesajlariDerleAsync(sohbetId, config.SistemPrompt, baglam);

            // 5. Provider üzerinden AI sorgusu
            var saglayici = SaglayiciGetir(model.Saglayici);
            // The provider receives the system message plus up to 15 stored messages, which
            // already include the user message saved above.
            var cevap = await saglayici.MesajGonderAsync(gecmisMesajlar, modelAyar, ct);

            // 6. Asistan Cevabı Başarılıysa veri sorgusu yürüt ve kaydet
            if (cevap.Basarili)
            {
                // SQL yalnızca sistem isteminde tablolar verilen (LogoVeriSorgulama yetkili) kullanıcı için çalışır
                if (config.LogoVeritabaniErisimAktif && baglam.IzinliTablolar.Count > 0
                    && (await KullaniciYetkisiGetirAsync(baglam.KullaniciId)).LogoVeriSorgulama)
                {
                    // May rewrite MetinIcerik into a block notice or an SQL error text while
                    // leaving Basarili untouched, so that rewritten text is what gets stored as
                    // the assistant message.
                    cevap = await SqlAnaliziVeCalistirmaYapAsync(cevap, baglam);
                }

                // UretilenSql is also set when the SQL was blocked or failed, so SqlUretildiMi is
                // true in those cases too. VeriJson is filled only when a query actually ran.
                var assistantMsg = new IxvonorAiMesaj
                {
                    SohbetId = sohbetId,
                    Rol = "assistant",
                    MetinIcerik = cevap.MetinIcerik,
                    MesajZamani = DateTime.Now,
                    KayitZamani = DateTime.Now,
                    TokenSayisi = cevap.TokenKullanimi,
                    ModelKullanildi = cevap.ModelKullanildi,
                    IslemSuresiMs = cevap.IslemSuresiMs,
                    SqlUretildiMi = !string.IsNullOrEmpty(cevap.UretilenSql),
                    UretilenSql = cevap.UretilenSql,
                    SonucTipi = cevap.SonucTipi,
                    VeriJson = cevap.TabloVerisi != null ? DataTableToJson(cevap.TabloVerisi) : null
                };
                _context.AiMesajlar.Add(assistantMsg);

                sohbet.SonMesajZamani = DateTime.Now;
                sohbet.ToplamMesajSayisi += 1;
                sohbet.ToplamTokenKullanimi += cevap.TokenKullanimi;
                await _context.SaveChangesAsync();
            }

            return cevap;
        }

        /// <summary>
        /// Builds the provider message list: one system message (the configured prompt, screen
        /// context and optional database section), then history. The database section appears only
        /// when database access is enabled, allowed tables exist and the user has
        /// LogoVeriSorgulama, the same conditions MesajGonderAsync checks before acting on SQL
        /// tags.
        /// </summary>
        private async Task<List<AiMesajDto>> GecmisMesajlariDerleAsync(int sohbetId, string sistemPrompt, AiBaglam baglam)
        {
            var apiMesajlar = new List<AiMesajDto>();

            // Sistem Prompt + Baglam Bilgileri
            var fullSistem = new StringBuilder(sistemPrompt);
            fullSistem.AppendLine("\n\n[SİSTEM BAĞLAMI]");
            fullSistem.AppendLine("- Aktif Ekran: " + baglam.AktifEkran);
            if (!string.IsNullOrEmpty(baglam.AktifFiltreler))
                fullSistem.AppendLine("- Aktif Ekran Filtreleri: " + baglam.AktifFiltreler);

            var config = await YapilandirmaGetirAsync();
            if (config.LogoVeritabaniErisimAktif && baglam.IzinliTablolar.Count > 0)
            {
                var yetki = await KullaniciYetkisiGetirAsync(baglam.KullaniciId);
                if (yetki.LogoVeriSorgulama)
                {
                    fullSistem.AppendLine("\n[LOGO VERİTABANI ERİŞİMİ]");
                    fullSistem.AppendLine("Aşağıdaki tabloları okuma yetkin var. Kullanıcı veritabanı ile ilgili soru sorarsa veya rapor isterse, uygun ve geçerli bir SQL sorgusu üret.");
                    fullSistem.AppendLine("Önemli kurallar:");
                    fullSistem.AppendLine("1. Sadece okuma (SELECT) yapabilirsin. Asla INSERT/UPDATE/DELETE/DROP yazma.");
                    fullSistem.AppendLine("2. Üreteceğin SQL sorgusunu YALNIZCA şu etiketler arasında ver: [SQL_START] select... [SQL_END]");
                    fullSistem.AppendLine("3. Eğer grafik raporu isteniyorsa etiketleri [CHART_START] select... [CHART_END] şeklinde kullan. Grafik için SELECT çıktısında ilk kolon grup adı, ikinci kolon sayısal değer olmalıdır.");
                    fullSistem.AppendLine("4. Sorgularında sadece şu izin verilen tabloları/view'leri kullan:");

                    // Tables whose column lookup returns nothing are left out of the prompt,
                    // though they stay in IzinliTablolar for the later access check.
                    var semalar = TabloSemalariniGetir(baglam.IzinliTablolar);
                    foreach (var s in semalar)
                    {
                        fullSistem.AppendLine($"- Tablo: {s.TablAdi} ({s.Aciklama})");
                        fullSistem.AppendLine($"  Kolonlar: {string.Join(", ", s.Kolonlar)}");
                    }
                }
            }

            apiMesajlar.Add(new AiMesajDto("system", fullSistem.ToString()));

            // Son 15 mesajı getir
            var gecmisMesajlar = _context.AiMesajlar
                .Where(m => m.SohbetId == sohbetId)
                .OrderBy(m => m.MesajZamani)
                .Skip(Math.Max(0, _context.AiMesajlar.Count(m => m.SohbetId == sohbetId) - 15))
                .ToList();

            // The query above skips all but the last 15 messages by MesajZamani. With 22 messages
            // it skips 7; with 10 it skips max(0, -5) = 0. Roles are passed as stored ("user" or
            // "assistant"), and saved SQL error texts are part of the history.
            foreach (var m in gecmisMesajlar)
            {
                apiMesajlar.Add(new AiMesajDto(m.Rol, m.MetinIcerik));
            }

            return apiMesajlar;
        }

        /// <summary>
        /// Mutates and returns the same reply object. SQL tags win over chart tags, and only the
        /// first tag pair is used. The possible outcomes are: unchanged (no usable SQL), blocked by
        /// the safety check, blocked by the table check, executed, or a caught execution error.
        /// </summary>
        private async Task<AiCevap> SqlAnaliziVeCalistirmaYapAsync(AiCevap cevap, AiBaglam baglam)
        {
            var metin = cevap.MetinIcerik;
            if (string.IsNullOrEmpty(metin)) return cevap;

            string sql = null;
            string sonucTipi = "metin";

            // SQL tespiti
            if (metin.Contains("[SQL_START]") && metin.Contains("[SQL_END]"))
            {
                // TemizleEtiket returns null when the end tag precedes the start tag, which leads
                // to the unchanged-reply return below.
                sql = TemizleEtiket(metin, "[SQL_START]", "[SQL_END]");
                sonucTipi = "tablo";
            }
            else if (metin.Contains("[CHART_START]") && metin.Contains("[CHART_END]"))
            {
                sql = TemizleEtiket(metin, "[CHART_START]", "[CHART_END]");
                sonucTipi = "grafik";
            }

            if (string.IsNullOrWhiteSpace(sql))
                return cevap;

            // 1. Güvenlik Denetimi
            var (guvenli, sebep) = AiGuvenlikServisi.SqlGuvenlikDenetimi(sql);
            if (!guvenli)
            {
                cevap.SonucTipi = "hata";
                cevap.MetinIcerik = "Güvenlik Engeli: AI tarafından üretilen SQL sorgusu durduruldu. Sebep: " + sebep;
                cevap.UretilenSql = sql;
                return cevap;
            }

            // 2. Tablo Yetki Denetimi
            if (!AiGuvenlikServisi.TabloErisimYetkisiVar(sql, baglam.IzinliTablolar))
            {
                cevap.SonucTipi = "hata";
                cevap.MetinIcerik = "Erişim Yetkisi Engeli: AI'nın ürettiği sorgu, erişim yetkiniz olmayan veri kaynaklarını içeriyor.";
                cevap.UretilenSql = sql;
                return cevap;
            }

            // 3. SQL çalıştır
            try
            {
                // On success, the tags become markdown code fences and a row count is appended.
                // For example, "[SQL_START] select 1 [SQL_END]" returning one row ends with
                // "Toplam 1 satır veri çekildi".
                var dt = await ExecuteSqlAsync(sql);
                cevap.TabloVerisi = dt;
                cevap.SonucTipi = sonucTipi;
                cevap.UretilenSql = sql;

                // Metni Düzenle
                cevap.MetinIcerik = metin
                    .Replace("[SQL_START]", "\n```sql\n")
                    .Replace("[SQL_END]", "\n```\n")
                    .Replace("[CHART_START]", "\n```sql\n(Grafik Raporu Sorgusu)\n")
                    .Replace("[CHART_END]", "\n```\n") + $"\n\n*Rapor başarıyla oluşturuldu. Toplam {dt.Rows.Count} satır veri çekildi.*";
            }
            catch (Exception ex)
            {
                // Any exception from opening, running or reading the query is turned into a "hata"
                // reply showing its message. The reply still counts as successful and is stored.
                cevap.SonucTipi = "hata";
                cevap.MetinIcerik = "SQL Sorgu Hatası: Sorgu çalıştırılırken hata oluştu: " + ex.Message;
                cevap.UretilenSql = sql;
            }

            return cevap;
        }

        /// <summary>
        /// Opens the shared connection if it is closed and leaves it open afterwards. Rows are
        /// fully loaded into the DataTable before the finally block rolls back, so the data
        /// survives while any changes the statement made are undone. Rollback is skipped when the
        /// transaction no longer has a connection. The command times out after 60 seconds.
        /// </summary>
        private async Task<DataTable> ExecuteSqlAsync(string sql)
        {
            var dt = new DataTable();
            if (_context.Database.Connection.State != ConnectionState.Open)
                await _context.Database.Connection.OpenAsync();

            // Rapor sorguları salt okunur çalışır: işlem her durumda geri alınır.
            using (var tx = _context.Database.Connection.BeginTransaction())
            {
                try
                {
                    using (var cmd = _context.Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.CommandTimeout = 60; // max 60 saniye
                        cmd.Transaction = tx;

                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            dt.Load(reader);
                        }
                    }
                }
                finally
                {
                    if (tx.Connection != null)
                        tx.Rollback();
                }
            }
            return dt;
        }

        /// <summary>
        /// Uses the first occurrence of each tag, both searched from the start of the text. For "x
        /// [SQL_START] select 1 [SQL_END]" it returns "select 1". It returns null if either tag is
        /// missing or the end does not come after the start.
        /// </summary>
        private string TemizleEtiket(string metin, string baslangic, string bitis)
        {
            int startIdx = metin.IndexOf(baslangic);
            int endIdx = metin.IndexOf(bitis);
            if (startIdx < 0 || endIdx < 0 || endIdx <= startIdx)
                return null;

            startIdx += baslangic.Length;
            return metin.Substring(startIdx, endIdx - startIdx).Trim();
        }

        /// <summary>
        /// Runs one parameterized INFORMATION_SCHEMA query per table on the shared connection,
        /// opening it synchronously if needed. Every table gets the same fixed Aciklama. Any
        /// exception ends the loop silently and returns the tables gathered so far.
        /// </summary>
        private List<LogoTabloSema> TabloSemalariniGetir(List<string> izinliTablolar)
        {
            var liste = new List<LogoTabloSema>();
            if (izinliTablolar == null || izinliTablolar.Count == 0) return liste;

            try
            {
                foreach (var tablo in izinliTablolar)
                {
                    var sema = new LogoTabloSema { TablAdi = tablo, Aciklama = "Depo Bilgisi" };

                    var sql = @"
                        SELECT COLUMN_NAME 
                        FROM INFORMATION_SCHEMA.COLUMNS 
                        WHERE TABLE_NAME = @tablo 
                        ORDER BY ORDINAL_POSITION";

                    using (var cmd = _context.Database.Connection.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        var prm = cmd.CreateParameter();
                        prm.ParameterName = "@tablo";
                        prm.Value = (object)tablo ?? DBNull.Value;
                        cmd.Parameters.Add(prm);
                        if (_context.Database.Connection.State != ConnectionState.Open)
                            _context.Database.Connection.Open();

                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                sema.Kolonlar.Add(r.GetString(0));
                            }
                        }
                    }

                    if (sema.Kolonlar.Count > 0) liste.Add(sema);
                }
            }
            catch { }
            return liste;
        }

        /// <summary>
        /// Produces a compact JSON array with one object per row, keyed by column name. Every
        /// non-null value becomes its ToString() text, so numbers and dates are stored as strings,
        /// and DBNull becomes JSON null.
        /// </summary>
        private string DataTableToJson(DataTable dt)
        {
            var jarray = new JArray();
            foreach (DataRow r in dt.Rows)
            {
                var jobj = new JObject();
                foreach (DataColumn c in dt.Columns)
                {
                    var obj = r[c];
                    jobj[c.ColumnName] = obj == DBNull.Value ? JValue.CreateNull() : (JToken)obj.ToString();
                }
                jarray.Add(jobj);
            }
            return jarray.ToString(Formatting.None);
        }
    }
}
