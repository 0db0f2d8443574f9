/*
 * Runs SQL Server commands for the connection-string calls that DBFactory forwards through
 * IDatabaseExecutor. Each public method opens its own SqlConnection and hands it to a private
 * overload, which builds a SqlCommand, adds parameters, executes it and then clears the command's
 * parameters. Non-query and DataSet calls close the connection before they return. Reader calls
 * leave it open and tie it to the returned SqlDataReader. Parameters arrive either as SqlParameter
 * arrays, used directly, or as a NameObjectCollection, which FormatSqlParams turns into an array.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DBHelper;
using DataAbstractions;

namespace DBHelper.DBProvider
{
    /// <summary>
    /// SQL Server 数据库操作类
    /// </summary>
    internal partial class MsSqlProvider : IDatabaseExecutor
    {
        #region Non Query

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <returns>行数</returns>
        public int ExecuteNonQuery(string connectionString, CommandType cmdType, string sqlstring)
        {
            int result;
            // The using block disposes the connection even when NonQuery throws, so a failed
            // command still releases it. A freshly created connection is closed, so the state
            // check below always opens it.
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                result = NonQuery(conn, sqlstring, cmdType);
                conn.Close();
            }
            return result;
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>影响的行数</returns>
        public int ExecuteNonQuery(string connectionString, CommandType cmdType, string sqlstring, NameObjectCollection param)
        {
            int result;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                result = NonQuery(conn, sqlstring, cmdType, param);
                conn.Close();
            }
            return result;
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <param name="dbReturn">返回数据</param>
        /// <returns>影响的行数</returns>
        public int ExecuteNonQuery(string connectionString, CommandType cmdType, string sqlstring, NameObjectCollection param, ref NameObjectCollection dbReturn)
        {
            int result;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                // Output values come back through dbReturn. DBFactory's overload without cmdParms
                // passes one collection as both param and dbReturn, so the outputs are written
                // into the same collection that declared the parameters.
                result = NonQuery(conn, sqlstring, cmdType, param, ref dbReturn);
                conn.Close();
            }
            return result;
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>影响的行数</returns>
        public int ExecuteNonQuery(string connectionString, CommandType cmdType, string sqlstring, SqlParameter[] param)
        {
            int result;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                result = NonQuery(conn, sqlstring, cmdType, param);
                conn.Close();
            }
            return result;
        }

        #endregion

        #region private method

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="cmdType">执行类型</param>
        /// <returns>Affected rows</returns>
        private int NonQuery(SqlConnection conn, string sqlstring, CommandType cmdType)
        {
            int result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;
                // PrepareCommand opens the connection only if it is not already open, which the
                // public callers have already done, and then sets it on the command again.
                PrepareCommand(cmd, conn, sqlstring);
                result = cmd.ExecuteNonQuery();
                cmd.Parameters.Clear();
            }
            return result;
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>影响的行数</returns>
        private int NonQuery(SqlConnection conn, string sqlstring, CommandType cmdType, NameObjectCollection param)
        {
            int result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                // A null collection means the command runs without parameters. Otherwise every
                // entry becomes a SqlParameter, and entries that already are SqlParameter objects
                // are used as they are.
                if (param != null)
                    cmd.Parameters.AddRange(FormatSqlParams(param));

                PrepareCommand(cmd, conn, sqlstring);
                result = cmd.ExecuteNonQuery();
                // Clearing detaches the SqlParameter objects from this command. A SqlParameter can
                // belong to only one SqlParameterCollection at a time, so the same objects can be
                // added to a later command without an ArgumentException.
                cmd.Parameters.Clear();
            }
            return result;
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="param">存储过程参数</param>
        /// <param name="dbReturn">返回数据</param>
        /// <returns>影响的行数</returns>
        private int NonQuery(SqlConnection conn, string sqlstring, CommandType cmdType, NameObjectCollection param, ref NameObjectCollection dbReturn)
        {
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                // param must not be null on this path, because FormatSqlParams reads its Count
                // straight away.
                SqlParameter[] cmdParams = FormatSqlParams(param);

                foreach (SqlParameter p in cmdParams)
                {   // check for derived output value with no value assigned
                    // An InputOutput parameter whose Value is null would be treated by SqlClient
                    // as not supplied. Setting it to DBNull sends an explicit SQL NULL into the
                    // procedure instead.
                    if ((p.Direction == ParameterDirection.InputOutput) && (p.Value == null))
                    {
                        p.Value = DBNull.Value;
                    }
                    cmd.Parameters.Add(p);
                }

                PrepareCommand(cmd, conn, sqlstring);

                // Output and InputOutput values are written into the SqlParameter objects by this
                // execution, so they can only be read after this call.
                int val = cmd.ExecuteNonQuery();

                foreach (SqlParameter p in cmdParams)
                {
                    // Values are read back by name from cmd.Parameters, which holds the same
                    // objects as cmdParams, and are stored under each parameter's own
                    // ParameterName rather than the collection key it came in under. For example,
                    // an Output "@total" set to 42 by the procedure leaves dbReturn["@total"] as
                    // 42, while Input parameters are not copied.
                    if (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput)
                        dbReturn[p.ParameterName] = cmd.Parameters[p.ParameterName].Value;
                }

                cmd.Parameters.Clear();
                // The result is the affected-row count that ExecuteNonQuery reports, which is -1
                // for statements such as SELECT that change no rows.
                return val;
            }
        }

        /// <summary>
        /// 执行存储过程返回影响的行数
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdParms">存储过程参数</param>
        /// <returns>影响的行数</returns>
        private int NonQuery(SqlConnection conn, string sqlstring, CommandType cmdType, SqlParameter[] cmdParms)
        {
            int result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                if (cmdParms != null)
                    cmd.Parameters.AddRange(cmdParms);

                PrepareCommand(cmd, conn, sqlstring);
                result = cmd.ExecuteNonQuery();
                // The caller owns this array and may pass it again, so clearing it here matters
                // even more than on the other paths.
                cmd.Parameters.Clear();
            }
            return result;
        }
        #endregion

        #region ExecuteReader

        /// <summary>
        /// 返回一个存储过程的某行
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <returns>单行</returns>
        public NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string sqlstring)
        {
            // The cast selects the NameObjectCollection overload of GetData, since a bare null
            // would match both it and the SqlParameter[] overload. Tables[0] is read directly, so
            // the command must return at least one result set. The first row is copied and any
            // later rows are ignored; with no rows, an empty collection comes back rather than
            // null.
            DataTable dt = GetData(connectionString, sqlstring, (NameObjectCollection)null, cmdType).Tables[0];
            return (dt.Rows.Count > 0) ? Tool.DataRow2NameObjectCollection(dt.Rows[0]) : new NameObjectCollection();
        }

        /// <summary>
        /// 返回一个存储过程的某行
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>单行</returns>
        public NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string sqlstring, NameObjectCollection param)
        {
            DataTable dt = GetData(connectionString, sqlstring, param, cmdType).Tables[0];
            return (dt.Rows.Count > 0) ? Tool.DataRow2NameObjectCollection(dt.Rows[0]) : new NameObjectCollection();
        }

        /// <summary>
        /// 返回一个存储过程的某行
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">执行语句</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>单行</returns>
        public NameObjectCollection ExecuteSingleRow(string connectionString, CommandType cmdType, string sqlstring, SqlParameter[] param)
        {
            // Here the caller's SqlParameter array is attached to the command as is and is
            // detached again when GetData clears the parameters.
            DataTable dt = GetData(connectionString, sqlstring, param, cmdType).Tables[0];
            return (dt.Rows.Count > 0) ? Tool.DataRow2NameObjectCollection(dt.Rows[0]) : new NameObjectCollection();
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">语句</param>
        /// <returns>Dataset对象</returns>
        public DataSet ExecuteFill(string connectionString, CommandType cmdType, string sqlstring)
        {
            // The DataSet gets one table per result set the command returns. DBFactory.Execute
            // reads only Tables[0] of what this returns.
            return GetData(connectionString, sqlstring, (NameObjectCollection)null, cmdType);
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">语句</param>
        /// <param name="param">参数</param>
        /// <returns>Dataset对象</returns>
        public DataSet ExecuteFill(string connectionString, CommandType cmdType, string sqlstring, NameObjectCollection param)
        {
            return GetData(connectionString, sqlstring, param, cmdType);
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">语句</param>
        /// <param name="param">参数</param>
        /// <returns>Dataset对象</returns>
        public DataSet ExecuteFill(string connectionString, CommandType cmdType, string sqlstring, SqlParameter[] param)
        {
            return GetData(connectionString, sqlstring, param, cmdType);
        }


        /// <summary>
        /// 返回SqlDataReader对象
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string sqlstring)
        {
            // There is no using block here, because disposing conn would close it before the
            // caller reads. The new connection is opened and stays open after return.
            SqlConnection conn = new SqlConnection(connectionString);
            if (conn.State != ConnectionState.Open) conn.Open();
            // If building or executing the command throws, CloseOnFailure closes the connection
            // before the exception propagates, since no reader exists that could close it later.
            SqlDataReader result = CloseOnFailure(conn, () => ExecuteReader(conn, sqlstring, cmdType));   //这里不能关闭conn
            return result;
        }

        /// <summary>
        /// 返回SqlDataReader对象
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>SqlDataReader</returns>
        public SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string sqlstring, NameObjectCollection param)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            if (conn.State != ConnectionState.Open) conn.Open();
            SqlDataReader result = CloseOnFailure(conn, () => ExecuteReader(conn, sqlstring, cmdType, param));   //这里不能关闭conn
            return result;
        }

        /// <summary>
        /// 返回SqlDataReader对象
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="sqlstring">存储过程</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>DataReader</returns>
        public SqlDataReader ExecuteReader(string connectionString, CommandType cmdType, string sqlstring, SqlParameter[] param)
        {
            SqlConnection conn = new SqlConnection(connectionString);
            if (conn.State != ConnectionState.Open) conn.Open();
            SqlDataReader result = CloseOnFailure(conn, () => ExecuteReader(conn, sqlstring, cmdType, param));   //这里不能关闭conn
            return result;
        }
        #endregion

        #region private method

        /// <summary>
        /// 返回一个IDataReader对象
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">执行的sql语句或者存储过程名</param>
        /// <param name="cmdType">语句的类型</param>
        /// <returns>IDataReader</returns>
        private SqlDataReader ExecuteReader(SqlConnection conn, string sqlstring, CommandType cmdType)
        {
            SqlDataReader result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;
                PrepareCommand(cmd, conn, sqlstring);
                // CloseConnection ties conn to the reader, so the connection opened by the public
                // overload is closed only when the caller closes or disposes the returned reader.
                result = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
            }
            return result;
        }

        /// <summary>
        /// 返回一个IDataReader对象
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">执行的sql语句或者存储过程名</param>
        /// <param name="cmdType">语句的类型</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>IDataReader</returns>
        private SqlDataReader ExecuteReader(SqlConnection conn, string sqlstring, CommandType cmdType, NameObjectCollection param)
        {
            SqlDataReader result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                if (param != null)
                    cmd.Parameters.AddRange(FormatSqlParams(param));

                PrepareCommand(cmd, conn, sqlstring);
                // When param is null no parameters are added, and the reader still takes over the
                // connection through CloseConnection.
                result = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
            }

            return result;
        }

        /// <summary>
        /// 返回一个IDataReader对象
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">执行的sql语句或者存储过程名</param>
        /// <param name="cmdType">语句的类型</param>
        /// <param name="param">存储过程参数</param>
        /// <returns>IDataReader</returns>
        private SqlDataReader ExecuteReader(SqlConnection conn, string sqlstring, CommandType cmdType, SqlParameter[] param)
        {
            SqlDataReader result;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                if (param != null)
                    cmd.Parameters.AddRange(param);

                PrepareCommand(cmd, conn, sqlstring);
                result = cmd.ExecuteReader(CommandBehavior.CloseConnection);
                cmd.Parameters.Clear();
            }
            return result;
        }
        #endregion


        #region private methods
        /// <summary>
        /// 构造SqlCommand的查询语句
        /// </summary>
        /// <param name="cmd">SqlCommand对象</param>
        /// <param name="conn">SqlConnection</param>
        /// <param name="cmdText">SQL语句</param>
        private void PrepareCommand(SqlCommand cmd, SqlConnection conn, string cmdText)
        {
            // Every public caller opens the connection first, so this branch opens it only when a
            // private overload receives a connection that is not open.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
        }

        /// <summary>
        /// 执行read，没有返回读取器时关闭conn
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="read">返回读取器的操作</param>
        /// <returns>SqlDataReader</returns>
        private static SqlDataReader CloseOnFailure(SqlConnection conn, Func<SqlDataReader> read)
        {
            try
            {
                // On success the reader now owns the connection, so it is left open.
                return read();
            }
            catch
            {
                // The connection is closed only on failure. The bare throw rethrows the original
                // exception with its stack trace intact.
                conn.Close();
                throw;
            }
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sqlstring">语句</param>
        /// <param name="param">参数</param>
        /// <param name="cmdType">执行类型</param>
        /// <returns>Dataset对象</returns>
        private DataSet GetData(string connectionString, string sqlstring, NameObjectCollection param, CommandType cmdType)
        {
            DataSet ds;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                ds = GetData(conn, sqlstring, param, cmdType);
                conn.Close();
            }
            return ds;
        }

        /// <summary>
        /// 获取Dataset
        /// </summary>
        /// <param name="connectionString">数据库连接字符串</param>
        /// <param name="sqlstring">语句</param>
        /// <param name="param">参数</param>
        /// <param name="cmdType">执行类型</param>
        /// <returns>Dataset对象</returns>
        private DataSet GetData(string connectionString, string sqlstring, SqlParameter[] param, CommandType cmdType)
        {
            DataSet ds;
            using (SqlConnection conn = new SqlConnection(connectionString))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                ds = GetData(conn, sqlstring, param, cmdType);
                conn.Close();
            }
            return ds;
        }


        /// <summary>
        /// 查询语句
        /// </summary>
        /// <param name="conn">Sql Connection</param>
        /// <param name="sqlstring">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="cmdType">语句的类型</param>
        /// <returns>DataSet</returns>
        private DataSet GetData(SqlConnection conn, string sqlstring, NameObjectCollection param, CommandType cmdType)
        {
            DataSet ds;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                if (param != null)
                    cmd.Parameters.AddRange(FormatSqlParams(param));

                PrepareCommand(cmd, conn, sqlstring);
                // Fill opens and closes a closed connection by itself, but PrepareCommand has
                // already opened it. Fill therefore leaves it open, and the calling GetData
                // overload closes it.
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                ds = new DataSet();
                // Fill adds one DataTable per result set, named Table, Table1 and so on. A command
                // that returns no result set leaves the DataSet with no tables.
                sda.Fill(ds);
                cmd.Parameters.Clear();
            }
            return ds;
        }

        /// <summary>
        /// 查询语句
        /// </summary>
        /// <param name="conn">SqlConnection</param>
        /// <param name="sqlstring">SQL语句</param>
        /// <param name="param">参数</param>
        /// <param name="cmdType">语句的类型</param>
        /// <returns>DataSet</returns>
        private DataSet GetData(SqlConnection conn, string sqlstring, SqlParameter[] param, CommandType cmdType)
        {
            DataSet ds;
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = conn;
                cmd.CommandText = sqlstring;
                cmd.CommandType = cmdType;

                if (param != null)
                    cmd.Parameters.AddRange(param);

                PrepareCommand(cmd, conn, sqlstring);
                SqlDataAdapter sda = new SqlDataAdapter(cmd);
                ds = new DataSet();
                sda.Fill(ds);
                cmd.Parameters.Clear();
            }
            return ds;
        }

        /// <summary>
        /// 把NameObjectCollection转换成SqlParameter数组
        /// </summary>
        /// <param name="param">参数(值为SqlParameter时原样使用，用于输出参数)</param>
        /// <returns>SqlParameter数组</returns>
        internal static SqlParameter[] FormatSqlParams(NameObjectCollection param)
        {
            // The array has one slot per entry, in collection order, so an empty collection gives
            // an empty array.
            SqlParameter[] result = new SqlParameter[param.Count];
            // Each key is used as written for the parameter name, and null values become
            // DBNull.Value. The value expression is typed object, so the name/value constructor is
            // used and the SqlDbType is inferred from the value. Example: {"@id": 5, "@name":
            // null, "@out": an Output SqlParameter} gives SqlParameter("@id", 5),
            // SqlParameter("@name", DBNull.Value) and the very same @out object, whose value can
            // be read after execution.
            for (int i = 0; i < param.Count; i++)
                result[i] = param[i] as SqlParameter ?? new SqlParameter(param.Keys[i], param[i] ?? DBNull.Value);

            return result;
        }

        #endregion
    }
}
