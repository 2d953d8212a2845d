namespace Veltedor.Kernel;

/// <summary>
/// Represents an object that declares a unique identifier of itself.
/// </summary>
public interface IIdentifiable
{
    /// <summary>
    /// Gets the unique identifier of this object.
    /// </summary>
    Guid Identifier { get; }
}
