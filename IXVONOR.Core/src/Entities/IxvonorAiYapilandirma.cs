/*
 * Settings row holding global switches, prompt text, a per-message token cap, a temperature value
 * and a base URL, plus an optional link to the active model.
 */
using IXVONOR.Core.Interfaces;
using System;

namespace IXVONOR.Core.Entities
{
    public class IxvonorAiYapilandirma : IEntity
    {
        public int LogicalRef { get; set; }
        public DateTime KayitZamani { get; set; }
        public DateTime? GuncellemeZamani { get; set; }

        /// <summary>
        /// Null means no model is selected, and AktifModel then has nothing to load.
        /// </summary>
        public int? AktifModelId { get; set; }
        public bool AiAktif { get; set; }
        public bool VoiceChatAktif { get; set; }
        public bool LogoVeritabaniErisimAktif { get; set; }
        public string SistemPrompt { get; set; }
        public int MaxTokenPerMesaj { get; set; }
        /// <summary>
        /// A double with no range check in this entity.
        /// </summary>
        public double SicaklikParametresi { get; set; }
        public bool SohbetGecmisiSakla { get; set; }
        public string OllamaBaseUrl { get; set; }

        // Navigation
        public virtual IxvonorAiModel AktifModel { get; set; }
    }
}
