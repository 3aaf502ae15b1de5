namespace Mews.Net.Nntp.Cache
{
	using System;
	using System.Data;
	using System.Data.SqlServerCe;
	using System.Linq;

	/// <summary>1.0.0.0</summary>
	internal static class SqlCeHelper
	{
		internal static int GetColumnSize(DataTable schemaTable, string columnName)
		{
			return schemaTable.Rows.Cast<DataRow>().Where(row => (string)row["ColumnName"] == columnName).Select(row => (int)row["ColumnSize"]).Single();
		}

		/// <summary>
		/// Sets the columns of the row with the given key; values pair with columnNames by position.
		/// </summary>
		internal static void Update(SqlCeResultSet resultSet, object[] keyValues, string[] columnNames, object[] values)
		{
			SqlCeHelper.SeekAndRead(resultSet, DbSeekOptions.FirstEqual, keyValues);
			for (int index = 0; index < columnNames.Length; index++)
				resultSet.SetValue(resultSet.GetOrdinal(columnNames[index]), values[index] ?? DBNull.Value);
			resultSet.Update();
		}

		/// <summary>
		/// A database null gives default(T).
		/// </summary>
		internal static T GetNullableColumn<T>(SqlCeDataReader reader, string columnName)
		{
			var value = reader[columnName];
			return value == DBNull.Value ? default(T) : (T)value;
		}

		/// <exception cref="InvalidOperationException">No row has that key.</exception>
		internal static void SeekAndRead(SqlCeDataReader reader, DbSeekOptions seekOptions, params object[] keyValues)
		{
			if (!reader.Seek(seekOptions, keyValues) || !reader.Read())
				throw new InvalidOperationException("The row was not found.");
		}
	}
}
