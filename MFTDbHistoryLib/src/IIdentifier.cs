/*
 * Gives a record a typed key that can be read and replaced.
 */
namespace MFTDbHistoryLib {
    public interface IIdentifier<T> { 
        T Id { get; set; } 
    }
}
