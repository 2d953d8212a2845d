using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Serializers.BsonValues;
using Veltedor.Modules.Serializing.Serializers.Containers;
using Veltedor.Modules.Serializing.Serializers.Containers.SharedImplementation;
using Veltedor.Modules.Serializing.Serializers.Primitives;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Tests;

/// <summary>
/// A plain class served by a generated serializer.
/// </summary>
public class Shape
{
    /// <summary>
    /// The name of the shape.
    /// </summary>
    /// <remarks>Unique within a drawing.</remarks>
    public string Name = "";

    /// <summary>
    /// The corners of the shape.
    /// </summary>
    public List<int> Corners { get; set; } = [];

    public Dictionary<string, int> Tags { get; set; } = [];

    public DayOfWeek Day;

    public int? Layer;

    /// <summary>
    /// Only its getter is public, so it is not part of the snapshot.
    /// </summary>
    public int Hidden { get; private set; } = 1;

    public void Hide(int value) => Hidden = value;
}

public class Circle : Shape
{
    public double Radius;
}

public class Drawing
{
    public Shape? Main;

    public Shape? Empty;
}

/// <summary>
/// A value that adds a field of its own to its snapshot and reads it back.
/// </summary>
public struct Reading : ICustomizedSerialization
{
    public int Value;

    [SnapshotOptions(Ignored = true)]
    public int Doubled;

    public void OnLoadSnapshot(SnapshotReader reader, ISerializationProvider context)
    {
        reader.Locate("Doubled");
        Doubled = reader.ReadInt32();
    }

    public void OnSaveSnapshot(IBsonWriter writer, ISerializationProvider context)
    {
        writer.WriteName("Doubled");
        writer.WriteInt32(Value * 2);
    }
}

/// <summary>
/// An open serializer that fixes the key type of the dictionaries it serves.
/// </summary>
public class NumberKeyedSerializer<TValue>(ISnapshotSerializer<int> keys, ISnapshotSerializer<TValue> values)
    : DictionarySerializer<int, TValue>(keys, values);

public class SerializationTests
{
    /// <summary>
    /// Set up the way Workspace sets up its own context.
    /// </summary>
    public static SerializationContext NewContext() => new SerializationContext
    {
        EnableSerializerDesignation = true,
        EnableSerializerGeneration = true
    }.WithPrimitiveSerializers().WithArraySupport().WithEnumSupport().WithContainerSerializers().WithBsonValueSerializers();

    private static BsonDocument Save<T>(SerializationContext context, T value)
    {
        var document = new BsonDocument();
        var writer = new SnapshotWriter(new BsonDocumentWriter(document));
        writer.WriteStartDocument();
        context.SaveMember(value, writer, "Value");
        writer.WriteEndDocument();
        return document;
    }

    private static T Load<T>(SerializationContext context, SnapshotReader reader, T value = default!)
    {
        reader.ReadStartDocument();
        context.LoadMember(ref value, reader, "Value");
        reader.ReadEndDocument();
        return value;
    }

    /// <summary>
    /// Saves the value as the field "Value" of a document and loads it back, both through a
    /// BsonDocument and through JSON text; what comes back from the text saves as the same document.
    /// </summary>
    private static T RoundTrip<T>(T value, out BsonDocument document)
    {
        var context = NewContext();
        document = Save(context, value);

        var text = new StringWriter();
        var jsonWriter = new SnapshotWriter(new JsonWriter(text));
        jsonWriter.WriteStartDocument();
        context.SaveMember(value, jsonWriter, "Value");
        jsonWriter.WriteEndDocument();
        jsonWriter.Flush();
        var fromText = Load<T>(context, SnapshotReaderFactory.Create(new StringReader(text.ToString())));
        Assert.Equal(document, Save(context, fromText));

        return Load<T>(context, SnapshotReaderFactory.Create(document));
    }

    private static T RoundTrip<T>(T value) => RoundTrip(value, out _);

    [Fact]
    public void PrimitivesRoundTrip()
    {
        Assert.Equal(-7, RoundTrip(-7));
        Assert.Equal(long.MaxValue, RoundTrip(long.MaxValue));
        Assert.Equal((byte)200, RoundTrip((byte)200));
        Assert.Equal(ushort.MaxValue, RoundTrip(ushort.MaxValue));
        Assert.Equal(ulong.MaxValue, RoundTrip(ulong.MaxValue));
        Assert.Equal(1.5f, RoundTrip(1.5f));
        Assert.Equal(2.25, RoundTrip(2.25));
        Assert.True(RoundTrip(true));
        Assert.Equal("text", RoundTrip("text"));
        Assert.Null(RoundTrip<string?>(null));
        Assert.Equal(new byte[] { 1, 2, 3 }, RoundTrip(new byte[] { 1, 2, 3 }));
        var guid = Guid.NewGuid();
        Assert.Equal(guid, RoundTrip(guid));
        var time = new DateTime(2026, 12, 14, 10, 30, 15, 250, DateTimeKind.Utc);
        Assert.Equal(time, RoundTrip(time));
        Assert.Equal(DayOfWeek.Friday, RoundTrip(DayOfWeek.Friday, out var document));
        Assert.Equal("Friday", document["Value"].AsString);
        Assert.Equal(5, RoundTrip<int?>(5));
        Assert.Null(RoundTrip<int?>(null));
    }

    [Fact]
    public void ArraysAndMatricesRoundTrip()
    {
        Assert.Equal([3, 1, 2], RoundTrip(new[] { 3, 1, 2 }));
        Assert.Equal(new[] { 1.5, 2 }, RoundTrip((IReadOnlyList<double>)[1.5, 2]));

        var matrix = new[,] { { 1, 2, 3 }, { 4, 5, 6 } };
        Assert.Equal(matrix, RoundTrip(matrix, out var document));
        Assert.Equal(new BsonArray { 2, 3 }, document["Value"]["!Shape"]);

        // A null cell is written as BSON null and loads back as null.
        var texts = new[,] { { "a", null }, { null, "d" } };
        Assert.Equal(texts, RoundTrip(texts));
        // An empty first dimension is written as null and keeps the other lengths.
        Assert.Equal(3, RoundTrip(new int[0, 3]).GetLength(1));
    }

    [Fact]
    public void ContainersRoundTrip()
    {
        Assert.Equal([4, 5], RoundTrip(new List<int> { 4, 5 }));
        Assert.Equal(["x", "y"], RoundTrip<IList<string>>(["x", "y"]));
        Assert.Equal(new HashSet<int> { 1, 2 }, RoundTrip(new HashSet<int> { 1, 2 }));
        Assert.Equal(new HashSet<string> { "a" }, RoundTrip<IReadOnlySet<string>>(new HashSet<string> { "a" }));

        // String keys become field names; other keys are stored as key and value pairs.
        var byName = RoundTrip(new Dictionary<string, int> { ["one"] = 1, ["two"] = 2 }, out var named);
        Assert.Equal(new Dictionary<string, int> { ["one"] = 1, ["two"] = 2 }, byName);
        Assert.Equal(new BsonDocument { ["one"] = 1, ["two"] = 2 }, named["Value"]);
        var byNumber = RoundTrip<IReadOnlyDictionary<int, string>>(new Dictionary<int, string> { [1] = "one" }, out var numbered);
        Assert.Equal(new Dictionary<int, string> { [1] = "one" }, byNumber);
        Assert.Equal(new BsonArray { new BsonDocument { ["!Key"] = 1, ["!Value"] = "one" } }, numbered["Value"]);
        Assert.Equal(new Dictionary<int, string> { [2] = "two" }, RoundTrip(new Dictionary<int, string> { [2] = "two" }));
        Assert.Null(RoundTrip<Dictionary<int, string>?>(null));
        Assert.Equal(new KeyValuePair<string, int>("key", 3), RoundTrip(new KeyValuePair<string, int>("key", 3)));
        Assert.Null(RoundTrip<List<int>?>(null));

        // A stored null replaces the dictionary a member held, and a sequence that cannot grow is
        // replaced by the loaded list.
        var context = NewContext();
        SnapshotReader Stored(BsonValue value) => SnapshotReaderFactory.Create(new BsonDocument("Value", value));
        Assert.Null(Load<IDictionary<int, string>>(context, Stored(BsonNull.Value), new Dictionary<int, string> { [1] = "one" }));
        Assert.Null(Load<IReadOnlyDictionary<int, string>>(context, Stored(BsonNull.Value), new Dictionary<int, string> { [1] = "one" }));
        Assert.Null(Load<Dictionary<string, int>>(context, Stored(BsonNull.Value), new() { ["one"] = 1 }));
        Assert.Null(Load<IReadOnlyDictionary<string, int>>(context, Stored(BsonNull.Value), new Dictionary<string, int> { ["one"] = 1 }));
        Assert.Equal([1, 2], Load<IEnumerable<int>>(context, Stored(new BsonArray { 1, 2 }), new[] { 9 }));

        // At the end of the enclosing document there is no dictionary to load.
        var ended = SnapshotReaderFactory.Create(new BsonDocument());
        ended.ReadStartDocument();
        IDictionary<int, string> missing = new Dictionary<int, string>();
        context.RequireSerializer<IDictionary<int, string>>().LoadSnapshot(ref missing, ended);
        Assert.Null(missing);
        ended.ReadEndDocument();

        // An open serializer may fix some of the target's type arguments.
        context.SetSerializer(typeof(IDictionary<,>), typeof(NumberKeyedSerializer<>));
        Assert.IsType<NumberKeyedSerializer<bool>>(context.GetSerializer(typeof(IDictionary<int, bool>)));
    }

    [Fact]
    public void TypesObjectsAndBsonValuesRoundTrip()
    {
        Assert.Equal(typeof(Uri), RoundTrip(typeof(Uri)));
        Assert.Equal(typeof(Circle), RoundTrip(typeof(Circle)));
        // Commas inside a generic type's brackets are part of its name.
        Assert.Equal(typeof(Dictionary<string, Circle>), RoundTrip(typeof(Dictionary<string, Circle>)));
        Assert.Equal(typeof(ListLoader<Circle>), RoundTrip(typeof(ListLoader<Circle>)));
        Assert.Equal([1], Assert.IsType<List<int>>(RoundTrip<object>(new List<int> { 1 })));
        Assert.Equal(12, RoundTrip<object>(12));
        Assert.Equal("text", RoundTrip<object>("text"));

        var value = new BsonDocument { ["A"] = 1, ["B"] = new BsonArray { "x", BsonNull.Value } };
        Assert.Equal(value, RoundTrip(value));
        Assert.Equal(new BsonInt64(5), RoundTrip<BsonValue>(new BsonInt64(5)));
        Assert.Equal(BsonNull.Value, RoundTrip<BsonValue>(BsonNull.Value));
    }

    [Fact]
    public void GeneratedSerializerRoundTripsAPlainClass()
    {
        var shape = new Shape { Name = "outer", Corners = [1, 2], Tags = { ["red"] = 1 }, Day = DayOfWeek.Monday, Layer = 3 };
        shape.Hide(9);

        var loaded = RoundTrip(shape, out var document);

        Assert.Equal(("outer", "1,2", 1, DayOfWeek.Monday, 3), (loaded.Name, string.Join(",", loaded.Corners), loaded.Tags["red"], loaded.Day, loaded.Layer));
        Assert.Equal(1, loaded.Hidden);
        Assert.False(document["Value"].AsBsonDocument.Contains(nameof(Shape.Hidden)));

        // A subclass value keeps its type through the type header.
        var drawing = RoundTrip(new Drawing { Main = new Circle { Name = "inner", Radius = 0.5 } }, out document);
        var circle = Assert.IsType<Circle>(drawing.Main);
        Assert.Equal(("inner", 0.5), (circle.Name, circle.Radius));
        Assert.Null(drawing.Empty);
        Assert.Equal(typeof(Circle).AssemblyQualifiedName, document["Value"]["Main"]["!Type"].AsString);

        // A value with its own snapshot hooks has them called on the value itself.
        var reading = RoundTrip(new Reading { Value = 4 });
        Assert.Equal((4, 8), (reading.Value, reading.Doubled));
    }

    [Fact]
    public void GeneratedSerializerLocatesFieldsInAnyOrderAndChecksTypeHeaders()
    {
        var context = NewContext();
        // Fields are found whatever their order; a missing field keeps the value it had.
        var shape = Load<Shape>(context, SnapshotReaderFactory.Create(BsonDocument.Parse("{ Value: { Layer: 4, Extra: 1, Name: 'moved' } }")));
        Assert.Equal(("moved", 4, 1), (shape.Name, shape.Layer, shape.Hidden));

        // A type header naming a type outside the member's hierarchy is refused.
        var header = new BsonDocument { ["!Type"] = typeof(Uri).AssemblyQualifiedName, ["!Value"] = new BsonDocument() };
        Assert.Throws<FormatException>(() => Load<Shape>(context, SnapshotReaderFactory.Create(new BsonDocument("Value", header))));

        // A document whose header was checked and then skipped leaves the next name to be read.
        var reader = SnapshotReaderFactory.Create(new BsonDocument { ["Value"] = new BsonDocument("Inner", 1), ["After"] = 2 });
        reader.ReadStartDocument();
        reader.Locate("Value");
        Assert.False(reader.CheckSpecialHeader(out _));
        reader.SkipValue();
        reader.ReadBsonType();
        Assert.Equal("After", reader.ReadName(Utf8NameDecoder.Instance));
    }

    [Fact]
    public void AdapterServesTheDriver()
    {
        var registry = new BsonSerializerRegistry();
        registry.RegisterSerializationProvider(new BsonSerializationAdapter(NewContext()));
        var serializer = registry.GetSerializer<Shape>();

        var bytes = new Shape { Name = "driven", Corners = [7] }.ToBson(serializer: serializer);
        var loaded = serializer.Deserialize(BsonDeserializationContext.CreateRoot(new BsonBinaryReader(new MemoryStream(bytes))));

        Assert.Equal(("driven", 7), (loaded.Name, Assert.Single(loaded.Corners)));
        Assert.Equal("driven", BsonSerializer.Deserialize<BsonDocument>(bytes)["Name"].AsString);
    }

    [Fact]
    public void LayoutVerifierChecksFieldsAndLeavesTheReaderInPlace()
    {
        var document = new BsonDocument { ["A"] = 1, ["B"] = 1.01, ["C"] = "Hello?" };
        bool Matches(Dictionary<string, Predicate<IBsonReader>> layout, BsonValue value)
        {
            var reader = SnapshotReaderFactory.Create(new BsonDocument { ["Value"] = value, ["After"] = 2 });
            reader.ReadStartDocument();
            reader.Locate("Value");
            var result = new SnapshotLayoutVerifier(layout).IsMatch(reader);
            // The reader is back on the value, which still loads, and the rest of the document reads on.
            Assert.Equal(value, MongoDB.Bson.Serialization.Serializers.BsonValueSerializer.Instance.Deserialize(BsonDeserializationContext.CreateRoot(reader)));
            reader.Locate("After");
            Assert.Equal(2, reader.ReadInt32());
            reader.ReadEndDocument();
            return result;
        }

        Assert.True(Matches(new() { ["C"] = reader => reader.ReadString() == "Hello?", ["A"] = reader => reader.ReadInt32() == 1 }, document));
        Assert.False(Matches(new() { ["A"] = reader => reader.ReadInt32() == 2 }, document));
        Assert.False(Matches(new() { ["D"] = _ => true }, document));
        Assert.False(Matches(new() { ["A"] = _ => true }, 5));
    }
}
