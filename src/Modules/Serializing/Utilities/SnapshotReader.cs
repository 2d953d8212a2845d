/*
 * Wraps a MongoDB IBsonReader so serializers can read a document's fields by name in any order.
 * Each document opened through ReadStartDocument gets its own ReaderContext, and the parent's
 * context waits on a stack until ReadEndDocument pops it. TryLocate scans forward and bookmarks
 * every element it passes, so a field already passed can be returned to later; ReadEndDocument
 * first goes back to the furthest scanned point. CheckSpecialHeader enters a document early and
 * peeks its first name, which the next name, locate, start or skip call consumes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using Veltedor.Modules.Utilities;

namespace Veltedor.Modules.Serializing.Utilities;

public class SnapshotReader : IDisposable, IBsonReader
{
	[field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
	private IBsonReader Source;

	/// <summary>
	/// Per-document lookup state. It is a mutable struct: the copy pushed onto _storedContexts
	/// keeps the parent's bookmarks intact while a nested document is read, and its methods are
	/// called on the _context field so that changes persist.
	/// </summary>
	private struct ReaderContext : IDisposable
	{
		[field: DebuggerBrowsable(DebuggerBrowsableState.Never)]
		private IBsonReader Source;

		/// <summary>
		/// Maps each element skipped during a forward scan to a bookmark taken just after its name,
		/// so returning to it leaves the reader at that element's value. The dictionary is taken
		/// from the pool on first use.
		/// </summary>
		private Dictionary<string, BsonReaderBookmark>? _index;
		/// <summary>
		/// Where to return after reading an earlier stored element. It is null when the reader's
		/// current spot is itself the furthest point.
		/// </summary>
		private BsonReaderBookmark? _furthestPosition;
		private bool _isFurthestPosition;

		public ReaderContext(IBsonReader reader)
		{
			Source            = reader;
			_index            = null; 
			_furthestPosition = null;
			_isFurthestPosition = true;
		}

		public bool TryJumpToFurthestPosition()
		{
			if (_isFurthestPosition) return false;

			Source.ReturnToBookmark(_furthestPosition!);

			// The furthest bookmark can point at the value of the last skipped element, as when a
			// scan reached the end without a match. That value is skipped to land on the next type
			// marker.
			if (Source.State == BsonReaderState.Value)
				Source.SkipValue();

			_isFurthestPosition = true;

			return true;
		}

		public bool TryJumpToStoredPosition(string name)
		{
			// Removing the entry lets each stored element be jumped to only once. Asking for the
			// same name again falls through to a forward scan.
			if ((_index is not { Count: > 0 }) || !_index.Remove(name, out var position)) return false;

			// Only the first jump back records the current spot. Later jumps between stored
			// elements keep it, so the reader can still return past everything scanned.
			_furthestPosition     ??= Source.GetBookmark();
			_isFurthestPosition   =   false;

			Source.ReturnToBookmark(position);

			return true;
		}

		/// <summary>
		/// Called when a forward scan has just found its target, so the reader already is at the
		/// furthest point.
		/// </summary>
		public void UpdateFurthestPosition()
		{
			_isFurthestPosition = true;
			_furthestPosition   = null;
		}

		/// <summary>
		/// Each stored element also becomes the new furthest point. A later element with the same
		/// name overwrites the earlier bookmark.
		/// </summary>
		public void StoreElementPosition(string name, BsonReaderBookmark bookmark)
		{
			_isFurthestPosition = true;
			_furthestPosition   = bookmark;

			_index ??= IndexPool.Get();
			_index[name] = bookmark;
		}

		public void Dispose()
		{
			if (_index is null) return;

			IndexPool.Return(_index);

			_index = null;
		}

		/// <summary>
		/// Index dictionaries come from a static pool and are cleared when returned, so each
		/// document scope does not allocate its own.
		/// </summary>
		static readonly ObjectPool<Dictionary<string, BsonReaderBookmark>> IndexPool = new() {
			Creator = () => new(),
			Cleaner = index => index.Clear(),
		};
	}

	private readonly Stack<ReaderContext> _storedContexts;
	private          ReaderContext        _context;
	/// <summary>
	/// A first element name already read from the source by CheckSpecialHeader; while it is set,
	/// the source sits at that element's value.
	/// </summary>
	private          string?              _peekedName;
	/// <summary>
	/// True when CheckSpecialHeader has already entered the document, so the caller's own
	/// ReadStartDocument must not enter it again.
	/// </summary>
	private          bool                 _peekedScope;

	public SnapshotReader(IBsonReader reader)
	{
		this.Source   = reader;

		_storedContexts = new();
		_context        = new(Source);

		Options = new SnapshotOptions();
	}

	public SnapshotOptions Options { get; init; }

	public string ReadName(INameDecoder nameDecoder)
	{
		if (_peekedName is null)
			return Source.ReadName(nameDecoder);
		else
		{
			var result = _peekedName;

			_peekedName = null;

			return result;
		}
	}

	public void SkipName()
	{
		if (_peekedName is null)
			Source.SkipName();
		else
			_peekedName = null;
	}

	public BsonType ReadBsonType() => Source.ReadBsonType();

	public void ReadStartDocument()
	{
		// If CheckSpecialHeader already entered the document and pushed a context, only the flag
		// is cleared. Otherwise the parent context is saved and a fresh one is started before the
		// source enters the document.
		if (_peekedScope)
			_peekedScope = false;
		else
		{
			_storedContexts.Push(_context);
			_context = new(Source);

			Source.ReadStartDocument();
		}
	}

	public void ReadEndDocument()
	{
		// If stored elements were read out of order, the source first returns to the furthest
		// scanned point, so ending continues past every element already seen. The pooled index is
		// then released.
		_context.TryJumpToFurthestPosition();
		_context.Dispose();

		Source.ReadEndDocument();

		_storedContexts.TryPop(out _context);
	}

	[MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden]
	public void SkipValue()
	{
		// A peeked scope means the document was entered ahead of time. Skipping it therefore reads
		// to its end and leaves it, which also pops its context.
		if (!_peekedScope)
			Source.SkipValue();
		else
		{
			// The peeked name belongs to the skipped document, so it is dropped with it.
			_peekedScope = false;
			_peekedName  = null;

			SkipToEndOfDocument();
			ReadEndDocument();
		}
	}

	/// <summary>
	/// Releases the pooled indexes of the current context and every enclosing one; the wrapped
	/// source reader is not disposed here.
	/// </summary>
	public void Dispose()
	{
		_context.Dispose();

		while (_storedContexts.TryPop(out var context))
			context.Dispose();
	}

	/// <summary>
	/// Finds targetName in the current document and leaves the reader at its value. For example,
	/// with {a:1, b:2, c:3}, TryLocate("c") bookmarks a and b and stops at c. TryLocate("a") then
	/// records the spot after c as furthest and jumps to a. TryLocate("b") jumps to b, and
	/// ReadEndDocument returns to the spot after c.
	/// </summary>
	public bool TryLocate(string targetName)
	{
		if (_peekedName is not null)
		{
			if (_peekedName == targetName)
			{
				_peekedName = null;

				return true;
			}
			else
			{
				// A peeked name that is not the target is stored like any scanned element. The
				// source is still at its value, which is skipped below.
				_context.StoreElementPosition(_peekedName, Source.GetBookmark());

				_peekedName = null;
			}
		}

		if (_context.TryJumpToStoredPosition(targetName)) return true;

		// Otherwise scanning resumes from the furthest point, not from wherever an earlier jump
		// back left the reader.
		_context.TryJumpToFurthestPosition();

		// A value the caller did not read, such as that of a located field or of the stored peeked
		// name, is skipped so the scan starts at a type marker.
		if (Source.State == BsonReaderState.Value) SkipValue();

		if ((Source.State == BsonReaderState.EndOfDocument) || (Source.ReadBsonType() == BsonType.EndOfDocument)) return false;

		var name = ReadName(Utf8NameDecoder.Instance);

		if (name == targetName)
		{
			_context.UpdateFurthestPosition();

			return true;
		}
		else
		{
			var bookmark = Source.GetBookmark();

			_context.StoreElementPosition(name, bookmark); SkipValue();

			// Each non-matching element is bookmarked at its value and skipped. The loop stops in
			// the end-of-document state that ReadEndDocument expects.
			while (Source.ReadBsonType() != BsonType.EndOfDocument)
			{
				name = ReadName(Utf8NameDecoder.Instance);

				if (name == targetName)
				{
					_context.UpdateFurthestPosition();

					return true;
				}

				bookmark = Source.GetBookmark();

				_context.StoreElementPosition(name, bookmark); SkipValue();
			}

			return false;
		}
	}

	[DebuggerStepThrough, StackTraceHidden]
	public void Locate(string targetName)
	{
		if (!TryLocate(targetName)) throw new Exception($"Cannot locate required field \"{targetName}\" within the snapshot document.");
	}

	/// <summary>
	/// Enters the upcoming embedded document and peeks its first name, returning true when the name
	/// begins with '!'. For {"!k": 1} it returns true with name "!k". For {"a": 1} it returns
	/// false, but name is "a", and ReadName or TryLocate hands it out next. For an empty document
	/// it returns false with name null.
	/// </summary>
	public bool CheckSpecialHeader([NotNullWhen(true)] out string? name)
	{
		name = null;

		// In the Value state the source reports the current type through GetCurrentBsonType.
		// Nothing is consumed when the value is not a document.
		if ((Source.State == BsonReaderState.Value ? Source.GetCurrentBsonType() : Source.CurrentBsonType) != BsonType.Document) return false;

		ReadStartDocument(); _peekedScope = true;

		if (ReadBsonType() == BsonType.EndOfDocument) return false;

		name = _peekedName = Source.ReadName();

		return _peekedName[0] == '!';
	}

	public void SkipToEndOfDocument()
	{
		if (_peekedScope) SkipValue();

		// A pending name or value is consumed first so the loop starts at a type marker.
		if (Source.State == BsonReaderState.Name ) Source.SkipName();
		if (Source.State == BsonReaderState.Value) Source.SkipValue();

		while (Source.ReadBsonType() != BsonType.EndOfDocument)
		{
			Source.SkipName();
			Source.SkipValue();
		}

		// The reader is now past every element, so ReadEndDocument has nothing to jump back to.
		_context.UpdateFurthestPosition();
	}
	
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                  Close() => Source.Close();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public BsonReaderBookmark GetBookmark() => Source.GetBookmark();
	 /// <summary>
	 /// In the Type state, and in the Initial state before a top-level value, this reads the next
	 /// type marker and so advances the reader.
	 /// </summary>
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public BsonType GetCurrentBsonType()
	{
		return State switch
		{
			BsonReaderState.Value => Source.GetCurrentBsonType(),
			BsonReaderState.Type or BsonReaderState.Initial => Source.ReadBsonType(),
			_                     => CurrentBsonType,
		};
	}
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public bool                  IsAtEndOfFile() => Source.IsAtEndOfFile();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                  PopSettings() => Source.PopSettings();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                  PushSettings(Action<BsonReaderSettings> configurator) => Source.PushSettings(configurator);
	
	 /// <summary>
	 /// Value reads go straight to the source; they do not clear a peeked name or scope and do not
	 /// touch the lookup state.
	 /// </summary>
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public BsonBinaryData      ReadBinaryData() => Source.ReadBinaryData();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public bool                ReadBoolean() => Source.ReadBoolean();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public byte[]              ReadBytes() => Source.ReadBytes();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public long                ReadDateTime() => Source.ReadDateTime();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public Decimal128          ReadDecimal128() => Source.ReadDecimal128();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public double              ReadDouble() => Source.ReadDouble();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadEndArray() => Source.ReadEndArray();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public int                 ReadInt32() => Source.ReadInt32();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public long                ReadInt64() => Source.ReadInt64();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public string              ReadJavaScript() => Source.ReadJavaScript();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public string              ReadJavaScriptWithScope() => Source.ReadJavaScriptWithScope();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadMaxKey() => Source.ReadMaxKey();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadMinKey() => Source.ReadMinKey();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadNull() => Source.ReadNull();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public ObjectId            ReadObjectId() => Source.ReadObjectId();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public IByteBuffer         ReadRawBsonArray() => Source.ReadRawBsonArray();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public IByteBuffer         ReadRawBsonDocument() => Source.ReadRawBsonDocument();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public BsonRegularExpression ReadRegularExpression() => Source.ReadRegularExpression();
	 /// <summary>
	 /// Arrays get no ReaderContext, so named lookup state is kept per document only.
	 /// </summary>
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadStartArray() => Source.ReadStartArray();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public string              ReadString() => Source.ReadString();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public string              ReadSymbol() => Source.ReadSymbol();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public long                ReadTimestamp() => Source.ReadTimestamp();
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void                ReadUndefined() => Source.ReadUndefined();

	 /// <summary>
	 /// Moves the source directly, so the context's furthest position is not updated.
	 /// </summary>
	 [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] public void ReturnToBookmark(BsonReaderBookmark bookmark) => Source.ReturnToBookmark(bookmark);

	 public BsonType CurrentBsonType { [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] get => Source.CurrentBsonType; }
	 /// <summary>
	 /// While a name is peeked, the source has already read it, so State reports Value.
	 /// </summary>
	 public BsonReaderState   State { [MethodImpl(MethodImplOptions.AggressiveInlining), DebuggerStepThrough, StackTraceHidden] get => Source.State; }
}
