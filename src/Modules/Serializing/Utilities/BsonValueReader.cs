/*
 * Presents a single BsonValue through the IBsonReader interface. Scalar reads return the wrapped
 * value through its As accessors without changing any state. The first structural call (start
 * document, start array or a raw read) builds a one-field document that holds the value under
 * "Value" and positions a BsonDocumentReader on it. From then on, every member delegates to that
 * reader.
 */
using System;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public class BsonValueReader : IBsonReader
{
    public BsonValueReader(BsonValue value) => _value = value;
    
    private readonly BsonValue _value;
    /// <summary>
    /// Stays null until EnsureReader runs; whether it is set decides between value mode and
    /// delegate mode.
    /// </summary>
    private BsonDocumentReader _reader;

    public BsonType CurrentBsonType
    {
        // Before a reader exists, the current type is the wrapped value's own BSON type.
        get => _reader?.CurrentBsonType ?? _value.BsonType;
    }

    public void Dispose()
    {
        _reader?.Dispose();
    }

    public void Close()
    {
        _reader?.Close();
    }

    public BsonReaderBookmark GetBookmark()
    {
        // A bookmark needs a document reader, so this throws in value mode.
        return _reader?.GetBookmark() ?? throw new InvalidOperationException("Current state does not support getting a bookmark.");
    }

    public BsonType GetCurrentBsonType()
    {
        return _reader?.GetCurrentBsonType() ?? _value.BsonType;
    }

    public bool IsAtEndOfFile()
    {
        // In value mode the reader never reports end of file.
        return _reader?.IsAtEndOfFile() ?? false;
    }

    /// <summary>
    /// Settings pushed or popped in value mode are ignored, because no reader holds them.
    /// </summary>
    public void PopSettings()
    {
        _reader?.PopSettings();
    }

    public void PushSettings(Action<BsonReaderSettings> configurator)
    {
        _reader?.PushSettings(configurator);
    }

    public BsonBinaryData ReadBinaryData()
    {
        // The As accessors throw InvalidCastException when the wrapped value has another BSON
        // type; for example, ReadInt32 on a BsonString throws.
        return _reader?.ReadBinaryData() ?? _value.AsBsonBinaryData;
    }

    public bool ReadBoolean()
    {
        return _reader?.ReadBoolean() ?? _value.AsBoolean;
    }

    public BsonType ReadBsonType()
    {
        return _reader?.ReadBsonType() ?? _value.BsonType;
    }

    public byte[] ReadBytes()
    {
        return _reader?.ReadBytes() ?? _value.AsBsonBinaryData.Bytes;
    }

    public long ReadDateTime()
    {
        return _reader?.ReadDateTime() ?? _value.AsBsonDateTime.MillisecondsSinceEpoch;
    }

    public Decimal128 ReadDecimal128()
    {
        return _reader?.ReadDecimal128() ?? _value.AsDecimal128;
    }

    public double ReadDouble()
    {
        return _reader?.ReadDouble() ?? _value.AsDouble;
    }

    /// <summary>
    /// End reads do nothing in value mode, since nothing has been started.
    /// </summary>
    public void ReadEndArray()
    {
        _reader?.ReadEndArray();
    }

    public void ReadEndDocument()
    {
        _reader?.ReadEndDocument();
    }

    public int ReadInt32()
    {
        return _reader?.ReadInt32() ?? _value.AsInt32;
    }

    public long ReadInt64()
    {
        return _reader?.ReadInt64() ?? _value.AsInt64;
    }

    public string ReadJavaScript()
    {
        return _reader?.ReadJavaScript() ?? _value.AsBsonJavaScript.Code;
    }

    public string ReadJavaScriptWithScope()
    {
        return _reader?.ReadJavaScriptWithScope() ?? ((BsonJavaScriptWithScope)_value.AsBsonJavaScriptWithScope).Code;
    }

    public void ReadMaxKey()
    {
        _reader?.ReadMaxKey();
    }

    public void ReadMinKey()
    {
        _reader?.ReadMinKey();
    }

    /// <summary>
    /// A bare value has no element name, so this throws until a document is open.
    /// </summary>
    public string ReadName(INameDecoder nameDecoder)
    {
        return _reader?.ReadName(nameDecoder) ?? throw new InvalidOperationException("Current state does not support reading name.");
    }

    /// <summary>
    /// In value mode the null, min-key, max-key and undefined reads consume nothing and do not
    /// check the wrapped value's type.
    /// </summary>
    public void ReadNull()
    {
        _reader?.ReadNull();
    }

    public ObjectId ReadObjectId()
    {
        return _reader?.ReadObjectId() ?? _value.AsObjectId;
    }

    /// <summary>
    /// Raw reads always switch to delegate mode first.
    /// </summary>
    public IByteBuffer ReadRawBsonArray() => EnsureReader().ReadRawBsonArray();

    public IByteBuffer ReadRawBsonDocument() => EnsureReader().ReadRawBsonDocument();

    public BsonRegularExpression ReadRegularExpression()
    {
        return _reader?.ReadRegularExpression() ?? _value.AsBsonRegularExpression;
    }

    public void ReadStartArray() => EnsureReader().ReadStartArray();

    public void ReadStartDocument() => EnsureReader().ReadStartDocument();

    public string ReadString()
    {
        return _reader?.ReadString() ?? _value.AsString;
    }

    public string ReadSymbol()
    {
        return _reader?.ReadSymbol() ?? _value.AsBsonSymbol.Name;
    }

    public long ReadTimestamp()
    {
        return _reader?.ReadTimestamp() ?? _value.AsBsonTimestamp.Value;
    }

    public void ReadUndefined()
    {
        _reader?.ReadUndefined();
    }

    public void ReturnToBookmark(BsonReaderBookmark bookmark)
    {
        _reader?.ReturnToBookmark(bookmark);
    }

    public void SkipName()
    {
        _reader?.SkipName();
    }

    public void SkipValue()
    {
        _reader?.SkipValue();
    }

    public BsonReaderState State
    {
        // Before a reader exists the state is Value, so callers see a value that is ready to read.
        get => _reader?.State ?? BsonReaderState.Value;
    }

    /// <summary>
    /// Wraps the value as {"Value": value}, then reads the outer start and the name so the reader
    /// sits on the value itself. A caller's ReadStartDocument then opens the wrapped document, not
    /// the outer one. The outer document's end is never read here.
    /// </summary>
    private BsonDocumentReader EnsureReader()
    {
        if (_reader != null) return _reader;

        BsonDocument document = new BsonDocument(){{ "Value", _value }};
        _reader = new BsonDocumentReader(document);
        _reader.ReadStartDocument();
        _reader.ReadName();
        return _reader;
    }
}
