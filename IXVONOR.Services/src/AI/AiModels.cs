/*
 * Plain data carriers for the AI layer: chat history entries with a role and content, provider and
 * model settings, a response wrapper, the context handed to the engine, and table schema
 * descriptions. AiCevap's two factories fill SonucTipi, Basarili and either HataMesaji or
 * MetinIcerik together, so callers can branch on SonucTipi alone. AiBaglam carries the
 * allowed-table list that the security check in AiGuvenlikServisi compares a query against.
 */
using System.Collections.Generic;

namespace IXVONOR.Services.AI
{
    /// <summary>AI API'ye gönderilecek mesaj geçmişi</summary>
    public class AiMesajDto
    {
        public string Rol { get; set; }
        public string Icerik { get; set; }

        public AiMesajDto() { }
        public AiMesajDto(string rol, string icerik)
        {
            Rol = rol;
            Icerik = icerik;
        }
    }

    /// <summary>AI model ayarları</summary>
    public class AiModelAyar
    {
        public string Saglayici { get; set; }    // OpenAI, Anthropic, Google
        public string ApiUrl { get; set; }
        public string ApiAnahtari { get; set; }
        public string ModelKodu { get; set; }
        /// <summary>
        /// Unless set explicitly, every instance starts with MaxToken 2000 and Sicaklik 0.3; the
        /// parameterless constructor relies on these initializers.
        /// </summary>
        public int MaxToken { get; set; } = 2000;
        public double Sicaklik { get; set; } = 0.3;

        public AiModelAyar() { }
    }

    /// <summary>AI yanıt wrapper</summary>
    public class AiCevap
    {
        public bool Basarili { get; set; }
        public string MetinIcerik { get; set; }
        public string HataMesaji { get; set; }
        public int TokenKullanimi { get; set; }
        public string ModelKullanildi { get; set; }
        public int IslemSuresiMs { get; set; }
        public string UretilenSql { get; set; }
        public System.Data.DataTable TabloVerisi { get; set; }
        /// <summary>
        /// A response built directly with new keeps "metin" unless set; Hata switches it to "hata"
        /// and Metin keeps "metin".
        /// </summary>
        public string SonucTipi { get; set; } = "metin"; // metin, tablo, grafik, hata

        /// <summary>Hata cevabı oluşturur</summary>
        public static AiCevap Hata(string mesaj)
        {
            // MetinIcerik stays null and TokenKullanimi stays 0 on error responses.
            return new AiCevap { Basarili = false, HataMesaji = mesaj, SonucTipi = "hata" };
        }

        /// <summary>Basit metin cevabı oluşturur</summary>
        public static AiCevap Metin(string icerik, int token = 0)
        {
            return new AiCevap { Basarili = true, MetinIcerik = icerik, TokenKullanimi = token, SonucTipi = "metin" };
        }
    }

    /// <summary>AI motoruna context bilgisi geçirir</summary>
    public class AiBaglam
    {
        public string AktifEkran { get; set; }
        public string AktifFiltreler { get; set; } // JSON formatında
        public int KullaniciId { get; set; }
        /// <summary>
        /// Starts as an empty list, not null; passed as is to TabloErisimYetkisiVar, an empty list
        /// makes it return false for any query.
        /// </summary>
        public List<string> IzinliTablolar { get; set; } = new List<string>();
    }

    /// <summary>Logo tablosu şema bilgisi (System Prompt'a verilir)</summary>
    public class LogoTabloSema
    {
        public string TablAdi { get; set; }
        public string Aciklama { get; set; }
        public List<string> Kolonlar { get; set; } = new List<string>();
    }
}
