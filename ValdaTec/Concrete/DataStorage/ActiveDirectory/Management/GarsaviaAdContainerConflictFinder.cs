/*
 * Finds conflict containers in the Garsavia hierarchy with two directory searches and returns
 * their paths as one list. When names collide, Active Directory renames an object by adding a line
 * feed and "CNF:" after its name. The first search looks one level under the parent for renamed
 * Garsavia containers themselves. The second covers the whole Garsavia subtree for any renamed
 * descendant.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Abstract.ActiveDirectory.Services;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Models.ActiveDirectory;

namespace ValdaTec.Concrete.DataStorage.ActiveDirectory.Management
{
    public class GarsaviaAdContainerConflictFinder : IGarsaviaAdContainerConflictFinder
    {
        private readonly IActiveDirectoryServices adServices;
        private readonly ILoggerService logger;

        public GarsaviaAdContainerConflictFinder(IActiveDirectoryServices adServices, ILoggerService logger)
        {
            this.adServices = adServices;
            this.logger = logger;
        }

        public IEnumerable<string> FindConflicts()
        {
            // Both searches append to this list, and search errors reach the err callbacks, which
            // only log them.
            var results = new List<string>();
            adServices.FindAll(AdContainerId.GarsaviaParent().LdapQuery, "(cn=Garsavia\nCNF:*)", System.DirectoryServices.SearchScope.OneLevel, new string[] { }, null, TimeSpan.Zero,
                sr => results.Add(sr.Path),
                err => logger.Error(err, $"Error locating Garsavia conflict containers: {err.Message}"));

            adServices.FindAll(AdContainerId.Garsavia().LdapQuery, "(cn=*\nCNF:*)", System.DirectoryServices.SearchScope.Subtree, new string[] { }, null, TimeSpan.Zero,
                sr => results.Add(sr.Path),
                err => logger.Error(err, $"Error locating  Garsavia child conflict containers: {err.Message}"));

            return results;
        }
    }
}
