namespace ObveRio.Abstract
{
    public interface IAccountStatusSynchronizer
    {
        void Sync();
    }
}
