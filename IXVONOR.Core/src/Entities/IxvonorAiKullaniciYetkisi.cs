/*
 * Holds one row of per-user flags and a daily limit, keyed by KullaniciId and linked to that user
 * through a virtual navigation property.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAiKullaniciYetkisi : IEntity
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public DateTime? GuncellemeZamani { get; set; }

        public int KullaniciId { get; set; }
        public bool AiChatYetkisi { get; set; }
        public bool VoiceChatYetkisi { get; set; }
        public bool RaporOlusturmaYetkisi { get; set; }
        public bool LogoVeriSorgulama { get; set; }
        /// <summary>
        /// A free-form string; this entity imposes no format on it.
        /// </summary>
        public string VeriErisimTablolari { get; set; }
        public int GunlukMesajLimiti { get; set; }
        public bool DevreDisi { get; set; }

        // Navigation
        public virtual IxvonorKullanici Kullanici { get; set; }
    }
}
