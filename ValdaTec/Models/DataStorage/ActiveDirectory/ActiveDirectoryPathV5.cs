/*
 * Data holder pairing a native GUID string with a display name.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class ActiveDirectoryPathV5
	{
		public string NativeGuid { get; set; }
		public string DisplayName { get; set; }
	}
}
