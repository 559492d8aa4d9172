/*
 * Data holder pairing a directory path with a display name, an account name and a user principal
 * name.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class ActiveDirectoryPathV1
	{
		public string Path { get; set; }
		public string DisplayName { get; set; }
		public string AccountName { get; set; }
		public string UserPrincipalName { get; set; }
	}
}
