namespace ValdaTec.Models
{
	public enum SaveCredentialResult
	{
		/// <summary>
		///   Saved a new credential to the local DB
		/// </summary>
		New,

		/// <summary>
		///   Replace an existing credential records
		/// </summary>
		Updated,

		/// <summary>
		///   Credential state was not updated
		/// </summary>
		Ignored,

		/// <summary>
		///   Error trying to handle credentials
		/// </summary>
		Failed,

		/// <summary>
		///   Not saved: the record holds neither a password nor an NTLM hash
		/// </summary>
		FailedDueToLackOfCredential,

		Success = New,

		SuccessReplace = Updated,

		Failure = Failed
	}
}
