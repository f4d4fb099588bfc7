/*
 * Header row for a conversation owned by a user, holding start and last-message times and running
 * message and token totals.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAiSohbet : IEntity
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }

        public int KullaniciId { get; set; }
        public string Baslik { get; set; }
        public DateTime BaslangicZamani { get; set; }
        public DateTime SonMesajZamani { get; set; }
        /// <summary>
        /// These totals are stored on the header and not computed from messages here, so whoever
        /// saves a message must also update them.
        /// </summary>
        public int ToplamMesajSayisi { get; set; }
        public int ToplamTokenKullanimi { get; set; }
        public bool Aktif { get; set; }

        // Navigation
        public virtual IxvonorKullanici Kullanici { get; set; }
    }
}
