/*
 * Wraps an existing BSON writer and adds helpers that emit JSON Schema keywords such as type,
 * enum, description, items, properties, required and additionalProperties. Every IBsonWriter
 * member forwards straight to the wrapped writer, so the wrapper and the inner writer share one
 * position, depth and state, and writes through either land in the same output. The Define helpers
 * write to the inner writer directly, but pass the wrapper itself to
 * ISnapshotSerializer.GenerateJsonSchema so nested serializers can use the same helpers. Each
 * helper starts by writing a name, so it must be called while a document is open and expecting a
 * name.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

[SuppressMessage("ReSharper", "UnassignedField.Global")]
[SuppressMessage("ReSharper", "MemberCanBePrivate.Global")]
public class SchemaWriter(IBsonWriter writer) : IBsonWriter
{
    public const string DefaultField = "default";
    public const string ConstField   = "const";

    #region IBsonWriter Implementation

    /// <summary>
    /// Forwarding members carry these attributes so the debugger steps over them and stack traces
    /// omit their frames, leaving the inner writer's frames as the visible source of errors.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void Dispose()
    {
        writer.Dispose();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void Close()
    {
        writer.Close();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void Flush()
    {
        writer.Flush();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void PopElementNameValidator()
    {
        writer.PopElementNameValidator();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void PopSettings()
    {
        writer.PopSettings();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void PushElementNameValidator(IElementNameValidator validator)
    {
        writer.PushElementNameValidator(validator);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void PushSettings(Action<BsonWriterSettings> configurator)
    {
        writer.PushSettings(configurator);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteBinaryData(BsonBinaryData binaryData)
    {
        writer.WriteBinaryData(binaryData);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteBoolean(bool value)
    {
        writer.WriteBoolean(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteBytes(byte[] bytes)
    {
        writer.WriteBytes(bytes);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteDateTime(long value)
    {
        writer.WriteDateTime(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteDecimal128(Decimal128 value)
    {
        writer.WriteDecimal128(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteDouble(double value)
    {
        writer.WriteDouble(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteEndArray()
    {
        writer.WriteEndArray();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteInt32(int value)
    {
        writer.WriteInt32(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteInt64(long value)
    {
        writer.WriteInt64(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteJavaScript(string code)
    {
        writer.WriteJavaScript(code);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteJavaScriptWithScope(string code)
    {
        writer.WriteJavaScriptWithScope(code);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteMaxKey()
    {
        writer.WriteMaxKey();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteMinKey()
    {
        writer.WriteMinKey();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteNull()
    {
        writer.WriteNull();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteObjectId(ObjectId objectId)
    {
        writer.WriteObjectId(objectId);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteRawBsonArray(IByteBuffer slice)
    {
        writer.WriteRawBsonArray(slice);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteRawBsonDocument(IByteBuffer slice)
    {
        writer.WriteRawBsonDocument(slice);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteRegularExpression(BsonRegularExpression regex)
    {
        writer.WriteRegularExpression(regex);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteStartArray()
    {
        writer.WriteStartArray();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteSymbol(string value)
    {
        writer.WriteSymbol(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteTimestamp(long value)
    {
        writer.WriteTimestamp(value);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteUndefined()
    {
        writer.WriteUndefined();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteEndDocument()
    {
        writer.WriteEndDocument();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteName(string name)
    {
        writer.WriteName(name);
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteStartDocument()
    {
        writer.WriteStartDocument();
    }


    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    [DebuggerStepThrough]
    [StackTraceHidden]
    public void WriteString(string value)
    {
        writer.WriteString(value);
    }


    /// <summary>
    /// Read-only state comes straight from the inner writer, so it also reflects writes made by the
    /// Define helpers, which bypass the wrapper.
    /// </summary>
    public long Position
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [StackTraceHidden]
        get => writer.Position;
    }

    public int SerializationDepth
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [StackTraceHidden]
        get => writer.SerializationDepth;
    }

    public BsonWriterSettings Settings
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [StackTraceHidden]
        get => writer.Settings;
    }

    public BsonWriterState State
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        [DebuggerStepThrough]
        [StackTraceHidden]
        get => writer.State;
    }

    #endregion

    #region Methods

    public void DefineType(SchemaType type)
    {
        // The schema name is computed before anything is written, so an undefined SchemaType value
        // throws InvalidEnumArgumentException and leaves the output untouched; SchemaType.Array
        // writes "type": "array".
        writer.WriteString("type", type.ToSchemaString());
    }


    public BsonWriterExtensions.BsonWriterArrayScope DefineEnum()
    {
        // Only the enum name is written here; the returned scope is built over the inner writer,
        // and the caller must write the value list through it before writing another name.
        writer.WriteName("enum");
        return new BsonWriterExtensions.BsonWriterArrayScope(writer);
    }


    public void DefineDescription(string description)
    {
        writer.WriteString("description", description);
    }


    public BsonWriterExtensions.BsonWriterDocumentScope DefineArrayItemsScope()
    {
        // Same pattern as DefineEnum, for an items value written as a document: this suits an
        // element schema written by hand, and DefineArrayItems suits one that a serializer
        // supplies.
        writer.WriteName("items");
        return new BsonWriterExtensions.BsonWriterDocumentScope(writer);
    }


    public void DefineArrayItems(ISnapshotSerializer elementSerializer)
    {
        writer.WriteName("items");
        // The document is opened and closed here, so GenerateJsonSchema must write only the
        // keywords of the element schema, not its own start and end; passing this rather than the
        // inner writer lets it call the Define helpers.
        writer.WriteStartDocument();
        elementSerializer.GenerateJsonSchema(this);
        writer.WriteEndDocument();
    }


    public BsonWriterExtensions.BsonWriterDocumentScope DefinePropertiesScope()
    {
        // Opens the properties value, whose names are the property names, for example each filled
        // by DefinePrimitiveProperty or DefineEmbeddedSchema.
        writer.WriteName("properties");
        return new BsonWriterExtensions.BsonWriterDocumentScope(writer);
    }


    public void DefinePrimitiveProperty(string name, SchemaType type, string? description = null)
    {
        // Example: ("age", SchemaType.Integer, "Years") writes "age": { "type": "integer",
        // "description": "Years" }; a null description omits that keyword, while an empty string
        // still writes it.
        writer.WriteName(name);
        writer.WriteStartDocument();
        DefineType(type);
        if (description is not null) DefineDescription(description);
        writer.WriteEndDocument();
    }


    public void DefineRequiredProperties(params string[] names)
    {
        // Names are written in the given order with no check for duplicates; a call with no names
        // still writes "required": [].
        writer.WriteName("required");
        writer.WriteStartArray();

        foreach (string name in names)
            writer.WriteString(name);

        writer.WriteEndArray();
    }


    public void DefineNoAdditionalPropertiesAllowed()
    {
        // Writes "additionalProperties": false, so a JSON Schema validator rejects any property
        // not matched under properties.
        writer.WriteName("additionalProperties");
        writer.WriteBoolean(false);
    }


    public void DefineEmbeddedSchema(string name, ISnapshotSerializer serializer)
    {
        // Unlike DefineArrayItems the name is the caller's, so this nests a serializer's schema
        // under a property name inside a properties scope or under any other keyword.
        writer.WriteName(name);
        writer.WriteStartDocument();
        serializer.GenerateJsonSchema(this);
        writer.WriteEndDocument();
    }
    
    #endregion
}
