/*
 * Runs an E2E exchange against a host and port, using input and output files.
 */
namespace ValdaTec.Abstract.E2E
{
    public interface IE2EClient
    {
        void Execute(string host, int port, string inputFile, string outputFile);
    }
}
