/*
 * Declares a generic contract that lets code read or set any entity's key through one Id property.
 */
namespace MFTDbHubLib
{
    public interface IIdentifier<T>
    {
        T Id { get; set; }
    }
}
