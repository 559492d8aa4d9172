/*
 * Generic contract that opens a target chosen by a value of some enum type.
 */
using System;

namespace ValdaTec.Abstract.WebComms
{
	public interface IOpener<T> where T : Enum
	{
		void Open(T somethingToOpen);
	}
}
