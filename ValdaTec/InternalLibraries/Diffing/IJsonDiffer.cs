/*
 * Computes a JToken describing the differences between two values of the same type.
 */
using Newtonsoft.Json.Linq;

namespace ValdaTec.InternalLibraries.Diffing
{
	public interface IJsonDiffer
	{
		JToken Diff<T>(T existing, T updates);
	}
}
