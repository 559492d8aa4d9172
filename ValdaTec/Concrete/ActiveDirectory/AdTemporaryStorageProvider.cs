using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.Linq;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.Ldap;

namespace ValdaTec.Concrete.ActiveDirectory
{
    /// <summary>
    /// Pool of data containers in Active Directory. Containers allocated for a server are named
    /// '&lt;serverId&gt;-&lt;suffix&gt;'. A released container is emptied and renamed 'FREE-&lt;name&gt;' so that the same
    /// server can reuse it later (this avoids piling up tombstones); containers that cannot be reused are renamed
    /// 'TRASH-&lt;name&gt;' and are deleted later by the trash disposal daemon. Reads skip FREE- and TRASH- containers.
    /// </summary>
    public class AdTemporaryStorageProvider : IAdTemporaryStorageProvider
    {
        private const string FreePrefix = "FREE-";
        private const string TrashPrefix = "TRASH-";

        private readonly IAdDataAccessProvider adDataAccessProvider;
        private readonly ILoggerService logger;
        private readonly object allocationLock = new object();

        public AdTemporaryStorageProvider(IAdDataAccessProvider adDataAccessProvider, ILoggerService logger)
        {
            this.adDataAccessProvider = adDataAccessProvider;
            this.logger = logger;
        }

        public void AllocateSpecifiedContainer(string dn)
        {
            var dnObj = DistinguishedName.Create(dn);

            lock (allocationLock)
            {
                if (adDataAccessProvider.ObjectExists(dnObj.ToString()))
                {
                    return;
                }

                var freeDn = DistinguishedName.CreateFromParentAndNewChild(dnObj.GetParentDn(), RelativeDistinguishedName.Create("CN", FreePrefix + dnObj.Name)).ToString();
                if (adDataAccessProvider.ObjectExists(freeDn))
                {
                    try
                    {
                        adDataAccessProvider.MoveOrRename(freeDn, RelativeDistinguishedName.Create("CN", dnObj.Name).ToString(), dnObj.GetParentDnString());
                        return;
                    }
                    catch (Exception ex)
                    {
                        logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"Could not reuse free container {freeDn}, a new one will be created: {ex.Message}");
                    }
                }

                CreateContainer(dnObj);
            }
        }

        public void ReleaseSpecifiedContainer(string dn)
        {
            var dnObj = DistinguishedName.Create(dn);

            if (!adDataAccessProvider.ObjectExists(dnObj.ToString()))
            {
                return;
            }

            MoveToTrash(dnObj);
        }

        public void ReleaseSpecifiedContainerChildren(string dn)
        {
            foreach (var child in adDataAccessProvider.GetChildObjects(dn, new[] { "objectGUID" }))
            {
                ReleaseSpecifiedContainer(child.DistinguishedName);
            }
        }

        public string AllocateContainer(string parentDn, string serverId)
        {
            return AllocateContainers(parentDn, serverId, 1).First();
        }

        public IReadOnlyList<string> AllocateContainers(string parentDn, string serverId, int count)
        {
            if (string.IsNullOrWhiteSpace(serverId))
            {
                throw new ArgumentException(@"Missing required value.", nameof(serverId));
            }

            var parent = DistinguishedName.Create(parentDn);
            var result = new List<string>();

            lock (allocationLock)
            {
                var freeContainers = FindFreeContainers(parent.ToString(), serverId);

                while (result.Count < count)
                {
                    string allocated = null;

                    while (allocated == null && freeContainers.Count > 0)
                    {
                        var free = freeContainers.Dequeue();
                        allocated = TryReuseFreeContainer(free, parent);
                    }

                    if (allocated == null)
                    {
                        var newDn = DistinguishedName.CreateFromParentAndNewChild(parent, RelativeDistinguishedName.Create("CN", serverId + "-" + Guid.NewGuid().ToString("N")));
                        CreateContainer(newDn);
                        allocated = newDn.ToString();
                    }

                    result.Add(allocated);
                }
            }

            return result;
        }

        public void ReleaseContainer(string dn)
        {
            var dnObj = DistinguishedName.Create(dn);
            var name = dnObj.Name;

            if (name.StartsWith(FreePrefix, StringComparison.OrdinalIgnoreCase) || name.StartsWith(TrashPrefix, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!adDataAccessProvider.ObjectExists(dnObj.ToString()))
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(Utilities.GetCreatorServerIdFromContainerPath(dnObj.ToString())))
            {
                // Not a pooled container (written by a version before the pool existed): it cannot be reused.
                MoveToTrash(dnObj);
                return;
            }

            try
            {
                // Empty the container: trash its children (e.g. blob segments) and clear its payload.
                foreach (var child in GetAllChildren(dnObj.ToString()))
                {
                    MoveToTrash(DistinguishedName.Create(child));
                }

                adDataAccessProvider.SetObjectAttributes(dnObj.ToString(), new LdapDirectoryObjectAttribute("url", new ILdapDirectoryObjectAttributeValue[0]));

                var freeRdn = RelativeDistinguishedName.Create("CN", FreePrefix + name);
                var freeDn = DistinguishedName.CreateFromParentAndNewChild(dnObj.GetParentDn(), freeRdn).ToString();
                if (adDataAccessProvider.ObjectExists(freeDn))
                {
                    MoveToTrash(dnObj);
                    return;
                }

                adDataAccessProvider.MoveOrRename(dnObj.ToString(), freeRdn.ToString(), dnObj.GetParentDnString());
            }
            catch (Exception ex)
            {
                logger.Warn(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"Could not return container {dnObj} to the free pool, it will be trashed: {ex.Message}");
                MoveToTrash(dnObj);
            }
        }

        public void ReleaseChildContainers(string parentDn, string creatorServerId)
        {
            foreach (var child in adDataAccessProvider.GetChildObjects(parentDn, new[] { "objectGUID" }))
            {
                var creator = Utilities.GetCreatorServerIdFromContainerPath(child.DistinguishedName);
                if (string.Equals(creator, creatorServerId, StringComparison.OrdinalIgnoreCase))
                {
                    ReleaseContainer(child.DistinguishedName);
                }
            }
        }

        public void ReleaseAllChildContainers(string parentDn)
        {
            if (!adDataAccessProvider.ObjectExists(DistinguishedName.Create(parentDn).ToString()))
            {
                return;
            }

            foreach (var child in adDataAccessProvider.GetChildObjects(parentDn, new[] { "objectGUID" }))
            {
                ReleaseContainer(child.DistinguishedName);
            }
        }

        private void CreateContainer(DistinguishedName dn)
        {
            // The write creates the container (and any missing parent) when it does not exist yet.
            adDataAccessProvider.SetObjectAttributes(dn.ToString(),
                new LdapDirectoryObjectAttribute("cn", new[] { LdapDirectoryObjectAttributeTypeAwareValue.FromKindAndValue(LdapAttributeValueKind.String, dn.Name) }));
        }

        private Queue<string> FindFreeContainers(string parentDn, string serverId)
        {
            var result = new Queue<string>();

            if (!adDataAccessProvider.ObjectExists(parentDn))
            {
                return result;
            }

            var filter = "(cn=" + FreePrefix + EscapeFilterValue(serverId) + "-*)";
            adDataAccessProvider.EnumerateAllChildObjects(parentDn, SearchScope.OneLevel, filter, new[] { "objectGUID" }, CancellationToken.None, true,
                rec => result.Enqueue(rec.DistinguishedName));

            return result;
        }

        private string TryReuseFreeContainer(string freeDn, DistinguishedName parent)
        {
            try
            {
                var freeName = DistinguishedName.Create(freeDn).Name;
                var name = freeName.Substring(FreePrefix.Length);

                return adDataAccessProvider.MoveOrRename(freeDn, RelativeDistinguishedName.Create("CN", name).ToString(), parent.ToString());
            }
            catch (Exception ex)
            {
                logger.Debug(LogEventCategory.LDAP, LogEventFunctionalArea.Ad, $"Free container {freeDn} could not be reused: {ex.Message}");
                return null;
            }
        }

        private IReadOnlyList<string> GetAllChildren(string dn)
        {
            var result = new List<string>();
            adDataAccessProvider.EnumerateAllChildObjects(dn, SearchScope.OneLevel, "(objectClass=*)", new[] { "objectGUID" }, CancellationToken.None, false,
                rec => result.Add(rec.DistinguishedName));
            return result;
        }

        private void MoveToTrash(DistinguishedName dn)
        {
            var trashDn = DistinguishedName.CreateFromParentAndNewChild(dn.GetParentDn(), RelativeDistinguishedName.Create("CN", TrashPrefix + dn.Name)).ToString();

            if (adDataAccessProvider.ObjectExists(trashDn))
            {
                // An older trashed copy of the same container is still waiting for disposal.
                adDataAccessProvider.DeleteObject(trashDn, true);
            }

            adDataAccessProvider.SoftDeleteObject(dn.ToString());
        }

        private static string EscapeFilterValue(string value)
        {
            return value.Replace("\\", "\\5c").Replace("*", "\\2a").Replace("(", "\\28").Replace(")", "\\29").Replace("\0", "\\00");
        }
    }
}
