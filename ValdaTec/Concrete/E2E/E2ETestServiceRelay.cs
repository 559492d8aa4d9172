/*
 * Runs a loopback TCP listener for end-to-end test automation and hands each accepted connection
 * to a fresh request handler on its own task. Start creates the shared stop event and launches the
 * listener task. Stop clears the running flag, closes the listener so a blocked Accept fails,
 * signals the event to the handlers, then polls until every tracked task has removed itself before
 * disposing the event. The listener task and the handler tasks sit in one list guarded by a lock
 * on that list, and each removes its own entry by matching its managed thread id. Binding is
 * retried for up to 60 attempts one second apart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.E2E;
using ValdaTec.Models.DataStorage.Local;
using Net = System.Net.Sockets;

namespace ValdaTec.Concrete.E2E
{
    public class E2ETestServiceRelay : IE2ETestServiceRelay
    {
        private readonly ILoggerService loggerService;
        private readonly ISocketFactory socketFactory;
        private readonly Func<IE2ERequestHandler> requestHandlerFactory;
        private readonly IMachinePersistentSettings machinePersistentSettings;
        private readonly IWaitService waitService;
        private readonly ITaskFactory taskFactory;
        private readonly Func<IManualResetEvent> eventFactory;
        /// <summary>
        /// Assigned on the listener task, but closed by Stop on the caller's thread.
        /// </summary>
        private ISocket listener;
        /// <summary>
        /// Set true by the listener task just before binding; Stop acts only once it is true, and
        /// clearing it ends the accept loop and the bind retries.
        /// </summary>
        private bool running;
        private IManualResetEvent serviceStoppingEvent;
        /// <summary>
        /// Holds the listener task plus one task per live connection; Stop waits until the list is
        /// empty.
        /// </summary>
        private List<ITask> threads;

        public E2ETestServiceRelay(ILoggerService loggerService, ISocketFactory socketFactory, Func<IE2ERequestHandler> requestHandlerFactory, IMachinePersistentSettings machinePersistentSettings, IWaitService waitService, ITaskFactory taskFactory,Func<IManualResetEvent> eventFactory)
        {
            this.loggerService = loggerService;
            this.socketFactory = socketFactory;
            this.requestHandlerFactory = requestHandlerFactory;
            this.machinePersistentSettings = machinePersistentSettings;
            this.waitService = waitService;
            this.taskFactory = taskFactory;
            this.eventFactory = eventFactory;
            threads = new List<ITask>();
        }

        public void Start(int port)
        {
            // A fresh event per Start; every handler of this run receives the same instance, and
            // Stop disposes it and sets the field to null.
            serviceStoppingEvent = eventFactory();
            StartListener(port);
        }

        public void Stop()
        {
            if (running)
            {
                running = false;
                try
                {
                    // Closing the socket makes the blocking Accept throw; that exception goes
                    // unlogged because running is already false. Errors from Close itself are
                    // ignored.
                    listener.Close();
                }
                catch (Exception)
                {
                }

                // Signalled after running is cleared so in-flight processors that were given this
                // event can stop early.
                serviceStoppingEvent.Set();

                // Blocks until the listener and handler tasks have removed themselves; the event
                // is disposed only afterwards, while no task can still use it.
                WaitForAllThreads();

                serviceStoppingEvent.Dispose();
                serviceStoppingEvent = null;
            }
        }

        private void StartListener(int port)
        {
            var listenerTask = taskFactory.Create(() =>
            {
                try
                {
                    IPAddress ipAddress = IPAddress.Parse("127.0.0.1");
                    IPEndPoint endpoint = new IPEndPoint(ipAddress, port);

                    listener = socketFactory.Create(Net.AddressFamily.InterNetwork, Net.SocketType.Stream, Net.ProtocolType.Tcp);
                    try
                    {
                        running = true;
                        BindListenerToEndpoint(endpoint);
                        // Allows up to 64 connections to queue before being accepted.
                        listener.Listen(64);
                        loggerService.Info($"Automation listening on {ipAddress.MapToIPv4().ToString()}:{port}");
                        while (running)
                        {
                            try
                            {
                                ISocket client = listener.Accept();
                                IE2ERequestHandler requestHandler = requestHandlerFactory();
                                var requestHandlerTask = requestHandler.HandleRequest(serviceStoppingEvent, client);
                                // Subscribed before Start, so a quick completion is not missed.
                                // The handler disposes the client socket and removes the entry
                                // found by the id of the thread raising ThreadCompleted, so the
                                // entry is removed only when that is the task's own thread.
                                requestHandlerTask.ThreadCompleted += (s, e) =>
                                {
                                    client.Dispose();
                                    RemoveCurrentThread();
                                };
                                // The task is added before it starts so Stop's wait always
                                // accounts for it.
                                lock (threads)
                                {
                                    threads.Add(requestHandlerTask);
                                }
                                requestHandlerTask.Start();
                            }
                            catch (Exception ex)
                            {
                                // After Stop, Accept failures are expected and not logged.
                                if (running)
                                {
                                    loggerService.Error(ex, $"Error accepting connection: {ex.Message}");
                                }
                            }
                        }
                    }
                    finally
                    {
                        listener?.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    // Reached when socket creation, binding (after all attempts) or Listen fails;
                    // the listener then ends without another try.
                    loggerService.Fatal(ex, $"Error setting up socket for listening: {ex.Message}");
                }
                finally
                {                    
                    // The listener task removes its own entry on every exit path, so
                    // WaitForAllThreads can finish.
                    RemoveCurrentThread();
                }
            });
            // Registered before Start; if the task could finish first, its removal would find
            // nothing and the later Add would leave an entry that keeps Stop waiting forever.
            lock (threads)
            {
                threads.Add(listenerTask);
            }

            listenerTask.Start();
        }

        /// <summary>
        /// Polls once a second and releases the lock between checks so finishing tasks can remove
        /// themselves; there is no timeout.
        /// </summary>
        private void WaitForAllThreads()
        {
            while (true)
            {
                lock(threads){

                    if (!threads.Any())
                    {
                        break;
                    }
                }

                waitService.Wait(TimeSpan.FromSeconds(1));
            }
        }

        private void RemoveCurrentThread()
        {
            lock (threads)
            {
                // Matches on the calling thread's managed thread id and removes every entry with
                // that id.
                var toRemove = threads.Where(x => x.ManagedThreadId == System.Threading.Thread.CurrentThread.ManagedThreadId).ToList();
                foreach (var thread in toRemove)
                {
                    threads.Remove(thread);
                }
            }
        }
        
        /// <summary>
        /// Tries to bind up to 60 times with a one-second wait after each failure. A progress
        /// message is logged every fifth failure (attempts 5, 10, 15, …), and the 60th failure is
        /// logged and rethrown to the listener task. The method returns without binding once Stop
        /// has cleared running.
        /// </summary>
        private void BindListenerToEndpoint(IPEndPoint endpoint)
        {
            loggerService.Debug("Beginning socket bind...");
            const int TOTAL_ATTEMPTS_TO_BIND = 60;
            for (int attempt = 1; attempt <= TOTAL_ATTEMPTS_TO_BIND; attempt++)
            {
                try
                {
                    if (!running)
                    {
                        return;
                    }

                    listener.Bind(endpoint);
                }
                catch (Exception)
                {
                    if (attempt == TOTAL_ATTEMPTS_TO_BIND)
                    {
                        loggerService.Error("Unable to bind socket.");
                        throw;
                    }

                    if (attempt % 5 == 0)
                    {
                        loggerService.Debug("Still attempting to bind socket...");
                    }

                    waitService.Wait(TimeSpan.FromSeconds(1));

                    continue;
                }

                // Reached only after a successful Bind, ending the retries.
                break;
            }
        }
    }
}
