/*
 * Two plain binding types for a report screen. RaporSekmesi raises PropertyChanged only when Adet
 * or Tema is assigned. EvrakTipi and Ad are bare auto-properties, so a bound view sees their
 * values only when it first reads them, not later changes. RaporSatiri is a flat record of one
 * row's values grouped by topic, with no behaviour and no change notification. A grid that shows
 * it must be given new instances to reflect edits.
 */
using System;
using System.ComponentModel;

namespace IXVONOR.WPF.ViewModels
{
    public class RaporSekmesi : INotifyPropertyChanged
    {
        private int _adet;
        private Helpers.RaporTemasi.Tema _tema;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged with the given name. The null-conditional call makes this a no-op
        /// while nothing is subscribed.
        /// </summary>
        private void Bildir(string ad)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(ad));
        }

        /// <summary>
        /// These two do not call Bildir, so set them before the object is bound or the view will
        /// not pick up the new value.
        /// </summary>
        public int EvrakTipi { get; set; }
        public string Ad { get; set; }

        /// <summary>
        /// Notifies on every assignment, including one that writes the same value again, so bound
        /// views refresh even when nothing changed.
        /// </summary>
        public int Adet { get => _adet; set { _adet = value; Bildir("Adet"); } }
        /// <summary>
        /// Same pattern as Adet: the backing field is written first and the notification follows,
        /// so handlers read the new Tema.
        /// </summary>
        public Helpers.RaporTemasi.Tema Tema { get => _tema; set { _tema = value; Bildir("Tema"); } }
    }

    /// <summary>
    /// Plain data holder: every property is an auto-property and nothing raises change events.
    /// </summary>
    public class RaporSatiri
    {
        // ── Tanımlayıcı ───────────────────────────────────────────────────────
        public int HareketId { get; set; }
        public int EvrakTipi { get; set; }
        public long EtiketNumarasi { get; set; }
        /// <summary>
        /// Nullable, so a row may have no linked label number, unlike EtiketNumarasi.
        /// </summary>
        public long? BagliEtiketNumarasi { get; set; }

        // ── Zaman ─────────────────────────────────────────────────────────────
        public DateTime Tarih { get; set; }
        public DateTime KayitZamani { get; set; }
        /// <summary>
        /// Null when the row has no update time; KayitZamani is never null.
        /// </summary>
        public DateTime? GuncellemeZamani { get; set; }

        // ── Evrak / Hareket çözümlenmiş etiketler ─────────────────────────────
        public string EvrakTipiAdi { get; set; }
        public string GirisCikisTipi { get; set; }
        public int NormalIade { get; set; }

        // ── Mamül & Stok ──────────────────────────────────────────────────────
        public string MusteriKodu { get; set; }
        public string MusteriUnvan { get; set; }
        public string StokKodu { get; set; }
        public string StokAdi { get; set; }
        public double Miktar { get; set; }
        public string BirimKodu { get; set; }

        // ── Ağırlık ───────────────────────────────────────────────────────────
        public double NetAgirlik { get; set; }
        public double BrutAgirlik { get; set; }
        public double Dara { get; set; }
        public double OrjNet { get; set; }
        public double OrjBrut { get; set; }
        public double PaletAgirlik { get; set; }
        public double TransPaletAgirlik { get; set; }
        public double SeleAgirlik { get; set; }
        public int SeleSayisi { get; set; }

        // ── Depo & Lokasyon ───────────────────────────────────────────────────
        public int DepoNo { get; set; }
        public string DepoAdi { get; set; }
        public string AdresKodu { get; set; }
        public string Bolge { get; set; }

        // ── Ürün özellikleri ──────────────────────────────────────────────────
        public string Kalite { get; set; }
        public string Cesit { get; set; }
        public string Renk { get; set; }
        public string Uretici { get; set; }
        public string Parti { get; set; }
        public string Makine { get; set; }
        public string Plaka { get; set; }
        public string GgnLotNo { get; set; }
        public string Vardiya { get; set; }

        // ── Evrak / Fiş ───────────────────────────────────────────────────────
        public string SiparisNo { get; set; }
        public string IsEmriNo { get; set; }
        public string BelgeNo { get; set; }
        public string FisNo { get; set; }
        public string LogoFisNo { get; set; }
        public string LojistikFirma { get; set; }
        public string Sezon { get; set; }

        // ── Firma & Dönem ─────────────────────────────────────────────────────
        public int FirmaNo { get; set; }
        public string DonemNo { get; set; }
        public string Kullanici { get; set; }
        public string KayitEden { get; set; }
        public string Guncelleyen { get; set; }

        // ── Entegrasyon & Bayraklar ───────────────────────────────────────────
        public int EntegrasyonId { get; set; }
        public int KioskId { get; set; }
        /// <summary>
        /// Nullable, unlike EntegrasyonId and KioskId, which default to 0 when not set.
        /// </summary>
        public int? AktarimId { get; set; }
        public bool ManuelKayit { get; set; }
        public bool Satildi { get; set; }
        public bool Aktarildi { get; set; }
        public bool Kilitli { get; set; }

        // ── Serbest ───────────────────────────────────────────────────────────
        public string Aciklama { get; set; }

        // ── Silme ─────────────────────────────────────────────────────────────
        public bool Silindi { get; set; }
    }

}
