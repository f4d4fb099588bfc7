/*
 * Validates a user's full name, user name and password, adding each failure to one result. The
 * password rules come from PasswordPolicyValidator with the strong flag off, so a six-character
 * minimum applies, and its messages are copied over as errors.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// IxvonorKullanici için validator.
    /// </summary>
    public class KullaniciValidator : IValidator<IxvonorKullanici>
    {
        /// <summary>
        /// Kullanıcı nesnesini validate eder.
        /// </summary>
        public ValidationResult Validate(IxvonorKullanici entity)
        {
            var result = new ValidationResult();

            if (entity == null)
            {
                result.AddError("Kullanıcı nesnesi null olamaz");
                return result;
            }

            // Length counts surrounding spaces, so "  a" passes as three characters.
            if (string.IsNullOrWhiteSpace(entity.AdiSoyadi))
            {
                result.AddError("Adı Soyadı boş olamaz");
            }
            else if (entity.AdiSoyadi.Length < 3)
            {
                result.AddError("Adı Soyadı en az 3 karakter olmalıdır");
            }

            // The allowed length is 3 to 50 inclusive, and the else-if chain gives at most one
            // message for this field.
            if (string.IsNullOrWhiteSpace(entity.KullaniciAdi))
            {
                result.AddError("Kullanıcı Adı boş olamaz");
            }
            else if (entity.KullaniciAdi.Length < 3)
            {
                result.AddError("Kullanıcı Adı en az 3 karakter olmalıdır");
            }
            else if (entity.KullaniciAdi.Length > 50)
            {
                result.AddError("Kullanıcı Adı en fazla 50 karakter olabilir");
            }

            // A null or whitespace-only password yields only "Şifre boş olamaz"; "abc" yields the
            // six-character message.
            var pwResult = PasswordPolicyValidator.Validate(entity.Sifre, false);
            if (!pwResult.IsValid)
            {
                foreach (var error in pwResult.Errors)
                {
                    result.AddError(error);
                }
            }

            return result;
        }
    }
}
