/*
 * Accepts TCP connections on the loopback address and hands each one to a freshly created request
 * handler running on its own task. Start raises the running flag and launches one listener task,
 * which binds (retrying for about a minute), listens and loops on Accept while running is true.
 * Every listener and per-request task is kept in a locked list and is removed by that task's own
 * thread when it ends. Stop clears the flag, closes the socket to break the blocking Accept,
 * cancels the handlers' token and polls until the list is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ObveRio.Abstract;
using ObveRio.Models;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Models;

namespace ObveRio.Concrete
{
    public class ObveRioRelay : IObveRioRelay
    {
        /// <summary>
        /// Used when the configured service port lies outside 1024 to 65535.
        /// </summary>
        private const uint DefaultPort = 6164;

        private readonly ILoggerService loggerService;
        private readonly Func<IObveRioRequestHandler> requestHandlerFactory;
        private readonly ISocketFactory socketFactory;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IWaitService waitService;
        private readonly ITaskFactory taskFactory;

        /// <summary>
        /// Kept in a field so Stop, running on another thread, can close the socket that the
        /// listener task is blocked on.
        /// </summary>
        private ISocket listener;
        /// <summary>
        /// Read by the listener loop and the bind loop without a lock; Stop clears it to end both
        /// loops.
        /// </summary>
        private bool running;
        private CancellationTokenSource cancelTokenSource;
        /// <summary>
        /// Guarded by locking the list itself. An empty list means no listener or request task
        /// remains, which is what WaitForAllThreads waits for.
        /// </summary>
        private List<ITask> threads;

        public event EventHandler<RequestHandlerCompletedEventArgs> HandlerCompleted;

        public ObveRioRelay(ILoggerService loggerService, ISocketFactory socketFactory, Func<IObveRioRequestHandler> requestHandlerFactory, IMachinePersistentSettings machinePersistentSettings, IWaitService waitService, ITaskFactory taskFactory)
        {
            this.loggerService = loggerService;
            this.socketFactory = socketFactory;
            this.requestHandlerFactory = requestHandlerFactory;
            this.machinePersistentSettings = machinePersistentSettings;
            this.waitService = waitService;
            this.taskFactory = taskFactory;
            threads = new List<ITask>();
        }

        public void Start()
        {
            // A new source is made on each Start, because Stop disposes the previous one and
            // clears the field.
            cancelTokenSource = new CancellationTokenSource();
            running = true;
            StartListener();
        }

        public void Stop()
        {
            // Makes Stop a no-op when the relay was never started or is already stopped, so the
            // cleared cancelTokenSource is never touched.
            if (!running)
                return;
            running = false;

            try
            {
                // Closing makes the blocked Accept throw, and the loop then exits because running
                // is false. The field can still be null if the task has not created the socket
                // yet; any exception from that is swallowed here.
                listener.Close();
            }
            catch (Exception) { }

            // Handlers get this token. Stop waits for all tracked tasks before disposing the
            // source, so no handler sees it disposed.
            cancelTokenSource.Cancel();
            WaitForAllThreads();

            cancelTokenSource.Dispose();
            cancelTokenSource = null;
        }

        private void StartListener()
        {
            var thread = taskFactory.Create(() =>
            {
                try
                {
                    try
                    {
                        var ipAddress = IPAddress.Parse("127.0.0.1");
                        var port = Convert.ToInt32(GetPort());
                        var endpoint = new IPEndPoint(ipAddress, port);

                        // The new socket is stored in the field and is also disposed when the
                        // using block ends, however it ends.
                        using (var listener = this.listener = socketFactory.Create(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp))
                        {
                            // Stop may have run before the socket existed; returning here skips
                            // binding and listening.
                            if (!running)
                                return;

                            BindListenerToEndpoint(endpoint);

                            listener.Listen(64);

                            loggerService.Info(LogEventCategory.Connectivity, LogEventFunctionalArea.Connectivity, $"Listening on {ipAddress.MapToIPv4()}:{port}");

                            while (running)
                            {
                                try
                                {
                                    // Blocks until a client connects or Stop closes the socket.
                                    var client = listener.Accept();

                                    var handler = requestHandlerFactory();
                                    var requestThread = handler.HandleRequest(cancelTokenSource.Token, client);

                                    // Runs when the request task ends: it frees the client socket,
                                    // raises HandlerCompleted and drops the task from the list.
                                    // That removal matches by thread id, so it only works if this
                                    // event is raised on the request task's own thread.
                                    requestThread.ThreadCompleted += (s, e) =>
                                    {
                                        client.Dispose();

                                        (HandlerCompleted as EventHandler<RequestHandlerCompletedEventArgs>)?.Invoke(this, new RequestHandlerCompletedEventArgs(requestThread));

                                        RemoveCurrentThread();
                                    };

                                    // The task is added before it starts, so a request that
                                    // finishes at once cannot try to remove itself before it is
                                    // listed. Otherwise a stale entry would remain and
                                    // WaitForAllThreads would never return.
                                    lock (threads)
                                        threads.Add(requestThread);
                                    requestThread.Start();
                                }
                                catch (Exception ex)
                                {
                                    // After Stop, exceptions are the expected result of closing
                                    // the socket, so only failures while still running are logged.
                                    if (running)
                                        loggerService.Error(LogEventCategory.Connectivity, LogEventFunctionalArea.Service, ex, "Error accepting connection: " + ex.Message);
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Removes the listener task itself, whether the loop ended normally or
                        // threw, so that WaitForAllThreads can finish.
                        RemoveCurrentThread();
                    }
                }
                catch (Exception ex)
                {
                    // Reached when setup fails, for example after the last bind attempt rethrows.
                    loggerService.Fatal(LogEventCategory.Connectivity, LogEventFunctionalArea.Service, ex, "Error setting up socket for listening: " + ex.Message);
                }
            });

            // The task is listed before it starts for the same reason as each request task.
            lock (threads)
                threads.Add(thread);
            thread.Start();
        }

        private void WaitForAllThreads()
        {
            while (true)
            {
                lock (threads)
                {
                    if (!threads.Any())
                        return;
                }
                // Polls once a second rather than waiting for a signal.
                waitService.Wait(TimeSpan.FromSeconds(1));
            }
        }

        private void RemoveCurrentThread()
        {
            lock (threads)
            {
                // Matches on the calling thread's managed id, so this must run on the thread of
                // the task being removed; called from any other thread it removes nothing that
                // belongs to that task.
                var toRemove = threads.Where(x => x.ManagedThreadId == Thread.CurrentThread.ManagedThreadId).ToList();
                foreach (var item in toRemove)
                    threads.Remove(item);
            }
        }

        private void BindListenerToEndpoint(IPEndPoint endpoint)
        {
            loggerService.Debug(LogEventCategory.SystemStateChange, LogEventFunctionalArea.Connectivity, "Beginning socket bind...");

            // Bind is tried up to 60 times with a one-second wait after each failure but the last,
            // about a minute in all. Progress is logged after failed attempts 5, 10, …, 55.
            const int maxAttempts = 60;

            for (var i = 1; i <= maxAttempts; ++i)
            {
                try
                {
                    if (!running) // No point in staying in this thread if we're not running anymore
                        break;

                    listener.Bind(endpoint);
                    break;
                }
                catch (Exception)
                {
                    // The last failure is logged and rethrown, which ends the listener task
                    // through its outer catch.
                    if (i == maxAttempts)
                    {
                        loggerService.Error(LogEventCategory.SystemStateChange, LogEventFunctionalArea.Connectivity, "Unable to bind socket.");
                        throw;
                    }

                    if (i % 5 == 0) // We don't want to over-spam our log file with a debug message every second
                        loggerService.Debug(LogEventCategory.SystemStateChange, LogEventFunctionalArea.Connectivity, "Still attempting to bind socket...");

                    waitService.Wait(TimeSpan.FromSeconds(1));
                }
            }
        }

        private uint GetPort()
        {
            var port = machinePersistentSettings.ServicePort;
            // Example: a ServicePort of 8080 is used as it is, while 0 or 80 falls back to 6164.
            // The upper bound also keeps the value within int range for Convert.ToInt32.
            if (port >= 1024 && port <= 65535)
                return port;
            return DefaultPort;
        }
    }
}
