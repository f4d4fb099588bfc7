/*
 * Shows today's production as a per-product summary and a feed of the latest labels, reloading
 * from the database every 30 seconds. Baslat starts a DispatcherTimer and triggers an immediate
 * refresh, and Durdur stops and releases it; both the timer tick and LoadAsync go through
 * YenileAsync. YenileAsync runs both SQL queries on a thread-pool thread against the connection
 * string of the current user session. It then copies the results into the bound collections and
 * totals on the UI dispatcher. Failures are caught inside YenileAsync and surface only as
 * StatusMessage text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    public class UretimIzlemeViewModel : BaseViewModel
    {
        // Ürün bazlı özet
        public ObservableCollection<UretimOzetSatiri> Ozetler { get; set; } = new ObservableCollection<UretimOzetSatiri>();

        // Etiket akışı (son girilen etiketler)
        public ObservableCollection<UretimAkisSatiri> Akis { get; set; } = new ObservableCollection<UretimAkisSatiri>();

        private string _sonGuncelleme = "";
        public string SonGuncelleme { get { return _sonGuncelleme; } set { _sonGuncelleme = value; OnPropertyChanged("SonGuncelleme"); } }

        private int _toplamEtiket;
        public int ToplamEtiket { get { return _toplamEtiket; } set { _toplamEtiket = value; OnPropertyChanged("ToplamEtiket"); } }

        private double _toplamNet;
        public double ToplamNet { get { return _toplamNet; } set { _toplamNet = value; OnPropertyChanged("ToplamNet"); } }

        private DispatcherTimer _timer;

        /// <summary>
        /// The timer is created and hooked up only once, so calling Baslat again after it is
        /// running does not add a second Tick handler. The refresh is started without awaiting so
        /// the caller returns at once, and the screen fills before the first 30-second tick.
        /// </summary>
        public void Baslat()
        {
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                _timer.Interval = TimeSpan.FromSeconds(30);
                _timer.Tick += Timer_Tick;
            }
            _timer.Start();
            _ = YenileAsync();
        }

        /// <summary>
        /// The handler is unhooked and the field set to null, so a later Baslat builds a fresh
        /// timer instead of restarting this one.
        /// </summary>
        public void Durdur()
        {
            if (_timer != null)
            {
                _timer.Stop();
                _timer.Tick -= Timer_Tick;
                _timer = null;
            }
        }

        /// <summary>
        /// This is async void, so an exception here could not be observed; YenileAsync catches
        /// everything itself, so nothing escapes from the tick.
        /// </summary>
        private async void Timer_Tick(object sender, EventArgs e)
        {
            await YenileAsync();
        }

        public override async Task LoadAsync()
        {
            await YenileAsync();
        }

        /// <summary>
        /// If the session has no connection string, only a status message is set and the current
        /// lists stay as they are. Because any exception is caught at the end, a failed refresh
        /// also leaves the previous data on screen.
        /// </summary>
        private async Task YenileAsync()
        {
            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                if (string.IsNullOrWhiteSpace(connStr)) { StatusMessage = "Bağlantı bilgisi yok."; return; }
                // If no company is selected, 126 is used as the company number.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;

                // The blocking ADO.NET calls run on a thread-pool thread so the UI stays
                // responsive. Both queries share one connection, which is opened once and disposed
                // when the block ends.
                var sonuc = await Task.Run(() =>
                {
                    var ozetler = new List<UretimOzetSatiri>();
                    var akis = new List<UretimAkisSatiri>();
                    using (var conn = new SqlConnection(connStr))
                    {
                        conn.Open();

                        // The {0} placeholder is filled with the company number to pick the stock
                        // view, so company 126 reads VIEW_IXVONOR_STOKLAR_126. The filter keeps
                        // rows dated on the server's current day that have a positive work order
                        // id, are not marked deleted and have GIRISCIKISTIPI 'G'. Rows with no
                        // matching stock still count, grouped under a null code and name.
                        const string ozetSql = @"
                            SELECT s.STOKKODU, s.STOKADI,
                                   SUM(h.MIKTAR) AS TOPLAMMIKTAR,
                                   SUM(h.NETAGIRLIK) AS TOPLAMNET,
                                   COUNT(*) AS ETIKETSAYISI,
                                   COUNT(DISTINCT h.ISEMRIID) AS ISEMRISAYISI
                            FROM IXVONOR_HAREKETLER h
                            LEFT JOIN VIEW_IXVONOR_STOKLAR_{0} s ON h.STOKID = s.LOGICALREF
                            WHERE CAST(h.TARIH AS DATE) = CAST(GETDATE() AS DATE)
                              AND ISNULL(h.ISEMRIID,0) > 0
                              AND ISNULL(h.SILINIDIMI,0) = 0
                              AND h.GIRISCIKISTIPI = 'G'
                            GROUP BY s.STOKKODU, s.STOKADI
                            ORDER BY SUM(h.NETAGIRLIK) DESC";
                        using (var cmd = new SqlCommand(string.Format(ozetSql, firmaNo), conn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                // Null sums become 0. A missing stock code or name comes back as
                                // DBNull, and DBNull's ToString gives an empty string.
                                ozetler.Add(new UretimOzetSatiri
                                {
                                    StokKodu = r["STOKKODU"]?.ToString(),
                                    StokAdi = r["STOKADI"]?.ToString(),
                                    ToplamMiktar = r["TOPLAMMIKTAR"] != DBNull.Value ? Convert.ToDouble(r["TOPLAMMIKTAR"]) : 0,
                                    ToplamNet = r["TOPLAMNET"] != DBNull.Value ? Convert.ToDouble(r["TOPLAMNET"]) : 0,
                                    EtiketSayisi = r["ETIKETSAYISI"] != DBNull.Value ? Convert.ToInt32(r["ETIKETSAYISI"]) : 0,
                                    IsEmriSayisi = r["ISEMRISAYISI"] != DBNull.Value ? Convert.ToInt32(r["ISEMRISAYISI"]) : 0
                                });
                            }
                        }

                        // This query uses the same filter as the summary but returns only the 40
                        // newest rows by record time. The work order number comes from the work
                        // order table when that table has a match, and otherwise from the movement
                        // row itself.
                        const string akisSql = @"
                            SELECT TOP 40 h.KAYITZAMANI, h.ETIKETNUMARASI, h.MIKTAR, h.BIRIMKODU, h.NETAGIRLIK,
                                   s.STOKKODU, s.STOKADI,
                                   ISNULL(ie.ISEMRINO, h.ISEMRINO) AS ISEMRINO
                            FROM IXVONOR_HAREKETLER h
                            LEFT JOIN VIEW_IXVONOR_STOKLAR_{0} s ON h.STOKID = s.LOGICALREF
                            LEFT JOIN IXVONOR_ISEMIRLERI ie ON h.ISEMRIID = ie.LOGICALREF
                            WHERE CAST(h.TARIH AS DATE) = CAST(GETDATE() AS DATE)
                              AND ISNULL(h.ISEMRIID,0) > 0
                              AND ISNULL(h.SILINIDIMI,0) = 0
                              AND h.GIRISCIKISTIPI = 'G'
                            ORDER BY h.KAYITZAMANI DESC";
                        using (var cmd = new SqlCommand(string.Format(akisSql, firmaNo), conn))
                        using (var r = cmd.ExecuteReader())
                        {
                            while (r.Read())
                            {
                                DateTime? kz = r["KAYITZAMANI"] == DBNull.Value ? null : Convert.ToDateTime(r["KAYITZAMANI"]);
                                akis.Add(new UretimAkisSatiri
                                {
                                    Saat = kz.HasValue ? kz.Value.ToString("HH:mm") : "",
                                    StokKodu = r["STOKKODU"]?.ToString(),
                                    StokAdi = r["STOKADI"]?.ToString(),
                                    Miktar = r["MIKTAR"] != DBNull.Value ? Convert.ToDouble(r["MIKTAR"]) : 0,
                                    Birim = r["BIRIMKODU"]?.ToString(),
                                    Net = r["NETAGIRLIK"] != DBNull.Value ? Convert.ToDouble(r["NETAGIRLIK"]) : 0,
                                    IsEmriNo = r["ISEMRINO"]?.ToString(),
                                    EtiketNo = r["ETIKETNUMARASI"]?.ToString()
                                });
                            }
                        }
                    }
                    return new Tuple<List<UretimOzetSatiri>, List<UretimAkisSatiri>>(ozetler, akis);
                });

                // Collections bound to the view must be changed on the UI thread, so the lists are
                // replaced there in a single step. If there is no current Application, the update
                // is skipped.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    Ozetler.Clear();
                    foreach (var o in sonuc.Item1) Ozetler.Add(o);
                    Akis.Clear();
                    foreach (var a in sonuc.Item2) Akis.Add(a);
                    // Totals are taken from the summary rather than the feed, so they cover every
                    // label produced today, not just the 40 shown. For example, two products with
                    // 12 and 8 labels give 20 and the status "2 stok / 20 etiket".
                    ToplamEtiket = sonuc.Item1.Sum(x => x.EtiketSayisi);
                    ToplamNet = sonuc.Item1.Sum(x => x.ToplamNet);
                    SonGuncelleme = string.Format("Son güncelleme: {0:HH:mm:ss}", DateTime.Now);
                    StatusMessage = sonuc.Item1.Count == 0 ? "Bugün üretilen ürün bulunamadı." : string.Format("{0} stok / {1} etiket", sonuc.Item1.Count, ToplamEtiket);
                });
            }
            catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
        }
    }

    public class UretimOzetSatiri
    {
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double ToplamMiktar { get; set; }
        public double ToplamNet { get; set; }
        public int EtiketSayisi { get; set; }
        public int IsEmriSayisi { get; set; }
    }

    public class UretimAkisSatiri
    {
        public string Saat { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string Birim { get; set; }
        public double Net { get; set; }
        public string IsEmriNo { get; set; }
        public string EtiketNo { get; set; }
    }
}
