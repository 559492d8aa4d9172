/*
 * Wraps an array of ActiveDirectoryUserCredentials records.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdUserDataFull
	{
		public ActiveDirectoryUserCredentials[] UserCredentials { get; set; }
	}
}
