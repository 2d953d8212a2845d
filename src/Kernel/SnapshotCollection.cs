using MongoDB.Bson;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Driver;

namespace Veltedor.Kernel;

/// <summary>
/// 表示包含整个用户数据快照的集合.
/// </summary>
public class SnapshotCollection
{
    /// <summary>
    /// 包含快照数据的记录.
    /// </summary>
    [BsonIgnoreExtraElements, BsonNoId]
    public class SnapshotRecord
    {
        /// <summary>
        /// 快照的标识.
        /// </summary>
        [BsonRepresentation(BsonType.String)]
        public required Guid Identifier { get; init; }

        /// <summary>
        /// 快照的时间.
        /// </summary>
        public required DateTime Timestamp { get; init; }

        /// <summary>
        /// 快照数据
        /// </summary>
        public required BsonDocument Document { get; init; }
    }
    
    /// <summary>
    /// Records are matched by Identifier, not by _id, because the record type is mapped without an
    /// id.
    /// </summary>
    private readonly IMongoCollection<SnapshotRecord> _collection;

    /// <summary>
    /// 使用给定的MongoDB数据库和集合名称来创建实例.
    /// </summary>
    /// <param name="database">要使用的MongoDB数据库实例.</param>
    /// <param name="name">用于储存快照数据的集合名称.</param>
    public SnapshotCollection(IMongoDatabase database, string name)
    {
        _collection = database.GetCollection<SnapshotRecord>(name);

        // Runs in the constructor on every instance; creating an index with the same keys and
        // options again does not fail. The unique index rejects a second record with the same
        // Identifier.
        _collection.Indexes.CreateOne(
            new CreateIndexModel<SnapshotRecord>(
                Builders<SnapshotRecord>.IndexKeys
                    .Ascending(document => document.Identifier),
                new CreateIndexOptions
                {
                    Unique = true,
                    Name = nameof(SnapshotRecord.Identifier)
                }));
    }

    /// <summary>
    /// 筛选并列出集合中存储的所有快照记录.
    /// </summary>
    /// <returns>包含快照记录集合的异步可枚举数据.</returns>
    public async IAsyncEnumerable<SnapshotRecord> ListSnapshots()
    {
        // An empty filter matches every record; results arrive in batches from the cursor, which is
        // disposed however the enumeration ends.
        using var cursor = await _collection.FindAsync(Builders<SnapshotRecord>.Filter.Empty);

        while (await cursor.MoveNextAsync())
        {
            foreach (var record in cursor.Current)
            {
                yield return record;
            }
        }
    }

    /// <summary>
    /// 按给定标识符检索并获取一项工作空间快照记录.
    /// </summary>
    /// <param name="identifier">要获取的工作空间的标识符.</param>
    /// <returns>表示异步操作的任务.快照记录，如果指定标识的工作区不存在，则 <c>null</c>.</returns>
    public async Task<SnapshotRecord?> DownloadSnapshot(Guid identifier)
    {
        var cursor = await _collection.FindAsync(
            Builders<SnapshotRecord>.Filter.Eq(
                document => document.Identifier,
                identifier));
        // The unique index allows at most one match; when there is none, the result is null.
        return cursor.FirstOrDefault();
    }

    /// <summary>
    /// 将给定的快照记录异步上传到数据库,<br/>
    /// 如果数据库中已经存在相同标识符的快照，则会覆盖原先的快照.
    /// </summary>
    /// <param name="snapshot">要上传的快照记录.</param>
    /// <returns>表示异步操作的任务.</returns>
    public async Task UploadSnapshot(SnapshotRecord snapshot)
    {
        // An upsert inserts when no record has this Identifier and replaces the whole document
        // when one does.
        await _collection.ReplaceOneAsync(
            Builders<SnapshotRecord>.Filter.Eq(
                document => document.Identifier,
                snapshot.Identifier),
            snapshot,
            new ReplaceOptions
            {
                IsUpsert = true
            });
    }

    /// <summary>
    /// 按给定标识符删除已经存储的一项工作区快照记录.
    /// </summary>
    /// <param name="identifier">要删除快照的工作区的标识符.</param>
    /// <returns>表示异步操作的任务.</returns>
    public async Task DropSnapshot(Guid identifier)
    {
        // Deleting an identifier that is not stored does not throw.
        await _collection.DeleteOneAsync(Builders<SnapshotRecord>.Filter
            .Eq(document => document.Identifier,
                identifier));
    }
} 
