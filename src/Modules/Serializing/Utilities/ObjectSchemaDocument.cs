/*
 * A BsonDocument that describes an object schema. It starts with type "object",
 * additionalProperties false, and empty "required" and "properties" fields. Those two fields are
 * the same instances as _required and Properties, so AddProperty updates the stored document in
 * place. SchemaDocumentSerializer lets the driver read and write it as a plain document and
 * rewraps it on load.
 */
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Serializers;
using System.ComponentModel;
using MongoDB.Bson.Serialization.Attributes;

namespace Veltedor.Modules.Serializing.Utilities;

[BsonSerializer(typeof(SchemaDocumentSerializer))]
public class ObjectSchemaDocument : BsonDocument
{
    /// <summary>
    /// Shares one reference with this["required"], so names added here appear in the document.
    /// </summary>
    private readonly BsonArray _required = new BsonArray();
    public readonly BsonDocument Properties = new BsonDocument();

    public ObjectSchemaDocument()
    {
        this["type"] = "object";
        this["additionalProperties"] = false;
        this["required"] = _required;
        this["properties"] = Properties;
    }

    /// <summary>
    /// Wraps an existing document. Its stored required list and properties become _required and
    /// Properties, so AddProperty and Clone work on them.
    /// </summary>
    public ObjectSchemaDocument(BsonDocument document) : base(document)
    {
        // Adopts the stored instances when they exist. If a field is absent, the freshly
        // initialized array or document is kept, and it is not stored in this document.
        if (TryGetValue("required", out var required)) _required = required.AsBsonArray;
        if (TryGetValue("properties", out var properties)) Properties = properties.AsBsonDocument;
    }

    /// <summary>
    /// Deep-copies only type, additionalProperties, required and properties. Other fields, such as
    /// a description set through WithDescription, are not carried over.
    /// </summary>
    public ObjectSchemaDocument Clone()
    {
        var clone = new ObjectSchemaDocument();
        clone["type"] = this["type"].Clone();
        clone["additionalProperties"] = this["additionalProperties"].Clone();
        clone._required.AddRange(_required.Clone().AsBsonArray);
        clone.Properties.AddRange(Properties.Clone().AsBsonDocument);
        return clone;
    }

    public void AddProperty(string name, BsonDocument property)
    {
        Properties[name] = property;
        // Adding the same name twice replaces the property but appends the name to required a
        // second time.
        _required.Add(name);
    }
}

[EditorBrowsable(EditorBrowsableState.Never)]
public class SchemaDocumentSerializer : BsonValueSerializerBase<ObjectSchemaDocument>
{
    public SchemaDocumentSerializer() : base(BsonType.Document)
    {
    }

    protected override ObjectSchemaDocument DeserializeValue(BsonDeserializationContext context,
        BsonDeserializationArgs args)
    {
        // Reads a plain BsonDocument and then wraps it, so the required list and properties are
        // picked up by the wrapping constructor.
        args.NominalType = typeof(BsonDocument);
        return new ObjectSchemaDocument(BsonDocumentSerializer.Instance.Deserialize(context, args));
    }

    protected override void SerializeValue(BsonSerializationContext context, BsonSerializationArgs args,
        ObjectSchemaDocument value)
    {
        // Makes the BsonDocument serializer write the value as a plain document instead of
        // dispatching on its runtime type.
        args.SerializeAsNominalType = true;
        BsonDocumentSerializer.Instance.Serialize(context, args, value);
    }
}
