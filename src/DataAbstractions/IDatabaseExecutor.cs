using System.Data;
using System.Data.SqlClient;

namespace DataAbstractions
{
	internal interface IDatabaseExecutor
	{

		DBHelper.NameObjectCollection ExecuteSingleRow(string connectionString, System.Data.CommandType cmdType, string cmdText);

		DBHelper.NameObjectCollection ExecuteSingleRow(string connectionString, System.Data.CommandType cmdType, string cmdText, DBHelper.NameObjectCollection ncoParams);

		DBHelper.NameObjectCollection ExecuteSingleRow(string connectionString, System.Data.CommandType cmdType, string cmdText, System.Data.SqlClient.SqlParameter[] cmdParams);

		int ExecuteNonQuery(string connectionString, System.Data.CommandType cmdType, string cmdText);

		int ExecuteNonQuery(string connectionString, System.Data.CommandType cmdType, string cmdText, DBHelper.NameObjectCollection ncoParams);

		int ExecuteNonQuery(string connectionString, System.Data.CommandType cmdType, string cmdText, DBHelper.NameObjectCollection ncoParams, ref DBHelper.NameObjectCollection ncoOutput);

		int ExecuteNonQuery(string connectionString, System.Data.CommandType cmdType, string cmdText, System.Data.SqlClient.SqlParameter[] cmdParams);

		System.Data.DataSet ExecuteFill(string connectionString, System.Data.CommandType cmdType, string cmdText);

		System.Data.DataSet ExecuteFill(string connectionString, System.Data.CommandType cmdType, string cmdText, DBHelper.NameObjectCollection ncoParams);

		System.Data.DataSet ExecuteFill(string connectionString, System.Data.CommandType cmdType, string cmdText, System.Data.SqlClient.SqlParameter[] cmdParams);

		System.Data.SqlClient.SqlDataReader ExecuteReader(string connectionString, System.Data.CommandType cmdType, string cmdText);

		System.Data.SqlClient.SqlDataReader ExecuteReader(string connectionString, System.Data.CommandType cmdType, string cmdText, DBHelper.NameObjectCollection ncoParams);

		System.Data.SqlClient.SqlDataReader ExecuteReader(string connectionString, System.Data.CommandType cmdType, string cmdText, System.Data.SqlClient.SqlParameter[] cmdParams);
	}
}
