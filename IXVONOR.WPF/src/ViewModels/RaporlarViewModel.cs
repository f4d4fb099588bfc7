/*
 * Loads movement records from SQL Server for a report screen and filters them by date-time range,
 * customer, season and deleted flag. LoadAsync first fills the customer and season choice lists
 * through CurrentUserSession's connection string, then runs ListeleAsync. ListeleAsync queries on
 * a background thread and stores the result in _tumSatirlar. SekmeleriKur then builds a "TÜMÜ" tab
 * plus one tab per document type. Setting SeciliSekme copies that tab's rows into Hareketler and
 * refreshes the record count and weight totals. Export, column picking, view reset and load
 * start/end are passed to the view as events, and Yukleniyor stops a second load from starting
 * while one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Input;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Relies on BaseViewModel for OnPropertyChanged, StatusMessage and the overridable LoadAsync
    /// used below.
    /// </summary>
    public class RaporlarViewModel : BaseViewModel
    {
        // Saat/dakika filtreleri: gün sınırları 00:00-23:59. Belirtilirse
        // bitiş, aralığın sonuna kadar tam dahil (23:59:59,997).
        private int _baslangicSaat, _baslangicDakika;

        // ── Tarih & Saat ─────────────────────────────────
        private DateTime _baslangicTarihi = DateTime.Today;
        /// <summary>
        /// Both dates start at today, and the hour defaults are 00:00 and 23:59, so the first
        /// automatic listing covers the whole of today.
        /// </summary>
        private DateTime _bitisTarihi = DateTime.Today;

        /// <summary>
        /// Enumerable.Range(0, 24) yields 0 to 23 and Range(0, 60) yields 0 to 59, matching the
        /// hour and minute parts that ListeleAsync turns into TimeSpan values.
        /// </summary>
        public ObservableCollection<int> Saatler { get; } =
            new ObservableCollection<int>(Enumerable.Range(0, 24));
        public ObservableCollection<int> Dakikalar { get; } =
            new ObservableCollection<int>(Enumerable.Range(0, 60));

        /// <summary>
        /// Changing a date does not reload anything; ListeleAsync reads the dates only when it
        /// runs.
        /// </summary>
        public DateTime BaslangicTarihi
        {
            get => _baslangicTarihi;
            set { _baslangicTarihi = value; OnPropertyChanged(nameof(BaslangicTarihi)); }
        }

        public DateTime BitisTarihi
        {
            get => _bitisTarihi;
            set { _bitisTarihi = value; OnPropertyChanged(nameof(BitisTarihi)); }
        }

        /// <summary>
        /// The hour and minute setters raise only their own name. SaatFiltresiAktif and FiltreOzeti
        /// are re-raised by FiltreleriTemizle and at the end of ListeleAsync, so the summary text
        /// catches up after the next listing.
        /// </summary>
        public int BaslangicSaat
        {
            get => _baslangicSaat;
            set { _baslangicSaat = value; OnPropertyChanged(nameof(BaslangicSaat)); }
        }

        public int BaslangicDakika
        {
            get => _baslangicDakika;
            set { _baslangicDakika = value; OnPropertyChanged(nameof(BaslangicDakika)); }
        }

        // ── Saat/dakika filtreleri ───────────────────────
        private int _bitisSaat = 23, _bitisDakika = 59;

        /// <summary>
        /// The end defaults of 23 and 59 are what SaatFiltresiAktif treats as no time filter.
        /// Changing them means matching the check in SaatFiltresiAktif and the reset in
        /// FiltreleriTemizle.
        /// </summary>
        public int BitisSaat
        {
            get => _bitisSaat;
            set { _bitisSaat = value; OnPropertyChanged(nameof(BitisSaat)); }
        }

        public int BitisDakika
        {
            get => _bitisDakika;
            set { _bitisDakika = value; OnPropertyChanged(nameof(BitisDakika)); }
        }

        /// <summary>Saat/dakika varsayılan değilse true.</summary>
        public bool SaatFiltresiAktif =>
            BaslangicSaat != 0 || BaslangicDakika != 0 || BitisSaat != 23 || BitisDakika != 59;

        // ── Filtre Paneli (B2: aç/kapa) ──────────────────
        private bool _gelismisAcik;
        /// <summary>
        /// Only tracks whether the filter panel is open; GelismisAcKapaCommand flips it, and it
        /// plays no part in the query.
        /// </summary>
        public bool GelismisAcik
        {
            get => _gelismisAcik;
            set { _gelismisAcik = value; OnPropertyChanged(nameof(GelismisAcik)); }
        }

        // ── Müşteri ──────────────────────────────────────
        private bool _isFilteringMusteri;
        /// <summary>
        /// _isFilteringMusteri, declared above, works as a re-entrancy flag. While it is true,
        /// FiltreleMusteri returns without touching MusteriList, so search text written from code
        /// does not rebuild the list that holds the current selection.
        /// </summary>
        private MusteriDisplayItem _seciliMusteri;
        private string _musteriArama;

        /// <summary>
        /// Picking a customer copies its DisplayText into the search box with the flag raised, so
        /// the list is not narrowed to that text. Setting null leaves the search text as it was.
        /// FiltreOzeti is raised because the summary shows the customer's Kodu.
        /// </summary>
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged(nameof(SeciliMusteri));
                OnPropertyChanged(nameof(FiltreOzeti));
                if (value != null && !_isFilteringMusteri)
                {
                    _isFilteringMusteri = true;
                    MusteriArama = value.DisplayText;
                    OnPropertyChanged(nameof(MusteriArama));
                    _isFilteringMusteri = false;
                }
            }
        }

        /// <summary>
        /// The equality check skips re-filtering when the text is unchanged. Any other change
        /// rebuilds MusteriList from _allMusteriList through FiltreleMusteri.
        /// </summary>
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged(nameof(MusteriArama));
                FiltreleMusteri();
            }
        }

        /// <summary>
        /// Holds the full customer set from LoadMusteriList. MusteriList is the filtered subset
        /// shown to the user and is rebuilt from this field on each search change.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();

        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } =
            new ObservableCollection<MusteriDisplayItem>();

        // ── Sezon ────────────────────────────────────────
        public class SezonSecenegi
        {
            public int? Id { get; set; } // null = Tüm sezonlar
            public string Ad { get; set; }
            /// <summary>
            /// Returning Ad lets a control that falls back on ToString show the season code.
            /// </summary>
            public override string ToString() => Ad;
        }

        /// <summary>
        /// Index 0 is the "TÜM SEZONLAR" item with a null Id, put there by SezonlariYukle.
        /// FiltreleriTemizle depends on that position.
        /// </summary>
        public ObservableCollection<SezonSecenegi> SezonSecenekleri { get; } =
            new ObservableCollection<SezonSecenegi>();

        private SezonSecenegi _seciliSezonFiltre;
        /// <summary>
        /// When the selected item's Id is null, ListeleAsync adds no season condition and
        /// FiltreOzeti leaves the season out.
        /// </summary>
        public SezonSecenegi SeciliSezonFiltre
        {
            get => _seciliSezonFiltre;
            set
            {
                _seciliSezonFiltre = value;
                OnPropertyChanged(nameof(SeciliSezonFiltre));
                OnPropertyChanged(nameof(FiltreOzeti));
            }
        }

        /// <summary>
        /// The all-seasons item is cleared and re-added first, so it sits at index 0 even when
        /// there is no connection string or the query fails. Rows come from active, visible seasons
        /// ordered by KODU, with LOGICALREF as Id. An exception is swallowed. The list then keeps
        /// the all item plus the rows read before the failure, and SeciliSezonFiltre is left unset
        /// by this call.
        /// </summary>
        private void SezonlariYukle()
        {
            try
            {
                SezonSecenekleri.Clear();
                var tumu = new SezonSecenegi { Id = null, Ad = "TÜM SEZONLAR" };
                SezonSecenekleri.Add(tumu);

                string connStr = CurrentUserSession.ConnectionString;
                // With no connection string, only the all item exists and it is selected before
                // returning.
                if (string.IsNullOrWhiteSpace(connStr)) { SeciliSezonFiltre = tumu; return; }

                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    const string sql = "SELECT LOGICALREF, KODU FROM IXVONOR_SEZONLAR WHERE AKTIF = 1 AND GORUNSUN = 1 ORDER BY KODU";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            SezonSecenekleri.Add(new SezonSecenegi
                            {
                                Id = Convert.ToInt32(r["LOGICALREF"]),
                                Ad = r["KODU"]?.ToString()
                            });
                    }
                }
                // Talep: açılışta Sezon "TÜM SEZONLAR" ile başlasın.
                SeciliSezonFiltre = tumu;
            }
            catch (Exception)
            {
                // Hata durumunda sessizce devam et.
            }
        }

        // ── Durum ────────────────────────────────────────
        private bool _silinenleriGoster;
        /// <summary>
        /// While false, ListeleAsync adds ISNULL(h.SILINIDIMI,0) = 0 to the query. When true,
        /// deleted rows are loaded and listed, but the three totals still skip rows whose Silindi
        /// is set.
        /// </summary>
        public bool SilinenleriGoster
        {
            get => _silinenleriGoster;
            set
            {
                _silinenleriGoster = value;
                OnPropertyChanged(nameof(SilinenleriGoster));
                OnPropertyChanged(nameof(FiltreOzeti));
            }
        }

        // Kümülatif filtre özeti
        public string FiltreOzeti
        {
            // The pieces are added in a fixed order (time, customer, season, deleted) and joined
            // with " · ". With no filter the result is an empty string. Example: a range of 08:05
            // to 17:30 with deleted rows shown gives "Saat 08:05-17:30 · Silinenler dahil"; the
            // :00 format pads each part to two digits. Dates are not part of the summary.
            get
            {
                var parcalar = new List<string>();
                if (SaatFiltresiAktif)
                    parcalar.Add($"Saat {BaslangicSaat:00}:{BaslangicDakika:00}-{BitisSaat:00}:{BitisDakika:00}");
                if (SeciliMusteri != null)
                    parcalar.Add("Müşteri: " + SeciliMusteri.Kodu);
                // The all-seasons item has no Id, so it adds nothing here.
                if (SeciliSezonFiltre != null && SeciliSezonFiltre.Id.HasValue)
                    parcalar.Add("Sezon: " + SeciliSezonFiltre.Ad);
                if (SilinenleriGoster)
                    parcalar.Add("Silinenler dahil");
                return parcalar.Count > 0 ? string.Join(" · ", parcalar) : "";
            }
        }

        // ── Evrak Tipi Sekmeleri (B2: F4/F5/F7 sekmeli grid) ─
        private RaporSekmesi _seciliSekme;

        /// <summary>Sekme degistiginde (önceki tip, yeni tip) ile gonderilir.</summary>
        public event Action<int, int> SekmeDegisti;

        /// <summary>
        /// Assigning the same tab instance does nothing. A missing previous or new tab is reported
        /// as int.MinValue, so listeners can tell "no tab" apart from -1, which is TÜMÜ. The data
        /// is applied before SekmeDegisti fires, so handlers already see Hareketler filled for the
        /// new tab.
        /// </summary>
        public RaporSekmesi SeciliSekme
        {
            get => _seciliSekme;
            set
            {
                if (ReferenceEquals(_seciliSekme, value)) return;
                int onceki = _seciliSekme?.EvrakTipi ?? int.MinValue;
                _seciliSekme = value;
                OnPropertyChanged(nameof(SeciliSekme));
                OnPropertyChanged(nameof(AktifTema));
                SekmeVerisiniUygula();
                SekmeDegisti?.Invoke(onceki, value?.EvrakTipi ?? int.MinValue);
            }
        }

        /// <summary>Aktif sekmenin renk temasi (TÜMÜ -1 varsayilana duser).</summary>
        public RaporTemasi.Tema AktifTema =>
            SeciliSekme?.Tema ?? RaporTemasi.VarsayilanTema(-1);

        /// <summary>Sekme basligi renk secenekleri.</summary>
        public System.Collections.Generic.IList<RaporTemasi.Tema> Temalar => RaporTemasi.Temalar;

        /// <summary>
        /// All three totals are computed over Hareketler, which holds only the current tab's rows,
        /// and they skip rows marked Silindi. They have no setter and update on screen only through
        /// RaiseToplamlar.
        /// </summary>
        public double ToplamMiktar => Hareketler?
            .Where(h => !h.Silindi).Sum(h => h.Miktar) ?? 0;
        public double ToplamNet => Hareketler?
            .Where(h => !h.Silindi).Sum(h => h.NetAgirlik) ?? 0;
        public double ToplamBrut => Hareketler?
            .Where(h => !h.Silindi).Sum(h => h.BrutAgirlik) ?? 0;

        private int _toplamKayit;
        /// <summary>
        /// Counts every row in the current tab, deleted ones included, unlike the totals. Example:
        /// 10 rows of which 2 are deleted gives ToplamKayit 10, while the sums cover 8 rows.
        /// </summary>
        public int ToplamKayit
        {
            get => _toplamKayit;
            set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); }
        }

        /// <summary>
        /// Needed after Hareketler changes, because the totals are computed properties that raise
        /// no change on their own.
        /// </summary>
        private void RaiseToplamlar()
        {
            OnPropertyChanged(nameof(ToplamMiktar));
            OnPropertyChanged(nameof(ToplamNet));
            OnPropertyChanged(nameof(ToplamBrut));
        }

        // ── Evrak Tipi Sekmeleri (B2) ────────────────────
        public ObservableCollection<RaporSekmesi> Sekmeler { get; } =
            new ObservableCollection<RaporSekmesi>();

        /// <summary>Listelenen tum satirlar; secili sekmeye gore suzulup Hareketler'e yansir.</summary>
        private List<RaporSatiri> _tumSatirlar = new List<RaporSatiri>();

        /// <summary>
        /// Filled only by SekmeVerisiniUygula, from _tumSatirlar.
        /// </summary>
        public ObservableCollection<RaporSatiri> Hareketler { get; set; } =
            new ObservableCollection<RaporSatiri>();

        private bool _yukleniyor;
        /// <summary>
        /// Set true when ListeleAsync starts and false in its finally block. ListeleAsync returns
        /// at once while it is true, so the quick-range and list commands cannot start overlapping
        /// loads.
        /// </summary>
        public bool Yukleniyor
        {
            get => _yukleniyor;
            set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); }
        }

        // ── Komutlar ─────────────────────────────────────
        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand ExportExcelCommand { get; }

        // ── B3: Hızlı Tarih / Panel / Temizle / Kolon / Görünüm ───
        public ICommand ExportPdfCommand { get; }

        /// <summary>Bugün | Dün | Son 7 Gün | Bu Ay hızlı seçimleri.</summary>
        public ICommand HizliAralikCommand { get; }

        /// <summary>Filtrele paneli aç/kapa butonu.</summary>
        public ICommand GelismisAcKapaCommand { get; }

        /// <summary>Kolon seçici popup'ı.</summary>
        public ICommand KolonSeciciCommand { get; }

        /// <summary>Görünüm sıfırlama komutu.</summary>
        public ICommand GorunumSifirlaCommand { get; }

        /// <summary>Aktif sekmenin renk temasını seçer.</summary>
        public ICommand TemaSecCommand { get; }

        /// <summary>Ana pencereye seçilen aralığı PDF/Excel ile dışarı aktarması için istek.</summary>
        public event Action<string> DisaAktarIstendi;
        /// <summary>Kolon seçim popup'ının açılması için istek.</summary>
        public event Action KolonSeciciIstendi;
        /// <summary>Görünüm sıfırlama için istek.</summary>
        public event Action GorunumSifirlaIstendi;
        /// <summary>Liste yuklemesi basliyor.</summary>
        public event Action VeriYenilemeBasliyor;
        /// <summary>Liste yuklemesi tamamlandi.</summary>
        public event Action VeriYenilendi;

        /// <summary>Evrak tipi sekmelerini yuklenen satirlardan kurar; onceki secili tip varsa korunur.</summary>
        private void SekmeleriKur()
        {
            // The previous type is remembered, or -1 when there was no tab. The field is cleared
            // directly, not through the setter, so no data is applied and no event fires while
            // Sekmeler is rebuilt. The final assignment goes through the setter, which reports the
            // previous type as int.MinValue.
            var oncekiEvrakTipi = SeciliSekme?.EvrakTipi ?? -1;

            _seciliSekme = null; // event tetiklemeden temizle; asagida yeniden kurulur
            Sekmeler.Clear();
            // TÜMÜ comes first with the count of all rows, then one tab per distinct EvrakTipi in
            // ascending order. Example: rows of types 5, 5 and 7 give TÜMÜ(3), 5(2) and 7(1). The
            // label comes from EtiketBaslikHelper.Baslik, with the number as text as its second
            // argument.
            Sekmeler.Add(YeniSekme(-1, "TÜMÜ", _tumSatirlar.Count));
            foreach (var grup in _tumSatirlar.GroupBy(x => x.EvrakTipi).OrderBy(g => g.Key))
                Sekmeler.Add(YeniSekme(grup.Key, EtiketBaslikHelper.Baslik(grup.Key, grup.Key.ToString()), grup.Count()));

            // Keeps the user on the same type when it is still present, otherwise falls back to
            // TÜMÜ at index 0. Example: a user on type 7 who reloads into a result with only type
            // 5 lands on TÜMÜ.
            SeciliSekme = Sekmeler.FirstOrDefault(s => s.EvrakTipi == oncekiEvrakTipi) ?? Sekmeler[0];
        }

        /// <summary>Sekme olusturur; kayitli renk temasi varsa uygulanir.</summary>
        private static RaporSekmesi YeniSekme(int evrakTipi, string ad, int adet)
        {
            // The saved view for this type is read from RaporGorunumDeposu. When none is saved, a
            // null RenkTemasi is passed to RaporTemasi.Getir.
            var kayitli = RaporGorunumDeposu.Oku(evrakTipi);
            return new RaporSekmesi
            {
                EvrakTipi = evrakTipi,
                Ad = ad,
                Adet = adet,
                Tema = RaporTemasi.Getir(evrakTipi, kayitli?.RenkTemasi)
            };
        }

        /// <summary>Aktif sekmeyi _tumSatirlar'dan Hareketler'e yansitir; ToplamKayit ve
        /// toplamlar burada guncellenir. TÜMÜ (EvrakTipi == -1) tip filtresi uygulamaz.</summary>
        private void SekmeVerisiniUygula()
        {
            // Hareketler is cleared first. With no selected tab it stays empty, and ToplamKayit
            // becomes 0.
            Hareketler.Clear();
            if (SeciliSekme != null)
            {
                // -1 is the TÜMÜ tab and takes every row. Any other value keeps only rows of that
                // EvrakTipi.
                IEnumerable<RaporSatiri> hedef = SeciliSekme.EvrakTipi == -1
                    ? _tumSatirlar
                    : _tumSatirlar.Where(x => x.EvrakTipi == SeciliSekme.EvrakTipi);
                foreach (var s in hedef)
                    Hareketler.Add(s);
            }
            ToplamKayit = Hareketler.Count;
            RaiseToplamlar();
        }

        /// <summary>
        /// The export commands do not export anything here. They raise DisaAktarIstendi with "xlsx"
        /// or "pdf", and the column picker and view reset are likewise handed to the view through
        /// events.
        /// </summary>
        public RaporlarViewModel()
        {
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            ExportExcelCommand = new RelayCommand(() => DisaAktarIstendi?.Invoke("xlsx"));
            ExportPdfCommand = new RelayCommand(() => DisaAktarIstendi?.Invoke("pdf"));

            // The command parameter is passed straight through as the quick-range key.
            HizliAralikCommand = new RelayCommand<string>(HizliAralikUygula);
            GelismisAcKapaCommand = new RelayCommand(() => { GelismisAcik = !GelismisAcik; });
            KolonSeciciCommand = new RelayCommand(() => KolonSeciciIstendi?.Invoke());
            GorunumSifirlaCommand = new RelayCommand(() => GorunumSifirlaIstendi?.Invoke());
            TemaSecCommand = new RelayCommand<RaporTemasi.Tema>(TemaSec);
        }

        /// <summary>Aktif sekmeye temayı uygular, evrak tipine kaydeder.</summary>
        private void TemaSec(RaporTemasi.Tema tema)
        {
            // A null theme or a missing tab is ignored. AktifTema is raised by hand because it is
            // computed from SeciliSekme.Tema. The theme's Anahtar is saved under the tab's
            // EvrakTipi, and YeniSekme reads it back on the next rebuild.
            if (tema == null || SeciliSekme == null) return;
            SeciliSekme.Tema = tema;
            OnPropertyChanged(nameof(AktifTema));
            RaporGorunumDeposu.Yaz(SeciliSekme.EvrakTipi, null, tema.Anahtar);
        }

        /// <summary>
        /// Only the dates change; the hour and minute pickers are left alone, so an active time
        /// filter still applies. Example: "hafta" sets today minus 6 days to today, which is seven
        /// days inclusive. "ay" runs from the 1st of the current month to today.
        /// </summary>
        private void HizliAralikUygula(string anahtar)
        {
            var bugun = DateTime.Today;
            switch (anahtar)
            {
                case "bugun":
                    BaslangicTarihi = bugun; BitisTarihi = bugun;
                    break;
                case "dun":
                    BaslangicTarihi = bugun.AddDays(-1); BitisTarihi = bugun.AddDays(-1);
                    break;
                case "hafta":
                    BaslangicTarihi = bugun.AddDays(-6); BitisTarihi = bugun;
                    break;
                case "ay":
                    BaslangicTarihi = new DateTime(bugun.Year, bugun.Month, 1); BitisTarihi = bugun;
                    break;
                default:
                    // An unknown key leaves the dates untouched and does not reload.
                    return;
            }
            // The task is not awaited. ListeleAsync catches its own exceptions, and its Yukleniyor
            // check ignores the call when a load is already running.
            _ = ListeleAsync();
        }

        /// <summary>
        /// The firm number comes from the session, with 126 used when none is set, and is appended
        /// to the view name. Both lists are replaced only after every row is read, so a failure
        /// leaves the previous lists in place. The fresh list is not narrowed by the current search
        /// text.
        /// </summary>
        private void LoadMusteriList()
        {
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) return;

                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var liste = new List<MusteriDisplayItem>();

                using (SqlConnection conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    string sql = $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN";
                    using (SqlCommand cmd = new SqlCommand(sql, conn))
                    using (SqlDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            liste.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                                Kodu = r["KODU"]?.ToString(),
                                Unvan = r["UNVAN"]?.ToString()
                            });
                    }
                }

                _allMusteriList = liste;
                MusteriList.Clear();
                foreach (var m in liste) MusteriList.Add(m);
            }
            catch (Exception)
            {
                // Hata durumunda sessizce devam et.
            }
        }

        /// <summary>
        /// The search text is trimmed and lower-cased, and Kodu and Unvan are lower-cased too, so
        /// the match is a case-insensitive substring test. A null field counts as empty. Example:
        /// "abc" matches Kodu "ABC01" or an Unvan containing "Abc". Empty or whitespace text shows
        /// the whole list.
        /// </summary>
        private void FiltreleMusteri()
        {
            if (_isFilteringMusteri || _allMusteriList == null) return;
            var arama = MusteriArama?.Trim().ToLower();
            var filtreli = string.IsNullOrWhiteSpace(arama)
                ? _allMusteriList
                : _allMusteriList.Where(m =>
                    (m.Kodu ?? "").ToLower().Contains(arama) ||
                    (m.Unvan ?? "").ToLower().Contains(arama));

            MusteriList.Clear();
            foreach (var m in filtreli) MusteriList.Add(m);
        }

        /// <summary>
        /// With the flag raised, setting SeciliMusteri to null and the text to "" triggers no
        /// filtering along the way. After the flag is lowered, one FiltreleMusteri call restores
        /// the full list.
        /// </summary>
        private void MusteriTemizle()
        {
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            MusteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        /// <summary>
        /// Restores the same defaults as the field initializers but does not reload; the user lists
        /// again afterwards. SaatFiltresiAktif is raised here because the hour and minute setters
        /// do not raise it.
        /// </summary>
        private void FiltreleriTemizle()
        {
            BaslangicTarihi = DateTime.Today;
            BitisTarihi = DateTime.Today;
            BaslangicSaat = 0; BaslangicDakika = 0;
            BitisSaat = 23; BitisDakika = 59;
            SilinenleriGoster = false;
            // Talep: Sezon filtresi temizlenince "TÜM SEZONLAR"a dönsün.
            SeciliSezonFiltre = SezonSecenekleri.Count > 0 ? SezonSecenekleri[0] : null;
            MusteriTemizle();
            OnPropertyChanged(nameof(SaatFiltresiAktif));
            OnPropertyChanged(nameof(FiltreOzeti));
        }

        /// <summary>
        /// Customers and seasons load synchronously before the first listing. SezonlariYukle
        /// selects the all-seasons item, so the automatic listing runs without a season condition.
        /// </summary>
        public override async System.Threading.Tasks.Task LoadAsync()
        {
            LoadMusteriList();
            SezonlariYukle();
            // Sayfa açılınca varsayılan aralıkla otomatik listele.
            await ListeleAsync();
        }

        private async System.Threading.Tasks.Task ListeleAsync()
        {
            if (Yukleniyor) return;
            Yukleniyor = true;
            // The start event fires before the query. VeriYenilendi fires only after a successful
            // load.
            VeriYenilemeBasliyor?.Invoke();
            StatusMessage = "Hareketler yükleniyor...";

            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // Example: a start date with hour 8 and minute 30 gives 08:30:00 on that day.
                DateTime bas = BaslangicTarihi.Date.Add(new TimeSpan(BaslangicSaat, BaslangicDakika, 0));
                // The end is built at second 59 of the chosen minute; with the next line it
                // reaches 23:59:59.997 by default, so the whole last day is included.
                DateTime bit = BitisTarihi.Date.Add(new TimeSpan(BitisSaat, BitisDakika, 59));
                // The 997 ms pads the end to the last instant of the chosen minute.
                // SqlDbType.DateTime stores time in 1/300 s steps, and .997 is the last step
                // within the same second, so the value sent does not round up.
                DateTime bitAraligi = bit.AddMilliseconds(997);
                // Swapping lets an inverted range still return rows. Example: start today 18:00
                // and end today 09:00 give an end of 09:00:59.997, which is earlier than the
                // start, so the query runs from 09:00:59.997 to 18:00:00.
                if (bitAraligi < bas) { var t = bas; bas = bitAraligi; bitAraligi = t; }

                // Filter values are copied into locals before Task.Run, so the background code
                // does not read view-model properties.
                int? musteriId = SeciliMusteri?.LogicalRef;
                int? sezonId = SeciliSezonFiltre?.Id;
                bool silenleriGoster = SilinenleriGoster;

                // The query runs on the thread pool. The await has no ConfigureAwait(false), so
                // the code after it resumes on the captured context, where SekmeleriKur changes
                // the bound collections.
                var rows = await System.Threading.Tasks.Task.Run(() =>
                {
                    var list = new List<RaporSatiri>();
                    // The view names carry the firm number. The producer name depends on the sign
                    // of URETICIID: a positive value joins LG_{firmaNo}_CLCARD by that reference,
                    // a negative one joins IXVONOR_URETICILER by its negation (for example -12
                    // joins LOGICALREF 12), and COALESCE takes whichever matched. The date bounds
                    // are inclusive at both ends.
                    string sql = $@"
                        SELECT h.LOGICALREF AS HAREKETID, h.ETIKETNUMARASI, h.BAGLIETIKETNUMARASI, h.TARIH, h.KAYITZAMANI, h.GUNCELLEMEZAMANI,
                               h.EVRAKTIPI, h.GIRISCIKISTIPI, h.NORMALIADE,
                               m.KODU AS M_KODU, m.UNVAN AS M_UNVAN,
                               s.STOKKODU AS S_STOKKODU, s.STOKADI AS S_STOKADI,
                               h.MIKTAR, h.BIRIMKODU,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.ORJNET, h.ORJBRUT, h.PALETAGIRLIK, h.TRANSPALETAGIRLIK,
                               sel.AGIRLIK AS SELEAGIRLIK, h.SELESAYISI,
                               h.DEPONO, dep.DEPOADI AS DEPOADI, h.ADRESKODU, bol.KODU AS BOLGE,
                               kal.KODU AS KALITE, ces.KODU AS CESIT, ren.KODU AS RENK, COALESCE(urc.DEFINITION_, ure.ADI) AS URETICI, par.PARTIKODU AS PARTI,
                               mak.KODU AS MAKINE, pla.KODU AS PLAKA, ggn.KODU AS GGNLOTNO, h.VARDIYAKODU,
                               sm.FISNO AS SIPARISNO, h.ISEMRINO, h.BELGENO, h.FISNO, h.LOGOFISNO, h.LOJISTIKFIRMAKODU,
                               h.SEZON, h.FIRMANO, h.DONEMNO,
                               h.KULLANICIKODU, ke.ADISOYADI AS KAYITEDEN, gk.ADISOYADI AS GUNCELLEYEN,
                               h.ENTEGRASYONID, h.KIOSKID, h.AKTARIMID,
                               h.MANUELKAYIT, h.SATILDI, h.AKTARILDI, h.KILITLI, h.ACIKLAMA,
                               ISNULL(h.SILINIDIMI,0) AS SILINIDIMI
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} dep ON h.DEPOID = dep.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER bol ON h.BOLGEID = bol.LOGICALREF
                        LEFT JOIN IXVONOR_KALITEKODLARI kal ON h.KALITEID = kal.LOGICALREF
                        LEFT JOIN IXVONOR_CESITLER ces ON h.CESITID = ces.LOGICALREF
                        LEFT JOIN IXVONOR_RENKLER ren ON h.RENKID = ren.LOGICALREF
                        LEFT JOIN LG_{firmaNo}_CLCARD urc ON h.URETICIID > 0 AND urc.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER ure ON h.URETICIID < 0 AND ure.LOGICALREF = -h.URETICIID
                        LEFT JOIN IXVONOR_PARTILER par ON h.PARTIID = par.LOGICALREF
                        LEFT JOIN IXVONOR_MAKINELER mak ON h.MAKINEID = mak.LOGICALREF
                        LEFT JOIN IXVONOR_PLAKALAR pla ON h.PLAKAID = pla.LOGICALREF
                        LEFT JOIN IXVONOR_GGNLOTNOLAR ggn ON h.GGNLOTNOID = ggn.LOGICALREF
                        LEFT JOIN IXVONOR_SELELER sel ON h.SELEID = sel.LOGICALREF
                        LEFT JOIN IXVONOR_SIPARISMASTER sm ON h.SIPARISMASTERID = sm.LOGICALREF
                        LEFT JOIN IXVONOR_KULLANICILAR ke ON h.KAYITEDENKULLANICI = ke.LOGICALREF
                        LEFT JOIN IXVONOR_KULLANICILAR gk ON h.GUNCELLEYENKULLANICI = gk.LOGICALREF
                        WHERE h.TARIH >= @Bas AND h.TARIH <= @Bit";

                    // Conditions are appended before ORDER BY, which has to come last. Each
                    // parameter is added below only when its condition was added, so the names
                    // match.
                    if (!silenleriGoster) sql += " AND ISNULL(h.SILINIDIMI,0) = 0";
                    if (musteriId.HasValue) sql += " AND h.MUSTERIID = @MusteriId";
                    if (sezonId.HasValue) sql += " AND h.SEZONID = @SezonId";
                    sql += " ORDER BY h.ETIKETNUMARASI DESC";

                    using (SqlConnection conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (SqlCommand cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.Add("@Bas", SqlDbType.DateTime).Value = bas;
                            cmd.Parameters.Add("@Bit", SqlDbType.DateTime).Value = bitAraligi;
                            // AddWithValue infers the SQL type from the boxed int.
                            if (musteriId.HasValue) cmd.Parameters.AddWithValue("@MusteriId", musteriId.Value);
                            if (sezonId.HasValue) cmd.Parameters.AddWithValue("@SezonId", sezonId.Value);
                            using (SqlDataReader reader = cmd.ExecuteReader())
                            {
                                // These local helpers read by column name and map DBNull to 0,
                                // false or null. S calls ToString, so a NULL text column becomes
                                // an empty string through DBNull.ToString rather than null.
                                double Db(string c) => reader[c] != DBNull.Value ? Convert.ToDouble(reader[c]) : 0;
                                int D(string c) => reader[c] != DBNull.Value ? Convert.ToInt32(reader[c]) : 0;
                                DateTime? Dt(string c) => reader[c] != DBNull.Value ? Convert.ToDateTime(reader[c]) : null;
                                bool B(string c) => reader[c] != DBNull.Value && Convert.ToBoolean(reader[c]);
                                string S(string c) => reader[c]?.ToString();

                                while (reader.Read())
                                {
                                    // A NULL EVRAKTIPI becomes 100, and SekmeleriKur then groups
                                    // those rows into their own tab.
                                    int evrakTipi = reader["EVRAKTIPI"] != DBNull.Value ? Convert.ToInt32(reader["EVRAKTIPI"]) : 100;
                                    // Some columns are read inline instead of through the helpers.
                                    // ETIKETNUMARASI and BAGLIETIKETNUMARASI are read as Int64.
                                    // BAGLIETIKETNUMARASI and AKTARIMID stay null when NULL, and
                                    // TARIH and KAYITZAMANI fall back to DateTime.MinValue.
                                    list.Add(new RaporSatiri
                                    {
                                        HareketId = D("HAREKETID"),
                                        EtiketNumarasi = reader["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(reader["ETIKETNUMARASI"]) : 0,
                                        BagliEtiketNumarasi = reader["BAGLIETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(reader["BAGLIETIKETNUMARASI"]) : null,
                                        Tarih = reader["TARIH"] != DBNull.Value ? Convert.ToDateTime(reader["TARIH"]) : DateTime.MinValue,
                                        KayitZamani = reader["KAYITZAMANI"] != DBNull.Value ? Convert.ToDateTime(reader["KAYITZAMANI"]) : DateTime.MinValue,
                                        GuncellemeZamani = Dt("GUNCELLEMEZAMANI"),
                                        EvrakTipi = evrakTipi,
                                        EvrakTipiAdi = EtiketBaslikHelper.Baslik(evrakTipi, evrakTipi.ToString()),
                                        GirisCikisTipi = S("GIRISCIKISTIPI"),
                                        NormalIade = D("NORMALIADE"),
                                        MusteriKodu = S("M_KODU"),
                                        MusteriUnvan = S("M_UNVAN"),
                                        StokKodu = S("S_STOKKODU"),
                                        StokAdi = S("S_STOKADI"),
                                        Miktar = Db("MIKTAR"),
                                        BirimKodu = S("BIRIMKODU"),
                                        NetAgirlik = Db("NETAGIRLIK"),
                                        BrutAgirlik = Db("BRUTAGIRLIK"),
                                        Dara = Db("DARA"),
                                        OrjNet = Db("ORJNET"),
                                        OrjBrut = Db("ORJBRUT"),
                                        PaletAgirlik = Db("PALETAGIRLIK"),
                                        TransPaletAgirlik = Db("TRANSPALETAGIRLIK"),
                                        SeleAgirlik = Db("SELEAGIRLIK"),
                                        SeleSayisi = D("SELESAYISI"),
                                        DepoNo = D("DEPONO"),
                                        DepoAdi = S("DEPOADI"),
                                        AdresKodu = S("ADRESKODU"),
                                        Bolge = S("BOLGE"),
                                        Kalite = S("KALITE"),
                                        Cesit = S("CESIT"),
                                        Renk = S("RENK"),
                                        Uretici = S("URETICI"),
                                        Parti = S("PARTI"),
                                        Makine = S("MAKINE"),
                                        Plaka = S("PLAKA"),
                                        GgnLotNo = S("GGNLOTNO"),
                                        Vardiya = S("VARDIYAKODU"),
                                        SiparisNo = S("SIPARISNO"),
                                        IsEmriNo = S("ISEMRINO"),
                                        BelgeNo = S("BELGENO"),
                                        FisNo = S("FISNO"),
                                        LogoFisNo = S("LOGOFISNO"),
                                        LojistikFirma = S("LOJISTIKFIRMAKODU"),
                                        Sezon = S("SEZON"),
                                        FirmaNo = D("FIRMANO"),
                                        DonemNo = S("DONEMNO"),
                                        Kullanici = S("KULLANICIKODU"),
                                        KayitEden = S("KAYITEDEN"),
                                        Guncelleyen = S("GUNCELLEYEN"),
                                        EntegrasyonId = D("ENTEGRASYONID"),
                                        KioskId = D("KIOSKID"),
                                        AktarimId = reader["AKTARIMID"] != DBNull.Value ? Convert.ToInt32(reader["AKTARIMID"]) : null,
                                        ManuelKayit = B("MANUELKAYIT"),
                                        Satildi = B("SATILDI"),
                                        Aktarildi = B("AKTARILDI"),
                                        Kilitli = B("KILITLI"),
                                        Aciklama = S("ACIKLAMA"),
                                        Silindi = reader["SILINIDIMI"] != DBNull.Value && Convert.ToBoolean(reader["SILINIDIMI"]),
                                    });
                                }
                            }
                        }
                    }
                    return list;
                });

                // B2: Evrak tipi sekmeleri satirlardan kurulur.
                _tumSatirlar = rows;
                // _tumSatirlar is replaced before SekmeleriKur, which reads it and applies the
                // reselected tab to Hareketler.
                SekmeleriKur();
                // One is subtracted to leave out the TÜMÜ tab. Example: three tabs give "2 evrak
                // tipi".
                StatusMessage = $"{rows.Count} hareket · {Sekmeler.Count - 1} evrak tipi listelendi.";

                VeriYenilendi?.Invoke();
            }
            catch (Exception ex)
            {
                // On error only the message changes; _tumSatirlar, the tabs and Hareketler keep
                // the previous results.
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                // The flag is cleared even after an error. The summary properties are re-raised
                // because hour and minute changes made before this listing did not raise them.
                Yukleniyor = false;
                OnPropertyChanged(nameof(SaatFiltresiAktif));
                OnPropertyChanged(nameof(FiltreOzeti));
            }
        }
    }
}
