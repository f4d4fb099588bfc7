/*
 * Rejects a null permission or one whose user id is zero or negative, returning the errors in one
 * result.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// IxvonorYetki için validator.
    /// </summary>
    public class YetkiValidator : IValidator<IxvonorYetki>
    {
        /// <summary>
        /// Yetki nesnesini validate eder.
        /// </summary>
        public ValidationResult Validate(IxvonorYetki entity)
        {
            var result = new ValidationResult();

            if (entity == null)
            {
                result.AddError("Yetki nesnesi null olamaz");
                return result;
            }

            if (entity.KullaniciId <= 0)
            {
                result.AddError("Kullanıcı ID 0'dan büyük olmalıdır");
            }

            return result;
        }
    }
}
