using System.DirectoryServices;
using System.Threading;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models.ActiveDirectory;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using Newtonsoft.Json;


namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
	public class GarsaviaAdContainerConflictRemover : IGarsaviaAdContainerConflictRemover
	{
		private readonly IAdDataAccessProvider adDataAccessProvider;

		public GarsaviaAdContainerConflictRemover(IAdDataAccessProvider adDataAccessProvider)
		{
			this.adDataAccessProvider = adDataAccessProvider;
		}

		public void RemoveConflicts(CancellationToken cancellationToken)
		{
			// any tombstoned objects at the Garsavia top-level can be removed
			adDataAccessProvider.Search(AdContainerId.GarsaviaParent().DistinguishedName.ToString(), SearchScope.OneLevel, "(cn=Garsavia\\0ACNF:*)", new[] { "objectGUID", "url" }, cancellationToken);

			// any tombstoned objects under Garsavia or Garsavia/Tenant-Customer-Name can be removed (recursive)
			adDataAccessProvider.Search(AdContainerId.Garsavia().DistinguishedName.ToString(), SearchScope.Subtree, "(cn=*\\0ACNF:*)", new[] { "objectGUID", "url" }, cancellationToken);

			// any tombstoned objects at the test top-level can be removed
			adDataAccessProvider.Search(AdContainerId.GarsaviaParent().DistinguishedName.ToString(), SearchScope.OneLevel, "(cn=GarsaviaTest\\0ACNF:*)", new[] { "objectGUID", "url" }, cancellationToken);
		
			// any tombstoned objects under GarsaviaTest
			adDataAccessProvider.Search(AdContainerId.GarsaviaTest().DistinguishedName.ToString(), SearchScope.Subtree, "(cn=*\\0ACNF:*)", new[] { "objectGUID", "url" }, cancellationToken);		
		}


	}
}
