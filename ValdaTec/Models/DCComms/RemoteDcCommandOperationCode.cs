using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ValdaTec.Models.DCComms
{
	// the operation code conveys the specific behavior encoded into the request
	[JsonConverter(typeof(StringEnumConverter))]
	public enum RemoteDcCommandOperationCode
	{
		/// <summary>
		/// Serialized by name, so renaming a member changes the JSON. Unknown is the default value.
		/// </summary>
		Unknown,
		Ping,
		InvalidateCache
	}
}
