/*
 * Serializes a three-field document to bytes and nests it as a raw document. It then walks a
 * reader into that raw document to print field A, followed by the outer document.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor;

public static class Launcher
{
	public static async Task Main(string[] arguments)
	{
		BsonDocument data = new()
		{
			["A"] = 1,
			["B"] = 1.01,
			["C"] = "Hello?"
		};
		
		BsonDocument document = new()
		{
			["Raw"] = new RawBsonDocument(data.ToBson())
		};

		BsonDocumentReader reader = new(document);
		reader.ReadStartDocument();
		reader.ReadName("Raw");
		reader.ReadStartDocument();
		reader.ReadName("A");
		Console.WriteLine(reader.ReadInt32());
		Console.WriteLine(document);
	}
}
