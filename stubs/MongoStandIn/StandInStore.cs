// Stand-in for a MongoDB server: the databases, collections, indexes and cursors of the stand-in, kept
// in memory, and the commands the driver sends for them. Every answer is computed from what is stored.

using MongoDB.Bson;

namespace MongoStandIn;

public sealed class StandInStore
{
    private const int DuplicateKey = 11000;
    private const int DefaultBatchSize = 101;

    private sealed record Index(string Name, string[] Fields, bool Unique);

    private sealed class Collection
    {
        public readonly List<BsonDocument> Documents = [];
        public readonly List<Index> Indexes = [new("_id_", ["_id"], true)];
    }

    private sealed record Cursor(string Namespace, Queue<BsonDocument> Remaining);

    private readonly Dictionary<string, Collection> _collections = [];
    private readonly Dictionary<long, Cursor> _cursors = [];
    private readonly object _lock = new();
    private long _lastCursorId;

    /// <summary>
    /// Runs one command; its name is the first field, and the database comes from $db.
    /// </summary>
    public BsonDocument Execute(string database, BsonDocument command, int connectionId)
    {
        var name = command.GetElement(0).Name;
        lock (_lock)
        {
            return name switch
            {
                "hello" or "isMaster" or "ismaster" => Hello(connectionId),
                "ping" or "endSessions" => new BsonDocument("ok", 1),
                "buildInfo" or "buildinfo" => new BsonDocument
                {
                    ["version"] = "7.0.0", ["versionArray"] = new BsonArray { 7, 0, 0, 0 },
                    ["maxBsonObjectSize"] = 16 * 1024 * 1024, ["ok"] = 1
                },
                "createIndexes" => CreateIndexes(database, command),
                "insert" => Insert(database, command),
                "update" => Update(database, command),
                "delete" => Delete(database, command),
                "find" => Find(database, command),
                "getMore" => GetMore(command),
                "killCursors" => KillCursors(command),
                _ => Error(59, "CommandNotFound", $"no such command: '{name}'")
            };
        }
    }

    /// <summary>
    /// Describes a standalone server; without a topology version the driver polls it.
    /// </summary>
    private static BsonDocument Hello(int connectionId) => new()
    {
        ["helloOk"] = true, ["ismaster"] = true, ["isWritablePrimary"] = true,
        ["maxBsonObjectSize"] = 16 * 1024 * 1024, ["maxMessageSizeBytes"] = 48_000_000, ["maxWriteBatchSize"] = 100_000,
        ["localTime"] = DateTime.UtcNow, ["logicalSessionTimeoutMinutes"] = 30, ["connectionId"] = connectionId,
        ["minWireVersion"] = 0, ["maxWireVersion"] = 21, ["readOnly"] = false, ["ok"] = 1
    };

    private static BsonDocument Error(int code, string codeName, string message) => new()
    {
        ["ok"] = 0, ["errmsg"] = message, ["code"] = code, ["codeName"] = codeName
    };

    private Collection GetCollection(string database, BsonDocument command, out string ns)
    {
        ns = $"{database}.{command[0].AsString}";
        if (!_collections.TryGetValue(ns, out var collection))
            _collections[ns] = collection = new Collection();
        return collection;
    }

    private BsonDocument CreateIndexes(string database, BsonDocument command)
    {
        var existed = _collections.ContainsKey($"{database}.{command[0].AsString}");
        var collection = GetCollection(database, command, out _);
        var before = collection.Indexes.Count;
        foreach (var specification in command["indexes"].AsBsonArray.Select(value => value.AsBsonDocument))
        {
            var name = specification["name"].AsString;
            // Asking again for an index that exists under the same name changes nothing.
            if (collection.Indexes.Any(index => index.Name == name)) continue;
            // A request for an existing name is ignored even when its key or unique option
            // differs, and a second name for the same key is simply added; a MongoDB server
            // answers both cases with an error.
            collection.Indexes.Add(new Index(name, specification["key"].AsBsonDocument.Names.ToArray(),
                specification.GetValue("unique", false).ToBoolean()));
        }
        return new BsonDocument
        {
            ["createdCollectionAutomatically"] = !existed, ["numIndexesBefore"] = before,
            ["numIndexesAfter"] = collection.Indexes.Count, ["ok"] = 1
        };
    }

    /// <summary>
    /// The first unique index that another document already fills with the same key, with that key.
    /// </summary>
    private static (Index Index, BsonDocument Key)? FindDuplicate(Collection collection, BsonDocument document, BsonDocument? replaced)
    {
        foreach (var index in collection.Indexes.Where(index => index.Unique))
        {
            var key = new BsonDocument(index.Fields.Select(field => new BsonElement(field, Lookup(document, field) ?? BsonNull.Value)));
            if (collection.Documents.Any(other => other != replaced && Matches(other, key)))
                return (index, key);
        }
        return null;
    }

    private static BsonDocument DuplicateKeyError(int position, string ns, (Index Index, BsonDocument Key) duplicate) => new()
    {
        ["index"] = position, ["code"] = DuplicateKey,
        ["errmsg"] = $"E11000 duplicate key error collection: {ns} index: {duplicate.Index.Name} dup key: {duplicate.Key.ToJson()}",
        ["keyPattern"] = new BsonDocument(duplicate.Index.Fields.Select(field => new BsonElement(field, 1))),
        ["keyValue"] = duplicate.Key
    };

    private static BsonDocument WriteResult(int count, BsonArray errors)
    {
        var result = new BsonDocument { ["n"] = count };
        if (errors.Count > 0) result["writeErrors"] = errors;
        result["ok"] = 1;
        return result;
    }

    private BsonDocument Insert(string database, BsonDocument command)
    {
        var collection = GetCollection(database, command, out var ns);
        var errors = new BsonArray();
        var inserted = 0;
        foreach (var (document, position) in command["documents"].AsBsonArray.Select((value, position) => (value.AsBsonDocument, position)))
        {
            // As the server does, a document without an _id gets one first.
            if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
            if (FindDuplicate(collection, document, null) is { } duplicate)
            {
                errors.Add(DuplicateKeyError(position, ns, duplicate));
                if (command.GetValue("ordered", true).ToBoolean()) break;
                continue;
            }
            collection.Documents.Add(document);
            inserted++;
        }
        return WriteResult(inserted, errors);
    }

    /// <summary>
    /// Replacement updates only: the first match is replaced, keeping its _id, or with upsert the
    /// replacement is inserted when nothing matches.
    /// </summary>
    private BsonDocument Update(string database, BsonDocument command)
    {
        var collection = GetCollection(database, command, out var ns);
        var errors = new BsonArray();
        var upserted = new BsonArray();
        int matched = 0, modified = 0;
        foreach (var (update, position) in command["updates"].AsBsonArray.Select((value, position) => (value.AsBsonDocument, position)))
        {
            var replacement = update["u"].AsBsonDocument;
            if (replacement.Names.Any(name => name.StartsWith('$')))
            {
                errors.Add(new BsonDocument { ["index"] = position, ["code"] = 9, ["errmsg"] = "the stand-in supports replacement updates only" });
                break;
            }

            var filter = update["q"].AsBsonDocument;
            // The multi option is never read, so only the first match is replaced; a MongoDB
            // server refuses multi together with a replacement document.
            var target = collection.Documents.FirstOrDefault(document => Matches(document, filter));
            var document = replacement.DeepClone().AsBsonDocument;
            // The target's own _id comes first, so a replacement carrying a different _id keeps
            // the old one; a MongoDB server refuses such an update as a change to the immutable
            // _id field.
            var id = target?["_id"] ?? document.GetValue("_id", filter.GetValue("_id", ObjectId.GenerateNewId()));
            document.Remove("_id");
            document.InsertAt(0, new BsonElement("_id", id));

            if (target is null && !update.GetValue("upsert", false).ToBoolean()) continue;
            if (FindDuplicate(collection, document, target) is { } duplicate)
            {
                errors.Add(DuplicateKeyError(position, ns, duplicate));
                break;
            }

            if (target is null)
            {
                collection.Documents.Add(document);
                upserted.Add(new BsonDocument { ["index"] = position, ["_id"] = id });
                continue;
            }
            matched++;
            if (!target.Equals(document)) modified++;
            collection.Documents[collection.Documents.IndexOf(target)] = document;
        }

        var result = WriteResult(matched + upserted.Count, errors);
        result.InsertAt(1, new BsonElement("nModified", modified));
        if (upserted.Count > 0) result.InsertAt(2, new BsonElement("upserted", upserted));
        return result;
    }

    private BsonDocument Delete(string database, BsonDocument command)
    {
        var collection = GetCollection(database, command, out _);
        var deleted = 0;
        foreach (var deletion in command["deletes"].AsBsonArray.Select(value => value.AsBsonDocument))
        {
            var matches = collection.Documents.Where(document => Matches(document, deletion["q"].AsBsonDocument)).ToList();
            // A limit of 1 deletes the first match only; 0 deletes every match.
            foreach (var document in deletion["limit"].ToInt32() == 1 ? matches.Take(1) : matches)
            {
                collection.Documents.Remove(document);
                deleted++;
            }
        }
        return WriteResult(deleted, []);
    }

    private BsonDocument Find(string database, BsonDocument command)
    {
        var collection = GetCollection(database, command, out var ns);
        // Only filter, skip, limit, batchSize and singleBatch are read. Sort and projection are
        // ignored, so documents come back whole and in insertion order, whereas a MongoDB server
        // applies both.
        var filter = command.GetValue("filter", new BsonDocument()).AsBsonDocument;
        IEnumerable<BsonDocument> results = collection.Documents.Where(document => Matches(document, filter));
        results = results.Skip(command.GetValue("skip", 0).ToInt32());
        var limit = Math.Abs(command.GetValue("limit", 0).ToInt32());
        if (limit > 0) results = results.Take(limit);

        var cursor = new Cursor(ns, new Queue<BsonDocument>(results.Select(document => document.DeepClone().AsBsonDocument)));
        return CursorReply(cursor, "firstBatch", command.GetValue("batchSize", DefaultBatchSize).ToInt32(),
            command.GetValue("singleBatch", false).ToBoolean() ? 0 : ++_lastCursorId);
    }

    /// <summary>
    /// Hands out one batch; the cursor is kept under its id only while documents remain.
    /// </summary>
    private BsonDocument CursorReply(Cursor cursor, string batchName, int batchSize, long id)
    {
        var batch = new BsonArray();
        while (cursor.Remaining.Count > 0 && (batchSize == 0 || batch.Count < batchSize))
            batch.Add(cursor.Remaining.Dequeue());

        if (cursor.Remaining.Count == 0 || id == 0)
        {
            if (id != 0) _cursors.Remove(id);
            id = 0;
        }
        else _cursors[id] = cursor;

        return new BsonDocument
        {
            ["cursor"] = new BsonDocument { [batchName] = batch, ["id"] = id, ["ns"] = cursor.Namespace },
            ["ok"] = 1
        };
    }

    private BsonDocument GetMore(BsonDocument command)
    {
        var id = command[0].ToInt64();
        return _cursors.TryGetValue(id, out var cursor)
            ? CursorReply(cursor, "nextBatch", command.GetValue("batchSize", 0).ToInt32(), id)
            : Error(43, "CursorNotFound", $"cursor id {id} not found");
    }

    private BsonDocument KillCursors(BsonDocument command)
    {
        var killed = new BsonArray();
        var notFound = new BsonArray();
        foreach (var id in command["cursors"].AsBsonArray)
            (_cursors.Remove(id.ToInt64()) ? killed : notFound).Add(id);
        return new BsonDocument { ["cursorsKilled"] = killed, ["cursorsNotFound"] = notFound, ["ok"] = 1 };
    }

    /// <summary>
    /// Equality filters only: every field of the filter, a dotted path included, equals the
    /// document's value; a missing field equals null. An empty filter matches every document.
    /// </summary>
    private static bool Matches(BsonDocument document, BsonDocument filter)
        => filter.All(element => (Lookup(document, element.Name) ?? BsonNull.Value).CompareTo(element.Value) == 0);

    /// <summary>
    /// Arrays are not searched. A dotted path that passes through an array finds nothing, and a
    /// filter value is compared with a whole array field, not with its elements, whereas a MongoDB
    /// server looks inside arrays in both cases.
    /// </summary>
    private static BsonValue? Lookup(BsonDocument document, string path)
    {
        BsonValue? value = document;
        foreach (var name in path.Split('.'))
            value = value is BsonDocument inner && inner.TryGetValue(name, out var found) ? found : null;
        return value;
    }
}
