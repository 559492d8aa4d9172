using System.Threading;
using ValdaTec.Abstract.DotNetFramework;

namespace ObveRio.Abstract
{
    public interface IRequestProcessor
    {
        /// <summary>
        /// Serves one request of the filter connection. <paramref name="contentType"/> is the first line already read;
        /// the rest of the request is read from <paramref name="reader"/> and the reply written to <paramref name="writer"/>.
        /// </summary>
        void ProcessRequest(CancellationToken cancelToken, string contentType, IStreamReader reader, IStreamWriter writer);
    }
}
