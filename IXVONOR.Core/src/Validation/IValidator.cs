/*
 * Declares validation of one entity of type T that returns a ValidationResult.
 */
namespace IXVONOR.Core.Validation
{
    public interface IValidator<T>
    {
        ValidationResult Validate(T entity);
    }
}
