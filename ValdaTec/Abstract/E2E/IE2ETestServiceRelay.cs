/*
 * Starts the E2E test relay on a given port, and Stop ends it.
 */
namespace ValdaTec.Abstract.E2E
{
    public interface IE2ETestServiceRelay
    {
        void Start(int port);
        void Stop();
    }
}
