namespace ObveRio.Abstract
{
    public interface IPeriodicSummaryEmailRunner
    {
        bool IsTimeToRun();
        void RunNow();
    }
}
