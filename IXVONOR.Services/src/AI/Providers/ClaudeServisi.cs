/*
 * Sends chat conversations to the Anthropic Messages API. It works either as one buffered request
 * or as a streamed response whose text pieces go to a callback as they arrive. Both paths pull the
 * system message out of the list, build the same JSON body (only the stream flag differs) and post
 * it through SendRequest on one shared HttpClient. Every HTTP error status, parse problem or
 * exception is turned into an AiCevap error result instead of being thrown. BaglantiTestAsync
 * reuses the buffered path with a tiny request to check the key and model.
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
    public class ClaudeServisi : IAiChatServisi
    {
        /// <summary>
        /// Shared by all calls so connections are reused; its timeout also serves as the idle limit
        /// while reading a stream.
        /// </summary>
        private static readonly HttpClient _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(120) };
        /// <summary>
        /// Sent as the anthropic-version header on every request.
        /// </summary>
        private const string ANTHROPIC_VERSION = "2023-06-01";
        /// <summary>
        /// Used whenever the settings give no ApiUrl.
        /// </summary>
        private const string DEFAULT_URL = "https://api.anthropic.com/v1/messages";

        /// <summary>
        /// Reads the whole body before checking the status so the error text can be parsed, and the
        /// elapsed time covers both send and body read. Exceptions from sending, including
        /// cancellation, come back as a Hata result carrying the exception message.
        /// </summary>
        public async Task<AiCevap> MesajGonderAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            try
            {
                var (sistemPrompt, userMesajlari) = AyirSistemPrompt(mesajlar);
                var body = BuildRequestBody(userMesajlari, sistemPrompt, ayar, false);

                using (var response = await SendRequest(ayar, body, cancellationToken))
                {
                    var responseText = await response.Content.ReadAsStringAsync();
                    sw.Stop();

                    if (!response.IsSuccessStatusCode)
                    {
                        var hata = ExtractError(responseText);
                        return AiCevap.Hata($"Claude API Hatası {(int)response.StatusCode}: {hata}");
                    }

                    return ParseTamYanit(responseText, ayar.ModelKodu, (int)sw.ElapsedMilliseconds);
                }
            }
            catch (Exception ex)
            {
                return AiCevap.Hata("Claude bağlantı hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads server-sent event lines and keeps only text deltas, appending each to the full
        /// text and passing it to onToken. TokenKullanimi here is the number of text pieces
        /// received, not a count reported by the API. If the caller cancels between lines, the loop
        /// stops and the text so far is returned as a success.
        /// </summary>
        public async Task<AiCevap> MesajGonderStreamAsync(List<AiMesajDto> mesajlar, AiModelAyar ayar, Action<string> onToken, CancellationToken cancellationToken = default)
        {
            var sw = Stopwatch.StartNew();
            var tamMetin = new StringBuilder();
            int tokenSayisi = 0;

            try
            {
                var (sistemPrompt, userMesajlari) = AyirSistemPrompt(mesajlar);
                var body = BuildRequestBody(userMesajlari, sistemPrompt, ayar, true);

                using (var response = await SendRequest(ayar, body, cancellationToken))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        var errText = await response.Content.ReadAsStringAsync();
                        return AiCevap.Hata(ExtractError(errText));
                    }

                    // SendRequest returns after the headers, so HttpClient's own timeout no longer
                    // covers reading the body; this linked source supplies that limit, and
                    // disposing the response is what unblocks a pending read, which then throws
                    // into the catch.
                    using (var okumaIptal = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
                    using (okumaIptal.Token.Register(() => response.Dispose()))
                    using (var stream = await response.Content.ReadAsStreamAsync())
                    using (var reader = new System.IO.StreamReader(stream, Encoding.UTF8))
                    {
                        // EndOfStream can block on the network read. The cancellation check only
                        // runs between lines; a read that is cancelled, or gets no line within the
                        // client timeout, ends when the response is closed.
                        okumaIptal.CancelAfter(_httpClient.Timeout);
                        while (!reader.EndOfStream && !cancellationToken.IsCancellationRequested)
                        {
                            var line = await reader.ReadLineAsync();
                            // Restarting the timer after each line makes the limit an idle gap
                            // rather than a total. A stream that runs for minutes but sends a line
                            // every few seconds is never cut off, while 120 seconds with no line
                            // ends it.
                            okumaIptal.CancelAfter(_httpClient.Timeout);
                            // Only event payload lines matter, so blank separators and event-name
                            // lines are skipped.
                            if (string.IsNullOrEmpty(line) || !line.StartsWith("data: ")) continue;

                            // Six is the length of the 'data: ' prefix, so what remains is the
                            // event JSON.
                            var data = line.Substring(6).Trim();
                            if (data == "[DONE]") break;

                            // Other event types and unparseable payloads give null and add
                            // nothing.
                            var metin = ParseStreamDeltaText(data);
                            if (!string.IsNullOrEmpty(metin))
                            {
                                tamMetin.Append(metin);
                                tokenSayisi++;
                                onToken?.Invoke(metin);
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
                return AiCevap.Hata("Claude streaming hatası: " + ex.Message);
            }
        }

        /// <summary>
        /// Success only means the buffered call returned without error; the reply text is not
        /// checked. MaxToken 10 and a low temperature keep the request small, and a new settings
        /// object leaves the caller's unchanged.
        /// </summary>
        public async Task<(bool basarili, string mesaj)> BaglantiTestAsync(AiModelAyar ayar)
        {
            try
            {
                var testMesajlari = new List<AiMesajDto>
                {
                    new AiMesajDto("user", "Sadece 'Tamam' yaz.")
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
                    ? (true, $"Claude bağlantısı başarılı! Model: {ayar.ModelKodu}")
                    : (false, sonuc.HataMesaji);
            }
            catch (Exception ex) { return (false, ex.Message); }
        }

        // ==================== HELPERS ====================

        private (string sistemPrompt, List<AiMesajDto> userMesajlari) AyirSistemPrompt(List<AiMesajDto> mesajlar)
        {
            // If several system messages appear, the last one wins; all other messages keep their
            // order and roles.
            string sistemPrompt = null;
            var diger = new List<AiMesajDto>();

            foreach (var m in mesajlar)
            {
                if (m.Rol == "system")
                    sistemPrompt = m.Icerik;
                else
                    diger.Add(m);
            }

            return (sistemPrompt, diger);
        }

        /// <summary>
        /// Roles pass through unchanged, and a null message body becomes an empty string.
        /// </summary>
        private string BuildRequestBody(List<AiMesajDto> mesajlar, string sistemPrompt, AiModelAyar ayar, bool stream)
        {
            var mesajArr = new JArray();
            foreach (var m in mesajlar)
            {
                mesajArr.Add(new JObject
                {
                    ["role"] = m.Rol,
                    ["content"] = m.Icerik ?? ""
                });
            }

            var body = new JObject
            {
                ["model"] = ayar.ModelKodu,
                ["max_tokens"] = ayar.MaxToken,
                ["temperature"] = ayar.Sicaklik,
                ["messages"] = mesajArr,
                ["stream"] = stream
            };

            // The system field is left out when there is no system text, rather than sent empty.
            if (!string.IsNullOrEmpty(sistemPrompt))
                body["system"] = sistemPrompt;

            return body.ToString(Formatting.None);
        }

        private async Task<HttpResponseMessage> SendRequest(AiModelAyar ayar, string body, CancellationToken ct)
        {
            var url = !string.IsNullOrEmpty(ayar.ApiUrl) ? ayar.ApiUrl : DEFAULT_URL;
            var req = new HttpRequestMessage(HttpMethod.Post, url);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Add("x-api-key", ayar.ApiAnahtari);
            req.Headers.Add("anthropic-version", ANTHROPIC_VERSION);
            // ResponseHeadersRead returns as soon as headers arrive, letting the streaming path
            // read the body incrementally; the buffered path then reads it fully itself.
            return await _httpClient.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        }

        private AiCevap ParseTamYanit(string json, string model, int ms)
        {
            try
            {
                var obj = JObject.Parse(json);
                var sonuc = new StringBuilder();

                // Only blocks of type text are joined and other block types are ignored. A missing
                // content array yields an empty but still successful reply.
                var content = obj["content"] as JArray;
                if (content != null)
                {
                    foreach (var block in content)
                    {
                        if ((string)block["type"] == "text")
                            sonuc.Append((string)block["text"]);
                    }
                }

                // Missing usage fields count as 0, and the total is input plus output: 12 in and
                // 30 out gives 42.
                int inputTok = obj["usage"]?["input_tokens"]?.Value<int>() ?? 0;
                int outputTok = obj["usage"]?["output_tokens"]?.Value<int>() ?? 0;

                return new AiCevap
                {
                    Basarili = true,
                    MetinIcerik = sonuc.ToString(),
                    TokenKullanimi = inputTok + outputTok,
                    ModelKullanildi = model,
                    IslemSuresiMs = ms,
                    SonucTipi = "metin"
                };
            }
            catch (Exception ex)
            {
                return AiCevap.Hata("Claude yanıt parse hatası: " + ex.Message);
            }
        }

        private string ParseStreamDeltaText(string data)
        {
            try
            {
                var obj = JObject.Parse(data);
                // Only content_block_delta events carrying a text_delta contribute text; anything
                // else, or invalid JSON, returns null.
                if ((string)obj["type"] != "content_block_delta") return null;
                var delta = obj["delta"];
                if (delta == null || (string)delta["type"] != "text_delta") return null;
                return (string)delta["text"];
            }
            catch { return null; }
        }

        /// <summary>
        /// Prefers error.message from a JSON body; otherwise returns the raw body cut to its first
        /// 300 characters, so a 1000-character HTML error page yields 300 characters.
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
