/*
 * Contract for a sink that receives log items one at a time.
 */
namespace Veltedor.Modules.Logging;

public interface ILogHandler
{
    void HandleLog(LogItem log);
}
