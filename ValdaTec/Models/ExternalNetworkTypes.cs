/*
 * External endpoint kinds; AdApi is an alias that shares GarsaviaAdApi's value of 2.
 */
namespace ValdaTec.Models
{
// ReSharper disable once InconsistentNaming
	public enum ExternalNetworkTypes
	{
		Misc = 0,

		GarsaviaApi = 1,
		GarsaviaAdApi = 2,
		AdApi = GarsaviaAdApi,
		TelemetryApi = 3,

		CrowdstrikeSiem = 4,
	}
}
