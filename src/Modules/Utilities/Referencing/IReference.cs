/*
 * Typed handles to stored values: the non-generic interface lets callers check validity and
 * content type, and Access recovers a ref to the value when the requested type matches.
 */
namespace Veltedor.Modules.Utilities.Referencing;

public interface IReference
{
    bool IsValid { get; }
    Type ValueType { get; }
}

public interface IReference<TContent> : IReference
{
    ref TContent Value { get; }
    /// <summary>
    /// Default implementation, so implementers get ValueType from TContent for free.
    /// </summary>
    Type IReference.ValueType => typeof(TContent);
}

public static class ReferenceExtension
{
    /// <summary>
    /// The match is on IReference&lt;TContent&gt; exactly; any other content type throws
    /// InvalidOperationException naming both types.
    /// </summary>
    public static ref TContent Access<TContent>(this IReference ambiguousReference)
    {
        if (ambiguousReference is IReference<TContent> reference)
            return ref reference.Value;

        throw new InvalidOperationException(
            $"Specified reference has content type {ambiguousReference.ValueType} instead of {typeof(TContent)}."
        );
    }
}
