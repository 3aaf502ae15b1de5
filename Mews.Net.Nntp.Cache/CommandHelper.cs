namespace Mews.Net.Nntp.Cache
{
	using System.Data;
	using System.Data.SqlServerCe;

	/// <summary>1.0.0.0</summary>
	internal static class CommandHelper
	{
		/// <summary>
		/// A TableDirect command on the table, read and updated through Seek on its primary key.
		/// </summary>
		internal static SqlCeCommand Create(SqlCeConnection connection, string tableName)
		{
			return new SqlCeCommand(tableName, connection) { CommandType = CommandType.TableDirect };
		}

		/// <summary>
		/// A text command; the values follow their parameter names in pairs.
		/// </summary>
		internal static SqlCeCommand CreateText(SqlCeConnection connection, string commandText, params object[] parameterNamesAndValues)
		{
			var command = new SqlCeCommand(commandText, connection);
			for (int index = 0; index < parameterNamesAndValues.Length; index += 2)
				command.Parameters.AddWithValue((string)parameterNamesAndValues[index], parameterNamesAndValues[index + 1]);
			return command;
		}
	}
}
