using System.Diagnostics;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing;

/// <summary>
/// Wraps convenient extension methods for serialization operations.
/// </summary>
public static class SerializationProviderExtensions
{
    #region Serializer Procure

    /// <summary>
    /// Queries for a serializer of a generic target type with nullability.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize and deserialize.</typeparam>
    [DebuggerStepThrough, StackTraceHidden]
    public static ISnapshotSerializer<TTarget>? GetSerializer<TTarget>(this ISerializationProvider provider)
        => (ISnapshotSerializer<TTarget>?)provider.GetSerializer(typeof(TTarget));

    /// <summary>
    /// Queries for a serializer of a generic target type without nullability.
    /// Throws if no serializer is found.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize or deserialize.</typeparam>
    /// <exception cref="Exception">Cannot find required serializer.</exception>
    public static ISnapshotSerializer<TTarget> RequireSerializer<TTarget>(this ISerializationProvider provider)
        => (ISnapshotSerializer<TTarget>?)provider.GetSerializer(typeof(TTarget))
            ?? throw new Exception($"Cannot find required serializer for {typeof(TTarget)}.");

    /// <summary>
    /// Queries for a serializer of a dynamic target type.
    /// Throws if no serializer is found.
    /// </summary>
    /// <param name="provider"></param>
    /// <param name="targetType">The target type to serialize and deserialize.</param>
    /// <exception cref="Exception">Cannot find required serializer.</exception>
    public static ISnapshotSerializer RequireSerializer(this ISerializationProvider provider, Type targetType)
        => provider.GetSerializer(targetType)
            ?? throw new Exception($"Cannot find required serializer for \"{targetType}\".");

    #endregion

    #region Load Snapshot

    /// <summary>
    /// Loads the snapshot into the specified target object.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize and deserialize.</typeparam>
    public static void LoadSnapshot<TTarget>
        (this ISerializationProvider provider, ref TTarget target, SnapshotReader reader)
        => provider.RequireSerializer<TTarget>().LoadSnapshot(ref target, reader);

    /// <summary>
    /// Loads the snapshot into the specified target object.
    /// </summary>
    /// <param name="target">The target to load onto.</param>
    public static void LoadSnapshot
        (this ISerializationProvider provider, Type targetType, ref object target, SnapshotReader reader)
    {
        // Throws when no serializer is registered for targetType, so a missing registration
        // surfaces here rather than as a null call.
        ISnapshotSerializer serializer = provider.RequireSerializer(targetType);
        // The serializer may replace target, for instance when it is null or not of the
        // serializer's type, so callers must read it back after the call.
        serializer.LoadSnapshot(ref target, reader);
    }

    #endregion

    #region Save Snapshot

    /// <summary>
    /// Saves the snapshot of the specified target object.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize and deserialize.</typeparam>
    public static void SaveSnapshot<TTarget>(
        this ISerializationProvider provider, in TTarget target, SnapshotWriter writer)
        => provider.RequireSerializer<TTarget>().SaveSnapshot(target, writer);

    /// <summary>
    /// Saves the snapshot of the specified target object.
    /// </summary>
    public static void SaveSnapshot(
        this ISerializationProvider provider, Type targetType, object target, SnapshotWriter writer)
    {
        // Resolves by the declared targetType, not target's runtime type, so a subclass instance
        // is saved with the base type's serializer.
        ISnapshotSerializer serializer = provider.RequireSerializer(targetType);
#pragma warning disable S3060
        // The typed serializer casts target to its own type, so a target that is not assignable to
        // targetType throws an invalid cast here.
        serializer.SaveSnapshot(target, writer);
#pragma warning restore S3060
    }

    #endregion

    #region Generate Json Schema

    /// <summary>
    /// Generates the json schema to the destination writer.
    /// </summary>
    /// <typeparam name="TTarget">The target type to generate the schema for.</typeparam>
    /// <param name="writer">The destination writer.</param>
    [DebuggerStepThrough, StackTraceHidden]
    public static void GenerateJsonSchema<TTarget>
        (this ISerializationProvider provider, SchemaWriter writer)
        => provider.RequireSerializer<TTarget>().GenerateJsonSchema(writer);

    #endregion

    #region Member Save, Load

    /// <summary>
    /// Saves a member of a serializable structure.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize and deserialize.</typeparam>
    public static void SaveMember<TTarget>(
        this ISerializationProvider provider,
        in TTarget member, SnapshotWriter writer,
        [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // The name is written before the value so that LoadMember can find it again with Locate;
        // both default to the caller's member name, so a property getter and setter pair match.
        writer.WriteName(name);
        provider.SaveSnapshot(member, writer);
    }
    /// <summary>
    /// Loads a member of a serializable structure.
    /// </summary>
    /// <typeparam name="TTarget">The target type to serialize and deserialize.</typeparam>
    public static void LoadMember<TTarget>
        (this ISerializationProvider provider,
        ref TTarget member, SnapshotReader reader,
        [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Locate must come before loading so that the reader is positioned on the value that
        // SaveMember wrote under the same name.
        reader.Locate(name);
        provider.LoadSnapshot(ref member, reader);
    }

    #endregion
}
