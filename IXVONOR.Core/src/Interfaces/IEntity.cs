/*
 * Requires an int LogicalRef key on every entity class that implements it.
 */
namespace IXVONOR.Core.Interfaces
{
    public interface IEntity
    {
        int LogicalRef { get; set; }
    }
}
