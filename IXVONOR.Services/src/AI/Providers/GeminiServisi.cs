/*
 * Sends chat conversations to the Gemini content-generation API, either buffered or streamed with
 * each text piece passed to a callback. Messages are first split into a system instruction and a
 * role-mapped history. They are then turned into a contents and generationConfig JSON body and
 * posted to a URL built from the base address, model code and API key. The streamed reply is read
 * line by line, and text is taken from single lines holding a text field rather than from whole
 * JSON events. Every failure is returned as an AiCevap error instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVONOR.Services.AI;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace IXVONOR.Services.AI.Providers
{
    public class GeminiServisi : IAiChatServisi
    {
        /// <summary>
        /// One client shared by all calls. Its 120-second timeout covers the whole buffered
        /// request, and in streaming it also sets the idle limit between lines.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Used when ApiUrl is empty; BuildUrl appends the versioned path and model.
        /// </summary>
        private const string DEFAULT_BASE_URL = "https://generativelanguage.googleapis.com";

        /// <summary>
        /// Uses the default completion option, so SendAsync returns only after the whole body is
        /// buffered. Error statuses are reported with the numeric status code and the extracted
        /// message.
        /// </summary>
        public async Task<AiCevap> MesajGonderAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var (sistemPrompt, userMesajlar) = DonusturVeAyirMesajlar(mesajlar);
                var body = BuildRequestBody(userMesajlar, sistemPrompt, ayar);
                var url = BuildUrl(ayar, stream: false);

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    using (var response = await _httpClient.SendAsync(request, cancellationToken))
                    {
                        var responseText = await response.Content.ReadAsStringAsync();
                        sw.Stop();

                        if (!response.IsSuccessStatusCode)
                        {
                            var hata = ExtractError(responseText);
                            return AiCevap.Hata($"Gemini API Hatası {(int)response.StatusCode}: {hata}");
                        }

                        return ParseTamYanit(responseText, ayar.ModelKodu, (int)sw.ElapsedMilliseconds);
                    }
                }
            }
            catch (Exception ex)
            {
                return AiCevap.Hata("Gemini bağlantı hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike the buffered path, the body is read incrementally once headers arrive.
        /// TokenKullanimi counts text pieces delivered, not tokens reported by the API. A caller
        /// cancellation between lines returns the text so far as a success.
        /// </summary>
        public async Task<AiCevap> MesajGonderStreamAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar, Action<string> onToken, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var tamMetin = new StringBuilder();
            int tokenSayisi = 0;

            try
            {
                var (sistemPrompt, userMesajlar) = DonusturVeAyirMesajlar(mesajlar);
                var body = BuildRequestBody(userMesajlar, sistemPrompt, ayar);
                var url = BuildUrl(ayar, stream: true);

                using (var request = new HttpRequestMessage(HttpMethod.Post, url))
                {
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");

                    using (var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
                    {
                        if (!response.IsSuccessStatusCode)
                        {
                            var errText = await response.Content.ReadAsStringAsync();
                            return AiCevap.Hata(ExtractError(errText));
                        }

                        // HttpClient's timeout stops applying once headers are read, so this
                        // source ends a stalled stream; it is reset after every line. When it
                        // fires, or the caller cancels, the response is disposed, the pending read
                        // throws and the catch returns an error.
                        using (var okumaIptal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                        using (okumaIptal.Token.Register(() => response.Dispose()))
                        using (var stream = await response.Content.ReadAsStreamAsync())
                        using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                        {
                            // Satır satır oku, "text" alanı içeren satırları parse et
                            okumaIptal.CancelAfter(_httpClient.Timeout);
                            while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                            {
                                var line = await reader.ReadLineAsync();
                                okumaIptal.CancelAfter(_httpClient.Timeout);
                                if (string.IsNullOrEmpty(line)) continue;

                                var trimLine = line.Trim();
                                // Lines without a quoted text key, such as role or metadata lines,
                                // are skipped before any parsing is tried.
                                if (!trimLine.Contains("\"text\"")) continue;

                                // Text kısmını extract
                                var metin = ParseTextSatiri(trimLine);
                                if (!string.IsNullOrEmpty(metin))
                                {
                                    tamMetin.Append(metin);
                                    tokenSayisi++;
                                    onToken?.Invoke(metin);
                                }
                            }
                        }
                    }
                }

                sw.Stop();
                return new AiCevap
                {
                    Basarili = true,
                    MetinIcerik = tamMetin.ToString(),
                    TokenKullanimi = tokenSayisi,
                    ModelKullanildi = ayar.ModelKodu,
                    IslemSuresiMs = (int)sw.ElapsedMilliseconds,
                    SonucTipi = "metin"
                };
            }
            catch (Exception ex)
            {
                return AiCevap.Hata("Gemini streaming hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// A passing test needs non-empty text back, since the buffered parser treats an empty
        /// reply as an error. MaxToken 10 keeps the request small.
        /// </summary>
        public async Task<(bool basarili, string mesaj)> BaglantiTestAsync(AiModelAyar ayar)
        {
            try
            {
                var testMesajlari = new List<AiMesajDto>
                {
                    new AiMesajDto("user", "Merhaba!")
                };

                var testAyar = new AiModelAyar
                {
                    Saglayici = ayar.Saglayici,
                    ApiUrl = ayar.ApiUrl,
                    ApiAnahtari = ayar.ApiAnahtari,
                    ModelKodu = ayar.ModelKodu,
                    MaxToken = 10,
                    Sicaklik = 0.1
                };

                var sonuc = await MesajGonderAsync(testMesajlari, testAyar);
                return sonuc.Basarili
                    ? (true, $"Gemini bağlantısı başarılı! Model: {ayar.ModelKodu}")
                    : (false, sonuc.HataMesaji);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        // ==================== HELPERS ====================

        private (string sistemPrompt, List<AiMesajDto> mesajlar) DonusturVeAyirMesajlar(List<AiMesajDto> mesajlar)
        {
            // If several system messages appear, the last one wins; it goes to systemInstruction
            // and never into the history.
            string sistemPrompt = null;
            var donusturulmus = new List<AiMesajDto>();

            foreach (var m in mesajlar)
            {
                if (m.Rol == "system")
                {
                    sistemPrompt = m.Icerik;
                    continue;
                }
                // Gemini "assistant" yerine "model" kullanır
                var geminiRol = m.Rol == "assistant" ? "model" : "user";
                // Any role other than assistant is sent as user, not only user itself, and a new
                // message object carries the mapped role.
                donusturulmus.Add(new AiMesajDto(geminiRol, m.Icerik));
            }

            return (sistemPrompt, donusturulmus);
        }

        private string BuildUrl(AiModelAyar ayar, bool stream)
        {
            // A trailing slash on a configured base is removed so joining it with the versioned
            // path does not double it.
            var baseUrl = !string.IsNullOrEmpty(ayar.ApiUrl)
                ? ayar.ApiUrl.TrimEnd('/')
                : DEFAULT_BASE_URL;

            var action = stream ? "streamGenerateContent" : "generateContent";
            // An empty model code falls back to a fixed default model.
            var model = string.IsNullOrEmpty(ayar.ModelKodu) ? "gemini-2.0-flash-exp" : ayar.ModelKodu;

            // The API key travels in the key query parameter, and no authentication header is set.
            // For model m with streaming, this gives
            // base/v1beta/models/m:streamGenerateContent?key=...
            return $"{baseUrl}/v1beta/models/{model}:{action}?key={ayar.ApiAnahtari}";
        }

        private string BuildRequestBody(List<AiMesajDto> mesajlar, string sistemPrompt, AiModelAyar ayar)
        {
            // Gemini formatı: { "contents": [{ "role": "user", "parts": [{ "text": "..." }] }], "generationConfig": {...} }
            var contents = new JArray();
            // Each message becomes one content entry with a single text part, and a null body
            // becomes an empty string.
            foreach (var m in mesajlar)
            {
                contents.Add(new JObject
                {
                    ["role"] = m.Rol,
                    ["parts"] = new JArray
                    {
                        new JObject { ["text"] = m.Icerik ?? "" }
                    }
                });
            }

            var body = new JObject
            {
                ["contents"] = contents,
                ["generationConfig"] = new JObject
                {
                    ["temperature"] = ayar.Sicaklik,
                    ["maxOutputTokens"] = ayar.MaxToken
                }
            };

            // systemInstruction is added only when system text exists.
            if (!string.IsNullOrEmpty(sistemPrompt))
            {
                body["systemInstruction"] = new JObject
                {
                    ["parts"] = new JArray { new JObject { ["text"] = sistemPrompt } }
                };
            }

            return body.ToString(Formatting.None);
        }

        private AiCevap ParseTamYanit(string json, string model, int ms)
        {
            try
            {
                var obj = JObject.Parse(json);
                var sonuc = new StringBuilder();

                // Only the first candidate's parts are read. A missing candidates array, content
                // or parts list leaves the result empty.
                var candidates = obj["candidates"]?[0]?["content"]?["parts"] as JArray;
                if (candidates != null)
                {
                    foreach (var part in candidates)
                    {
                        var metin = (string)part["text"];
                        if (!string.IsNullOrEmpty(metin)) sonuc.Append(metin);
                    }
                }

                // An empty text reply counts as an error even when the HTTP status was successful,
                // for example a response with no candidates.
                if (sonuc.Length == 0)
                    return AiCevap.Hata("Gemini boş bir yanıt döndürdü.");

                // Uses the API's total count, and missing metadata gives 0.
                int tokenUsage = obj["usageMetadata"]?["totalTokenCount"]?.Value<int>() ?? 0;

                return new AiCevap
                {
                    Basarili = true,
                    MetinIcerik = sonuc.ToString(),
                    TokenKullanimi = tokenUsage,
                    ModelKullanildi = model,
                    IslemSuresiMs = ms,
                    SonucTipi = "metin"
                };
            }
            catch (Exception ex)
            {
                return AiCevap.Hata("Gemini yanıt parse hatası: " + ex.Message);
            }
        }

        private string ParseTextSatiri(string satir)
        {
            // Satır biçimi: "text": "...",
            try
            {
                // Wraps the line in braces to form a one-field object: the line "text": "Mer",
                // becomes {"text": "Mer"} and yields Mer, with escape sequences decoded by the
                // JSON parser. A line that does not form valid JSON this way returns null and is
                // skipped by the caller.
                var json = "{" + satir.TrimEnd(',') + "}";
                var obj = JObject.Parse(json);
                return (string)obj["text"];
            }
            catch { return null; }
        }

        /// <summary>
        /// Returns error.message when the body is JSON that has one. Otherwise it returns the first
        /// 300 characters of the raw body, so a 50-character plain-text body comes back whole.
        /// </summary>
        private string ExtractError(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                var msg = obj["error"]?["message"]?.ToString();
                if (!string.IsNullOrEmpty(msg)) return msg;
            }
            catch { }
            return json.Substring(0, Math.Min(300, json.Length));
        }
    }
}
