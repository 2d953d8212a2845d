using Veltedor.Framework;
using Veltedor.Modules.Injecting;

namespace Veltedor.Modules.Logging;

public partial class LogSource : Component, IInjectionProvider<LogRecorder>
{
    /// <summary>
    /// Returns itself, so every scope shares this one instance.
    /// </summary>
    public IInjectionProvider<LogRecorder> NewScope() => this;
}
