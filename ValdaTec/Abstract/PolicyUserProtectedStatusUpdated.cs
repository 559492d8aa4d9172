/*
 * Declares a callback type that carries a user's native GUID, a monitoring-enabled id and the new
 * UserProtectionStatusType.
 */
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract
{
    public delegate void PolicyUserProtectedStatusUpdated(string nativeGuid, string monitoringEnabledId, UserProtectionStatusType protectionStatus);
}
