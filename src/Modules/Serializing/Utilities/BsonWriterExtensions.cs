/*
 * Extension methods that start a BSON array or document on a writer and return a scope whose
 * Dispose writes the matching end, so a using block keeps start and end paired.
 */
using System;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public static class BsonWriterExtensions
{
    public static BsonWriterArrayScope ArrayScope(this IBsonWriter writer)
    {
        return new BsonWriterArrayScope(writer);
    }

    public static BsonWriterDocumentScope DocumentScope(this IBsonWriter writer)
    {
        return new BsonWriterDocumentScope(writer);
    }

    /// <summary>
    /// As a ref struct the scope cannot be boxed or stored on the heap, so it lives only on the
    /// stack of its using block.
    /// </summary>
    public readonly ref struct BsonWriterArrayScope : IDisposable
    {
        public BsonWriterArrayScope(IBsonWriter writer)
        {
            writer.WriteStartArray();
            Writer = writer;
        }

        public IBsonWriter Writer { get; }

        public void Dispose()
        {
            Writer.WriteEndArray();
        }
    }

    public readonly ref struct BsonWriterDocumentScope : IDisposable
    {
        public BsonWriterDocumentScope(IBsonWriter writer)
        {
            Writer = writer;
            writer.WriteStartDocument();
        }

        public IBsonWriter Writer { get; }

        public void Dispose()
        {
            Writer.WriteEndDocument();
        }
    }
}
