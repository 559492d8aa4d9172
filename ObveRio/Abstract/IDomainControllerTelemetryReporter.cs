namespace ObveRio.Abstract
{
    public interface IDomainControllerTelemetryReporter
    {
        void Report();
    }
}
