/*
 * Creates, caches, gets and removes per-user password change context data by domain and user name.
 */
using CalteRex.Models;

namespace CalteRex.Abstract
{
    public interface IUserContextFactory
    {
        string GetCacheFilenameForUser(string domainName, string username);
        void CreateAndCache(string domainName, string username);
        UserPasswordChangeContextData Get(string domainName, string username);
        void Remove(string domainName, string username);
    }
}
