/*
 * Declares a contract that writes one credentials value against a single other server and returns
 * no result.
 */
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.CredentialManagement.Sync
{
    public interface IActiveDirectoryPasswordChangeDeltaWriter
    {
        void WriteDeltaNode(ActiveDirectoryUserCredentials credentials, GarsaviaAdServer otherServer);
    }
}
