using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.Local.Settings;
using ValdaTec.Abstract.Ldap;
using ValdaTec.Models;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory
{
    /// <summary>
    /// Hands out LDAP sessions. Sessions acquired with <see cref="AcquireSession" /> come from a pool per domain and go
    /// back to it when they are disposed; sessions left idle for a while are closed by a periodic cleanup. Standalone
    /// sessions are not pooled and are closed when they are disposed.
    /// </summary>
    public class AdDataAccessSessionManager : IAdDataAccessSessionManager
    {
        private static readonly TimeSpan IdleSessionLifetime = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan CleanupInterval = TimeSpan.FromMinutes(1);

        private readonly Func<AdDataAccessSessionOptions, LdapReferralHandlingMode, IAdDataAccessSession> sessionFactory;
        private readonly Lazy<IMachinePersistentSettings> machineSettings;
        private readonly ILdapApiProvider ldapApiProvider;
        private readonly ILoggerService logger;

        private readonly object syncObj = new object();
        private readonly Dictionary<string, Stack<IdleSession>> idleSessions = new Dictionary<string, Stack<IdleSession>>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource cleanupCancelTokenSource = new CancellationTokenSource();

        private Timer cleanupTimer;
        private bool disposed;

        public AdDataAccessSessionManager(
            Func<AdDataAccessSessionOptions, LdapReferralHandlingMode, IAdDataAccessSession> sessionFactory,
            Lazy<IMachinePersistentSettings> machineSettings,
            ILdapApiProvider ldapApiProvider,
            ILoggerService logger)
        {
            this.sessionFactory = sessionFactory;
            this.machineSettings = machineSettings;
            this.ldapApiProvider = ldapApiProvider;
            this.logger = logger;
        }

        public TimeSpan DefaultConnectTimeout { get; set; } = TimeSpan.FromSeconds(30);

        public TimeSpan DefaultSearchTimeout { get; set; } = TimeSpan.FromSeconds(120);

        public uint DefaultSearchPageSize { get; set; } = 1000;

        /// <summary>
        /// The domain controllers of the member domain to use first, from the machine settings.
        /// </summary>
        public string[] PreferredDomainControllers
        {
            get
            {
                try
                {
                    return machineSettings.Value.PreferredDomainControllers?.Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToArray() ?? new string[0];
                }
                catch (Exception ex)
                {
                    logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, "Cannot read the preferred domain controllers: " + ex.Message);
                    return new string[0];
                }
            }
        }

        public IAdDataAccessSession AcquireSession(string domainName)
        {
            lock (syncObj)
            {
                ThrowIfDisposed();
                EnsureCleanupScheduled();

                if (idleSessions.TryGetValue(domainName ?? string.Empty, out Stack<IdleSession> pool) && pool.Count > 0)
                {
                    IdleSession idle = pool.Pop();
                    return new PooledSessionLease(this, idle.Session);
                }
            }

            IAdDataAccessSession session = sessionFactory(CreateDefaultOptions(domainName), GetReferralMode());
            return new PooledSessionLease(this, session);
        }

        public IAdDataAccessSession CreateStandaloneSession(AdDataAccessSessionOptions options)
        {
            ThrowIfDisposed();
            return sessionFactory(options, GetReferralMode());
        }

        public IAdDataAccessSession CreateStandaloneSession(string domainName)
        {
            return CreateStandaloneSession(CreateDefaultOptions(domainName));
        }

        /// <summary>
        /// Stops closing idle sessions (e.g. when the service stops), so no cleanup runs while the process shuts down.
        /// </summary>
        public void NotifyCancelSessionCleanupOperations()
        {
            lock (syncObj)
            {
                cleanupCancelTokenSource.Cancel();
                cleanupTimer?.Dispose();
                cleanupTimer = null;
            }

            logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, "LDAP session cleanup cancelled");
        }

        public void Dispose()
        {
            List<IdleSession> toClose;

            lock (syncObj)
            {
                if (disposed) return;
                disposed = true;

                cleanupCancelTokenSource.Cancel();
                cleanupTimer?.Dispose();
                cleanupTimer = null;

                toClose = idleSessions.Values.SelectMany(x => x).ToList();
                idleSessions.Clear();
            }

            foreach (IdleSession idle in toClose)
            {
                idle.Session.Dispose();
            }

            cleanupCancelTokenSource.Dispose();
        }

        private AdDataAccessSessionOptions CreateDefaultOptions(string domainName)
        {
            return new AdDataAccessSessionOptions(domainName, GetPreferredHosts(domainName), null, null, DefaultConnectTimeout, DefaultSearchTimeout, DefaultSearchPageSize);
        }

        /// <summary>
        /// The preferred domain controllers apply to the member domain only.
        /// </summary>
        private IEnumerable<string> GetPreferredHosts(string domainName)
        {
            string[] preferred = PreferredDomainControllers;
            if (preferred.Length == 0) return preferred;

            string memberDomain;
            try
            {
                memberDomain = machineSettings.Value.MemberDomain;
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, "Cannot read the member domain: " + ex.Message);
                return new string[0];
            }

            if (string.IsNullOrWhiteSpace(memberDomain) || string.Equals(memberDomain.Trim(), domainName?.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                return preferred;
            }

            return new string[0];
        }

        private LdapReferralHandlingMode GetReferralMode()
        {
            LdapReferralHandlingMode mode;
            try
            {
                mode = machineSettings.Value.LdapReferralMode;
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, "Cannot read the LDAP referral mode: " + ex.Message);
                mode = LdapReferralHandlingMode.Disabled;
            }

            ldapApiProvider.ReferralHandling = mode;
            return mode;
        }

        private void Release(IAdDataAccessSession session)
        {
            lock (syncObj)
            {
                if (!disposed)
                {
                    string key = session.DomainName ?? string.Empty;
                    if (!idleSessions.TryGetValue(key, out Stack<IdleSession> pool))
                    {
                        pool = new Stack<IdleSession>();
                        idleSessions.Add(key, pool);
                    }

                    pool.Push(new IdleSession(session, DateTime.UtcNow));
                    return;
                }
            }

            session.Dispose();
        }

        private void EnsureCleanupScheduled()
        {
            if (cleanupTimer == null && !cleanupCancelTokenSource.IsCancellationRequested)
            {
                cleanupTimer = new Timer(_ => CloseIdleSessions(), null, CleanupInterval, CleanupInterval);
            }
        }

        private void CloseIdleSessions()
        {
            CancellationToken cancelToken;
            List<IdleSession> expired = new List<IdleSession>();

            lock (syncObj)
            {
                if (disposed || cleanupCancelTokenSource.IsCancellationRequested) return;
                cancelToken = cleanupCancelTokenSource.Token;

                DateTime cutoff = DateTime.UtcNow - IdleSessionLifetime;
                foreach (string domain in idleSessions.Keys.ToArray())
                {
                    Stack<IdleSession> pool = idleSessions[domain];
                    IdleSession[] keep = pool.Where(x => x.IdleSince >= cutoff).Reverse().ToArray();
                    expired.AddRange(pool.Where(x => x.IdleSince < cutoff));

                    if (keep.Length == 0) idleSessions.Remove(domain);
                    else idleSessions[domain] = new Stack<IdleSession>(keep);
                }
            }

            foreach (IdleSession idle in expired)
            {
                if (cancelToken.IsCancellationRequested)
                {
                    // Put the rest back; they are closed when the manager is disposed.
                    Release(idle.Session);
                    continue;
                }

                try
                {
                    idle.Session.Dispose();
                }
                catch (Exception ex)
                {
                    logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.SessionManagement, $"Failed to close idle LDAP session {idle.Session.SessionId}: {ex.Message}");
                }
            }
        }

        private void ThrowIfDisposed()
        {
            if (disposed) throw new ObjectDisposedException(nameof(AdDataAccessSessionManager));
        }

        private sealed class IdleSession
        {
            public IdleSession(IAdDataAccessSession session, DateTime idleSince)
            {
                Session = session;
                IdleSince = idleSince;
            }

            public IAdDataAccessSession Session { get; }

            public DateTime IdleSince { get; }
        }

        /// <summary>
        /// A pooled session handed out by <see cref="AcquireSession" />; disposing it returns the session to the pool.
        /// </summary>
        private sealed class PooledSessionLease : IAdDataAccessSession
        {
            private readonly AdDataAccessSessionManager manager;
            private readonly IAdDataAccessSession session;
            private int released;

            public PooledSessionLease(AdDataAccessSessionManager manager, IAdDataAccessSession session)
            {
                this.manager = manager;
                this.session = session;
            }

            public string SessionId => session.SessionId;

            public string DomainName => session.DomainName;

            public string Username => session.Username;

            public TimeSpan ConnectTimeout => session.ConnectTimeout;

            public TimeSpan SearchTimeout => session.SearchTimeout;

            public uint SearchPageSize => session.SearchPageSize;

            public IReadOnlyList<string> PreferredHosts => session.PreferredHosts;

            public nint SessionHandle
            {
                get
                {
                    if (Volatile.Read(ref released) != 0) throw new ObjectDisposedException(nameof(IAdDataAccessSession), $"LDAP session {SessionId} has been returned to the pool.");
                    return session.SessionHandle;
                }
            }

            public LdapReferralHandlingMode LdapReferralMode => session.LdapReferralMode;

            public string GetConnectedDcHostName()
            {
                return session.GetConnectedDcHostName();
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref released, 1) == 0)
                {
                    manager.Release(session);
                }
            }
        }
    }
}
