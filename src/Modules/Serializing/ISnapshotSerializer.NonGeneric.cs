using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing;

/// <summary>
/// Converts between instances and snapshots, and describes the snapshot layout as JSON schema.
/// </summary>
public interface ISnapshotSerializer
{
    /// <summary>
    /// Generate a new instance of the serializer target, and assign it to <paramref name="target"/>.
    /// </summary>
    /// <param name="target">Out-assigned new instance of the target.</param>
    void NewInstance(out object target);
    
    /// <summary>
    /// Generate JSON schema describing the structure of snapshots that the serializer will read and write.
    /// </summary>
    /// <param name="schema">The writer to write the JSON schema to.</param>
    void GenerateJsonSchema(SchemaWriter schema);
    
    /// <summary>
    /// Load a snapshot from a reader into a target.
    /// </summary>
    /// <param name="target">The target to load the snapshot into.</param>
    /// <param name="reader">The reader to load the snapshot from.</param>
    void LoadSnapshot(ref object target, SnapshotReader reader);
    
    /// <summary>
    /// Save the target into a snapshot.
    /// </summary>
    /// <param name="target">The target to save as a snapshot.</param>
    /// <param name="writer">The writer to output the snapshot into.</param>
    void SaveSnapshot(in object target, SnapshotWriter writer);
}
