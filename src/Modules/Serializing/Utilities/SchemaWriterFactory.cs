/*
 * Builds SchemaWriter instances over a BsonDocument, a binary BSON stream or JSON text, and
 * CreateSchema runs a serializer's schema generation inside one root document.
 */
using System.IO;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public static class SchemaWriterFactory
{
    #region Methods

    public static SchemaWriter Create(BsonDocument document) => new(new BsonDocumentWriter(document));


    public static SchemaWriter Create(Stream stream) => new(new BsonBinaryWriter(stream));


    public static SchemaWriter Create(TextWriter textWriter, Action<JsonWriterSettings>? settings = null)
    {
        // The writer freezes its settings, so the callback changes them before it is built.
        var jsonSettings = new JsonWriterSettings();
        settings?.Invoke(jsonSettings);
        var jsonWriter = new JsonWriter(textWriter, jsonSettings);
        return new SchemaWriter(jsonWriter);
    }


    public static void CreateSchema(ISnapshotSerializer serializer, out BsonDocument document)
    {
        // The collection expression gives a fresh empty BsonDocument that the document writer
        // fills, so the out value holds the finished schema once the root document closes.
        document = [];
        var writer = Create(document);

        writer.WriteStartDocument();
        serializer.GenerateJsonSchema(writer);
        writer.WriteEndDocument();
    }


    public static void CreateSchema(ISnapshotSerializer serializer, Stream stream)
    {
        var writer = Create(stream);

        // The root start and end come from here, so GenerateJsonSchema writes only the keywords
        // inside.
        writer.WriteStartDocument();
        serializer.GenerateJsonSchema(writer);
        writer.WriteEndDocument();
    }
    #endregion
}
