/*
 * Keeps settings in a flat key:value text file named config.ini in the application's base
 * directory, creating it on first use with kiosk number 1, port COM1 and a default source
 * connection string. No values are cached: every get or set reads the whole file again, and a set
 * rewrites it. Keys match by case-insensitive prefix "KEY:", and the typed getters fall back to
 * built-in defaults when a key is missing or unreadable.
 */
using System;
using System.IO;

namespace IXVONOR.Services.Config
{
    public static class ConfigHelper
    {
        private static readonly string ConfigFilePath;

        // Konfigürasyon dosyası yoksa ilk çalıştırma için kullanılan varsayılan
        // kaynak (LOGO) bağlantı dizesi.
        private const string VarsayilanKaynakBaglanti =
            "Data Source=192.168.16.18;Initial Catalog=LOGOURETIM;User Id=mirolia;Password=<PASSWORD>;Connect Timeout=30;";

        /// <summary>
        /// Runs once, before any member is first used. If the file cannot be created here, the
        /// exception surfaces as a TypeInitializationException on every later access to the class.
        /// </summary>
        static ConfigHelper()
        {
            // config.ini dosyası uygulamanın çalıştığı dizinde olmalı
            ConfigFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini");
            
            // Eğer config.ini yoksa oluştur
            EnsureConfigFileExists();
        }

        private static void EnsureConfigFileExists()
        {
            if (!File.Exists(ConfigFilePath))
            {
                string defaultConfig =
                    $"KIOSKNO:1\r\nCOMPORTNUMARASI:COM1\r\nKAYNAKBAGLANTI:{VarsayilanKaynakBaglanti}";
                File.WriteAllText(ConfigFilePath, defaultConfig);
            }
        }

        public static string GetValue(string key)
        {
            if (!File.Exists(ConfigFilePath))
            {
                EnsureConfigFileExists();
            }

            var lines = File.ReadAllLines(ConfigFilePath);
            // Only the first line starting with the key and a colon counts, so a duplicated key is
            // read from its earliest line.
            var line = Array.Find(lines, l => l.StartsWith(key + ":", StringComparison.OrdinalIgnoreCase));
            
            if (line != null)
            {
                int index = line.IndexOf(':');
                // A line such as "KIOSKNO:" with nothing after the colon gives null. Only the
                // first colon splits key from value, so values that themselves contain colons are
                // kept whole.
                if (index >= 0 && index < line.Length - 1)
                {
                    return line.Substring(index + 1).Trim();
                }
            }

            return null;
        }

        public static void SetValue(string key, string value)
        {
            if (!File.Exists(ConfigFilePath))
            {
                EnsureConfigFileExists();
            }

            var lines = File.ReadAllLines(ConfigFilePath);
            var updated = false;

            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith(key + ":", StringComparison.OrdinalIgnoreCase))
                {
                    // The first matching line is rewritten with the key's casing as passed; the
                    // value is written without trimming.
                    lines[i] = $"{key}:{value}";
                    updated = true;
                    break;
                }
            }

            if (!updated)
            {
                var list = new System.Collections.Generic.List<string>(lines);
                list.Add($"{key}:{value}");
                lines = list.ToArray();
            }

            File.WriteAllLines(ConfigFilePath, lines);
        }

        public static int GetKioskNo()
        {
            string value = GetValue("KIOSKNO");
            if (int.TryParse(value, out int kioskNo))
                return kioskNo;
            // A missing or non-numeric KIOSKNO gives 1; int.TryParse returns false for the null
            // that GetValue returns.
            return 1;
        }

        public static string GetComPortNumarasi()
        {
            return GetValue("COMPORTNUMARASI") ?? "COM1";
        }

        /// <summary>
        /// Kaynak (LOGO) veritabanı bağlantı dizesini döndürür.
        /// Dosyada yoksa varsayılan değeri döndürür.
        /// </summary>
        public static string GetKaynakBaglantiStringi()
        {
            string value = GetValue("KAYNAKBAGLANTI");
            // An empty or whitespace-only value also falls back to the default, not only a missing
            // key.
            return string.IsNullOrWhiteSpace(value) ? VarsayilanKaynakBaglanti : value.Trim();
        }
    }
}
