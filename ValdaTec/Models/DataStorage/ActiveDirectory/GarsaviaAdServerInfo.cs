/*
 * Wraps a single GarsaviaAdServer under the Server property.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdServerInfo
	{
		public GarsaviaAdServer Server { get; set; }
	}
}
