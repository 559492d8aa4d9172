/*
 * Serves one socket connection inside a task: it reads the first line of the stream as the
 * request, uses it to pick a processor, and hands that processor the request, reader and writer. A
 * connectivity check is triggered first if health status reports a problem. Any exception is
 * passed to the unexpected-error handler and not rethrown.
 */
using System;
using System.Threading;
using ObveRio.Abstract;
using ValdaTec;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete
{
    public class ObveRioRequestHandler : IObveRioRequestHandler
    {
        private readonly ILoggerService loggerService;
        private readonly IStreamReaderFactory readerFactory;
        private readonly IStreamWriterFactory writerFactory;
        private readonly Func<string, IRequestProcessor> requestProcessorFactory;
        private readonly ITaskFactory taskFactory;
        private readonly IServiceHealthStatus healthStatus;
        private readonly IServiceHealthMonitor healthMonitor;
        private readonly IUnexpectedErrorHandler errorHandler;

        public ObveRioRequestHandler(ILoggerService loggerService, IStreamReaderFactory readerFactory, IStreamWriterFactory writerFactory, Func<string, IRequestProcessor> requestProcessorFactory, ITaskFactory taskFactory, IServiceHealthStatus healthStatus, IServiceHealthMonitor healthMonitor, IUnexpectedErrorHandler errorHandler)
        {
            this.loggerService = loggerService;
            this.readerFactory = readerFactory;
            this.writerFactory = writerFactory;
            this.requestProcessorFactory = requestProcessorFactory;
            this.taskFactory = taskFactory;
            this.healthStatus = healthStatus;
            this.healthMonitor = healthMonitor;
            this.errorHandler = errorHandler;
        }

        /// <summary>
        /// The cancel token is not checked here; it is only passed on to the processor.
        /// </summary>
        public ITask HandleRequest(CancellationToken cancelToken, ISocket socket)
        {
            return taskFactory.Create(() =>
            {
                loggerService.Trace(LogEventCategory.Connectivity, LogEventFunctionalArea.RequestHandler, "Entering HandleRequest");
                try
                {
                    using (var stream = socket.CreateStream())
                    using (var reader = readerFactory.CreateUnicode(stream))
                    using (var writer = writerFactory.Create(stream))
                    {
                        // Only the first line is consumed here, and the processor goes on reading
                        // from the same reader.
                        var request = reader.ReadLine().UnicodeToUtf8();
                        var processor = requestProcessorFactory(request);

                        UpdateConnectivityStatus();

                        // The processor must finish all I/O before it returns, because the using
                        // blocks then dispose the writer, reader and stream.
                        processor.ProcessRequest(cancelToken, request, reader, writer);
                    }
                }
                catch (Exception ex)
                {
                    // GetType() gives the runtime type, so a subclass reports its own name in this
                    // context string.
                    errorHandler.Handle(GetType().Name + ".HandleRequest", ex);
                }
                finally
                {
                    loggerService.Trace(LogEventCategory.Connectivity, LogEventFunctionalArea.RequestHandler, "Leaving HandleRequest");
                }
            });
        }

        private void UpdateConnectivityStatus()
        {
            // A check runs when either flag is false, and nothing is done when both are true.
            if (!healthStatus.AreApisReachable || !healthStatus.IsActiveDirectoryAvailable)
                healthMonitor.PerformConnectivityCheck();
        }
    }
}
