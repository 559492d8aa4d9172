/*
 * Declares a disposable source of IAdDataAccessSession objects. Sessions come from AcquireSession
 * by domain name, or as standalone sessions from a domain name or an AdDataAccessSessionOptions
 * object. The settable defaults mirror the get-only timeouts and page size that each session
 * exposes.
 */
using ValdaTec.Models.ActiveDirectory;
using System;

namespace ValdaTec.Abstract.ActiveDirectory
{
    public interface IAdDataAccessSessionManager : IDisposable
    {
        TimeSpan DefaultConnectTimeout { get; set; }
        TimeSpan DefaultSearchTimeout { get; set; }
        uint DefaultSearchPageSize { get; set; }

        string[] PreferredDomainControllers { get; }

        IAdDataAccessSession AcquireSession(string domainName);

        IAdDataAccessSession CreateStandaloneSession(AdDataAccessSessionOptions options);
        IAdDataAccessSession CreateStandaloneSession(string domainName);

        void NotifyCancelSessionCleanupOperations();
    }
}
