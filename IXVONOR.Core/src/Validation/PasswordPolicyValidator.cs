using System.Linq;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// Kullanıcı şifre politikası validator'u.
    /// </summary>
    public class PasswordPolicyValidator
    {
        /// <summary>
        /// Minimum şifre uzunluğu (legacy compatibility).
        /// </summary>
        public const int MinLength = 6;

        /// <summary>
        /// Minimum şifre uzunluğu (security best practices).
        /// </summary>
        public const int MinLengthStrong = 8;

        /// <summary>
        /// Büyük harf zorunlu mu.
        /// </summary>
        public const bool RequireUppercase = false;

        /// <summary>
        /// Küçük harf zorunlu mu.
        /// </summary>
        public const bool RequireLowercase = false;

        /// <summary>
        /// Rakam zorunlu mu.
        /// </summary>
        public const bool RequireDigit = false;

        /// <summary>
        /// Özel karakter zorunlu mu.
        /// </summary>
        public const bool RequireSpecialChar = false;

        /// <summary>
        /// Şifreyi validate eder.
        /// </summary>
        /// <param name="password">Şifre.</param>
        /// <param name="requireStrong">Güçlü şifre politikası uygula mı.</param>
        /// <returns>Validation sonucu.</returns>
        public static ValidationResult Validate(string password, bool requireStrong = false)
        {
            var result = new ValidationResult();

            // An empty or whitespace-only password returns a single error and skips the length
            // check.
            if (string.IsNullOrWhiteSpace(password))
            {
                result.AddError("Şifre boş olamaz");
                return result;
            }

            // For example, with requireStrong false a 6-character password passes, and with true
            // it needs 8.
            int minLen = requireStrong ? MinLengthStrong : MinLength;
            // Length counts every character, including leading and trailing spaces.
            if (password.Length < minLen)
            {
                result.AddError($"Şifre en az {minLen} karakter olmalıdır");
            }

            return result;
        }

        /// <summary>
        /// The Require flags and these helpers are not referenced by Validate; only length is
        /// enforced.
        /// </summary>
        private static bool ContainsUppercase(string password) => password.Any(char.IsUpper);
        private static bool ContainsLowercase(string password) => password.Any(char.IsLower);
        private static bool ContainsDigit(string password) => password.Any(char.IsDigit);
        private static bool ContainsSpecialChar(string password) => password.Any(c => !char.IsLetterOrDigit(c));
    }
}
