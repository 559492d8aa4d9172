// Request "fdc9a847-2a28-4d32-afc7-ea412d22a4fb" (LSA InitializeChangeNotify), sent by the password filter DLL when
// LSA loads it.
// Request lines: none after the content-type line.
// Reply: one line (UTF-8): "1" = the service is listening and will serve the filter's requests.

using System.Threading;
using ObveRio.Abstract;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete.RequestProcessors
{
    /// <summary>
    /// Start-up handshake of the password filter: confirms that the service answers on its endpoint.
    /// </summary>
    public class InitializeChangeNotifyRequestProcessor : IRequestProcessor
    {
        public const string Ready = "1";

        private readonly ILoggerService loggerService;

        public InitializeChangeNotifyRequestProcessor(ILoggerService loggerService)
        {
            this.loggerService = loggerService;
        }

        public void ProcessRequest(CancellationToken cancelToken, string contentType, IStreamReader reader, IStreamWriter writer)
        {
            loggerService.Info(LogEventCategory.PasswordFiltering, LogEventFunctionalArea.RequestHandler,
                "The password filter initialized its connection to the service.");

            writer.WriteLine(Ready);
            writer.Flush();
        }
    }
}
