/*
 * Maps SchemaType values to and from the lowercase type names used in JSON Schema. ToSchemaString
 * turns a value into a name, Parse turns a name into a value and throws on unknown text, and
 * TryParse does the same but returns null instead of throwing.
 */
using System.ComponentModel;

namespace Veltedor.Modules.Serializing.Utilities;

public static class SchemaTypeConverter
{
    #region Methods

    public static string ToSchemaString(this SchemaType type)
    {
        return type switch
        {
            SchemaType.String  => "string",
            SchemaType.Number  => "number",
            SchemaType.Integer => "integer",
            SchemaType.Object  => "object",
            SchemaType.Array   => "array",
            SchemaType.Boolean => "boolean",
            SchemaType.Null    => "null",
            _                  => throw new InvalidEnumArgumentException("Invalid schema type.")
        };
    }


    public static SchemaType Parse(string type)
    {
        // ToLower makes matching case-insensitive, so "Integer" and "INTEGER" both yield
        // SchemaType.Integer; a null argument throws at the ToLower call before any arm is tried.
        return type.ToLower() switch
        {
            "string"  => SchemaType.String,
            "number"  => SchemaType.Number,
            "integer" => SchemaType.Integer,
            "object"  => SchemaType.Object,
            "array"   => SchemaType.Array,
            "boolean" => SchemaType.Boolean,
            "null"    => SchemaType.Null,
            _         => throw new InvalidEnumArgumentException("Invalid schema type.")
        };
    }


    public static SchemaType? TryParse(string type)
    {
        // Unlike Parse, an unknown name such as "float" yields null rather than an exception.
        return type.ToLower() switch
        {
            "string"  => SchemaType.String,
            "number"  => SchemaType.Number,
            "integer" => SchemaType.Integer,
            "object"  => SchemaType.Object,
            "array"   => SchemaType.Array,
            "boolean" => SchemaType.Boolean,
            "null"    => SchemaType.Null,
            _         => null
        };
    }

    #endregion
}
