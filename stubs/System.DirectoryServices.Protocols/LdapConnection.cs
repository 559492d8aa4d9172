// Stand-in for System.DirectoryServices.Protocols.LdapConnection: asynchronous searches against the domain controller
// through Novell.Directory.Ldap (Mono's LDAP client). A search carrying DirectoryNotificationControl becomes an
// OpenLDAP sync search in refreshAndPersist mode (RFC 4533): the entries of its refresh phase are passed over, and every
// entry the server sends after that (an added, changed or deleted object in scope) is a change notification, as AD
// gives them. The port is 389, or the setting GARSAVIA_AD_PORT when the AD stand-in listens elsewhere.
using System.Collections.Generic;
using System.Threading;
using Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public class LdapSessionOptions
    {
        public bool AutoReconnect { get; set; }
    }

    public class LdapConnection : IDisposable
    {
        /// <summary>Sync request control, mode refreshAndPersist: SEQUENCE { mode ENUMERATED (3) }.</summary>
        private static readonly sbyte[] SyncRefreshAndPersist = { 0x30, 0x03, 0x0a, 0x01, 0x03 };
        private const string SyncRequestOid = "1.3.6.1.4.1.4203.1.9.1.1";

        private readonly string server;
        private readonly object syncObject = new object();
        private Novell.Directory.Ldap.LdapConnection connection;
        private bool disposed;

        public LdapConnection(string server)
        {
            this.server = server;
        }

        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        public bool AutoBind { get; set; }

        public IAsyncResult BeginSendRequest(DirectoryRequest request, TimeSpan requestTimeout,
            PartialResultProcessing partialMode, AsyncCallback callback, object state)
        {
            var search = request as SearchRequest ?? throw new NotSupportedException("Only search requests are sent asynchronously.");
            bool notification = false;
            foreach (DirectoryControl control in search.Controls)
            {
                notification |= control is DirectoryNotificationControl;
            }

            var constraints = new LdapSearchConstraints();
            if (notification)
            {
                constraints.setControls(new LdapControl(SyncRequestOid, true, SyncRefreshAndPersist));
            }

            var result = new LdapAsyncResult(state, callback, partialMode);
            lock (syncObject)
            {
                result.Queue = Connected().Search(search.DistinguishedName, (int)search.Scope, (string)search.Filter,
                    search.Attributes.Length > 0 ? search.Attributes : null, false, (LdapSearchQueue)null, constraints);
            }

            new Thread(() => Receive(result, notification, requestTimeout)) { IsBackground = true, Name = "LDAP search " + search.DistinguishedName }.Start();
            return result;
        }

        public PartialResultsCollection GetPartialResults(IAsyncResult asyncResult)
        {
            var result = (LdapAsyncResult)asyncResult;
            lock (result)
            {
                var entries = new PartialResultsCollection(result.Pending);
                result.Pending.Clear();
                return entries;
            }
        }

        public void Abort(IAsyncResult asyncResult)
        {
            var result = (LdapAsyncResult)asyncResult;
            result.Aborted = true;
            Abandon(result);
        }

        public void Dispose()
        {
            lock (syncObject)
            {
                disposed = true;
                connection?.Disconnect();
                connection = null;
            }
        }

        private Novell.Directory.Ldap.LdapConnection Connected()
        {
            if (disposed)
            {
                throw new ObjectDisposedException(GetType().Name);
            }

            if (connection == null || !connection.Connected)
            {
                var port = Environment.GetEnvironmentVariable("GARSAVIA_AD_PORT");
                connection = new Novell.Directory.Ldap.LdapConnection();
                connection.Connect(server, string.IsNullOrEmpty(port) ? 389 : int.Parse(port));
            }

            return connection;
        }

        private void Abandon(LdapAsyncResult result)
        {
            lock (syncObject)
            {
                connection?.Abandon(result.Queue);
            }
        }

        /// <summary>Passes on the entries of one search until it ends, is aborted or times out.</summary>
        private void Receive(LdapAsyncResult result, bool notification, TimeSpan requestTimeout)
        {
            bool persisting = !notification;
            try
            {
                using (new Timer(_ => Abandon(result), null, requestTimeout, Timeout.InfiniteTimeSpan))
                {
                    while (!result.Aborted)
                    {
                        LdapMessage message = result.Queue.getResponse();
                        if (message is LdapIntermediateResponse)
                        {
                            persisting = true;
                        }
                        else if (message is LdapSearchResult found && persisting)
                        {
                            lock (result)
                            {
                                result.Pending.Add(ToEntry(found.Entry));
                            }

                            if (result.PartialMode == PartialResultProcessing.ReturnPartialResultsAndNotifyCallback)
                            {
                                result.Callback?.Invoke(result);
                            }
                        }
                        else if (message == null || message is LdapResponse)
                        {
                            break;
                        }
                    }
                }
            }
            catch (LdapException)
            {
                // the connection went away: the search is over
            }

            result.Complete();
        }

        private static SearchResultEntry ToEntry(LdapEntry found)
        {
            var entry = new SearchResultEntry(found.DN);
            foreach (LdapAttribute attribute in found.getAttributeSet())
            {
                var values = new List<byte[]>();
                foreach (sbyte[] value in attribute.ByteValueArray)
                {
                    var bytes = new byte[value.Length];
                    Buffer.BlockCopy(value, 0, bytes, 0, value.Length);
                    values.Add(bytes);
                }

                entry.Attributes.Add(new DirectoryAttribute(attribute.Name, values.ToArray()));
            }

            return entry;
        }

        private sealed class LdapAsyncResult : IAsyncResult
        {
            private readonly ManualResetEvent done = new ManualResetEvent(false);

            public LdapAsyncResult(object state, AsyncCallback callback, PartialResultProcessing partialMode)
            {
                AsyncState = state;
                Callback = callback;
                PartialMode = partialMode;
            }

            public object AsyncState { get; }

            public AsyncCallback Callback { get; }

            public PartialResultProcessing PartialMode { get; }

            public LdapSearchQueue Queue { get; set; }

            public List<SearchResultEntry> Pending { get; } = new List<SearchResultEntry>();

            public volatile bool Aborted;

            public bool IsCompleted { get; private set; }

            public WaitHandle AsyncWaitHandle => done;

            public bool CompletedSynchronously => false;

            public void Complete()
            {
                IsCompleted = true;
                done.Set();
                if (!Aborted)
                {
                    Callback?.Invoke(this);
                }
            }
        }
    }
}
