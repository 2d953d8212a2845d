using System.Diagnostics.CodeAnalysis;
using MongoDB.Bson.IO;

namespace Veltedor.Modules.Serializing.Utilities;

/// <summary>
/// Each key names a field that must be present, and its predicate judges that field's value through
/// the reader.
/// </summary>
public class SnapshotLayoutVerifier(IReadOnlyDictionary<string, Predicate<IBsonReader>> layout)
{
    #region Properties

    public IReadOnlyDictionary<string, Predicate<IBsonReader>> Layout { get; } = layout;

    #endregion

    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public bool IsMatch(SnapshotReader reader)
    {
        // A value that is not a document fails at once, without moving the reader.
        if (reader.GetCurrentBsonType() is not MongoDB.Bson.BsonType.Document)
        {
            return false;
        }

        BsonReaderBookmark bookmark = reader.GetBookmark();
        reader.ReadStartDocument();
        var result = true;

        // Every key must be found and pass its predicate. The loop stops at the first failure.
        foreach (string key in Layout.Keys.ToHashSet())
        {
            if (reader.TryLocate(key) && Layout[key](reader))
                continue;

            result = false;
            break;
        }

        // Leaving the document drops the reader's search state for it, and restoring the bookmark
        // then leaves the reader where the caller had it, whether the match succeeded or failed.
        if (reader.State != BsonReaderState.EndOfDocument) reader.SkipToEndOfDocument();
        reader.ReadEndDocument();
        reader.ReturnToBookmark(bookmark);
        return result;
    }
}
