/*
 * Declares synchronous ways to run a command from a connection string, a command type and command
 * text, with parameters passed as a NameObjectCollection, as a SqlParameter array, or not at all.
 * Each operation has overloads for these parameter forms and returns one row as a
 * NameObjectCollection, a count as an int, a filled DataSet, or a SqlDataReader.
 */
using System.Data;
using System.Data.SqlClient;
using DBHelper;

namespace DataAbstractions
{
	internal interface IDatabaseExecutor
	{

		NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string cmdText);

		NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string cmdText, NameObjectCollection ncoParams);

		NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string cmdText, SqlParameter[] cmdParams);

		int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText);

		int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, NameObjectCollection ncoParams);

		/// <summary>
		/// The ref argument lets the implementation hand back a collection that the caller's
		/// variable then refers to.
		/// </summary>
		int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, NameObjectCollection ncoParams, ref NameObjectCollection ncoOutput);

		int ExecuteNonQuery(string connectionString, CommandType cmdType, string cmdText, SqlParameter[] cmdParams);

		DataSet ExecuteFill(string connectionString, CommandType cmdType, string cmdText);

		DataSet ExecuteFill(string connectionString, CommandType cmdType, string cmdText, NameObjectCollection ncoParams);

		DataSet ExecuteFill(string connectionString, CommandType cmdType, string cmdText, SqlParameter[] cmdParams);

		/// <summary>
		/// Unlike the DataSet and collection results, returning SqlDataReader ties these overloads
		/// to the SqlClient types.
		/// </summary>
		SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText);

		SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, NameObjectCollection ncoParams);

		SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string cmdText, SqlParameter[] cmdParams);
	}
}
