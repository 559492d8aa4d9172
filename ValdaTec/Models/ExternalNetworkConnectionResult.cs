/*
 * Pairs the state of a connection check with a message about it.
 */
namespace ValdaTec.Models
{
    public class ExternalNetworkConnectionResult
    {
        public string Message { get; set; }
        public ExternalNetworkConnectionState CheckStatus { get; set; }
    }
}
