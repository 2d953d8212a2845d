/*
 * Types a JSON schema can declare, matching the standard type keywords.
 */
namespace Veltedor.Modules.Serializing.Utilities;

public enum SchemaType
{
    String,
    Number,
    Integer,
    Object,
    Array,
    Boolean,
    Null,
}
