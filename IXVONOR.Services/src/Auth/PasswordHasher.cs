using System;
using System.Security.Cryptography;
using System.Text;

namespace IXVONOR.Services.Auth
{
    /// <summary>
    /// Parolalar için güvenli, tuzlanmış (salt) tek yönlü özet (hash) üretimi
    /// ve doğrulama. PBKDF2-HMAC-SHA256 kullanır.
    ///
    /// Saklanan özet biçimi:  &lt;iterasyon&gt;:&lt;hexsalt&gt;:&lt;hexhash&gt;
    /// Eski (düz metin) parolalarla geriye dönük uyumluluk: ':' içermeyen
    /// değerler düz metin kabul edilir.
    /// </summary>
    public static class PasswordHasher
    {
        /// <summary>
        /// Stored form example: "10000:" + 32 hex chars (16-byte salt) + ":" + 64 hex chars
        /// (32-byte key).
        /// </summary>
        private const int SaltSize = 16;      // 128 bit salt
        private const int HashSize = 32;      // 256 bit türetilmiş anahtar
        private const int Iterations = 10000; // PBKDF2 iterasyon sayısı
        private const char Separator = ':';

        /// <summary>
        /// Düz metin parolayı kriptografik olarak tuzlanmış bir özete dönüştürür.
        /// </summary>
        public static string Hash(string password)
        {
            // Empty as well as null throws. A password must have at least one character.
            if (string.IsNullOrEmpty(password))
                throw new ArgumentNullException(nameof(password));

            byte[] salt = new byte[SaltSize];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(salt);
            }

            byte[] key = Pbkdf2(password, salt, Iterations, HashSize);

            // The iteration count is stored with each hash, so raising Iterations leaves existing
            // hashes verifiable.
            return string.Concat(Iterations, Separator, BytesToHex(salt), Separator, BytesToHex(key));
        }

        /// <summary>
        /// Bir (plain text) parolanın, saklanan özetle eşleşip eşleşmediğini doğrular.
        /// Eski (düz metin) parolalar geriye dönük uyumluluk için yine de desteklenir.
        /// </summary>
        public static bool Verify(string password, string storedHash)
        {
            // An empty password never verifies, which matches Hash refusing to produce one.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash))
                return false;

            // Geriye dönük uyumluluk: ':' içermiyorsa eski (düz metin) format kabul edilir
            // ve doğrudan karşılaştırılır.
            if (!storedHash.Contains(Separator.ToString()))
            {
                return password == storedHash;
            }

            string[] parts = storedHash.Split(Separator);
            // Any value with a ':' but not exactly three parts fails.
            if (parts.Length != 3)
                return false;

            int iterations;
            if (!int.TryParse(parts[0], out iterations))
                return false;

            // HexToBytes throws on odd length or non-hex characters. Verify does not catch this,
            // so a malformed stored value throws instead of returning false.
            byte[] salt = HexToBytes(parts[1]);
            byte[] expected = HexToBytes(parts[2]);
            // The output length comes from the stored hash, so hashes of other lengths still
            // verify.
            byte[] actual = Pbkdf2(password, salt, iterations, expected.Length);

            return ConstantTimeEquals(actual, expected);
        }

        /// <summary>
        /// Saklanan değerin eski düz metin formatında olup olmadığını döndürür.
        /// </summary>
        public static bool IsLegacyHash(string storedHash)
        {
            return !string.IsNullOrEmpty(storedHash) && !storedHash.Contains(Separator.ToString());
        }

        /// <summary>
        /// Düz metin parolayı yeni formattaki özete dönüştürür.
        /// </summary>
        public static string Upgrade(string plainTextPassword)
        {
            return Hash(plainTextPassword);
        }

        private static byte[] Pbkdf2(string password, byte[] salt, int iterations, int outputBytes)
        {
            using (var derive = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256))
            {
                return derive.GetBytes(outputBytes);
            }
        }

        /// <summary>
        /// Zamana dayalı saldırı önlemek için sabit süreli karşılaştırma.
        /// </summary>
        private static bool ConstantTimeEquals(byte[] a, byte[] b)
        {
            // A length mismatch returns early. Only the byte-content comparison takes constant
            // time.
            if (a.Length != b.Length)
                return false;

            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                // ORing the XORs records any difference without branching per byte.
                diff |= a[i] ^ b[i];
            }

            return diff == 0;
        }

        private static string BytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                // Writes lowercase two-digit hex. HexToBytes accepts either case.
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }

        private static byte[] HexToBytes(string hex)
        {
            if (hex.Length % 2 != 0)
                throw new ArgumentException("Geçersiz hex string.", nameof(hex));

            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < hex.Length; i += 2)
            {
                bytes[i / 2] = Convert.ToByte(hex.Substring(i, 2), 16);
            }
            return bytes;
        }
    }
}
