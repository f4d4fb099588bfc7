/*
 * Configuration row for one model endpoint: a name, provider, URL, stored key, model code, token
 * cap, active flag and a sort position.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAiModel : IEntity
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public DateTime? GuncellemeZamani { get; set; }

        public string Adi { get; set; }
        public string Saglayici { get; set; }
        public string ApiUrl { get; set; }
        public string ApiAnahtarSifreli { get; set; }
        public string ModelKodu { get; set; }
        public int MaxToken { get; set; }
        public bool Aktif { get; set; }
        public string Aciklama { get; set; }
        /// <summary>
        /// An ordering value; the entity does not make it unique.
        /// </summary>
        public int Sira { get; set; }
    }
}
