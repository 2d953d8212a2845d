/*
 * Lets a type load itself from a snapshot reader and save itself to a BSON writer, with the
 * provider passed along.
 */
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Serializing;

public interface ICustomizedSerialization {
    void OnLoadSnapshot(SnapshotReader reader, ISerializationProvider context);
    void OnSaveSnapshot(MongoDB.Bson.IO.IBsonWriter writer, ISerializationProvider context);
    
    static virtual void GenerateJsonSchema(SchemaWriter schema) { }
}
