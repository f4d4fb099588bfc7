/*
 * Talks to chat-completion endpoints that use the OpenAI request and response format, over one
 * shared HttpClient. Each public call resolves a base URL from the settings, builds a JSON body,
 * POSTs it to the chat completions path and turns the reply into an AiCevap. Failures come back as
 * error results instead of exceptions. The non-streaming path parses one JSON reply, while the
 * streaming path reads server-sent event lines, passes each text fragment to a callback and joins
 * them. The connection test is a tiny non-streaming request.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace IXVONOR.Services.AI.Providers
{
    public class OpenAiUyumluServisi : IAiChatServisi
    {
        /// <summary>
        /// Shared by every instance and subclass. Its 120-second timeout bounds each request up to
        /// the response headers, and the streaming loop reuses the same value as the longest wait
        /// for the next line.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(120)
        };

        /// <summary>
        /// Fallback base URLs keyed by provider name, used only when the settings carry no URL of
        /// their own. Keys are matched exactly, case included.
        /// </summary>
        private static readonly Dictionary<string, string> VarsayilanUrller = new Dictionary<string, string>
        {
            { "OpenAI",     "https://api.openai.com/v1" },
            { "OpenRouter", "https://openrouter.ai/api/v1" },
            { "Grok",       "https://api.x.ai/v1" },
            { "Ollama",     "http://localhost:11434/v1" },
            { "Custom",     "" }
        };

        /// <summary>
        /// Within this class, URL and header choices are keyed on ayar.Saglayici, not on this
        /// property. The overrides below change only what it reports.
        /// </summary>
        public virtual string Saglayici => "OpenAI";

        /// <summary>
        /// An explicit URL wins and has its trailing slashes trimmed. Other URLs come back trimmed
        /// but otherwise as given. With no URL the provider's default is used, and an unknown
        /// provider name falls back to the OpenAI entry.
        /// </summary>
        protected string GetBaseUrl(AiModelAyar ayar)
        {
            if (!string.IsNullOrWhiteSpace(ayar.ApiUrl))
            {
                var u = ayar.ApiUrl.TrimEnd('/');
                // Grok / OpenAI için eksik /v1 ekle
                if (ayar.Saglayici == "Grok" || u.Contains("api.x.ai"))
                {
                    // The Grok case is matched by provider name or by host text, so a Grok URL
                    // stored under another provider name still gets the version segment.
                    if (!u.EndsWith("/v1") && !u.EndsWith("/v1/")) u += "/v1";
                }
                else if (ayar.Saglayici == "OpenAI" || u.Contains("api.openai.com"))
                {
                    if (!u.EndsWith("/v1") && !u.EndsWith("/v1/")) u += "/v1";
                }
                return u;
            }
            return VarsayilanUrller.TryGetValue(ayar.Saglayici, out var url)
                ? url
                : VarsayilanUrller["OpenAI"];
        }

        public async Task<AiCevap> MesajGonderAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar,
            CancellationToken cancellationToken = default)
        {
            // The stopwatch is stopped once the response headers arrive, before the body is read,
            // so IslemSuresiMs covers sending and the wait up to the headers, not reading the
            // body.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var baseUrl = GetBaseUrl(ayar);
                var body = BuildRequestBody(mesajlar, ayar, stream: false);
                var response = await SendRequest(baseUrl, ayar, body, cancellationToken);
                sw.Stop();
                var json = await response.Content.ReadAsStringAsync();
                // A non-success status becomes an error result carrying the numeric code and the
                // provider's error text, for example 401 followed by the error.message field.
                if (!response.IsSuccessStatusCode)
                    return AiCevap.Hata($"API Hatası {(int)response.StatusCode}: {ParseHataMessaji(json)}");
                return ParseTamYanit(json, ayar.ModelKodu, (int)sw.ElapsedMilliseconds);
            }
            catch (TaskCanceledException)
            {
                // HttpClient raises TaskCanceledException both on its own timeout and when the
                // passed token is cancelled, and both reach this branch with the timeout text.
                return AiCevap.Hata("İstek zaman aşımına uğradı (120s). Lütfen tekrar deneyin.");
            }
            catch (Exception ex)
            {
                // Any other failure becomes an error result with the exception message, including
                // network errors and exceptions from URL resolution or body building.
                return AiCevap.Hata($"Bağlantı hatası: {ex.Message}");
            }
        }

        public async Task<AiCevap> MesajGonderStreamAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar,
            Action<string> onToken, CancellationToken cancellationToken = default)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // tamMetin collects the streamed text, and tokenSayisi counts the non-empty fragments
            // received, not a usage figure reported by the provider.
            var tamMetin = new StringBuilder();
            int tokenSayisi = 0;
            try
            {
                var baseUrl = GetBaseUrl(ayar);
                var body = BuildRequestBody(mesajlar, ayar, stream: true);
                var response = await SendRequest(baseUrl, ayar, body, cancellationToken);

                if (!response.IsSuccessStatusCode)
                {
                    // On a failed status the body is read whole and only the parsed message is
                    // returned, without the status code that the non-streaming path adds.
                    var err = await response.Content.ReadAsStringAsync();
                    return AiCevap.Hata(ParseHataMessaji(err));
                }

                // SSE stream okuma
                using (var okumaIptal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                using (okumaIptal.Token.Register(() => response.Dispose()))
                using (var stream = await response.Content.ReadAsStreamAsync())
                using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                {
                    // When cancellation is requested between reads the loop stops quietly, and the
                    // partial text is still returned as a success. A read that is cancelled, or gets
                    // no line within the client timeout, ends when the response is closed.
                    okumaIptal.CancelAfter(_httpClient.Timeout);
                    // The loop also ends at end of stream when no [DONE] line arrives, and the
                    // text gathered so far is returned as a success.
                    while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                    {
                        var line = await reader.ReadLineAsync();
                        // Re-arming the timer after each line makes the limit an idle timeout: a
                        // stream may run past 120 seconds in total as long as lines keep arriving.
                        okumaIptal.CancelAfter(_httpClient.Timeout);
                        // Blank separator lines and any SSE line other than a data line, such as
                        // event or comment lines, are skipped.
                        if (string.IsNullOrEmpty(line) || !line.StartsWith("data: ")) continue;

                        // Substring(6) removes exactly the six-character prefix checked above,
                        // leaving the JSON payload or the [DONE] marker.
                        var data = line.Substring(6).Trim();
                        // [DONE] marks the end of the stream in this format. Breaking here ignores
                        // anything sent after it.
                        if (data == "[DONE]") break;

                        // Chunks whose choices[0].delta.content is missing or empty, and
                        // unparsable JSON, add nothing and are not counted. For example, three
                        // chunks carrying Mer, ha and ba give the text Merhaba and a count of 3.
                        var token = ParseStreamToken(data);
                        if (!string.IsNullOrEmpty(token))
                        {
                            tamMetin.Append(token);
                            tokenSayisi++;
                            // The callback runs in arrival order before the next line is read. An
                            // exception it throws ends the stream and becomes a streaming error
                            // result.
                            onToken?.Invoke(token);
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
                // Any exception lands here as an error result and the partial text is dropped,
                // including a read broken off by closing the response.
                return AiCevap.Hata($"Streaming hatası: {ex.Message}");
            }
        }

        public async Task<(bool basarili, string mesaj)> BaglantiTestAsync(AiModelAyar ayar)
        {
            try
            {
                var testMesaji = new List<AiMesajDto>
                {
                    new AiMesajDto("user", "Merhaba! Kısa bir test. Sadece 'Tamam' yaz.")
                };
                // The copy leaves the caller's settings object unchanged and caps the reply at 10
                // tokens with a low temperature, so the check stays short.
                var testAyar = new AiModelAyar
                {
                    Saglayici = ayar.Saglayici,
                    ApiUrl = ayar.ApiUrl,
                    ApiAnahtari = ayar.ApiAnahtari,
                    ModelKodu = ayar.ModelKodu,
                    MaxToken = 10,
                    Sicaklik = 0.1
                };
                // No cancellation token is passed, so the test is bounded only by the client
                // timeout.
                var cevap = await MesajGonderAsync(testMesaji, testAyar);
                return cevap.Basarili
                    ? (true, $"Bağlantı başarılı! Model: {ayar.ModelKodu}")
                    : (false, cevap.HataMesaji);
            }
            catch (Exception ex)
            {
                // MesajGonderAsync already turns its own failures into results. This catch covers
                // exceptions raised before that call, such as reading fields of a null ayar.
                return (false, ex.Message);
            }
        }

        /// <summary>
        /// Builds compact JSON in which each message becomes a role/content object, with null
        /// content sent as an empty string, next to model, max_tokens, temperature and the stream
        /// flag. It is virtual so a subclass can reshape the body, and both send paths go through
        /// it.
        /// </summary>
        protected virtual string BuildRequestBody(List<AiMesajDto> mesajlar, AiModelAyar ayar, bool stream)
        {
            var messages = new JArray();
            foreach (var m in mesajlar)
                messages.Add(new JObject { ["role"] = m.Rol, ["content"] = m.Icerik ?? "" });

            var req = new JObject
            {
                ["model"] = ayar.ModelKodu,
                ["messages"] = messages,
                ["max_tokens"] = ayar.MaxToken,
                ["temperature"] = ayar.Sicaklik,
                ["stream"] = stream
            };
            return req.ToString(Formatting.None);
        }

        protected async Task<HttpResponseMessage> SendRequest(string baseUrl, AiModelAyar ayar,
            string body, CancellationToken ct)
        {
            var url = $"{baseUrl}/chat/completions";
            var request = new HttpRequestMessage(HttpMethod.Post, url);
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");

            // The bearer header is set only when a key is present, so keyless endpoints get no
            // Authorization header at all.
            if (!string.IsNullOrEmpty(ayar.ApiAnahtari))
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ayar.ApiAnahtari);

            // OpenRouter için özel başlıklar
            if (ayar.Saglayici == "OpenRouter")
            {
                // These two headers are added only when the provider name is exactly OpenRouter,
                // whatever the URL.
                request.Headers.Add("HTTP-Referer", "https://ai-hub.example");
                request.Headers.Add("X-Title", "IXVONOR AI Hub");
            }

            // ResponseHeadersRead completes once the headers arrive and leaves the body unread.
            // This lets the streaming path consume lines as they come instead of after the whole
            // reply is buffered.
            return await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        private AiCevap ParseTamYanit(string json, string model, int ms)
        {
            try
            {
                // Takes the first choice's message content and usage.total_tokens. Missing content
                // gives empty text and missing usage gives 0, still reported as a success.
                var obj = JObject.Parse(json);
                var icerik = obj["choices"]?[0]?["message"]?["content"]?.ToString() ?? "";
                var tokenlar = obj["usage"]?["total_tokens"]?.Value<int>() ?? 0;
                return new AiCevap
                {
                    Basarili = true,
                    MetinIcerik = icerik,
                    TokenKullanimi = tokenlar,
                    ModelKullanildi = model,
                    IslemSuresiMs = ms,
                    SonucTipi = "metin"
                };
            }
            catch (Exception ex)
            {
                // Invalid JSON or a token count that cannot convert to int lands here. Only the
                // first 200 characters of the raw body are included.
                return AiCevap.Hata($"Yanıt parse hatası: {ex.Message}\nHam yanıt: {json.Substring(0, Math.Min(200, json.Length))}");
            }
        }

        private string ParseStreamToken(string json)
        {
            try
            {
                var obj = JObject.Parse(json);
                // Returns null for malformed JSON or for a chunk without choices[0].delta.content,
                // which the stream loop treats as nothing to emit.
                return obj["choices"]?[0]?["delta"]?["content"]?.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers error.message from a JSON error body. Otherwise, including for bodies that are
        /// not JSON, it returns at most the first 300 characters of the raw text.
        /// </summary>
        private string ParseHataMessaji(string json)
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

    // Alt sınıflar
    public class OpenAiServisi : OpenAiUyumluServisi
    {
        public override string Saglayici => "OpenAI";
    }

    public class OpenRouterServisi : OpenAiUyumluServisi
    {
        public override string Saglayici => "OpenRouter";
    }

    public class GrokServisi : OpenAiUyumluServisi
    {
        public override string Saglayici => "Grok";
    }

    public class OllamaServisi : OpenAiUyumluServisi
    {
        public override string Saglayici => "Ollama";
    }

    public class OzelLlmServisi : OpenAiUyumluServisi
    {
        public override string Saglayici => "Custom";
    }
}
