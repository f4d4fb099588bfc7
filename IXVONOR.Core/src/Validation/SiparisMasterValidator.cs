/*
 * Checks an order header for a null entity, positive integration, customer and warehouse ids, and
 * both dates being set. Every failed check adds its own message.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// IxvonorSiparisMaster için validator.
    /// </summary>
    public class SiparisMasterValidator : IValidator<IxvonorSiparisMaster>
    {
        /// <summary>
        /// Sipariş nesnesini validate eder.
        /// </summary>
        public ValidationResult Validate(IxvonorSiparisMaster entity)
        {
            var result = new ValidationResult();

            if (entity == null)
            {
                result.AddError("Sipariş nesnesi null olamaz");
                return result;
            }

            if (entity.EntegrasyonId <= 0)
            {
                result.AddError("Entegrasyon ID 0'dan büyük olmalıdır");
            }

            // Each date is compared with DateTime.MinValue, its default. The delivery date is not
            // compared with the order date.
            if (entity.Tarih == default)
            {
                result.AddError("Tarih boş olamaz");
            }

            if (entity.TeslimTarihi == default)
            {
                result.AddError("Teslim Tarihi boş olamaz");
            }

            if (entity.MusteriId <= 0)
            {
                result.AddError("Müşteri ID 0'dan büyük olmalıdır");
            }

            if (entity.DepoId <= 0)
            {
                result.AddError("Depo ID 0'dan büyük olmalıdır");
            }

            return result;
        }
    }
}
