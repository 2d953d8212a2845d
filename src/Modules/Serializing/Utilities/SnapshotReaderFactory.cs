/*
 * Wraps each supported MongoDB source (a BsonValue, a BsonDocument, a binary BSON stream or JSON
 * text) in a new SnapshotReader with default SnapshotOptions.
 */
using System.IO;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public static class SnapshotReaderFactory
{
	public static SnapshotReader Create(BsonValue      value) => new(new BsonValueReader          (value));
	public static SnapshotReader Create(BsonDocument   document) => new(new BsonDocumentReader   (document));
	public static SnapshotReader Create(Stream         stream) => new(new BsonBinaryReader      (stream));
	public static SnapshotReader Create(TextReader     textReader) => new(new JsonReader         (textReader));
}
