/*
 * Checks a movement entity's required fields and collects every broken rule into a single
 * ValidationResult. A null entity yields exactly one error and stops there. Otherwise each check
 * runs on its own, so one call can report several messages.
 */
using IXVONOR.Core.Entities;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// IxvonorHareketler için validator.
    /// </summary>
    public class HareketValidator : IValidator<IxvonorHareketler>
    {
        /// <summary>
        /// Hareket nesnesini validate eder.
        /// </summary>
        public ValidationResult Validate(IxvonorHareketler entity)
        {
            var result = new ValidationResult();

            if (entity == null)
            {
                result.AddError("Hareket nesnesi null olamaz");
                return result;
            }

            // The id and code checks use <= 0, so a zero value counts as missing.
            if (entity.EtiketNumarasi <= 0)
            {
                result.AddError("Etiket Numarası 0'dan büyük olmalıdır");
            }

            // default is DateTime.MinValue, the value of a date that was never set.
            if (entity.Tarih == default)
            {
                result.AddError("Tarih boş olamaz");
            }

            if (entity.StokId <= 0)
            {
                result.AddError("Stok ID 0'dan büyük olmalıdır");
            }

            if (entity.DepoId <= 0)
            {
                result.AddError("Depo ID 0'dan büyük olmalıdır");
            }

            // Zero is accepted here, whereas SiparisDetayValidator requires a positive quantity.
            if (entity.Miktar < 0)
            {
                result.AddError("Miktar negatif olamaz");
            }

            if (entity.EvrakTipi <= 0)
            {
                result.AddError("Evrak Tipi 0'dan büyük olmalıdır");
            }

            if (entity.BirimId <= 0)
            {
                result.AddError("Birim ID 0'dan büyük olmalıdır");
            }

            if (entity.EntegrasyonId <= 0)
            {
                result.AddError("Entegrasyon ID 0'dan büyük olmalıdır");
            }

            if (entity.KioskId <= 0)
            {
                result.AddError("Kiosk ID 0'dan büyük olmalıdır");
            }

            return result;
        }
    }
}
