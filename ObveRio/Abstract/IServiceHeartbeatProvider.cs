namespace ObveRio.Abstract
{
    public interface IServiceHeartbeatProvider
    {
        void Pulse();
    }
}
