using System.Diagnostics;

using Veltedor.Kernel;
using Veltedor.Modules.Annotations;

namespace Veltedor.Framework;

/// <summary>
/// Represents a user service.
/// </summary>
public abstract class Service : Entity, IService
{
    /// <summary>
    /// Gets or sets a value indicating whether this service is enabled.
    /// </summary>
    public bool Enable
    {
        get => _enable;
        set
        {
            // Setting the same value does nothing, so start and stop hooks never repeat.
            if (_enable == value) return;
            // While the workspace is stopped, or before the service is bound to one as while it is
            // loaded from a snapshot, only the flag changes; Startup later honours it.
            if (Workspace?.IsRunning == true)
            {
                if (value) OnStart(SingleOperationContext.Value);
                else OnStop(SingleOperationContext.Value);
            }
            // The flag is set after the hook runs, so OnStart and OnStop still see the old value.
            _enable = value;
        }
    }

    [DebuggerBrowsable(DebuggerBrowsableState.Never)]
    private bool _enable;
}
