/*
 * Stores each log entry at or above MinimumLevel as one document in a MongoDB collection. The
 * LogItem serializer is resolved once, at construction, not per entry.
 */
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Driver;
using Microsoft.Extensions.Logging;
using Veltedor.Modules.Serializing;
using Veltedor.Modules.Serializing.Utilities;

namespace Veltedor.Modules.Logging.Handlers;

public class DatabaseUploader(IMongoCollection<BsonDocument> collection, ISerializationProvider serializer)
    : ILogHandler
{
    public LogLevel MinimumLevel { get; set; } = LogLevel.Trace;

    public void HandleLog(LogItem log)
    {
        if (log.Level < MinimumLevel)
            return;
        
        var document = new BsonDocument();
        _serializer.SaveSnapshot(in log, new SnapshotWriter(new BsonDocumentWriter(document)));
        // InsertOne runs synchronously on whichever thread handles the log.
        collection.InsertOne(document);
    }
    
    private readonly ISnapshotSerializer<LogItem> _serializer = serializer.RequireSerializer<LogItem>();
}
