using Microsoft.Extensions.Logging;

namespace Veltedor.Modules.Logging;

public partial class LogRecorder : ILogger
{
}
