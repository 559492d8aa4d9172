/*
 * Declares one call that reports client telemetry only when needed.
 */
namespace CalteRex.Abstract
{
    public interface IClientTelemetryReporter
    {
        void ReportIfNeeded();
    }
}
