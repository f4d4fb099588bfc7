/*
 * Builds a balance report per depot, stock and unit for a chosen date-time range. ListeleAsync
 * turns the date, hour and minute pickers into an inclusive range, runs one grouped SQL query away
 * from the caller, and maps each result row to a StokRaporSatiri kept in _tumSatirlar.
 * FiltreUygula then copies the rows that pass the zero-balance switch into Satirlar and raises
 * change notices for the totals, which are summed from visible rows only. Quick-range keys set the
 * dates and reload, while the export, column chooser and view reset commands only raise events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Threading.Tasks;
using System.Collections.ObjectModel;
using System.Data.SqlClient;
using IXVONOR.Services.Auth;

namespace IXVONOR.WPF.ViewModels
{
    /// <summary>
    /// Stok raporu satırı — kalan = giriş − çıkış.
    /// </summary>
    public class StokRaporSatiri
    {
        /// <summary>
        /// DepoNo is 0 when the depot view has no matching row.
        /// </summary>
        public int DepoNo { get; set; }
        public string DepoAdi { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public string Birim { get; set; }
        public string Tur { get; set; }

        /// <summary>
        /// Each Kalan value is recomputed on every read, so it follows later changes to the Giris
        /// or Cikis fields; GirisNet 500 and CikisNet 120 give KalanNet 380.
        /// </summary>
        public double GirisMiktar { get; set; }
        public double CikisMiktar { get; set; }
        public double KalanMiktar => GirisMiktar - CikisMiktar;

        public double GirisNet { get; set; }
        public double CikisNet { get; set; }
        public double KalanNet => GirisNet - CikisNet;

        public double GirisBrut { get; set; }
        public double CikisBrut { get; set; }
        public double KalanBrut => GirisBrut - CikisBrut;

        /// <summary>
        /// Counts every row of the query's HAREKET_YONLU set for this group, so each 'G' döküm row
        /// also adds one to the group of its source label's depot.
        /// </summary>
        public int HareketSayisi { get; set; }
        /// <summary>
        /// Latest movement time in the group; null when the column comes back NULL.
        /// </summary>
        public DateTime? SonHareket { get; set; }
    }

    public class StokRaporuViewModel : BaseViewModel
    {
        public const int GorunumEvrakTipi = 1001;

        /// <summary>
        /// Start time defaults to 00:00 and end time to 23:59, so with untouched pickers the range
        /// covers whole days.
        /// </summary>
        private int _baslangicSaat, _baslangicDakika;

        public int BaslangicSaat { get => _baslangicSaat; set { _baslangicSaat = value; OnPropertyChanged(nameof(BaslangicSaat)); } }
        public int BaslangicDakika { get => _baslangicDakika; set { _baslangicDakika = value; OnPropertyChanged(nameof(BaslangicDakika)); } }

        /// <summary>
        /// Fixed choices 0–23 and 0–59 keep picked times inside a single day when ListeleAsync adds
        /// them to a date.
        /// </summary>
        public ObservableCollection<int> Saatler { get; } = new ObservableCollection<int>(Enumerable.Range(0, 24));
        public ObservableCollection<int> Dakikalar { get; } = new ObservableCollection<int>(Enumerable.Range(0, 60));
        private int _bitisSaat = 23;
        private int _bitisDakika = 59;
        /// <summary>
        /// Starts true, so zero-balance rows are hidden from the first load.
        /// </summary>
        private bool _sifirKalanGizle = true;

        public int BitisSaat { get => _bitisSaat; set { _bitisSaat = value; OnPropertyChanged(nameof(BitisSaat)); } }
        public int BitisDakika { get => _bitisDakika; set { _bitisDakika = value; OnPropertyChanged(nameof(BitisDakika)); } }

        /// <summary>Kalan sıfır olan kırılımlar gösterilmesin (CheckEdit). Amaç: "şu anda elimizde ne var?"</summary>
        public bool SifirKalanGizle
        {
            get => _sifirKalanGizle;
            // Setting it refilters at once, also from FiltreleriTemizle, and the status message
            // from the last load is not rewritten.
            set { _sifirKalanGizle = value; OnPropertyChanged(nameof(SifirKalanGizle)); FiltreUygula(); }
        }

        /// <summary>
        /// The default range is the last 30 days up to today, taken when the view model is created.
        /// </summary>
        private DateTime _baslangicTarihi = DateTime.Today.AddDays(-30);
        private DateTime _bitisTarihi = DateTime.Today;

        public DateTime BaslangicTarihi { get => _baslangicTarihi; set { _baslangicTarihi = value; OnPropertyChanged(nameof(BaslangicTarihi)); } }
        public DateTime BitisTarihi { get => _bitisTarihi; set { _bitisTarihi = value; OnPropertyChanged(nameof(BitisTarihi)); } }

        public ObservableCollection<StokRaporSatiri> Satirlar { get; } = new ObservableCollection<StokRaporSatiri>();

        // Ham satırlar (filtre uygulanmadan). Gizle filtresi bunlar üzerinde uygulanır —
        // böylece toggle açılıp kapatılınca tabloyu yeniden çekmeye gerek kalmaz.
        private List<StokRaporSatiri> _tumSatirlar = new List<StokRaporSatiri>();

        private int _toplamKayit;

        public int ToplamKayit { get => _toplamKayit; set { _toplamKayit = value; OnPropertyChanged(nameof(ToplamKayit)); } }
        /// <summary>
        /// The totals sum only rows now in Satirlar, so hidden zero rows never count; they are not
        /// stored and are announced by FiltreUygula after each refilter.
        /// </summary>
        public double ToplamKalanMiktar => Satirlar.Sum(s => s.KalanMiktar);
        public double ToplamKalanNet => Satirlar.Sum(s => s.KalanNet);
        public double ToplamKalanBrut => Satirlar.Sum(s => s.KalanBrut);
        private bool _yukleniyor;

        public bool Yukleniyor { get => _yukleniyor; set { _yukleniyor = value; OnPropertyChanged(nameof(Yukleniyor)); } }

        public ICommand ListeleCommand { get; }
        public ICommand TemizleCommand { get; }
        public ICommand HizliAralikCommand { get; }

        public ICommand ExportExcelCommand { get; }
        public ICommand ExportPdfCommand { get; }
        public ICommand KolonSeciciCommand { get; }
        public ICommand GorunumSifirlaCommand { get; }

        /// <summary>Kolon seçiciyi aç (window listeleri üzerinde çalışır).</summary>
        public event Action KolonSeciciIstendi;
        public event Action GorunumSifirlaIstendi;

        /// <summary>Excel/PDF dışa aktarma (window gridi üzerinde çalışır; format: "xlsx" / "pdf").</summary>
        public event Action<string> DisaAktarIstendi;

        public StokRaporuViewModel()
        {
            // The commands only wrap methods or raise events; the events use ?.Invoke, so with no
            // subscriber those commands do nothing.
            ListeleCommand = new RelayCommand(async () => await ListeleAsync());
            TemizleCommand = new RelayCommand(FiltreleriTemizle);
            HizliAralikCommand = new RelayCommand<string>(HizliAralikUygula);
            ExportExcelCommand = new RelayCommand(() => DisaAktarIstendi?.Invoke("xlsx"));
            ExportPdfCommand = new RelayCommand(() => DisaAktarIstendi?.Invoke("pdf"));
            KolonSeciciCommand = new RelayCommand(() => KolonSeciciIstendi?.Invoke());
            GorunumSifirlaCommand = new RelayCommand(() => GorunumSifirlaIstendi?.Invoke());
        }

        /// <summary>
        /// Unknown or null keys return before touching the dates. Each known key sets the end to
        /// today and the start to a fixed point; 'hafta' covers seven days including today and 'ay'
        /// starts on the first of the month. The hour and minute pickers stay as they are. The
        /// reload is not awaited, and if a load is already running it returns at once, leaving the
        /// new dates unlisted.
        /// </summary>
        private void HizliAralikUygula(string anahtar)
        {
            var bugun = DateTime.Today;
            switch (anahtar)
            {
                case "bugun": BaslangicTarihi = bugun; BitisTarihi = bugun; break;
                case "hafta": BaslangicTarihi = bugun.AddDays(-6); BitisTarihi = bugun; break;
                case "ay": BaslangicTarihi = new DateTime(bugun.Year, bugun.Month, 1); BitisTarihi = bugun; break;
                case "yil": BaslangicTarihi = new DateTime(bugun.Year, 1, 1); BitisTarihi = bugun; break;
                case "tumu": BaslangicTarihi = new DateTime(2000, 1, 1); BitisTarihi = bugun; break;
                default: return;
            }
            _ = ListeleAsync();
        }

        /// <summary>
        /// Restores the starting defaults without reloading; only the SifirKalanGizle assignment
        /// refilters the rows already held.
        /// </summary>
        private void FiltreleriTemizle()
        {
            BaslangicTarihi = DateTime.Today.AddDays(-30);
            BitisTarihi = DateTime.Today;
            BaslangicSaat = 0;
            BaslangicDakika = 0;
            BitisSaat = 23;
            BitisDakika = 59;
            SifirKalanGizle = true;
        }

        /// <summary>
        /// LoadAsync and the Listele command run the same path.
        /// </summary>
        public override async Task LoadAsync() => await ListeleAsync();

        private async Task ListeleAsync()
        {
            // The flag stops a second load while one runs, so the later call just returns; the
            // finally block clears it even after an error.
            if (Yukleniyor) return;
            Yukleniyor = true;
            StatusMessage = "Stok hesaplanıyor...";

            try
            {
                string connStr = CurrentUserSession.ConnectionString;
                // With no selected company 126 is used, and the number is put straight into the
                // view names of the query.
                int firmaNo = CurrentUserSession.SeciliFirmaNo ?? 126;
                // The end gets 59 seconds and 999 ms so the whole last minute counts; an end date
                // with 23:59 becomes that day at 23:59:59.999.
                DateTime bas = BaslangicTarihi.Date.Add(new TimeSpan(BaslangicSaat, BaslangicDakika, 0));
                DateTime bit = BitisTarihi.Date.Add(new TimeSpan(BitisSaat, BitisDakika, 59)).AddMilliseconds(999);
                // A reversed range is swapped rather than rejected, so it still returns rows.
                if (bit < bas) { var tmp = bas; bas = bit; bit = tmp; }

                // G turns a NULL column into 0 and T into null, so missing values read as zero or
                // no text instead of failing a conversion.
                static double G(SqlDataReader r, string colName) =>
                    r[colName] == DBNull.Value ? 0 : Convert.ToDouble(r[colName]);
                static string T(SqlDataReader r, string colName) =>
                    r[colName] == DBNull.Value ? null : r[colName]?.ToString();

                // Opening the connection, running the query and reading happen inside Task.Run so
                // the caller does not wait on the database; only the finished list comes back, and
                // Satirlar is changed after the await.
                var sonuc = await Task.Run(() =>
                {
                    var liste = new List<StokRaporSatiri>();
                    // HAREKET_YONLU signs each movement ('C' is outflow, any other value inflow)
                    // and drops deleted rows, and both of its parts use the same range. The outer
                    // query groups by stock, depot and unit and splits entry and exit sums for
                    // amount, net and gross weight. The LEFT JOINs keep groups whose stock or
                    // depot is missing from the company views; their names come back NULL and are
                    // replaced when mapped.
                    string sql = $@"
                        WITH HAREKET_YONLU AS (
                            SELECT h.STOKID, h.DEPOID, h.BIRIMKODU, h.EVRAKTIPI, h.TARIH,
                                   CASE WHEN h.GIRISCIKISTIPI = 'C' THEN -1 ELSE 1 END AS YON,
                                   h.MIKTAR, h.NETAGIRLIK, h.BRUTAGIRLIK
                            FROM IXVONOR_HAREKETLER h
                            WHERE ISNULL(h.SILINIDIMI, 0) = 0
                              AND h.TARIH >= @Bas AND h.TARIH <= @Bit

                            UNION ALL

                            -- Hammadde Döküm düzeltmesi: kaynak etiketin deposundan düş
                            -- (AKTARIMID = kaynak LOGICALREF). YALNIZCA 'G' yönlü döküm
                            -- satırları için: eski uygulama sürümü dökümü zaten 'C' olarak
                            -- kaynak depoya yazmış (canlı veride 16K+ satır böyle) — onlar
                            -- kendi kendine doğru; bir daha düşmek çift düşme olur.
                            SELECT k.STOKID, k.DEPOID, k.BIRIMKODU, d.EVRAKTIPI, d.TARIH,
                                   -1 AS YON,
                                   d.MIKTAR, d.NETAGIRLIK, d.BRUTAGIRLIK
                            FROM IXVONOR_HAREKETLER d
                            JOIN IXVONOR_HAREKETLER k ON k.LOGICALREF = d.AKTARIMID
                            WHERE d.EVRAKTIPI = 13 AND d.GIRISCIKISTIPI = 'G'
                              AND ISNULL(d.SILINIDIMI, 0) = 0
                              AND ISNULL(k.SILINIDIMI, 0) = 0
                              AND d.TARIH >= @Bas AND d.TARIH <= @Bit
                        )
                        SELECT y.STOKID, y.DEPOID, y.BIRIMKODU,
                               s.STOKKODU, s.STOKADI,
                               dep.DEPOADI, dep.DEPONO,
                               SUM(CASE WHEN y.YON = 1 THEN y.MIKTAR ELSE 0 END)       AS GIRIS_MIKTAR,
                               SUM(CASE WHEN y.YON = -1 THEN y.MIKTAR ELSE 0 END)      AS CIKIS_MIKTAR,
                               SUM(CASE WHEN y.YON = 1 THEN y.NETAGIRLIK ELSE 0 END)   AS GIRIS_NET,
                               SUM(CASE WHEN y.YON = -1 THEN y.NETAGIRLIK ELSE 0 END)  AS CIKIS_NET,
                               SUM(CASE WHEN y.YON = 1 THEN y.BRUTAGIRLIK ELSE 0 END)  AS GIRIS_BRUT,
                               SUM(CASE WHEN y.YON = -1 THEN y.BRUTAGIRLIK ELSE 0 END) AS CIKIS_BRUT,
                               COUNT(*) AS HAREKET_SAYISI,
                               MAX(y.TARIH) AS SON_HAREKET,
                               -- Tür: bu kırılıma dokunan evrak tiplerinden türetilir
                               MAX(CASE WHEN y.EVRAKTIPI IN (12, 13, 25) THEN 1 ELSE 0 END) AS HAMMADDE_VAR,
                               MAX(CASE WHEN y.EVRAKTIPI IN (2, 14, 15, 17, 20) THEN 1 ELSE 0 END) AS URETIM_VAR
                        FROM HAREKET_YONLU y
                        LEFT JOIN VIEW_IXVONOR_STOKLAR_{firmaNo} s ON y.STOKID = s.LOGICALREF
                        LEFT JOIN VIEW_IXVONOR_DEPOLAR_{firmaNo} dep ON y.DEPOID = dep.LOGICALREF
                        GROUP BY y.STOKID, y.DEPOID, y.BIRIMKODU, s.STOKKODU, s.STOKADI, dep.DEPOADI, dep.DEPONO
                        ORDER BY dep.DEPOADI, s.STOKKODU";

                    using var conn = new SqlConnection(connStr);
                    conn.Open();
                    using var cmd = new SqlCommand(sql, conn);
                    // Allows 120 seconds for the grouped query instead of the default 30.
                    cmd.CommandTimeout = 120;
                    // Typed as DateTime2, so milliseconds are kept as given instead of being
                    // rounded to the classic datetime precision on the server side.
                    cmd.Parameters.Add("@Bas", System.Data.SqlDbType.DateTime2).Value = bas;
                    cmd.Parameters.Add("@Bit", System.Data.SqlDbType.DateTime2).Value = bit;
                    using var r = cmd.ExecuteReader();
                    while (r.Read())
                    {
                        // Both flags are a MAX over 0/1 per group, so 1 means at least one
                        // movement of that kind touched the group; both set give "Karışık", one
                        // gives "Hammadde" or "Üretilen", neither gives "Diğer".
                        bool hammaddeTur = r["HAMMADDE_VAR"] != DBNull.Value && Convert.ToInt32(r["HAMMADDE_VAR"]) == 1;
                        bool uretimTur = r["URETIM_VAR"] != DBNull.Value && Convert.ToInt32(r["URETIM_VAR"]) == 1;
                        string tur = hammaddeTur && uretimTur ? "Karışık" : hammaddeTur ? "Hammadde" : uretimTur ? "Üretilen" : "Diğer";
                        // Missing stock and unit texts become empty strings and a missing depot
                        // name becomes "(Depo tanımsız)", so the text columns never hold null.
                        var satir = new StokRaporSatiri
                        {
                            DepoNo = r["DEPONO"] != DBNull.Value ? Convert.ToInt32(r["DEPONO"]) : 0,
                            DepoAdi = T(r, "DEPOADI") ?? "(Depo tanımsız)",
                            StokKodu = T(r, "STOKKODU") ?? "",
                            StokAdi = T(r, "STOKADI") ?? "",
                            Birim = T(r, "BIRIMKODU") ?? "",
                            Tur = tur,
                            GirisMiktar = G(r, "GIRIS_MIKTAR"),
                            CikisMiktar = G(r, "CIKIS_MIKTAR"),
                            GirisNet = G(r, "GIRIS_NET"),
                            CikisNet = G(r, "CIKIS_NET"),
                            GirisBrut = G(r, "GIRIS_BRUT"),
                            CikisBrut = G(r, "CIKIS_BRUT"),
                            HareketSayisi = r["HAREKET_SAYISI"] != DBNull.Value ? Convert.ToInt32(r["HAREKET_SAYISI"]) : 0,
                            SonHareket = r["SON_HAREKET"] == DBNull.Value ? null : Convert.ToDateTime(r["SON_HAREKET"])
                        };
                        liste.Add(satir);
                    }
                    return liste;
                });

                // The whole list replaces the old one before filtering, so the zero switch always
                // works on the latest load.
                _tumSatirlar = sonuc;
                FiltreUygula();

                // With 10 loaded rows, 3 of them at zero and the switch on, the message is "7 stok
                // kalemi listelendi (kalanı 0 olan 3 kalem gizli)."; with the switch off or
                // nothing hidden it ends with a plain period.
                StatusMessage = $"{Satirlar.Count} stok kalemi listelendi" +
                    (SifirKalanGizle && _tumSatirlar.Count != Satirlar.Count ? $" (kalanı 0 olan {_tumSatirlar.Count - Satirlar.Count} kalem gizli)." : ".");
            }
            catch (Exception ex) { StatusMessage = "Hata: " + ex.Message; }
            finally { Yukleniyor = false; }
        }

        /// <summary>Ham satırlara "kalanı 0 olanları gizle" filtresini uygular. Tabloyu yeniden çekmez.</summary>
        private void FiltreUygula()
        {
            // Satirlar is cleared and refilled in place because the property is get-only and
            // cannot be replaced.
            Satirlar.Clear();
            foreach (var s in _tumSatirlar)
            {
                // A row counts as zero only when all three balances are within 0.005 of zero,
                // which absorbs floating-point leftovers; amount 0.004 with net and gross 0 is
                // hidden, but net 0.01 keeps the row.
                bool sifir = Math.Abs(s.KalanMiktar) < 0.005 && Math.Abs(s.KalanNet) < 0.005 && Math.Abs(s.KalanBrut) < 0.005;
                if (SifirKalanGizle && sifir) continue;
                Satirlar.Add(s);
            }
            // ToplamKayit is the visible count, not the loaded one.
            ToplamKayit = Satirlar.Count;
            // The totals are computed properties, so they need an explicit notice to refresh after
            // the rows change.
            OnPropertyChanged(nameof(ToplamKalanMiktar));
            OnPropertyChanged(nameof(ToplamKalanNet));
            OnPropertyChanged(nameof(ToplamKalanBrut));
        }
    }
}
