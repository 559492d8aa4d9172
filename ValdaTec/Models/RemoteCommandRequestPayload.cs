/*
 * Names a kind of remote command and the ID of the Active Directory server it is for.
 */
using ValdaTec.Models.RemoteCommands;

namespace ValdaTec.Models
{
    public class RemoteCommandRequestPayload
    {
        public RemoteCommandKind CommandType { get; set; }
        public string ActiveDirectoryServerID { get; set; }
    }
}
