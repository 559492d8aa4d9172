/*
 * Pairs a server with its health status data; both are fixed by the constructor.
 */
namespace ValdaTec.Models.DataStorage.ActiveDirectory
{
	public class GarsaviaAdServiceHealth
	{
		public GarsaviaAdServiceHealth(GarsaviaAdServer server, ServiceHealthStatusData data)
		{
			Server = server;
			Data = data;
		}

		public GarsaviaAdServer Server { get; }

		public ServiceHealthStatusData Data { get; }
	}
}
