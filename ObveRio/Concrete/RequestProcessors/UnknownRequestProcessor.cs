// Any content type that is not one of the password filter's requests.
// Request lines: not read.
// Reply: none; the connection is closed, which the client sees as a refused request.

using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete.RequestProcessors
{
    /// <summary>
    /// Refuses requests of an unknown content type.
    /// </summary>
    public class UnknownRequestProcessor : IRequestProcessor
    {
        private readonly ILoggerService loggerService;

        public UnknownRequestProcessor(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
        }

        public void ProcessRequest(CancellationToken cancelToken, string contentType, IStreamReader reader, IStreamWriter writer)
        {
            loggerService.Warn(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                contentType == null
                    ? "A connection was closed before it sent its content type; request ignored."
                    : "Unknown request content type '" + contentType + "'; request ignored.");
        }
    }
}
