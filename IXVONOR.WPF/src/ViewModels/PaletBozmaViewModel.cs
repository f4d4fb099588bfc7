/*
 * Lets the user pick an incoming label that is not sold, deleted or locked, from a list filtered
 * by date and text, then choose a target unit and an amount to split it into new records.
 * Selecting a label loads its stock's units with conversion factors. Every change to the label,
 * unit or amount reruns HesaplaCanli, which converts the label quantity into the target unit and
 * splits net, gross and tare weights in proportion. BozVeYazdir re-reads the source row,
 * soft-deletes it and adds one record for the taken amount, plus a second for the remainder when
 * anything is left. All of these are saved by a single SaveChanges call, after which it logs the
 * action, reloads the list and opens one print preview per new label.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using IXVONOR.Core.Entities;
using IXVONOR.Core.Enums;
using IXVONOR.Data.Context;
using IXVONOR.Services.Auth;
using IXVONOR.WPF.Helpers;
using IXVONOR.WPF.Services;
using IXVONOR.WPF.Views;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Bozulabilir etiketleri listeler ve seçileni hedef birimde bozar.
    /// Seçilen etiket SİLİNİR; yeni etiketler oluşturulur ve basılır:
    ///   - ALINAN (satılan miktar)  -> hedef birimde kayıt
    ///   - KALAN (stoktaki miktar)  -> yalnızca kısmi bozmada, hedef birimde kayıt
    /// Birim dönüşümü stok birimlerinin PAY/PAYDA değerleriyle yapılır.
    /// </summary>
    public class PaletBozmaViewModel : BaseViewModel
    {
        /// <summary>Hareket evrak tipi: 19 = Palet Bozma.</summary>
        private const int PaletBozmaTipi = (int)NorveliaVeLogoEvrakTipi.PaletBozma;

        #region Filtreler

        /// <summary>
        /// The default range runs from one month before today up to today. FiltreleriTemizle
        /// restores the same values.
        /// </summary>
        private DateTime _tarihBaslangic = DateTime.Today.AddMonths(-1);
        public DateTime TarihBaslangic
        {
            get => _tarihBaslangic;
            set { _tarihBaslangic = value; OnPropertyChanged(); }
        }

        private DateTime _tarihBitis = DateTime.Today;
        public DateTime TarihBitis
        {
            get => _tarihBitis;
            set { _tarihBitis = value; OnPropertyChanged(); }
        }

        private string _stokArama;
        public string StokArama
        {
            get => _stokArama;
            set { _stokArama = value; OnPropertyChanged(); }
        }

        #endregion

        #region Sol panel — bozulacak etiket

        /// <summary>
        /// Filled only by ListeleAsync, which clears the collection and refills it on every load.
        /// </summary>
        public ObservableCollection<BozulabilirEtiket> Etiketler { get; set; } = new ObservableCollection<BozulabilirEtiket>();

        private BozulabilirEtiket _seciliEtiket;
        /// <summary>
        /// The setter always runs EtiketSecildi, even when the value is null. Assigning null is how
        /// ListeleAsync resets the whole right-hand panel after a reload.
        /// </summary>
        public BozulabilirEtiket SeciliEtiket
        {
            get => _seciliEtiket;
            set
            {
                _seciliEtiket = value;
                OnPropertyChanged();
                EtiketSecildi();
            }
        }

        /// <summary>Hedef birim listesi (seçilen etiketin stoğunun birimleriyle dolar).</summary>
        public ObservableCollection<BirimSecim> Birimler { get; set; } = new ObservableCollection<BirimSecim>();

        private BirimSecim _seciliHedefBirim;
        public BirimSecim SeciliHedefBirim
        {
            get => _seciliHedefBirim;
            // Changing the target unit recalculates the converted total, the remainder and the
            // split weights straight away.
            set { _seciliHedefBirim = value; OnPropertyChanged(); HesaplaCanli(); }
        }

        /// <summary>Alınacak (satılan) miktar, hedef birimde.</summary>
        private double _alinanMiktar;
        /// <summary>
        /// This value is expressed in the target unit, not in the label's own unit. Negative values
        /// are treated as zero by HesaplaCanli but rejected by BozVeYazdir.
        /// </summary>
        public double AlinanMiktar
        {
            get => _alinanMiktar;
            set { _alinanMiktar = value; OnPropertyChanged(); HesaplaCanli(); }
        }

        /// <summary>
        /// This is the label quantity converted into the selected target unit and rounded to 4
        /// decimals. It is the upper bound for AlinanMiktar.
        /// </summary>
        private double _toplamHedef;
        public double ToplamHedef
        {
            get => _toplamHedef;
            set { _toplamHedef = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Equals ToplamHedef minus the taken amount, rounded to 4 decimals. A value of 1e-6 or
        /// less is treated as a full transfer, so no remainder label is created.
        /// </summary>
        private double _kalanMiktar;
        public double KalanMiktar
        {
            get => _kalanMiktar;
            set { _kalanMiktar = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// These are weight shares of the source label. The Kalan values are computed as the
        /// original weight minus the rounded Alinan value, so the two parts always add back to the
        /// original weight.
        /// </summary>
        private double _alinanNet, _alinanBrut, _kalanNet, _kalanBrut, _alinanDara, _kalanDara;
        public double AlinanNet { get => _alinanNet; set { _alinanNet = value; OnPropertyChanged(); } }
        public double AlinanBrut { get => _alinanBrut; set { _alinanBrut = value; OnPropertyChanged(); } }
        public double KalanNet { get => _kalanNet; set { _kalanNet = value; OnPropertyChanged(); } }
        public double KalanBrut { get => _kalanBrut; set { _kalanBrut = value; OnPropertyChanged(); } }
        public double AlinanDara { get => _alinanDara; set { _alinanDara = value; OnPropertyChanged(); } }
        public double KalanDara { get => _kalanDara; set { _kalanDara = value; OnPropertyChanged(); } }

        /// <summary>Geçerli: pozitif ve tamamı → 0 < Alınan ≤ Toplam (tolerans dahil).</summary>
        public bool Gecerli =>
            SeciliEtiket != null && SeciliHedefBirim != null && AlinanMiktar > 0 && AlinanMiktar <= ToplamHedef + 0.000001;

        #endregion

        #region Orta panel — opsiyonel müşteri (tek seçimli, KODU/ÜNVAN arama)

        /// <summary>
        /// This is a re-entrancy guard. While it is set, programmatic writes to MusteriArama do not
        /// re-filter the customer list.
        /// </summary>
        private bool _isFilteringMusteri;
        private MusteriDisplayItem _seciliMusteri;
        public MusteriDisplayItem SeciliMusteri
        {
            get => _seciliMusteri;
            set
            {
                _seciliMusteri = value;
                OnPropertyChanged();
                // Copying the chosen customer's display text into the search box would normally
                // narrow the list to that single entry. The guard suppresses that filtering, so
                // the full current list stays visible.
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
        /// Holds the unfiltered master copy of customers loaded from the database. MusteriList is
        /// always rebuilt from this list and never queried again.
        /// </summary>
        private List<MusteriDisplayItem> _allMusteriList = new List<MusteriDisplayItem>();

        public ObservableCollection<MusteriDisplayItem> MusteriList { get; set; } = new ObservableCollection<MusteriDisplayItem>();

        private string _musteriArama;
        public string MusteriArama
        {
            get => _musteriArama;
            set
            {
                // Returning early on an unchanged value avoids rebuilding the list when the
                // binding writes back the same text.
                if (_musteriArama == value) return;
                _musteriArama = value;
                OnPropertyChanged();
                FiltreleMusteri();
            }
        }

        #endregion

        #region Durum / komutlar

        private string _statusMessage = "Hazır";
        public string StatusMessage
        {
            get => _statusMessage;
            set { _statusMessage = value; OnPropertyChanged(); }
        }

        private bool _yukleniyor;
        public bool Yukleniyor
        {
            get => _yukleniyor;
            set { _yukleniyor = value; OnPropertyChanged(); }
        }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand MusteriTemizleCommand { get; }
        public ICommand BozVeYazdirCommand { get; }

        #endregion

        /// <summary>
        /// Only Listele runs asynchronously. BozVeYazdir is async void, so its errors must be
        /// handled inside the method itself.
        /// </summary>
        public PaletBozmaViewModel()
        {
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            MusteriTemizleCommand = new RelayCommand(MusteriTemizle);
            BozVeYazdirCommand = new RelayCommand(BozVeYazdir);
        }

        /// <summary>
        /// Customers are loaded synchronously first. The label list is then fetched on a background
        /// thread.
        /// </summary>
        public override async Task LoadAsync()
        {
            LoadMusteriList();
            await ListeleAsync();
        }

        /// <summary>
        /// This only resets the filter values. The list is not reloaded until Listele is run again.
        /// </summary>
        private void FiltreleriTemizle()
        {
            TarihBaslangic = DateTime.Today.AddMonths(-1);
            TarihBitis = DateTime.Today;
            StokArama = "";
        }

        private void MusteriTemizle()
        {
            // The guard is raised so that clearing the selection and the search text does not
            // trigger filtering at each step. FiltreleMusteri is then called once, with an empty
            // search, which restores the full list.
            _isFilteringMusteri = true;
            SeciliMusteri = null;
            MusteriArama = "";
            OnPropertyChanged(nameof(SeciliMusteri));
            OnPropertyChanged(nameof(MusteriArama));
            _isFilteringMusteri = false;
            FiltreleMusteri();
        }

        /// <summary>Seçili firmanın müşteri listesini KODU/ÜNVAN araması için doldurur.</summary>
        private void LoadMusteriList()
        {
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                // With no connection string the method returns and leaves the previous lists
                // untouched. Any query error is swallowed in the same way.
                if (string.IsNullOrWhiteSpace(connStr)) return;
                // When no firm is selected, 126 is used as the firm number. The number becomes
                // part of the view name.
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var list = new List<MusteriDisplayItem>();
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    using (var cmd = new SqlCommand(
                        $"SELECT LOGICALREF, KODU, UNVAN FROM VIEW_IXVONOR_MUSTERILER_{firmaNo} ORDER BY UNVAN", conn))
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            list.Add(new MusteriDisplayItem
                            {
                                LogicalRef = Convert.ToInt32(r["LOGICALREF"]),
                                Kodu = r["KODU"]?.ToString(),
                                Unvan = r["UNVAN"]?.ToString()
                            });
                }

                // The master list and the visible list are replaced together, so filtering starts
                // again from the new data.
                _allMusteriList = list;
                MusteriList.Clear();
                foreach (var item in list) MusteriList.Add(item);
            }
            catch (Exception)
            {
            }
        }

        private void FiltreleMusteri()
        {
            // Skipped while the guard is set. This also covers the nested call triggered by the
            // MusteriArama setter during SeciliMusteri or MusteriTemizle.
            if (_isFilteringMusteri || _allMusteriList == null) return;
            var arama = MusteriArama?.Trim().ToLower();

            // Matching is a case-insensitive substring test against code or title. A null code or
            // title counts as an empty string. A blank search returns every customer. For example,
            // "ab" matches the code "XAB1" and the title "Abc".
            var eslesmeler = !string.IsNullOrWhiteSpace(arama)
                ? _allMusteriList.Where(m =>
                    (m.Kodu ?? "").ToLower().Contains(arama) || (m.Unvan ?? "").ToLower().Contains(arama))
                : _allMusteriList;

            MusteriList.Clear();
            foreach (var item in eslesmeler) MusteriList.Add(item);
        }

        #region Listele

        private async Task ListeleAsync()
        {
            // The busy flag blocks overlapping loads. A second Listele press while a query is
            // still running returns at once.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Etiketler yükleniyor...";
            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                var bas = TarihBaslangic.Date;
                // The end bound is the selected day plus one day minus one tick, so BETWEEN
                // includes the whole last day.
                var bit = TarihBitis.Date.AddDays(1).AddTicks(-1);
                var stok = (StokArama ?? "").Trim();

                // The query and reader loop run on a thread-pool thread. Only the finished list is
                // copied into Etiketler after the await resumes.
                var liste = await Task.Run(() =>
                {
                    var sonuc = new List<BozulabilirEtiket>();
                    string sql = $@"
                        SELECT h.LOGICALREF, h.ETIKETNUMARASI, h.TARIH, h.STOKID, h.MIKTAR, h.BIRIMKODU,
                               h.NETAGIRLIK, h.BRUTAGIRLIK, h.DARA, h.EVRAKTIPIADI, h.SEZON,
                               s.STOKKODU, s.STOKADI, p.PARTIKODU AS PARTI, b.KODU AS BOLGE,
                               k.KODU AS KALITE, c.KODU AS CESIT, COALESCE(uc.DEFINITION_, u.ADI) AS URETICI, g.KODU AS GGNLOT,
                               d.DEPOADI, h.MUSTERIID, m.KODU AS MUSTERIKODU, m.UNVAN AS MUSTERIUNVAN
                        FROM IXVONOR_HAREKETLER h
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON h.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_MUSTERILER_{firmaNo} m ON h.MUSTERIID = m.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} d ON h.DEPOID = d.LOGICALREF
                        LEFT JOIN IXVONOR_PARTILER p ON h.PARTIID = p.LOGICALREF
                        LEFT JOIN IXVONOR_BOLGELER b ON h.BOLGEID = b.LOGICALREF
                        LEFT JOIN IXVONOR_KALITEKODLARI k ON h.KALITEID = k.LOGICALREF
                        LEFT JOIN IXVONOR_CESITLER c ON h.CESITID = c.LOGICALREF
                        LEFT JOIN LG_{firmaNo}_CLCARD uc ON h.URETICIID > 0 AND uc.LOGICALREF = h.URETICIID
                        LEFT JOIN IXVONOR_URETICILER u ON h.URETICIID < 0 AND u.LOGICALREF = -h.URETICIID
                        LEFT JOIN IXVONOR_GGNLOTNOLAR g ON h.GGNLOTNOID = g.LOGICALREF
                        WHERE h.GIRISCIKISTIPI = 'G' AND h.EVRAKTIPI NOT IN (12, 13)
                          AND ISNULL(h.SATILDI,0) = 0 AND ISNULL(h.SILINIDIMI,0) = 0 AND ISNULL(h.KILITLI,0) = 0
                          AND h.TARIH BETWEEN @bas AND @bit";
                    // A single search text is matched against stock code, stock name and the label
                    // number cast to text, with wildcards on both sides.
                    if (!string.IsNullOrWhiteSpace(stok))
                        sql += " AND (s.STOKKODU LIKE @stok OR s.STOKADI LIKE @stok OR CAST(h.ETIKETNUMARASI AS VARCHAR(20)) LIKE @stok)";
                    sql += " ORDER BY h.ETIKETNUMARASI DESC";

                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();
                        using (var cmd = new SqlCommand(sql, conn))
                        {
                            cmd.Parameters.AddWithValue("@bas", bas);
                            // The end bound is sent as DateTime2 so that the last-tick value stays
                            // exact. An SQL datetime value would round it up to the next midnight.
                            cmd.Parameters.Add("@bit", System.Data.SqlDbType.DateTime2).Value = bit;
                            if (!string.IsNullOrWhiteSpace(stok))
                                cmd.Parameters.AddWithValue("@stok", "%" + stok + "%");
                            using (var r = cmd.ExecuteReader())
                                while (r.Read())
                                    sonuc.Add(new BozulabilirEtiket
                                    {
                                        HareketId = Convert.ToInt32(r["LOGICALREF"]),
                                        EtiketNumarasi = r["ETIKETNUMARASI"] != DBNull.Value ? Convert.ToInt64(r["ETIKETNUMARASI"]) : 0,
                                        Tarih = r["TARIH"] != DBNull.Value ? Convert.ToDateTime(r["TARIH"]) : null,
                                        StokId = Convert.ToInt32(r["STOKID"] ?? 0),
                                        Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                        Birim = r["BIRIMKODU"]?.ToString(),
                                        NetAgirlik = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                        BrutAgirlik = r["BRUTAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["BRUTAGIRLIK"]) : 0,
                                        Dara = r["DARA"] != DBNull.Value ? Convert.ToDouble(r["DARA"]) : 0,
                                        EvrakTipiAdi = r["EVRAKTIPIADI"]?.ToString(),
                                        Sezon = r["SEZON"]?.ToString(),
                                        StokKodu = r["STOKKODU"]?.ToString(),
                                        StokAdi = r["STOKADI"]?.ToString(),
                                        Parti = r["PARTI"]?.ToString(),
                                        Bolge = r["BOLGE"]?.ToString(),
                                        Kalite = r["KALITE"]?.ToString(),
                                        Cesit = r["CESIT"]?.ToString(),
                                        Uretici = r["URETICI"]?.ToString(),
                                        GgnLot = r["GGNLOT"]?.ToString(),
                                        Depo = r["DEPOADI"]?.ToString(),
                                        MusteriId = r["MUSTERIID"] != DBNull.Value ? Convert.ToInt32(r["MUSTERIID"]) : null,
                                        MusteriKodu = r["MUSTERIKODU"]?.ToString(),
                                        MusteriUnvan = r["MUSTERIUNVAN"]?.ToString()
                                    });
                        }
                    }
                    return sonuc;
                });

                // The list is rebuilt rather than merged, so labels that were split or deleted
                // disappear.
                Etiketler.Clear();
                foreach (var e in liste) Etiketler.Add(e);
                // Clearing the selection here resets the unit list, the amount and all computed
                // values through EtiketSecildi.
                SeciliEtiket = null;
                StatusMessage = $"{liste.Count} bozulabilir etiket listelendi.";
            }
            catch (Exception ex)
            {
                StatusMessage = "Hata: " + ex.Message;
            }
            finally
            {
                Yukleniyor = false;
            }
        }

        #endregion

        #region Birim / miktar hesabı (PAY/PAYDA dönüşüm mantığı)

        /// <summary>
        /// Runs on every label selection. It resets the target unit and the amount first, so stale
        /// values from the previous label never reach HesaplaCanli.
        /// </summary>
        private void EtiketSecildi()
        {
            // Setting SeciliHedefBirim to null runs HesaplaCanli, which zeroes the totals before
            // the new units are loaded.
            Birimler.Clear();
            SeciliHedefBirim = null;
            AlinanMiktar = 0;

            if (SeciliEtiket == null)
            {
                HesaplaCanli();
                return;
            }

            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                using (var conn = new SqlConnection(connStr))
                {
                    conn.Open();
                    // Stokta tanımlı tüm birim alternatifleri (PAY/PAYDA)
                    using (var cmd = new SqlCommand(
                        $@"SELECT LOGICALREF, BIRIMKODU, PAY, PAYDA, SIRANO
                           FROM VIEW_IXVONOR_STOKBIRIMLERI_{firmaNo} WHERE STOKID = @s ORDER BY SIRANO ASC", conn))
                    {
                        cmd.Parameters.AddWithValue("@s", SeciliEtiket.StokId);
                        using (var r = cmd.ExecuteReader())
                            while (r.Read())
                            {
                                var ad = r["BIRIMKODU"]?.ToString();
                                // Rows with a blank unit code are skipped. If several rows share a
                                // code, compared case-insensitively, the one with the lowest
                                // SIRANO is kept.
                                if (string.IsNullOrWhiteSpace(ad)) continue;
                                if (Birimler.Any(b => string.Equals(b.Ad, ad, StringComparison.OrdinalIgnoreCase))) continue;
                                double pay = r["PAY"] != DBNull.Value ? Convert.ToDouble(r["PAY"]) : 0;
                                double payda = r["PAYDA"] != DBNull.Value ? Convert.ToDouble(r["PAYDA"]) : 0;
                                // The factor is PAYDA divided by PAY. For example, PAY 1 and PAYDA
                                // 40 give 40. If either value is missing, zero or negative, the
                                // factor falls back to 1.
                                double faktor = (pay > 0 && payda > 0) ? payda / pay : 1.0;
                                int id = r["LOGICALREF"] != DBNull.Value ? Convert.ToInt32(r["LOGICALREF"]) : 0;
                                Birimler.Add(new BirimSecim { LogicalRef = id, Ad = ad, Faktor = faktor });
                            }
                    }
                }

                // Etiketin mevcut birimi listede yoksa (faktör 1) yine de seçenek olarak ekle
                if (!string.IsNullOrWhiteSpace(SeciliEtiket.Birim) &&
                    !Birimler.Any(b => string.Equals(b.Ad, SeciliEtiket.Birim, StringComparison.OrdinalIgnoreCase)))
                    Birimler.Insert(0, new BirimSecim { LogicalRef = 0, Ad = SeciliEtiket.Birim, Faktor = 1.0 });
            }
            catch (Exception)
            {
            }

            // Recalculates even when the unit query failed. With an empty unit list the result
            // stays zero, because no target unit can be chosen.
            HesaplaCanli();
        }

        /// <summary>Birim adından faktörü bul (bilinmezse 1).</summary>
        private double Faktor(string birimAdi)
        {
            // Looks up a unit by case-insensitive name in the units loaded for the current label.
            var b = Birimler.FirstOrDefault(x => string.Equals(x.Ad, birimAdi, StringComparison.OrdinalIgnoreCase));
            // An unknown unit, or a unit with a non-positive factor, counts as 1, so the
            // conversion leaves the quantity unchanged.
            return b != null && b.Faktor > 0 ? b.Faktor : 1.0;
        }

        /// <summary>
        /// Derives every display value from the label, the target unit and AlinanMiktar. Gecerli is
        /// raised at the end because it is computed from these values and has no setter of its own.
        /// </summary>
        private void HesaplaCanli()
        {
            // Without both a label and a target unit, all totals and weights are zeroed.
            if (SeciliEtiket == null || SeciliHedefBirim == null)
            {
                ToplamHedef = 0; KalanMiktar = 0;
                AlinanNet = AlinanBrut = KalanNet = KalanBrut = AlinanDara = KalanDara = 0;
                OnPropertyChanged(nameof(Gecerli));
                return;
            }

            // Toplam hedef = etiket miktarı * faktör(etiket birimi) / faktör(hedef birim)
            double fEtiket = Faktor(SeciliEtiket.Birim);
            double fHedef = Faktor(SeciliHedefBirim.Ad);
            // Example: a label of 2 in a unit with factor 40, converted to a unit with factor 1,
            // gives 2 * 40 / 1 = 80.
            double toplam = fHedef > 0 ? SeciliEtiket.Miktar * fEtiket / fHedef : SeciliEtiket.Miktar;
            ToplamHedef = Math.Round(toplam, 4);

            double alinan = AlinanMiktar;
            // A negative amount is clamped to 0 for the calculation only. The bound property keeps
            // the value that was entered.
            if (alinan < 0) alinan = 0;
            double kalan = ToplamHedef - alinan;
            KalanMiktar = Math.Round(kalan, 4);

            // Ağırlıkları toplam miktara orantısal dağıt
            double oran = ToplamHedef > 0 ? alinan / ToplamHedef : 0;
            AlinanNet = Math.Round(SeciliEtiket.NetAgirlik * oran, 3);
            AlinanBrut = Math.Round(SeciliEtiket.BrutAgirlik * oran, 3);
            AlinanDara = Math.Round(SeciliEtiket.Dara * oran, 3);
            // Example: with a total of 80 and 20 taken, the ratio is 0.25. A net weight of 1000
            // then gives AlinanNet 250 and KalanNet 750.
            KalanNet = Math.Round(SeciliEtiket.NetAgirlik - AlinanNet, 3);
            KalanBrut = Math.Round(SeciliEtiket.BrutAgirlik - AlinanBrut, 3);
            KalanDara = Math.Round(SeciliEtiket.Dara - AlinanDara, 3);

            OnPropertyChanged(nameof(Gecerli));
        }

        #endregion

        #region Bozma + etiket basımı + önizleme

        /// <summary>Seçili etiketi hedef birimde bozar, yeni etiketleri kaydeder ve önizler.</summary>
        private async void BozVeYazdir()
        {
            // These checks repeat the Gecerli rules with a message for each case. They guard the
            // command even if the button is enabled without Gecerli.
            if (SeciliEtiket == null)
            { BilgiMesajWindow.Goster("Etiket Seçilmedi", "Önce bozulacak etiketi seçin.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            if (SeciliHedefBirim == null)
            { BilgiMesajWindow.Goster("Birim Seçilmedi", "Alınacak hedef birimi seçin.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
            // The upper bound includes a 1e-6 tolerance, so taking exactly the rounded total is
            // accepted.
            if (!(AlinanMiktar > 0) || AlinanMiktar > ToplamHedef + 0.000001)
            {
                BilgiMesajWindow.Goster("Geçersiz Miktar", $"Alınan miktar 0 ile {ToplamHedef:N2} ({SeciliHedefBirim.Ad}) arasında olmalıdır (tamamı dahil).", BilgiMesajWindow.BilgiTipi.Uyari);
                return;
            }

            // A full transfer creates only the taken label, and no label number is reserved for a
            // remainder.
            bool tamAktarim = KalanMiktar <= 0.000001;
            var onayMetni = $"'{SeciliEtiket.EtiketNumarasi}' etiketi {(tamAktarim ? "tamamen aktarılacak" : "bozulacak")}:\n\n"
                          + $"ALINAN: {AlinanMiktar:N2} {SeciliHedefBirim.Ad}  (Net {AlinanNet:N2} kg){(SeciliMusteri != null ? "  → " + SeciliMusteri.Unvan : "")}\n"
                          + (tamAktarim
                              ? "(Kalan yok — tüm miktar alınıyor)\n\n"
                              : $"KALAN:  {KalanMiktar:N2} {SeciliHedefBirim.Ad}  (Net {KalanNet:N2} kg)\n\n")
                          + $"Orijinal etiket silinip {(tamAktarim ? "1 yeni etiket" : "2 yeni etiket")} oluşturulacak ve basılacaktır.";
            // Nothing is written if the user declines. The button text reflects whether this is a
            // full transfer or a partial split.
            if (!OnayMesajWindow.Onayla("Palet Bozma", onayMetni,
                    tamAktarim ? "EVET, AKTAR ve YAZDIR" : "EVET, BOZ ve YAZDIR"))
                return;

            try
            {
                var connStr = CurrentUserSession.ConnectionString;
                var userId = CurrentUserSession.User?.LogicalRef ?? 0;
                var userCode = CurrentUserSession.User?.KullaniciAdi;
                string hedefBirim = SeciliHedefBirim.Ad;
                int hedefBirimId = SeciliHedefBirim.LogicalRef;
                int? musteriId = SeciliMusteri?.LogicalRef;
                string musteriKodu = SeciliMusteri?.Kodu;
                string musteriUnvan = SeciliMusteri?.Unvan;

                long yeniNoAlinan = 0, yeniNoKalan = 0;

                using (var db = new IxvonorDbContext(connStr))
                {
                    // The source row is re-read from the database, because it may have been sold,
                    // locked or deleted since the list was loaded.
                    var src = db.Set<IxvonorHareketler>().FirstOrDefault(h => h.LogicalRef == SeciliEtiket.HareketId);
                    if (src == null) { BilgiMesajWindow.Goster("Bulunamadı", "Orijinal etiket bulunamadı.", BilgiMesajWindow.BilgiTipi.Uyari); return; }
                    if (src.Silindimi || src.Kilitli || src.Satisildi) { BilgiMesajWindow.Goster("İşlenemez", "Bu etiket silinmiş/kilitli/satılmış; bozulamaz.", BilgiMesajWindow.BilgiTipi.Uyari); return; }

                    // ── Yeni etiket numaraları (transaction dışı) ──
                    using (var nocon = new SqlConnection(connStr))
                    {
                        nocon.Open();
                        yeniNoAlinan = EtiketNoUretici.YeniNumara(nocon);
                        // Numbers are taken on a separate connection before any record is added. A
                        // full transfer leaves yeniNoKalan at 0.
                        yeniNoKalan = !tamAktarim ? EtiketNoUretici.YeniNumara(nocon) : 0;
                    }
                    var orijinalNo = src.EtiketNumarasi;

                    // Kalan etiket KALAN miktar/birimde yalnızca KISMİ bozmada oluşur.
                    if (!tamAktarim)
                    {
                        // The remainder record takes the target unit and the remaining quantity
                        // and weights. It keeps the source customer.
                        var kalan = Klonla(src, yeniNoKalan, orijinalNo, hedefBirim, hedefBirimId,
                                           KalanMiktar, KalanNet, KalanBrut, KalanDara, userId, userCode);
                        kalan.MusteriId = src.MusteriId; // fiziksel olarak palet burada duruyor
                        db.Set<IxvonorHareketler>().Add(kalan);
                    }

                    // ALINAN etiket (HEP): hedef birimde, seçilen müşteriye.
                    var alinan = Klonla(src, yeniNoAlinan, orijinalNo, hedefBirim, hedefBirimId,
                                        AlinanMiktar, AlinanNet, AlinanBrut, AlinanDara, userId, userCode);
                    // The taken record goes to the selected customer, including code and title.
                    // Without a selection it keeps the source customer.
                    if (musteriId != null) { alinan.MusteriId = musteriId; alinan.MusteriKodu = musteriKodu; alinan.MusteriUnvan = musteriUnvan; }
                    else { alinan.MusteriId = src.MusteriId; }
                    db.Set<IxvonorHareketler>().Add(alinan);

                    // ── Orijinal etiketi sil (soft) ──
                    src.Silindimi = true;
                    // The source row is soft-deleted by flag and stamped with the current user and
                    // time. It is not removed from the table.
                    src.GuncellemeZamani = DateTime.Now;
                    src.GuncelleyenKullanici = userId;

                    // The new record or records and the soft delete are sent together in this one
                    // SaveChanges call.
                    db.SaveChanges();
                }
                // The original label number is captured now, because the later reload clears
                // SeciliEtiket.
                var orig = SeciliEtiket.EtiketNumarasi;

                // ── Önizleme modelleri ──
                var modeller = new List<PaletBozmaEtiketModel>();
                // Preview models, the log entry and the status text are built before the reload.
                // ListeleAsync sets SeciliEtiket to null, which resets the amounts and weights
                // that these steps read.
                modeller.Add(EtiketModel(yeniNoAlinan, "ALINAN", AlinanMiktar, hedefBirim, AlinanNet, AlinanBrut, AlinanDara,
                                         musteriKodu ?? SeciliEtiket.MusteriKodu, musteriUnvan ?? SeciliEtiket.MusteriUnvan));
                if (!tamAktarim)
                    modeller.Add(EtiketModel(yeniNoKalan, "KALAN", KalanMiktar, hedefBirim, KalanNet, KalanBrut, KalanDara,
                                             SeciliEtiket.MusteriKodu, SeciliEtiket.MusteriUnvan));

                LogServisi.Aksiyon("PaletBozma", tamAktarim ? "TamAktarim" : "PaletBozma", "IXVONOR_HAREKETLER",
                                   SeciliEtiket.HareketId, orig,
                                   tamAktarim
                                       ? $"Tam aktarım: {orig} → {yeniNoAlinan} ({AlinanMiktar:N2} {hedefBirim})."
                                       : $"Palet Bozma: {orig} → Alınan {yeniNoAlinan} ({AlinanMiktar:N2} {hedefBirim}), Kalan {yeniNoKalan} ({KalanMiktar:N2} {hedefBirim}).");
                StatusMessage = tamAktarim
                    ? $"Etiket {orig} tamamen aktarıldı → {yeniNoAlinan} (alınan)."
                    : $"Etiket {orig} bozuldu → {yeniNoAlinan} (alınan) + {yeniNoKalan} (kalan).";

                // Reloading removes the soft-deleted label from the list. New records of this
                // evrak type still appear if they match the filters.
                await ListeleAsync();

                // Otomatik önizleme — her yeni etiket için.
                try
                {
                    // Each preview builds its visual lazily through the delegate. A preview
                    // failure is only appended to the status, because the records are already
                    // saved.
                    foreach (var m in modeller)
                        EtiketOnizlemeWindow.Goster(() => PaletBozmaEtiketYazici.BuildVisual(m),
                                                    $"Palet Bozma · {m.Rol}", $"Palet Bozma Etiket {m.EtiketNo}", 1);
                }
                catch (Exception exPr) { StatusMessage += "  (Önizleme hatası: " + exPr.Message + ")"; }
            }
            catch (Exception ex)
            {
                // Any failure before or during saving shows this dialog. The list is not reloaded
                // in that case.
                BilgiMesajWindow.Goster("Hata", "Palet bozma başarısız: " + ex.Message, BilgiMesajWindow.BilgiTipi.Uyari);
            }
        }

        /// <summary>
        /// Fills the print model from SeciliEtiket's descriptive fields. It must run while
        /// SeciliEtiket is still the source label, and BagliEtiketNo links the print back to that
        /// label's number.
        /// </summary>
        private PaletBozmaEtiketModel EtiketModel(long no, string rol, double miktar, string birim,
                                                  double net, double brut, double dara,
                                                  string mKodu, string mUnvan)
        {
            return new PaletBozmaEtiketModel
            {
                EtiketNo = no, BagliEtiketNo = SeciliEtiket.EtiketNumarasi, Rol = rol,
                StokKodu = SeciliEtiket.StokKodu, StokAdi = SeciliEtiket.StokAdi,
                Miktar = miktar, Birim = birim,
                NetAgirlik = net, BrutAgirlik = brut, Dara = dara,
                Parti = SeciliEtiket.Parti, Bolge = SeciliEtiket.Bolge, Kalite = SeciliEtiket.Kalite,
                Cesit = SeciliEtiket.Cesit, Uretici = SeciliEtiket.Uretici, GgnLot = SeciliEtiket.GgnLot,
                Sezon = SeciliEtiket.Sezon, Depo = SeciliEtiket.Depo,
                MusteriKodu = mKodu, MusteriUnvan = mUnvan,
                KullaniciAdi = CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi,
                KayitBilgisi = EtiketKayitBilgisi.Olustur(CurrentUserSession.User?.AdiSoyadi ?? CurrentUserSession.User?.KullaniciAdi, DateTime.Now),
                Tarih = DateTime.Now
            };
        }

        /// <summary>Orijinal satırın stok/parti/depo/müşteri bilgilerini alıp yeni etiket oluşturur. Birim hedef (veya orijinal), ağırlık/miktar yeni.</summary>
        private IxvonorHareketler Klonla(IxvonorHareketler o, long yeniNo, long bagliNo, string birim, int birimId, double miktar,
                                          double net, double brut, double dara, int kullaniciId, string kullaniciKodu)
        {
            // Copies stock, lot, warehouse, order and origin references from the source row.
            // Amount, unit and weights come from the arguments, with OrjNet and OrjBrut set to the
            // new values too. Pallet, trans-pallet, sele and address code are cleared. The record
            // is linked to the source through BagliEtiketNumarasi and AktarimId. When the target
            // unit id is 0, as for the label's own unit when it is added to the list manually, the
            // source BirimId is kept.
            return new IxvonorHareketler
            {
                EtiketNumarasi = yeniNo,
                BagliEtiketNumarasi = bagliNo,
                KayitZamani = DateTime.Now,
                KayitEdenKullanici = kullaniciId,
                KullaniciId = kullaniciId,
                KullaniciKodu = kullaniciKodu,
                DepoId = o.DepoId, DepoNo = o.DepoNo, AdresId = o.AdresId, AdresKodu = null,
                StokId = o.StokId, PartiId = o.PartiId,
                Tarih = DateTime.Now,
                BirimId = birimId > 0 ? birimId : o.BirimId,
                BirimKodu = birim,
                Miktar = miktar,
                GirisCikisTipi = "G",
                NormalIade = o.NormalIade,
                EvrakTipi = (NorveliaVeLogoEvrakTipi)PaletBozmaTipi,
                EvrakTipiAdi = "PaletBozma",
                EntegrasyonId = o.EntegrasyonId, KioskId = o.KioskId, FisNo = o.FisNo, BelgeNo = o.BelgeNo,
                MusteriId = o.MusteriId, SiparisMasterId = o.SiparisMasterId, SiparisDetayId = o.SiparisDetayId,
                IsEmriId = o.IsEmriId, IsEmriNo = o.IsEmriNo,
                LojistikFirmaId = o.LojistikFirmaId, LojistikFirmaKodu = o.LojistikFirmaKodu,
                BolgeId = o.BolgeId, KaliteId = o.KaliteId, MakineId = o.MakineId,
                Vardiya = o.Vardiya, VardiyaId = o.VardiyaId, VardiyaKodu = o.VardiyaKodu, PlakaId = o.PlakaId,
                SeleSayisi = 0, SeleId = null,
                GgnLotNoId = o.GgnLotNoId, CesitId = o.CesitId, UreticiId = o.UreticiId, RenkId = o.RenkId,
                Aciklama = o.Aciklama, LogoFisNo = o.LogoFisNo,
                OrjNet = net, OrjBrut = brut, NetAgirlik = net, BrutAgirlik = brut, Dara = dara,
                PaletId = null, PaletAgirlik = 0, TransPaletId = null, TransPaletAgirlik = 0,
                ManuelKayit = false, Satisildi = false, Silindimi = false, Kilitli = false, Aktarildi = true,
                AktarimId = o.LogicalRef,
                Firmano = o.Firmano, Donemno = o.Donemno, SezonId = o.SezonId, Sezon = o.Sezon
            };
        }

        #endregion
    }
}
