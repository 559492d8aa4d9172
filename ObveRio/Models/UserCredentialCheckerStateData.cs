using System.Collections.Generic;

namespace ObveRio.Models
{
	public class UserCredentialCheckerStateData
	{
		public bool NoCachedCredsReported;
		public bool CorruptCredentialsReported;
		public List<string> CorruptCredentials = new List<string>();
	}
}
