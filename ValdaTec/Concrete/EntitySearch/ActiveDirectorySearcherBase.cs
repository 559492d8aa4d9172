/*
 * Declares an empty class with only a parameterless constructor and no state or behavior.
 */
using ValdaTec.Abstract;
using ValdaTec.Abstract.DataStorage.ActiveDirectory.Management;
using ValdaTec.Abstract.DotNetFramework;
using ValdaTec.Abstract.EntitySearch;
using ValdaTec.Models.EntitySearch;

namespace ValdaTec.Concrete.EntitySearch
{
	public class ActiveDirectorySearcherBase
	{
		public ActiveDirectorySearcherBase()
		{}
	}
}
