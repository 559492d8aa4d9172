/*
 * Immutable description of one query parameter: its name, its value, and an optional DbType and
 * size. The public constructor leaves type and size null; the protected ones let derived classes
 * set them.
 */
using System.Data;

namespace ValdaTec.Models.DataStorage.Local.Database.Connection
{
	public class DbParameterData
	{
		public readonly string Name;
		public readonly object Value;
		public readonly int? DataSize;
		public readonly DbType? DataType;

		public DbParameterData(string paramName, object paramValue)
			: this(paramName, paramValue, null, null) { }

		protected DbParameterData(string paramName, object paramValue, DbType? paramDataType, int? paramDataSize)
		{
			Name = paramName;
			Value = paramValue;
			DataType = paramDataType;
			DataSize = paramDataSize;
		}

		protected DbParameterData(string paramName, object paramValue, DbType? paramDataType)
			: this(paramName, paramValue, paramDataType, null) { }
	}
}
