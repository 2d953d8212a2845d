/*
 * Passes every IBsonWriter call straight through to a wrapped writer and adds only the Options
 * that serializers receive while saving. Unlike SnapshotReader, it keeps no per-document state and
 * does no peeking, so elements appear exactly in the order they are written. Disposing it disposes
 * the wrapped writer as well.
 */
using System;
using System.Diagnostics;
using MongoDB.Bson;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

public class SnapshotWriter : IBsonWriter, IDisposable
{
	/// <summary>
	/// Receives every call unchanged, including Dispose and Close.
	/// </summary>
	[field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private IBsonWriter Source;

	public SnapshotWriter(IBsonWriter writer)
	{
		this.Source = writer;

		// Starts with default options. The init accessor lets a creator supply other options in an
		// object initializer, after which the property cannot be reassigned.
		Options = new SnapshotOptions();
	}

	public SnapshotOptions Options { get; init; }

	/// <summary>
	/// Unlike SnapshotReader.Dispose, this disposes the wrapped source.
	/// </summary>
	public void Dispose() => Source.Dispose();
	
	public void                Close() => Source.Close();
	public void                Flush() => Source.Flush();
	public void                PopElementNameValidator() => Source.PopElementNameValidator();
	public void                PopSettings() => Source.PopSettings();
	public void                PushElementNameValidator(IElementNameValidator validator) => Source.PushElementNameValidator(validator);
	public void                PushSettings(Action<BsonWriterSettings> configurator) => Source.PushSettings(configurator);
	
	public void                WriteBinaryData(BsonBinaryData binaryData) => Source.WriteBinaryData(binaryData);
	public void                WriteBoolean(bool value) => Source.WriteBoolean(value);
	public void                WriteBytes(byte[] bytes) => Source.WriteBytes(bytes);
	public void                WriteDateTime(long value) => Source.WriteDateTime(value);
	public void                WriteDecimal128(Decimal128 value) => Source.WriteDecimal128(value);
	public void                WriteDouble(double value) => Source.WriteDouble(value);
	public void                WriteEndArray() => Source.WriteEndArray();
	public void                WriteEndDocument() => Source.WriteEndDocument();
	public void                WriteInt32(int value) => Source.WriteInt32(value);
	public void                WriteInt64(long value) => Source.WriteInt64(value);
	public void                WriteJavaScript(string code) => Source.WriteJavaScript(code);
	public void                WriteJavaScriptWithScope(string code) => Source.WriteJavaScriptWithScope(code);
	public void                WriteMaxKey() => Source.WriteMaxKey();
	public void                WriteMinKey() => Source.WriteMinKey();
	/// <summary>
	/// SnapshotReader.TryLocate finds fields in any order. Reading them back in the order they were
	/// written here avoids storing bookmarks for skipped elements.
	/// </summary>
	public void                WriteName(string name) => Source.WriteName(name);
	public void                WriteNull() => Source.WriteNull();
	public void                WriteObjectId(ObjectId objectId) => Source.WriteObjectId(objectId);
	public void                WriteRawBsonArray(IByteBuffer slice) => Source.WriteRawBsonArray(slice);
	public void                WriteRawBsonDocument(IByteBuffer slice) => Source.WriteRawBsonDocument(slice);
	public void                WriteRegularExpression(BsonRegularExpression regex) => Source.WriteRegularExpression(regex);
	public void                WriteStartArray() => Source.WriteStartArray();
	/// <summary>
	/// Starting a document sets up no lookup state here, unlike SnapshotReader.ReadStartDocument.
	/// </summary>
	public void                WriteStartDocument() => Source.WriteStartDocument();
	public void                WriteString(string value) => Source.WriteString(value);
	public void                WriteSymbol(string value) => Source.WriteSymbol(value);
	public void                WriteTimestamp(long value) => Source.WriteTimestamp(value);
	public void                WriteUndefined() => Source.WriteUndefined();
	
	/// <summary>
	/// These properties read the source on every access, so they reflect writes made through this
	/// wrapper or through the source directly.
	/// </summary>
	public long                Position => Source.Position;
	public int                 SerializationDepth => Source.SerializationDepth;
	public BsonWriterSettings Settings => Source.Settings;
	public BsonWriterState       State => Source.State;
}
