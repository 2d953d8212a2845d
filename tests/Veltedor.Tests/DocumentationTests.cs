using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using Veltedor.Modules.Documenting;
using Veltedor.Modules.Documenting.Xml;
using Veltedor.Modules.Injecting;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Tests;

/// <summary>
/// A documented generic type.
/// </summary>
/// <typeparam name="T">The item type.</typeparam>
/// <seealso cref="Shape"/>
public class Documented<T>
{
    /// <summary>
    /// Creates the type from its items.
    /// </summary>
    /// <param name="items">The first items.</param>
    public Documented(List<T> items) => Items = items;

    /// <summary>
    /// The items held.
    /// </summary>
    public List<T> Items { get; }

    /// <summary>
    /// A count kept beside the items.
    /// </summary>
    public int Count;

    /// <summary>
    /// Converts an item.
    /// </summary>
    /// <typeparam name="TOut">The result type.</typeparam>
    /// <param name="value">The item.</param>
    /// <param name="count">Counts the conversions.</param>
    /// <param name="names">Names to use.</param>
    /// <returns>The converted item.</returns>
    /// <exception cref="InvalidCastException">When the item does not convert.</exception>
    public TOut Convert<TOut>(T value, ref int count, string[] names) => (TOut)(object)value!;

    /// <summary>
    /// A nested type.
    /// </summary>
    public class Nested;
}

public class DocumentationTests
{
    [Fact]
    public void EntriesAreFoundThroughEntryNames()
    {
        var container = new InjectionContainer().AddXmlDocumentation(typeof(DocumentationTests).Assembly);
        var documentation = container.RequireInjection<IDocumentationProvider>();
        var type = typeof(Documented<int>);

        var typeEntry = documentation.GetEntry(typeof(Documented<>))!;
        Assert.Equal(("A documented generic type.", "Documented`1", "T:Veltedor.Tests.Shape"),
            (typeEntry.Summary, typeEntry.MemberName, Assert.Single(typeEntry.SeeAlsoEntryNames)));
        Assert.Equal("The item type.", Assert.Single(typeEntry.TypeParameters).Description);

        // Members of a constructed type are named by the definition's entries.
        var method = documentation.GetEntry(type.GetMethod(nameof(Documented<int>.Convert))!)!;
        Assert.Equal("M:Veltedor.Tests.Documented`1.Convert``1(`0,System.Int32@,System.String[])", method.EntryName);
        Assert.Equal(("The converted item.", "TOut", "T:System.InvalidCastException"),
            (method.Returns, Assert.Single(method.TypeParameters).ParameterName, Assert.Single(method.Exceptions).TypeEntryName));
        Assert.Equal(["value", "count", "names"], method.Parameters.Select(parameter => parameter.ParameterName));

        var constructor = documentation.GetEntry(type.GetConstructors()[0])!;
        Assert.Equal(("#ctor", "The first items."), (constructor.MemberName, Assert.Single(constructor.Parameters).Description));
        Assert.Equal("The items held.", documentation.GetEntry(type.GetProperty(nameof(Documented<int>.Items))!)!.Summary);
        Assert.Equal("A count kept beside the items.", documentation.GetEntry(type.GetField(nameof(Documented<int>.Count))!)!.Summary);
        Assert.Equal("A nested type.", documentation.GetEntry(typeof(Documented<>.Nested))!.Summary);
        Assert.Null(documentation.GetEntry(typeof(DocumentationTests)));
        Assert.Null(XmlDocumentation.LoadForAssembly(typeof(Uri).Assembly));
    }

    [Fact]
    public void SchemasDescribeSnapshots()
    {
        var context = SerializationTests.NewContext();
        context.Documentation = XmlDocumentation.LoadForAssembly(typeof(Shape).Assembly);
        BsonDocument Schema<T>()
        {
            SchemaWriterFactory.CreateSchema(context.GetSerializer(typeof(T)), out var document);
            return document;
        }

        Assert.Equal(BsonDocument.Parse("{ type: 'array', items: { type: 'integer' } }"), Schema<List<int>>());
        Assert.Equal(BsonDocument.Parse("{ type: 'string', enum: ['Sunday', 'Monday', 'Tuesday', 'Wednesday', 'Thursday', 'Friday', 'Saturday'] }"), Schema<DayOfWeek>());
        Assert.Equal("object", Schema<Dictionary<string, int>>()["type"].AsString);
        Assert.Equal("array", Schema<Dictionary<int, int>>()["type"].AsString);
        Assert.Equal("object", Schema<int[,]>()["type"].AsString);
        Assert.Equal("integer", Schema<int?>()["type"].AsString);
        Assert.Contains("BsonDocument", Schema<BsonDocument>()["description"].AsString);

        var shape = Schema<Shape>();
        Assert.Equal(("object", false), (shape["type"].AsString, shape["additionalProperties"].AsBoolean));
        Assert.Equal(new BsonArray { "Corners", "Tags", "Name", "Day", "Layer" }, shape["required"]);
        Assert.Equal(BsonDocument.Parse("{ description: 'The name of the shape. Remarks:Unique within a drawing.', type: 'string' }"), shape["properties"]["Name"]);
        Assert.Equal("The corners of the shape.", shape["properties"]["Corners"]["description"].AsString);
        Assert.False(shape["properties"]["Tags"].AsBsonDocument.Contains("description"));

        // Written as text, the schema takes the settings the caller gives.
        var text = new StringWriter();
        var writer = SchemaWriterFactory.Create(text, settings => settings.Indent = true);
        writer.WriteStartDocument();
        context.GetSerializer(typeof(int)).GenerateJsonSchema(writer);
        writer.WriteEndDocument();
        writer.Flush();
        Assert.Contains("\n", text.ToString());

        // A schema read back from BSON grows in place, and its clone keeps every property.
        var stored = BsonSerializer.Deserialize<ObjectSchemaDocument>(new ObjectSchemaDocument().WithProperty("A", SchemaType.Integer).ToBson());
        stored.AddProperty("B", new BsonDocument());
        Assert.Equal(new BsonArray { "A", "B" }, stored["required"]);
        Assert.Equal(["A", "B"], stored.Clone()["properties"].AsBsonDocument.Names);
    }
}
