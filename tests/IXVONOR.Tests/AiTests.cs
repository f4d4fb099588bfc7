/*
 * Tests the three AI chat providers and the AI security helpers. Each provider test starts its own
 * YerelSunucu, picks the matching service and model settings that point at it, and checks plain
 * replies, streamed pieces, cancellation, HTTP errors and the connection test. During streaming
 * the ParcaAlindi semaphore is shared by the listener and the test's onToken callback, so the
 * listener sends a piece only after the previous one has been handed over. The security tests
 * check that an API key survives encryption and decryption and that the read-only SQL and
 * allowed-table checks behave as expected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IXVONOR.Services.AI;
using IXVONOR.Services.AI.Providers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace IXVONOR.Tests
{
    /// <summary>
    /// Providers against an HttpListener on 127.0.0.1 (free port) that answers in each provider's wire
    /// format from the request: the reply echoes the user's last message, a wrong key gets the provider's
    /// HTTP error body.
    /// </summary>
    [Collection("AiSaglayici")]
    public class AiSaglayiciTests
    {
        /// <summary>
        /// The only key the listener accepts. The error body for any other key includes the key
        /// that was sent, so a test can tell which of its calls failed.
        /// </summary>
        private const string Anahtar = "anahtar-123";

        /// <summary>Local stand-in of the provider's web API.</summary>
        private sealed class YerelSunucu : IDisposable
        {
            private readonly HttpListener _dinleyici = new HttpListener();
            private readonly string _saglayici;
            /// <summary>
            /// Released once per received piece by the streaming test's onToken callback. The
            /// streaming loop waits on it before it writes the next piece.
            /// </summary>
            public readonly SemaphoreSlim ParcaAlindi = new SemaphoreSlim(0);
            public bool ParcaBeklenmedi;   // a piece was sent before the client had taken the last one
            public string Adres { get; }

            public YerelSunucu(string saglayici)
            {
                _saglayici = saglayici;
                // Port 0 makes the OS pick a free loopback port. The TcpListener is started only
                // to read that port and is stopped again before HttpListener registers a prefix
                // with it.
                var tcp = new TcpListener(IPAddress.Loopback, 0);
                tcp.Start();
                var port = ((IPEndPoint)tcp.LocalEndpoint).Port;
                tcp.Stop();
                Adres = $"http://127.0.0.1:{port}/";
                _dinleyici.Prefixes.Add(Adres);
                _dinleyici.Start();
                // The accept loop runs in the background, so the constructor returns as soon as
                // the listener is started.
                Task.Run(Dongu);
            }

            private async Task Dongu()
            {
                while (_dinleyici.IsListening)
                {
                    HttpListenerContext c;
                    // Once Dispose closes the listener, GetContextAsync throws, and that ends the
                    // loop.
                    try { c = await _dinleyici.GetContextAsync(); } catch { return; }
                    // A throw from Yanitla, such as a wrong path or a body that fails to parse, is
                    // swallowed. The response is still closed next, so the client gets no JSON
                    // body and the test's assertions fail, but the listener keeps serving.
                    try { await Yanitla(c); } catch { }
                    try { c.Response.Close(); } catch { }
                }
            }

            private async Task Yanitla(HttpListenerContext c)
            {
                var istek = JObject.Parse(new StreamReader(c.Request.InputStream, Encoding.UTF8).ReadToEnd());
                string anahtar, kullaniciMetni;
                bool akis;
                var yol = c.Request.Url.AbsolutePath;
                if (_saglayici == "Gemini")
                {
                    // Gemini sends the key in the query string and chooses streaming through the
                    // path suffix, not through the body.
                    anahtar = c.Request.QueryString["key"];
                    kullaniciMetni = (string)istek["contents"].Last["parts"][0]["text"];
                    akis = yol.EndsWith(":streamGenerateContent");
                    if (!yol.StartsWith("/v1beta/models/")) throw new InvalidOperationException(yol);
                }
                else
                {
                    // Claude sends the key in x-api-key, and OpenAI sends it in Authorization with
                    // the "Bearer " prefix removed. For both, the body must contain "stream",
                    // because casting a missing token to bool throws.
                    anahtar = _saglayici == "Claude" ? c.Request.Headers["x-api-key"] : c.Request.Headers["Authorization"]?.Replace("Bearer ", "");
                    kullaniciMetni = (string)istek["messages"].Last["content"];
                    akis = (bool)istek["stream"];
                    // Claude's ApiUrl already contains v1/messages, while OpenAI's path comes from
                    // the service. Either way, an unexpected path ends the request without a
                    // reply.
                    if (yol != (_saglayici == "Claude" ? "/v1/messages" : "/v1/chat/completions")) throw new InvalidOperationException(yol);
                }

                if (anahtar != Anahtar)
                {
                    // HttpHatasi expects this code inside HataMesaji: 400 for Gemini, 401 for the
                    // other two.
                    c.Response.StatusCode = _saglayici == "Gemini" ? 400 : 401;
                    var hata = new JObject { ["error"] = new JObject { ["message"] = "Geçersiz anahtar: " + anahtar } };
                    await Yaz(c, hata.ToString(Formatting.None));
                    return;
                }

                if (!akis)
                {
                    // The reply for "stok durumu 1a2b3c4d nedir" is "Yankı: stok durumu 1a2b3c4d
                    // nedir".
                    var metin = "Yankı: " + kullaniciMetni;
                    JObject cevap;
                    // Claude reports input and output tokens separately, for example 26 and 7 for
                    // a 26-character text. The test still expects 33 in TokenKullanimi, the same
                    // total the other two formats send directly.
                    if (_saglayici == "Claude")
                        cevap = new JObject
                        {
                            ["content"] = new JArray(new JObject { ["type"] = "text", ["text"] = metin }),
                            ["usage"] = new JObject { ["input_tokens"] = kullaniciMetni.Length, ["output_tokens"] = 7 }
                        };
                    else if (_saglayici == "Gemini")
                        cevap = new JObject
                        {
                            ["candidates"] = new JArray(new JObject { ["content"] = new JObject { ["role"] = "model", ["parts"] = new JArray(new JObject { ["text"] = metin }) } }),
                            ["usageMetadata"] = new JObject { ["totalTokenCount"] = kullaniciMetni.Length + 7 }
                        };
                    else
                        cevap = new JObject
                        {
                            ["choices"] = new JArray(new JObject { ["message"] = new JObject { ["role"] = "assistant", ["content"] = metin } }),
                            ["usage"] = new JObject { ["total_tokens"] = kullaniciMetni.Length + 7 }
                        };
                    await Yaz(c, cevap.ToString(Formatting.None));
                    return;
                }

                // Streamed: one piece per word; the next is sent only once the client has passed the
                // previous one to onToken.
                c.Response.SendChunked = true;
                // The text is split on single spaces, so "bir iki" gives two pieces. The pieces
                // themselves carry no spaces.
                var parcalar = kullaniciMetni.Split(' ');
                var cikis = c.Response.OutputStream;
                for (int i = 0; i < parcalar.Length; i++)
                {
                    string olay;
                    if (_saglayici == "Claude")
                        olay = "event: content_block_delta\ndata: " + new JObject
                        {
                            ["type"] = "content_block_delta",
                            ["delta"] = new JObject { ["type"] = "text_delta", ["text"] = parcalar[i] }
                        }.ToString(Formatting.None) + "\n\n";
                    else if (_saglayici == "Gemini")   // JSON array, pretty-printed, one element per piece
                        olay = (i == 0 ? "[" : ",\r\n") + new JObject
                        {
                            ["candidates"] = new JArray(new JObject { ["content"] = new JObject { ["parts"] = new JArray(new JObject { ["text"] = parcalar[i] }) } })
                        }.ToString(Formatting.Indented);
                    else
                        olay = "data: " + new JObject
                        {
                            ["choices"] = new JArray(new JObject { ["delta"] = new JObject { ["content"] = parcalar[i] } })
                        }.ToString(Formatting.None) + "\n\n";
                    var b = Encoding.UTF8.GetBytes(olay);
                    await cikis.WriteAsync(b, 0, b.Length);
                    await cikis.FlushAsync();
                    // If the client does not release within 5 s, the flag is set and the loop
                    // moves on anyway. A client that stops reading therefore delays each remaining
                    // piece by at most 5 s.
                    if (!await ParcaAlindi.WaitAsync(5000)) ParcaBeklenmedi = true;
                }
                // Each format has its own end marker: message_stop for Claude, the closing bracket
                // of the array for Gemini, and [DONE] for OpenAI.
                var son = _saglayici == "Claude" ? "event: message_stop\ndata: {\"type\":\"message_stop\"}\n\n"
                        : _saglayici == "Gemini" ? "]" : "data: [DONE]\n\n";
                var sb = Encoding.UTF8.GetBytes(son);
                await cikis.WriteAsync(sb, 0, sb.Length);
            }

            /// <summary>
            /// Setting ContentLength64 before writing sends the body with a fixed length instead of
            /// chunked.
            /// </summary>
            private static async Task Yaz(HttpListenerContext c, string govde)
            {
                var b = Encoding.UTF8.GetBytes(govde);
                c.Response.ContentType = "application/json";
                c.Response.ContentLength64 = b.Length;
                await c.Response.OutputStream.WriteAsync(b, 0, b.Length);
            }

            /// <summary>
            /// Closing the listener makes the accept loop in Dongu end.
            /// </summary>
            public void Dispose() => _dinleyici.Close();
        }

        /// <summary>
        /// Any provider name other than Claude or Gemini gets the OpenAI service.
        /// </summary>
        private static IAiChatServisi Servis(string saglayici) =>
            saglayici == "Claude" ? new ClaudeServisi() : saglayici == "Gemini" ? (IAiChatServisi)new GeminiServisi() : new OpenAiServisi();

        /// <summary>The model's ApiUrl field, pointed at the listener in the form each provider takes.</summary>
        private static AiModelAyar Ayar(YerelSunucu s, string saglayici, string anahtar = Anahtar) => new AiModelAyar
        {
            Saglayici = saglayici,
            ApiUrl = saglayici == "Claude" ? s.Adres + "v1/messages" : s.Adres,
            ApiAnahtari = anahtar,
            ModelKodu = "deneme-model"
        };

        /// <summary>
        /// A system line and an earlier turn come first. The listener echoes only the last entry,
        /// so a matching echo shows the new text was sent last.
        /// </summary>
        private static List<AiMesajDto> Mesajlar(string metin) => new List<AiMesajDto>
        {
            new AiMesajDto("system", "Sen IXVONOR asistanısın."),
            new AiMesajDto("user", "önceki soru"),
            new AiMesajDto("assistant", "önceki cevap"),
            new AiMesajDto("user", metin)
        };

        /// <summary>
        /// The random part is 8 hex characters, so the text always has 26 characters and four
        /// words. An echo can only match if it came from this request.
        /// </summary>
        private static string RastgeleMetin() => "stok durumu " + Guid.NewGuid().ToString("N").Substring(0, 8) + " nedir";

        [Theory]
        [InlineData("OpenAI")]
        [InlineData("Claude")]
        [InlineData("Gemini")]
        public async Task Cevap_MetinVeTokenOlarakAyrisir(string saglayici)
        {
            using (var s = new YerelSunucu(saglayici))
            {
                var metin = RastgeleMetin();
                var cevap = await Servis(saglayici).MesajGonderAsync(Mesajlar(metin), Ayar(s, saglayici));
                Assert.True(cevap.Basarili, cevap.HataMesaji);
                Assert.Equal("Yankı: " + metin, cevap.MetinIcerik);
                // For the 26-character text this is 33.
                Assert.Equal(metin.Length + 7, cevap.TokenKullanimi);
                Assert.Equal("deneme-model", cevap.ModelKullanildi);
            }
        }

        [Theory]
        [InlineData("OpenAI")]
        [InlineData("Claude")]
        [InlineData("Gemini")]
        public async Task AkisCevabi_ParcaParcaOnTokenaUlasir(string saglayici)
        {
            using (var s = new YerelSunucu(saglayici))
            {
                var metin = RastgeleMetin();
                var alinan = new List<string>();
                // Each callback records the piece and then releases the semaphore, which lets the
                // listener send the next piece.
                var cevap = await Servis(saglayici).MesajGonderStreamAsync(Mesajlar(metin), Ayar(s, saglayici),
                    p => { alinan.Add(p); s.ParcaAlindi.Release(); });
                Assert.True(cevap.Basarili, cevap.HataMesaji);
                // The pieces arrive without their spaces, so MetinIcerik is the words run
                // together, for example "stokdurumu1a2b3c4dnedir".
                Assert.Equal(metin.Split(' '), alinan);
                Assert.Equal(string.Concat(alinan), cevap.MetinIcerik);
                // A false flag shows that every piece reached onToken within 5 s of being sent.
                Assert.False(s.ParcaBeklenmedi);
            }
        }

        [Theory]
        [InlineData("OpenAI")]
        [InlineData("Claude")]
        [InlineData("Gemini")]
        public async Task AkisCevabi_IptalBekleyenOkumayiBitirir(string saglayici)
        {
            // The listener holds the next piece for 5 s; a cancel while the read waits ends the call at once.
            using (var s = new YerelSunucu(saglayici))
            using (var iptal = new CancellationTokenSource())
            {
                var sure = System.Diagnostics.Stopwatch.StartNew();
                // The callback never releases the semaphore, so the listener holds the second
                // piece of "bir iki" for 5 s. The first piece schedules a cancel after 300 ms.
                var cevap = await Servis(saglayici).MesajGonderStreamAsync(Mesajlar("bir iki"), Ayar(s, saglayici),
                    p => iptal.CancelAfter(300), iptal.Token);
                // Only the elapsed time is asserted, not whether the reply reports success.
                Assert.True(sure.ElapsedMilliseconds < 3000, sure.ElapsedMilliseconds + " ms");
            }
        }

        [Theory]
        [InlineData("OpenAI")]
        [InlineData("Claude")]
        [InlineData("Gemini")]
        public async Task HttpHatasi_HataCevabiDoner(string saglayici)
        {
            using (var s = new YerelSunucu(saglayici))
            {
                var servis = Servis(saglayici);
                // The non-streaming and streaming calls use different wrong keys, so each error
                // message can be traced to its own call.
                var cevap = await servis.MesajGonderAsync(Mesajlar("merhaba"), Ayar(s, saglayici, "yanlis-1"));
                Assert.False(cevap.Basarili);
                Assert.Equal("hata", cevap.SonucTipi);
                Assert.Contains("Geçersiz anahtar: yanlis-1", cevap.HataMesaji);
                Assert.Contains(saglayici == "Gemini" ? "400" : "401", cevap.HataMesaji);

                var akis = await servis.MesajGonderStreamAsync(Mesajlar("merhaba"), Ayar(s, saglayici, "yanlis-2"), p => { });
                Assert.False(akis.Basarili);
                Assert.Contains("Geçersiz anahtar: yanlis-2", akis.HataMesaji);
            }
        }

        [Theory]
        [InlineData("OpenAI")]
        [InlineData("Claude")]
        [InlineData("Gemini")]
        public async Task BaglantiTesti_DogruAnahtardaEvet_YanlistaHayir(string saglayici)
        {
            using (var s = new YerelSunucu(saglayici))
            {
                // BaglantiTestAsync returns a tuple whose mesaj carries the reason when basarili
                // is false.
                var evet = await Servis(saglayici).BaglantiTestAsync(Ayar(s, saglayici));
                Assert.True(evet.basarili, evet.mesaj);
                var hayir = await Servis(saglayici).BaglantiTestAsync(Ayar(s, saglayici, "yanlis"));
                Assert.False(hayir.basarili);
                Assert.Contains("Geçersiz anahtar", hayir.mesaj);
            }
        }
    }

    public class AiGuvenlikServisiTests
    {
        [Fact]
        public void ApiAnahtari_SifrelenipCozulur()
        {
            var anahtar = "sk-" + Guid.NewGuid().ToString("N");
            var sifreli = AiGuvenlikServisi.Sifrele(anahtar);
            Assert.NotEqual(anahtar, sifreli);
            // The ciphertext must not contain the plain key anywhere, not merely differ from it.
            Assert.DoesNotContain(anahtar, sifreli);
            Assert.Equal(anahtar, AiGuvenlikServisi.SifreCoz(sifreli));
        }

        [Fact]
        public void Sql_YalnizcaOkumaSorgusunaVeIzinliTabloyaIzinVerir()
        {
            // A plain SELECT and a query starting with WITH both pass the read-only check.
            Assert.True(AiGuvenlikServisi.SqlGuvenlikDenetimi("SELECT TOP 10 * FROM LG_126_ITEMS").Guvenli);
            Assert.True(AiGuvenlikServisi.SqlGuvenlikDenetimi("WITH t AS (SELECT 1 AS A) SELECT * FROM t").Guvenli);

            // Rejected cases include an empty query, writes, a second statement after a semicolon
            // or a line break, EXEC, and both comment styles.
            foreach (var sql in new[]
            {
                "", "UPDATE LG_126_ITEMS SET NAME = 'x'", "SELECT 1; DROP TABLE LG_126_ITEMS",
                "SELECT * FROM LG_126_ITEMS\r\nDELETE FROM LG_126_ITEMS", "SELECT 1;EXEC xp_cmdshell 'dir'",
                "SELECT * FROM LG_126_ITEMS -- yorum", "SELECT * FROM LG_126_ITEMS /* yorum */"
            })
                Assert.False(AiGuvenlikServisi.SqlGuvenlikDenetimi(sql).Guvenli, sql);

            var izinli = new List<string> { "LG_126_ITEMS" };
            // Table names match regardless of case: the query is in lower case while the list is
            // in upper case.
            Assert.True(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM lg_126_items", izinli));
            Assert.False(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM LG_126_CLCARD", izinli));
            // A second table after a comma must also be in the list.
            Assert.False(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM LG_126_ITEMS, IXVONOR_KULLANICILAR", izinli));
            // With an empty list, no table is allowed.
            Assert.False(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM LG_126_ITEMS", new List<string>()));
            // Every table after FROM/JOIN must be allowed, not just one of them; WITH names are the query's own.
            Assert.False(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM LG_126_ITEMS i JOIN LG_126_CLCARD c ON c.LOGICALREF = i.LOGICALREF", izinli));
            Assert.False(AiGuvenlikServisi.TabloErisimYetkisiVar("SELECT * FROM LG_126_ITEMS i, [LG_126_CLCARD] c", izinli));
            // A dbo. prefix and square brackets are removed before matching, and the WITH name t
            // does not need to be in the list.
            Assert.True(AiGuvenlikServisi.TabloErisimYetkisiVar("WITH t AS (SELECT * FROM dbo.LG_126_ITEMS) SELECT * FROM t JOIN [LG_126_ITEMS] i ON 1 = 1", izinli));
        }
    }

    /// <summary>The provider tests time a cancel; under Mono an aborted read ends about 2 s after it, so they run alone.</summary>
    [CollectionDefinition("AiSaglayici", DisableParallelization = true)]
    public class AiSaglayiciKoleksiyonu { }
}
