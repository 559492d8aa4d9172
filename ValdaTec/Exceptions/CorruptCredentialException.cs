using System;

namespace ValdaTec.Exceptions
{
    /// <summary>
    /// A cached user credential record exists but cannot be read with any known account key.
    /// </summary>
    public class CorruptCredentialException : Exception
    {
        public CorruptCredentialException(string account, Exception innerException)
            : base("The cached credential record for " + account + " could not be read.", innerException)
        {
            Account = account;
        }

        /// <summary>The account (native GUID) whose record is unreadable.</summary>
        public string Account { get; }
    }
}
