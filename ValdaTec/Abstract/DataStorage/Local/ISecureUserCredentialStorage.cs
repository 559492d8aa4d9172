/*
 * Stores user credentials keyed by native GUID or file name; each load and save also takes an
 * IAdAccessIssueStatusReporter, here named ldapObjectSkipper.
 */
using System;
using System.Collections.Generic;
using ValdaTec.Abstract.ActiveDirectory;
using ValdaTec.Models;
using ValdaTec.Models.DataStorage.ActiveDirectory;

namespace ValdaTec.Abstract.DataStorage.Local
{
    public interface ISecureUserCredentialStorage
    {
        void EraseCredentialStore();
        IEnumerable<string> ListAllUserRecords();
        bool Delete(string nativeGuid);
        bool Exists(string nativeGuid);
        ActiveDirectoryUserCredentials Load(string nativeGuid, IAdAccessIssueStatusReporter ldapObjectSkipper);
        ActiveDirectoryUserCredentials LoadByName(string filename, IAdAccessIssueStatusReporter ldapObjectSkipper);

        /// <summary>
        /// force defaults to false, and the outcome comes back as a SaveCredentialResult.
        /// </summary>
        SaveCredentialResult Save(ActiveDirectoryUserCredentials credentials,
            IAdAccessIssueStatusReporter ldapObjectSkipper,
            bool force = false);

        /// <summary>
        /// Takes a native GUID and an action to run under that user's lock.
        /// </summary>
        void PerformWithUserCredentialLock(string nativeGuid, Action action);

        /// <summary>
        /// Takes the old and new account keys plus a file name.
        /// </summary>
        void RepairCredentialIfNeeded(string oldAccountKey, string newAccountKey, string filename,
            IAdAccessIssueStatusReporter ldapObjectSkipper);
    }
}
