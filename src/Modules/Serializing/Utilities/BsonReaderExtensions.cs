/*
 * Extension methods that start a BSON array or document on a reader and return a scope whose
 * Dispose reads the matching end, so a using block keeps start and end paired.
 */
using System;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public static class BsonReaderExtensions
{
    public static BsonReaderArrayScope ArrayScope(this IBsonReader reader)
    {
        return new BsonReaderArrayScope(reader);
    }

    public static BsonReaderDocumentScope DocumentScope(this IBsonReader reader)
    {
        return new BsonReaderDocumentScope(reader);
    }

    /// <summary>
    /// As a ref struct the scope cannot be boxed or stored on the heap, so it lives only on the
    /// stack of the using block that opened it.
    /// </summary>
    public readonly ref struct BsonReaderArrayScope : IDisposable
    {
        public BsonReaderArrayScope(IBsonReader reader)
        {
            reader.ReadStartArray();
            Reader = reader;
        }

        public IBsonReader Reader { get; }

        public void Dispose()
        {
            Reader.ReadEndArray();
        }
    }

    public readonly ref struct BsonReaderDocumentScope : IDisposable
    {
        public BsonReaderDocumentScope(IBsonReader reader)
        {
            Reader = reader;
            reader.ReadStartDocument();
        }

        public IBsonReader Reader { get; }

        public void Dispose()
        {
            Reader.ReadEndDocument();
        }
    }
}
