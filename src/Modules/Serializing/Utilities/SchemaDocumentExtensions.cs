/*
 * Fluent helpers that set fields on an ObjectSchemaDocument and return the same instance for
 * chaining; schema types are turned into strings through SchemaTypeConverter.
 */
using MongoDB.Bson;

namespace Veltedor.Modules.Serializing.Utilities;

public static class SchemaDocumentExtensions
{
    public static ObjectSchemaDocument WithType(this ObjectSchemaDocument schema, SchemaType type)
    {
        // Replaces the "object" type set by the constructor.
        schema["type"] = SchemaTypeConverter.ToSchemaString(type);
        return schema;
    }

    public static ObjectSchemaDocument WithDescription(this ObjectSchemaDocument schema, string description)
    {
        schema["description"] = description;
        return schema;
    }

    public static ObjectSchemaDocument WithProperty(this ObjectSchemaDocument schema, string name,
        BsonDocument property)
    {
        schema.AddProperty(name, property);
        return schema;
    }

    /// <summary>
    /// Every property added this way is also listed as required through AddProperty; the
    /// description is left out when it is null.
    /// </summary>
    public static ObjectSchemaDocument WithProperty(this ObjectSchemaDocument schema, string name, SchemaType type,
        string description = null)
    {
        var bson = new BsonDocument { { "type", SchemaTypeConverter.ToSchemaString(type) } };
        if (description != null) bson["description"] = description;
        schema.AddProperty(name, bson);
        return schema;
    }
}
