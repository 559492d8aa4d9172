using System;

namespace ValdaTec.Models.Events
{
    /// <summary>
    /// The account key of the subscription changed (credential data protected with the old key must be rebuilt).
    /// </summary>
    public class AccountKeyChangedEventArgs : EventArgs
    {
        public AccountKeyChangedEventArgs(AccountKey oldAccountKey, AccountKey newAccountKey)
        {
            OldAccountKey = oldAccountKey;
            NewAccountKey = newAccountKey;
        }

        public AccountKey OldAccountKey { get; }
        public AccountKey NewAccountKey { get; }
    }
}
