using System.Collections.Generic;

namespace IXVONOR.Core.Validation
{
    /// <summary>
    /// Validation işleminin sonucu.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Validation geçerli mi.
        /// </summary>
        public bool IsValid => Errors.Count == 0;

        /// <summary>
        /// Hata mesajları.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        /// <summary>
        /// Uyarı mesajları.
        /// </summary>
        public List<string> Warnings { get; } = new List<string>();

        /// <summary>
        /// Hata ekler.
        /// </summary>
        public void AddError(string error)
        {
            // IsValid is derived from this list, so adding any error makes the result invalid;
            // warnings never affect IsValid.
            Errors.Add(error);
        }

        /// <summary>
        /// Uyarı ekler.
        /// </summary>
        public void AddWarning(string warning)
        {
            // Warnings are collected apart from errors and do not block validity.
            Warnings.Add(warning);
        }
    }
}
