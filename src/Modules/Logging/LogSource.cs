using Veltedor.Framework;
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Logging;

public partial class LogSource : Component, IInjectionProvider<LogRecorder>
{
    public required LogCenter LogCenter { get; init; }

    /// <summary>
    /// Every request gets its own recorder, authored by this source's entity and named by the key,
    /// or else by the requesting type.
    /// </summary>
    public LogRecorder GetInjection(object? key, InjectionRequester requester)
        => new(LogCenter, Entity.Identifier, key as string ?? requester.Instance?.GetType().Name);

    /// <summary>
    /// Returns itself, so every scope shares this one instance.
    /// </summary>
    public IInjectionProvider<LogRecorder> NewScope() => this;
}
