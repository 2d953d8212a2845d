/*
 * Captures one BSON value written through the IBsonWriter interface and exposes it as Value.
 * Scalar writes made before any structure replace _value. The first structural write (start
 * document or array, raw slices, a symbol or JavaScript with scope) creates a document, opens a
 * BsonDocumentWriter on it and writes the name "Value". After that, every write delegates to that
 * writer, and Value reads that field. Names and ends need the delegate writer and throw without
 * it.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public class BsonValueWriter : IBsonWriter
{
    public BsonValueWriter() {}

    private BsonDocument _document = null;
    /// <summary>
    /// Starts as BSON null, so Value is null if nothing was written.
    /// </summary>
    private BsonValue _value = BsonNull.Value;
    private BsonDocumentWriter _writer = null;

    /// <summary>
    /// Once document mode begins, any earlier scalar in _value is ignored.
    /// </summary>
    public BsonValue Value => _document != null ? _document["Value"] : _value;

    public void Dispose()
    {
        _writer?.Dispose();
    }

    /// <summary>
    /// In value mode the position is 0 and the depth is 1.
    /// </summary>
    public long Position => _writer?.Position ?? 0;

    public int SerializationDepth => _writer?.SerializationDepth ?? 1;

    /// <summary>
    /// Null until a document writer exists.
    /// </summary>
    public BsonWriterSettings Settings => _writer?.Settings;

    public BsonWriterState State => _writer?.State ?? BsonWriterState.Initial;

    public void Close()
    {
        _writer?.Close();
    }

    public void Flush()
    {
        _writer?.Flush();
    }

    /// <summary>
    /// Validators and settings pushed in value mode are ignored, because no writer exists to hold
    /// them.
    /// </summary>
    public void PopElementNameValidator()
    {
        _writer?.PopElementNameValidator();
    }

    public void PopSettings()
    {
        _writer?.PopSettings();
    }

    public void PushElementNameValidator(IElementNameValidator validator)
    {
        _writer?.PushElementNameValidator(validator);
    }

    public void PushSettings(Action<BsonWriterSettings> configurator)
    {
        _writer?.PushSettings(configurator);
    }

    public void WriteBinaryData(BsonBinaryData binaryData)
    {
        // Before document mode each scalar write overwrites the last; for example, WriteInt32(5)
        // and then WriteString("a") leaves Value as "a".
        if (_writer != null)
            _writer.WriteBinaryData(binaryData);
        else _value = binaryData;
    }

    public void WriteBoolean(bool value)
    {
        if (_writer != null)
            _writer.WriteBoolean(value);
        else _value = new BsonBoolean(value);
    }

    public void WriteBytes(byte[] bytes)
    {
        if (_writer != null)
            _writer.WriteBytes(bytes);
        else _value = new BsonBinaryData(bytes);
    }

    public void WriteDateTime(long value)
    {
        if (_writer != null)
            _writer.WriteDateTime(value);
        else _value = new BsonDateTime(value);
    }

    public void WriteDecimal128(Decimal128 value)
    {
        if (_writer != null)
            _writer.WriteDecimal128(value);
        else _value = new BsonDecimal128(value);
    }

    public void WriteDouble(double value)
    {
        if (_writer != null)
            _writer.WriteDouble(value);
        else _value = new BsonDouble(value);
    }

    public void WriteEndArray()
    {
        // Ending an array or document that was never started throws, since value mode has nothing
        // open.
        if (_writer != null)
            _writer.WriteEndArray();
        else throw new InvalidOperationException("Current state disallows writing an array.");
    }

    public void WriteEndDocument()
    {
        if (_writer != null)
            _writer.WriteEndDocument();
        else throw new InvalidOperationException("Current state disallows writing a document.");
    }

    public void WriteInt32(int value)
    {
        if (_writer != null)
            _writer.WriteInt32(value);
        else _value = new BsonInt32(value);
    }

    public void WriteInt64(long value)
    {
        if (_writer != null)
            _writer.WriteInt64(value);
        else _value = new BsonInt64(value);
    }

    public void WriteJavaScript(string code)
    {
        if (_writer != null)
            _writer.WriteJavaScript(code);
        else _value = new BsonJavaScript(code);
    }

    /// <summary>
    /// JavaScript with scope is always followed by a scope document, so it switches to document
    /// mode.
    /// </summary>
    public void WriteJavaScriptWithScope(string code)
    {
        EnsureWriter().WriteJavaScriptWithScope(code);
    }

    public void WriteMaxKey()
    {
        if (_writer != null)
            _writer.WriteMaxKey();
        else _value = BsonMaxKey.Value;
    }

    public void WriteMinKey()
    {
        if (_writer != null)
            _writer.WriteMinKey();
        else _value = BsonMinKey.Value;
    }

    /// <summary>
    /// An element name is valid only inside a started document.
    /// </summary>
    public void WriteName(string name)
    {
        if (_writer != null)
            _writer.WriteName(name);
        else throw new InvalidOperationException("Current state disallows writing a name.");
    }

    public void WriteNull()
    {
        if (_writer != null)
            _writer.WriteNull();
        else _value = BsonNull.Value;
    }

    public void WriteObjectId(ObjectId objectId)
    {
        if (_writer != null)
            _writer.WriteObjectId(objectId);
        else _value = new BsonObjectId(objectId);
    }

    /// <summary>
    /// Raw slices always switch to document mode first.
    /// </summary>
    public void WriteRawBsonArray(IByteBuffer slice)
    {
        EnsureWriter().WriteRawBsonArray(slice);
    }

    public void WriteRawBsonDocument(IByteBuffer slice)
    {
        EnsureWriter().WriteRawBsonDocument(slice);
    }

    public void WriteRegularExpression(BsonRegularExpression regex)
    {
        if (_writer != null)
            _writer.WriteRegularExpression(regex);
        else _value = regex;
    }

    public void WriteStartArray()
    {
        EnsureWriter().WriteStartArray();
    }

    public void WriteStartDocument()
    {
        EnsureWriter().WriteStartDocument();
    }

    public void WriteString(string value)
    {
        if (_writer != null)
            _writer.WriteString(value);
        else _value = new BsonString(value);
    }

    /// <summary>
    /// A symbol is always written through the document writer, never stored directly in _value.
    /// </summary>
    public void WriteSymbol(string value)
    {
        EnsureWriter().WriteSymbol(value);
    }

    public void WriteTimestamp(long value)
    {
        if (_writer != null)
            _writer.WriteTimestamp(value);
        else _value = new BsonTimestamp(value);
    }

    public void WriteUndefined()
    {
        if (_writer != null)
            _writer.WriteUndefined();
        else _value = BsonUndefined.Value;
    }

    /// <summary>
    /// The outer document is opened and named "Value" but never closed here. Value reads that field
    /// straight from _document.
    /// </summary>
    private BsonDocumentWriter EnsureWriter()
    {
        if (_writer != null) return _writer;

        _document = new BsonDocument();
        _writer = new BsonDocumentWriter(_document);
        _writer.WriteStartDocument();
        _writer.WriteName("Value");
        return _writer;
    }
}
