/*
 * Holds one message in a conversation: its text, timing, token count, any generated SQL and result
 * data. SohbetId links it back to its IxvonorAiSohbet.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAiMesaj : IEntity
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }

        public int SohbetId { get; set; }
        public string Rol { get; set; }
        public string MetinIcerik { get; set; }
        public DateTime MesajZamani { get; set; }
        public int TokenSayisi { get; set; }
        /// <summary>
        /// Nothing in the entity ties SqlUretildiMi to UretilenSql; whoever saves the message keeps
        /// the two consistent.
        /// </summary>
        public bool SqlUretildiMi { get; set; }
        public string UretilenSql { get; set; }
        public string SonucTipi { get; set; }
        public string ModelKullanildi { get; set; }
        public int IslemSuresiMs { get; set; }
        public string VeriJson { get; set; }

        // Navigation
        public virtual IxvonorAiSohbet Sohbet { get; set; }
    }
}
