/*
 * Checks an order line for a null entity and then for positive order id, stock id and quantity,
 * collecting every failure into one result. Several messages can be returned together.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// IxvonorSiparisDetay için validator.
    /// </summary>
    public class SiparisDetayValidator : IValidator<IxvonorSiparisDetay>
    {
        /// <summary>
        /// Sipariş Detay nesnesini validate eder.
        /// </summary>
        public ValidationResult Validate(IxvonorSiparisDetay entity)
        {
            var result = new ValidationResult();

            if (entity == null)
            {
                result.AddError("Sipariş Detay nesnesi null olamaz");
                return result;
            }

            if (entity.SiparisId <= 0)
            {
                result.AddError("Sipariş ID 0'dan büyük olmalıdır");
            }

            if (entity.StokId <= 0)
            {
                result.AddError("Stok ID 0'dan büyük olmalıdır");
            }

            // A zero quantity is rejected here, unlike in HareketValidator.
            if (entity.Miktar <= 0)
            {
                result.AddError("Miktar 0'dan büyük olmalıdır");
            }

            return result;
        }
    }
}
