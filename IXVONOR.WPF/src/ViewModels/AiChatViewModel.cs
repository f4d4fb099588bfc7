/*
 * Backs the AI chat side panel: it loads the signed-in user's active conversations, shows the
 * messages of the selected one, sends new messages through AiHubServisi, and shows the answers as
 * text, tables or charts. Selecting a conversation through SeciliSohbet starts a background
 * message load that reports back on the UI thread. LoadAsync rebuilds Sohbetler and then keeps the
 * prior selection, picks the newest conversation or creates a new one. Voice input sends its
 * recognized phrase through the same command as typed text, so both share the IsAiThinking guard.
 * Spoken answers use one synthesizer whose state drives IsSpeaking, and table answers can be
 * written out as semicolon-separated text.
 */
using IXVONOR.Core.Entities;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.Services.AI;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

// Ses İşlemleri Namespace'leri
using System.Globalization;
using System.Speech.Recognition;
using System.Speech.Synthesis;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Each property setter raises change notification for itself and for every property derived
    /// from it, so bindings on derived values refresh as well.
    /// </summary>
    public class AiChatViewModel : BaseViewModel
    {
        /// <summary>
        /// There is one context per view model, created in the constructor. It is used by the
        /// loads, by the new-conversation save and by AiHubServisi.
        /// </summary>
        private readonly IxvonorDbContext _context;
        private readonly AiHubServisi _aiHubServisi;

        /// <summary>
        /// This stays null when InitSpeechComponents cannot build it, and MikrofonTikla checks for
        /// that to report a missing engine.
        /// </summary>
        private SpeechRecognitionEngine _speechRecognizer;
        /// <summary>
        /// While this is null, SesiOku and SesiDurdur do nothing.
        /// </summary>
        private SpeechSynthesizer _speechSynthesizer;
        /// <summary>
        /// A new source is created on each send, and its token is passed to
        /// AiHubServisi.MesajGonderAsync.
        /// </summary>
        private CancellationTokenSource _cts;

        private double _chatWidth = 380.0;
        public double ChatWidth
        {
            get { return _chatWidth; }
            set
            {
                // DisplayWidth is derived from this value, so it is notified too.
                _chatWidth = value;
                OnPropertyChanged(nameof(ChatWidth));
                OnPropertyChanged(nameof(DisplayWidth));
            }
        }

        private bool _isMaximized = false;
        public bool IsMaximized
        {
            get { return _isMaximized; }
            set
            {
                _isMaximized = value;
                OnPropertyChanged(nameof(IsMaximized));
                OnPropertyChanged(nameof(DisplayWidth));
                OnPropertyChanged(nameof(MaximizeButtonText));
            }
        }

        public double DisplayWidth
        {
            // In WPF, double.NaN means Auto width, so a maximized panel fills its container.
            // Otherwise the panel uses the fixed ChatWidth, which defaults to 380.
            get { return IsMaximized ? double.NaN : ChatWidth; }
        }

        public string MaximizeButtonText
        {
            get { return IsMaximized ? "🗗" : "🗖"; }
        }

        private double _horizontalOffset = 0;
        public double HorizontalOffset
        {
            get { return _horizontalOffset; }
            set
            {
                _horizontalOffset = value;
                OnPropertyChanged(nameof(HorizontalOffset));
            }
        }

        private bool _isOpen = false;
        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                _isOpen = value;
                OnPropertyChanged(nameof(IsOpen));
            }
        }

        private ObservableCollection<IxvonorAiSohbet> _sohbetler;
        public ObservableCollection<IxvonorAiSohbet> Sohbetler
        {
            get { return _sohbetler; }
            set { _sohbetler = value; OnPropertyChanged(nameof(Sohbetler)); }
        }

        private IxvonorAiSohbet _seciliSohbet;
        public IxvonorAiSohbet SeciliSohbet
        {
            get { return _seciliSohbet; }
            set
            {
                _seciliSohbet = value;
                OnPropertyChanged(nameof(SeciliSohbet));
                // A null selection leaves Mesajlar as it is. Only a real conversation starts a
                // reload.
                if (_seciliSohbet != null)
                {
                    // The id is read here, so the background load fetches the conversation
                    // selected at this moment even if the selection changes before the load runs.
                    var sohbetId = _seciliSohbet.LogicalRef;
                    Task.Run(() => SohbetMesajlariniYukleAsync(sohbetId));
                }
            }
        }

        private ObservableCollection<AiMesajUIItem> _mesajlar;
        public ObservableCollection<AiMesajUIItem> Mesajlar
        {
            get { return _mesajlar; }
            set { _mesajlar = value; OnPropertyChanged(nameof(Mesajlar)); }
        }

        private string _yeniMesajMetni;
        public string YeniMesajMetni
        {
            get { return _yeniMesajMetni; }
            set { _yeniMesajMetni = value; OnPropertyChanged(nameof(YeniMesajMetni)); }
        }

        private bool _isAiThinking = false;
        public bool IsAiThinking
        {
            get { return _isAiThinking; }
            set { _isAiThinking = value; OnPropertyChanged(nameof(IsAiThinking)); }
        }

        private bool _isRecording = false;
        public bool IsRecording
        {
            get { return _isRecording; }
            set { _isRecording = value; OnPropertyChanged(nameof(IsRecording)); }
        }

        private bool _isSpeaking = false;
        public bool IsSpeaking
        {
            get { return _isSpeaking; }
            set { _isSpeaking = value; OnPropertyChanged(nameof(IsSpeaking)); }
        }

        private string _aktifEkranAdi = "Dashboard";
        public string AktifEkranAdi
        {
            get { return _aktifEkranAdi; }
            set { _aktifEkranAdi = value; OnPropertyChanged(nameof(AktifEkranAdi)); }
        }

        private string _aktifFiltreler = "";
        public string AktifFiltreler
        {
            get { return _aktifFiltreler; }
            set { _aktifFiltreler = value; OnPropertyChanged(nameof(AktifFiltreler)); }
        }

        public ICommand ToggleSidebarCommand { get; }
        public ICommand ToggleMaximizeCommand { get; }
        public ICommand YeniSohbetOlusturCommand { get; }
        public ICommand MesajGonderCommand { get; }
        public ICommand MikrofonTiklaCommand { get; }
        public ICommand SesiDurdurCommand { get; }
        public ICommand ExcelAktarCommand { get; }

        public AiChatViewModel()
        {
            // The connection string is chosen in order: the user session first, then the
            // IxvonorConnection entry in the configuration file, then the built-in local default.
            string connStr = CurrentUserSession.ConnectionString;
            if (string.IsNullOrEmpty(connStr))
            {
                connStr = System.Configuration.ConfigurationManager.ConnectionStrings["IxvonorConnection"]?.ConnectionString;
            }
            if (string.IsNullOrEmpty(connStr))
            {
                connStr = "Server=.;Database=V5_ORNEK_IXVONOR;Trusted_Connection=True;";
            }

            // AiHubServisi is given this same context, so database work from the service and from
            // this class goes through one instance.
            _context = new IxvonorDbContext(connStr);
            _aiHubServisi = new AiHubServisi(_context);

            ToggleSidebarCommand = new RelayCommand(ToggleSidebar);
            ToggleMaximizeCommand = new RelayCommand(ToggleMaximize);
            // The async commands run through SafeExecuteAsync with a label, while the other
            // handlers run directly.
            YeniSohbetOlusturCommand = new RelayCommand(async () => await SafeExecuteAsync(YeniSohbetOlusturAsync, "YeniSohbetOlustur"));
            MesajGonderCommand = new RelayCommand(async () => await SafeExecuteAsync(MesajGonderAsync, "MesajGonder"));
            MikrofonTiklaCommand = new RelayCommand(MikrofonTikla);
            SesiDurdurCommand = new RelayCommand(SesiDurdur);
            // The export command receives the message item as its command parameter.
            ExcelAktarCommand = new RelayCommand<AiMesajUIItem>(ExcelAktar);

            Sohbetler = new ObservableCollection<IxvonorAiSohbet>();
            Mesajlar = new ObservableCollection<AiMesajUIItem>();

            // This is called last, after the collections exist. A failure inside it is swallowed
            // and leaves any speech field it did not reach null.
            InitSpeechComponents();
        }

        private void ToggleMaximize()
        {
            IsMaximized = !IsMaximized;
        }

        private void ToggleSidebar()
        {
            // Without the permission, the panel is forced closed, even if it was open.
            if (!PermissionService.HasPermission("YapayZeka"))
            {
                IsOpen = false;
                return;
            }

            IsOpen = !IsOpen;
            // Conversations load only when the panel opens while the list is still empty, so later
            // openings reuse the list.
            if (IsOpen && Sohbetler.Count == 0)
            {
                Task.Run(() => LoadAsync());
            }
        }

        public override async Task LoadAsync()
        {
            // With no permission or no signed-in user, this returns quietly and leaves the list
            // unchanged.
            if (!PermissionService.HasPermission("YapayZeka")) return;

            var curUser = CurrentUserSession.User;
            if (curUser == null) return;

            await SafeExecuteAsync(async () =>
            {
                // The query runs on a worker thread. Conversations are ordered newest first by
                // SonMesajZamani, so index 0 is the latest.
                var list = await Task.Run(() =>
                    _context.AiSohbetler
                        .Where(s => s.KullaniciId == curUser.LogicalRef && s.Aktif)
                        .OrderByDescending(s => s.SonMesajZamani)
                        .ToList());

                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // The prior selection is read before Clear so that it can be found again in
                    // the new list by LogicalRef.
                    var savedActiveId = SeciliSohbet?.LogicalRef;

                    Sohbetler.Clear();
                    foreach (var s in list)
                    {
                        Sohbetler.Add(s);
                    }

                    if (savedActiveId.HasValue)
                    {
                        var match = Sohbetler.FirstOrDefault(x => x.LogicalRef == savedActiveId.Value);
                        if (match != null)
                        {
                            // The backing field is set directly, bypassing the setter, so the
                            // match is selected without starting another message load. Mesajlar
                            // keeps what it already shows.
                            _seciliSohbet = match;
                            OnPropertyChanged(nameof(SeciliSohbet));
                            return;
                        }
                    }

                    // With no prior match, the newest conversation is selected through the setter,
                    // which loads its messages. With no conversations at all, a new one is created
                    // and selected.
                    if (Sohbetler.Count > 0)
                    {
                        SeciliSohbet = Sohbetler[0];
                    }
                    else
                    {
                        await YeniSohbetOlusturAsync();
                    }
                });
            }, "LoadAsync");
        }

        private async Task SohbetMesajlariniYukleAsync(int sohbetId)
        {
            try
            {
                // Messages come back oldest first by MesajZamani, which is the order in which they
                // are listed.
                var dbMesajlar = await Task.Run(() =>
                {
                    // The context is shared: one load queries it at a time.
                    lock (_context)
                        return _context.AiMesajlar
                            .Where(m => m.SohbetId == sohbetId)
                            .OrderBy(m => m.MesajZamani)
                            .ToList();
                });

                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // A conversation selected meanwhile shows its own messages.
                    if (SeciliSohbet?.LogicalRef != sohbetId) return;
                    Mesajlar.Clear();
                    foreach (var m in dbMesajlar)
                    {
                        var u = new AiMesajUIItem(m);
                        Mesajlar.Add(u);
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures are only logged here and are not shown to the user.
                ErrorLogger.Log(ex, "AiChatViewModel.SohbetMesajlariniYukle");
            }
        }

        private async Task YeniSohbetOlusturAsync()
        {
            var curUser = CurrentUserSession.User;
            if (curUser == null) return;

            // A new conversation starts with zero counts and uses the current time for its start,
            // last message and record time.
            var yeniSohbet = new IxvonorAiSohbet
            {
                KullaniciId = curUser.LogicalRef,
                Baslik = "Yeni Sohbet",
                BaslangicZamani = DateTime.Now,
                SonMesajZamani = DateTime.Now,
                ToplamMesajSayisi = 0,
                ToplamTokenKullanimi = 0,
                Aktif = true,
                KayitZamani = DateTime.Now
            };

            // The conversation is saved before it enters Sohbetler, so the list shows it only
            // after the save succeeds. A failing save throws to the caller.
            await Task.Run(async () =>
            {
                _context.AiSohbetler.Add(yeniSohbet);
                await _context.SaveChangesAsync();
            });

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Inserting at 0 matches the newest-first order that LoadAsync uses. The setter
                // then loads the conversation's messages from the database.
                Sohbetler.Insert(0, yeniSohbet);
                SeciliSohbet = yeniSohbet;
            });
        }

        private async Task MesajGonderAsync()
        {
            if (!PermissionService.HasPermission("YapayZeka")) return;
            if (string.IsNullOrWhiteSpace(YeniMesajMetni) || SeciliSohbet == null) return;
            // This blocks a second send while an answer is pending. Voice input also starts sends
            // (through the same command), so without this check two requests could share one conversation.
            if (IsAiThinking) return;

            // The text is captured and the box cleared before any await, so the user can type
            // again while the answer is pending.
            var metin = YeniMesajMetni;
            YeniMesajMetni = "";
            IsAiThinking = true;

            var uiUserMsg = new AiMesajUIItem("user", metin);
            // The user's line appears at once, before the service answers. After the send it is
            // not reloaded from the database, because LoadAsync keeps the selection without a
            // message load.
            Mesajlar.Add(uiUserMsg);

            try
            {
                var baglam = new AiBaglam
                {
                    KullaniciId = CurrentUserSession.User.LogicalRef,
                    AktifEkran = AktifEkranAdi,
                    AktifFiltreler = AktifFiltreler
                };

                var yetki = await _aiHubServisi.KullaniciYetkisiGetirAsync(baglam.KullaniciId);
                // Allowed tables are taken from VeriErisimTablolari only when it is a bracketed
                // list. Any other form leaves IzinliTablolar as AiBaglam sets it.
                if (yetki != null && !string.IsNullOrEmpty(yetki.VeriErisimTablolari))
                {
                    var tablesStr = yetki.VeriErisimTablolari;
                    if (tablesStr.StartsWith("[") && tablesStr.EndsWith("]"))
                    {
                        // The brackets are cut off, then the items are split on commas and trimmed
                        // of spaces and double quotes. For example, ["A", "B"] gives A and B, and
                        // [] gives an empty list.
                        var cleaned = tablesStr.Substring(1, tablesStr.Length - 2);
                        baglam.IzinliTablolar = cleaned.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim().Trim('"')).ToList();
                    }
                }

                _cts = new CancellationTokenSource();

                var cevap = await _aiHubServisi.MesajGonderAsync(SeciliSohbet.LogicalRef, metin, baglam, _cts.Token);

                if (cevap.Basarili)
                {
                    // SqlUretildiMi is true whenever the service returned any SQL text.
                    var uiAiMsg = new AiMesajUIItem("assistant", cevap.MetinIcerik)
                    {
                        SqlUretildiMi = !string.IsNullOrEmpty(cevap.UretilenSql),
                        UretilenSql = cevap.UretilenSql,
                        SonucTipi = cevap.SonucTipi
                    };

                    if (cevap.TabloVerisi != null)
                    {
                        uiAiMsg.TabloVerisi = cevap.TabloVerisi;
                        // Chart data is filled only for grafik results that also carry a table.
                        // Other table results keep just TabloVerisi.
                        if (cevap.SonucTipi == "grafik")
                        {
                            uiAiMsg.GrafikVerileriniDoldur();
                        }
                    }

                    Mesajlar.Add(uiAiMsg);

                    // The answer is read aloud only when all three hold: voice chat is enabled in
                    // the configuration, the user's VoiceChatYetkisi is true (a missing permission
                    // record counts as no), and the answer is of type metin. Tables and charts are
                    // never spoken.
                    var yapilandirma = await _aiHubServisi.YapilandirmaGetirAsync();
                    if (yapilandirma.VoiceChatAktif && yetki?.VoiceChatYetkisi == true && cevap.SonucTipi == "metin")
                    {
                        SesiOku(cevap.MetinIcerik);
                    }
                }
                else
                {
                    // A failed answer still becomes a chat line, marked with SonucTipi hata in the
                    // same way as a thrown error below.
                    Mesajlar.Add(new AiMesajUIItem("assistant", "Hata: " + cevap.HataMesaji) { SonucTipi = "hata" });
                }
            }
            catch (Exception ex)
            {
                Mesajlar.Add(new AiMesajUIItem("assistant", "Bağlantı hatası oluştu: " + ex.Message) { SonucTipi = "hata" });
                ErrorLogger.Log(ex, "AiChatViewModel.MesajGonder");
            }
            finally
            {
                // The flag is cleared before the refresh, so the next send is accepted even while
                // LoadAsync runs. LoadAsync then reloads Sohbetler newest first and keeps the
                // current selection.
                IsAiThinking = false;
                await LoadAsync();
            }
        }

        private void InitSpeechComponents()
        {
            try
            {
                // The synthesizer is built first, so a missing recognition engine below does not
                // take it away.
                _speechSynthesizer = new SpeechSynthesizer();
                _speechSynthesizer.StateChanged += (s, e) =>
                {
                    // IsSpeaking follows the synthesizer's state, and SesiDurdur relies on it to
                    // decide whether there is speech to cancel.
                    IsSpeaking = (e.State == SynthesizerState.Speaking);
                };

                var turkceTanima = new CultureInfo("tr-TR");
                // Creating the engine for tr-TR fails when no such recognizer is installed. The
                // empty catch then leaves _speechRecognizer null.
                _speechRecognizer = new SpeechRecognitionEngine(turkceTanima);
                _speechRecognizer.LoadGrammar(new DictationGrammar());
                _speechRecognizer.SpeechRecognized += (s, e) =>
                {
                    // Recognition runs in Multiple mode, so it is stopped here after the first
                    // non-empty phrase. Each click therefore yields one message, which is sent at
                    // once.
                    if (!string.IsNullOrEmpty(e.Result.Text))
                    {
                        YeniMesajMetni = e.Result.Text;
                        IsRecording = false;
                        _speechRecognizer.RecognizeAsyncStop();
                        // Sent on the UI thread, as the Gönder button does: Mesajlar is bound.
                        Application.Current.Dispatcher.InvokeAsync(() => MesajGonderCommand.Execute(null));
                    }
                };
                _speechRecognizer.RecognizeCompleted += (s, e) =>
                {
                    // Any end of recognition, including a manual stop, clears IsRecording.
                    IsRecording = false;
                };
            }
            catch { }
        }

        private void MikrofonTikla()
        {
            if (_speechRecognizer == null)
            {
                BilgiMesajWindow.Goster("Ses Modülü Hatası", "Sisteminizde Türkçe ses algılama motoru (Windows Speech) kurulu bulunamadı.", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // A second click while recording stops listening instead of starting it again.
            if (IsRecording)
            {
                _speechRecognizer.RecognizeAsyncStop();
                IsRecording = false;
                return;
            }

            try
            {
                // This throws when there is no default input device. The catch then reports the
                // error, and IsRecording stays false.
                _speechRecognizer.SetInputToDefaultAudioDevice();
                _speechRecognizer.RecognizeAsync(RecognizeMode.Multiple);
                IsRecording = true;
                // Any speech in progress is cancelled once listening starts.
                SesiDurdur();
            }
            catch (Exception ex)
            {
                BilgiMesajWindow.Goster("Hata", "Mikrofon başlatılamadı: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        private void SesiOku(string metin)
        {
            if (_speechSynthesizer == null) return;
            try
            {
                // Cancelling first makes the new answer replace any speech in progress instead of
                // queuing behind it.
                SesiDurdur();
                // Markdown marks are stripped so that they are not read aloud. Text over 250
                // characters is cut to 247 characters plus three dots, so a 400-character answer
                // is spoken as its first 247 characters and "...", 250 in all.
                var arindirilmis = metin.Replace("*", "").Replace("_", "").Replace("`", "");
                if (arindirilmis.Length > 250)
                {
                    arindirilmis = arindirilmis.Substring(0, 247) + "...";
                }
                _speechSynthesizer.SpeakAsync(arindirilmis);
            }
            catch { }
        }

        private void SesiDurdur()
        {
            // This cancels only when IsSpeaking shows active speech. The flag is then cleared at
            // once rather than waiting for StateChanged.
            if (_speechSynthesizer != null && IsSpeaking)
            {
                _speechSynthesizer.SpeakAsyncCancelAll();
                IsSpeaking = false;
            }
        }

        private void ExcelAktar(AiMesajUIItem item)
        {
            if (item?.TabloVerisi == null) return;

            try
            {
                // Both filter choices receive the same semicolon-separated text; only the file
                // extension differs. The default name carries the current date and time.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "CSV Dosyası (*.csv)|*.csv|Excel XML (*.xls)|*.xls",
                    FileName = $"AI_Rapor_{DateTime.Now:yyyyMMdd_HHmmss}"
                };

                if (saveFileDialog.ShowDialog() == true)
                {
                    var dt = item.TabloVerisi;
                    var sb = new System.Text.StringBuilder();
                    
                    // The header line holds the column names in table order.
                    var columnNames = dt.Columns.Cast<System.Data.DataColumn>().Select(c => c.ColumnName);
                    sb.AppendLine(string.Join(";", columnNames));

                    foreach (System.Data.DataRow row in dt.Rows)
                    {
                        // Null values become empty fields, and semicolons inside values become
                        // spaces so that columns stay aligned. For example, a row of 1, null and
                        // a;b is written as 1;;a b.
                        var fields = row.ItemArray.Select(field => field == DBNull.Value ? "" : field.ToString().Replace(";", " "));
                        sb.AppendLine(string.Join(";", fields));
                    }

                    // An existing file chosen in the dialog is overwritten. Encoding.UTF8 also
                    // writes a byte order mark at the start.
                    System.IO.File.WriteAllText(saveFileDialog.FileName, sb.ToString(), System.Text.Encoding.UTF8);
                    BilgiMesajWindow.Goster("Dışa Aktar", "Rapor başarıyla dışa aktarıldı.", BilgiMesajWindow.BilgiTipi.Basari);
                }
            }
            catch (Exception ex)
            {
                // Any failure in the dialog, the text build or the write is reported in a message
                // window and is not rethrown.
                BilgiMesajWindow.Goster("Hata", "Dışa aktarma başarısız: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }
    }
}
