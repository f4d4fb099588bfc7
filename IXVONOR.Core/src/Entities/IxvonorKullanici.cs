/*
 * Audited record holding AdiSoyadi, KullaniciAdi, Sifre and an active flag. Other entities refer
 * to it by KullaniciId.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorKullanici : IEntity, IAuditable
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public int? KayitEdenKullanici { get; set; }
        public DateTime? GuncellemeZamani { get; set; }
        public int? GuncelleyenKullanici { get; set; }
        public string AdiSoyadi { get; set; }
        /// <summary>
        /// No uniqueness rule is declared on this property here.
        /// </summary>
        public string KullaniciAdi { get; set; }
        public string Sifre { get; set; }
        public bool Aktif { get; set; }
    }
}
