/*
 * Serves one end-to-end test connection: it reads a single JSON line from the socket, picks a
 * processor for the request's command and writes one JSON response line back. HandleRequest only
 * returns the task built by the factory; the relay in this document calls Start on it after
 * registering it. The reply carries the request's Id, or the error "Unknown command" when no
 * processor exists for the command, or "Invalid input" when the line deserializes to null.
 * Exceptions are logged and swallowed, and trace lines mark entry and exit of each run.
 */
using System;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.E2E;
using ValdaTec.Models;
using ValdaTec.Models.E2E;
using Newtonsoft.Json;

namespace ValdaTec.Concrete.E2E
{
    public class E2ERequestHandler : IE2ERequestHandler
    {
        private readonly ITaskFactory taskFactory;
        private readonly IStreamReaderFactory readerFactory;
        private readonly IStreamWriterFactory writerFactory;
        private readonly ILoggerService loggerService;
        /// <summary>
        /// Maps a command to its processor; a null return produces the "Unknown command" reply
        /// instead of an exception.
        /// </summary>
        private readonly Func<E2ERequestCommand, IE2ERequestProcessor> requestProcessorFactory;

        public E2ERequestHandler(ITaskFactory taskFactory, IStreamReaderFactory readerFactory, IStreamWriterFactory writerFactory, ILoggerService loggerService, Func<E2ERequestCommand, IE2ERequestProcessor> requestProcessorFactory)
        {
            this.taskFactory = taskFactory;
            this.readerFactory = readerFactory;
            this.writerFactory = writerFactory;
            this.loggerService = loggerService;
            this.requestProcessorFactory = requestProcessorFactory;
        }

        public ITask HandleRequest(IManualResetEvent cancelEvent, ISocket socket)
        {
            return taskFactory.Create(() =>
            {
                loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"Entering {GetType().Name}.{nameof(HandleRequest)}");
                try
                {
                    using (var stream = socket.CreateStream())
                    using (var reader = readerFactory.Create(stream))
                    using (var writer = writerFactory.Create(stream))
                    {
                        string rawInput = reader.ReadLine();
                        loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"REQUEST {rawInput}");
                        // Malformed JSON throws here and ends in the catch below, so no reply line
                        // is written and the client only sees the stream close; a null result goes
                        // to the "Invalid input" branch.
                        E2ERequest input = JsonConvert.DeserializeObject<E2ERequest>(rawInput);
                        if (input != null)
                        {
                            var requestProcessor = requestProcessorFactory(input.Command);
                            if (requestProcessor != null)
                            {
                                // The cancel event is passed through so the processor can react
                                // when the owner signals shutdown; the relay passes its
                                // service-stopping event.
                                var response = requestProcessor.ProcessRequest(cancelEvent, input);
                                // Set after processing, overwriting any value the processor chose,
                                // so the reply always echoes the request's Id.
                                response.RequestId = input.Id;
                                // This success path serializes with default settings, while the
                                // two error replies pass JsonHelpers.GetSerializerSettings().
                                string rawResponse = JsonConvert.SerializeObject(response);
                                loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"RESPONSE {rawResponse}");
                                writer.WriteLine(rawResponse);
                                writer.Flush();                                
                            }
                            else
                            {
                                string rawResponse = JsonConvert.SerializeObject(new E2EResponse { RequestId = input.Id, Error = "Unknown command" }, JsonHelpers.GetSerializerSettings());
                                loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"RESPONSE {rawResponse}");
                                writer.WriteLine(rawResponse);
                                writer.Flush();                                
                            }
                        }
                        else
                        {
                            // No RequestId is set because no request object could be read.
                            string rawResponse = JsonConvert.SerializeObject(new E2EResponse { Error = "Invalid input" }, JsonHelpers.GetSerializerSettings());
                            loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"RESPONSE {rawResponse}");
                            writer.WriteLine(rawResponse);
                            writer.Flush();                            
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Covers socket, parse and processor failures; the using blocks still dispose
                    // the reader, writer and stream.
                    loggerService.Error(ex, $"E2E Error: {ex.Message}");
                }
                finally
                {
                    // Runs on every path, so each entry trace is paired with a leaving trace.
                    loggerService.Trace(TraceLoggingCategory.E2ETestTracing, $"Leaving {GetType().Name}.{nameof(HandleRequest)}");
                }
            });
        }
    }
}
