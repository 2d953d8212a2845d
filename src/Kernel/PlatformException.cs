using MongoDB.Bson.Serialization.Attributes;
using Veltedor.Modules.Logging;

namespace Veltedor.Kernel;

/// <summary>
///     表示系统在执行过程中发生的异常。
/// </summary>
public class PlatformException(
    string message,
    Action<object>? data = null,
    Exception? innerException = null)
    : Exception(message, innerException)
{
    /// <summary>
    /// Caches the log entry, so the Details callback runs only once and every caller gets the same
    /// instance.
    /// </summary>
    private LogItem? _log;

    /// <summary>
    ///     获取异常发生的时间。
    /// </summary>
    public DateTime Time { get; init; } = DateTime.Now;

    /// <summary>
    ///     获取异常的作者 ID。
    /// </summary>
    public Guid AuthorId { get; init; }

    /// <summary>
    ///     获取异常的作者名称。
    /// </summary>
    public string? AuthorName { get; init; }

    /// <summary>
    ///     获取一个值，指示异常是否为关键的。
    /// </summary>
    public bool IsCritical { get; init; }

    /// <summary>
    ///     获取异常的详细信息（如堆栈和参数）的构造方法。
    /// </summary>
    public Action<object>? Details { get; } = data;

    /// <summary>
    ///     将异常转换为日志条目。
    /// </summary>
    /// <returns>表示日志记录的 <see cref="LogItem" /> 实例。</returns>
    public LogItem ToLog()
    {
        // Returns the cached entry, so later changes to Details never reach it.
        if (_log is not null) return _log;

        _log = new LogItem
        {
            Level = IsCritical ? Microsoft.Extensions.Logging.LogLevel.Critical : Microsoft.Extensions.Logging.LogLevel.Error,
            Time = Time,
            Message = Message,
            AuthorId = AuthorId,
            AuthorName = AuthorName
        };

        // Runs after the entry is built, so the callback fills the entry's own details object.
        Details?.Invoke(_log.Details);

        return _log;
    }
}

/// <summary>
///     提供生成 <see cref="PlatformException" /> 的扩展方法。
/// </summary>
public static class PlatformExceptionExtensions
{
    /// <summary>
    ///     创建并记录一个系统异常。
    /// </summary>
    /// <param name="logger">要操作的记录器。</param>
    /// <param name="message">异常信息.</param>
    /// <param name="details">异常详细信息的构建方法。</param>
    /// <param name="innerException">内部异常。</param>
    /// <returns>创建的异常。</returns>
    public static PlatformException PlatformException(this LoggerComponent? logger, string message,
        Action<object>? details = null, Exception? innerException = null)
    {
        // Built before logging, so the caller receives the same exception the logger recorded.
        var exception = new PlatformException(message, details, innerException);

        // 向日志器发送异常信息。
        logger?.LogException(exception, message, Microsoft.Extensions.Logging.LogLevel.Critical,
            details);

        return exception;
    }
}
