/*
 * Fluent helper that registers TSerializer for TTarget on the context by Type and returns the same
 * context, so calls can chain.
 */
namespace Veltedor.Modules.Serializing;

public static class SerializationContextExtensions {
    public static ISerializationContext WithSerializer<TTarget, TSerializer>(this ISerializationContext context) {
        context.SetSerializer(typeof(TTarget), typeof(TSerializer));
        return context;
    }
}
