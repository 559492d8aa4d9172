/*
 * Contract with a single parameterless Report method that returns nothing.
 */
namespace ObveRio.Abstract
{
    public interface ITelemetryReporter
    {
        void Report();
    }
}
