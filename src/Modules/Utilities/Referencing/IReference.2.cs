namespace Veltedor.Modules.Utilities.Referencing;

/// <summary>
/// Non-generic view of a reference, exposing its value type and whether it is still usable.
/// </summary>
public interface IReference
{
    Type ValueType { get; }
    bool IsValid { get; }
}
