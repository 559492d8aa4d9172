/*
 * Parameter list with a shortcut Add that wraps a name and value in DbParameterData.
 */
using System.Collections.Generic;

namespace ValdaTec.Models.DataStorage.Local.Database.Connection
{
	public class DbParameterDataList : List<DbParameterData>
	{
		public void Add(string paramName, object paramValue)
		{
			Add(new DbParameterData(paramName, paramValue));
		}
	}
}
