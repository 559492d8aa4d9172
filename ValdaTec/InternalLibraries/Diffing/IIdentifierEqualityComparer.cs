/*
 * Non-generic equality comparer that can also pull a pair of identifier strings out of an object.
 */
using System;
using System.Collections;

namespace ValdaTec.InternalLibraries.Diffing
{
	public interface IIdentifierEqualityComparer : IEqualityComparer
	{
		Tuple<string, string> GetIdentifierData(object existing);
	}
}
