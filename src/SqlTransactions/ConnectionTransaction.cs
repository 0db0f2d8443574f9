/*
 * Opens a SQL Server connection and begins a single local transaction when constructed, then runs
 * every raw command through CreateCommand so each one executes on that same connection and
 * transaction. The SQL methods build a command, execute it, clear its parameters and return the
 * rows affected, a DataSet, a single row or a reader. Insert, Update and Delete instead pass this
 * instance to a new DBFactory and TableMapping per call. A caller is expected to call Commit or
 * Rollback and then Dispose, which disposes the transaction before the connection.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using DBHelper;
using DBHelper.DBProvider;

namespace SqlTransactions
{
    /// <summary>
    /// 事务类
    /// </summary>
    internal class ConnectionTransaction : Transaction, IDisposable
    {
        /// <summary>
        /// Opened in the constructor and kept open for the object's whole life; it is only released
        /// by Dispose(true).
        /// </summary>
        private SqlConnection _connection;
        /// <summary>
        /// Begun on _connection, and attached to every command by CreateCommand; SqlClient rejects
        /// a command on this connection that does not carry the pending transaction.
        /// </summary>
        private SqlTransaction _trans;

        /// <summary>
        /// 释放资源，回滚未提交的更改并关闭连接
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
            // Forwards with true so both the transaction and the connection are released; there is
            // no finalizer path in this class.
            Dispose(true);
        }
        /// <summary>
        /// 释放资源，回滚未提交的更改并关闭连接
        /// </summary>
        /// <param name="disposing">是否释放托管资源</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose(bool disposing)
        {
            // When disposing is false nothing is released.
            if (disposing)
            {
                // The transaction is disposed first; disposing a SqlTransaction that was neither
                // committed nor rolled back rolls its work back, and after Commit it has nothing
                // left to undo.
                _trans.Dispose();
                _connection.Dispose();
            }
        }

        /// <summary>
        /// 打开连接并开始事务
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ConnectionTransaction(string connectionString)
        {
            _connection = new SqlConnection(connectionString);
            _connection.Open();
            // BeginTransaction without arguments uses the server's default isolation level,
            // ReadCommitted for SQL Server.
            _trans = _connection.BeginTransaction();
        }


        /// <summary>
        /// 回滚当前事务中的更改
        /// </summary>
        /// <returns>bool.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Rollback()
        {
            // Always returns true; a failed rollback, or a rollback after Commit or a previous
            // Rollback, surfaces as an exception from SqlTransaction rather than as false.
            _trans.Rollback();
            return true;
        }
        /// <summary>
        /// 提交当前事务中的更改
        /// </summary>
        /// <returns>bool.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Commit()
        {
            // Once committed, the transaction cannot be reused, and further commands built by
            // CreateCommand will fail because _trans is no longer active.
            _trans.Commit();
            return true;
        }

        /// <summary>
        /// 执行一个SqlCommand，并返回受影响的行数
        /// </summary>
        /// <param name="cmdType">cmd类型</param>
        /// <param name="cmdText">cmd语句</param>
        /// <param name="cmdParms">cmd参数</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            using (SqlCommand cmd = CreateCommand(cmdType, cmdText, cmdParms))
            {
                int val = cmd.ExecuteNonQuery();
                // Detaches the parameters from this command before it is disposed, since a
                // SqlParameter can belong to only one parameter collection at a time.
                cmd.Parameters.Clear();
                return val;
            }
        }
        /// <summary>
        /// 执行一个SqlCommand，输出参数的值写回dbReturn，并返回受影响的行数
        /// </summary>
        /// <param name="cmdType">cmd类型</param>
        /// <param name="cmdText">cmd语句</param>
        /// <param name="cmdParms">cmd参数</param>
        /// <param name="dbReturn">返回参数</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms, ref NameObjectCollection dbReturn)
        {
            using (SqlCommand cmd = CreateCommand(cmdType, cmdText, cmdParms))
            {
                int val = cmd.ExecuteNonQuery();

                // Output values are only available after execution. For example, a stored
                // procedure setting an output parameter to 42 stores 42 in dbReturn under that
                // SqlParameter's name. ReturnValue and Input parameters are not copied.
                foreach (SqlParameter p in cmd.Parameters)
                {
                    if (p.Direction == ParameterDirection.Output || p.Direction == ParameterDirection.InputOutput)
                        dbReturn[p.ParameterName] = p.Value;
                }

                cmd.Parameters.Clear();
                return val;
            }
        }

        /// <summary>
        /// 根据反射，以当前实体向数据库插入一行数据
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="model">实体</param>
        /// <param name="ignorecolumns">忽略的字段</param>
        /// <returns>是否正确插入</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Insert(string tablename, object model, params string[] ignorecolumns)
        {
            // Each call builds a fresh TableMapping for the named table through Mapping.
            return Mapping(tablename).Insert(model, ignorecolumns);
        }

        /// <summary>
        /// 根据反射，以当前实体向数据库插入一行数据，返回自增量
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="model">实体</param>
        /// <param name="identity">自增量</param>
        /// <param name="ignorecolumns">忽略的字段</param>
        /// <returns>是否正确插入</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Insert(string tablename, object model, out int identity, params string[] ignorecolumns)
        {
            return Mapping(tablename).Insert(model, out identity, ignorecolumns);
        }

        /// <summary>
        /// 更新表
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="updateitems">更新的字段</param>
        /// <param name="whereitems">where字段</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Update(string tablename, Dictionary<string, SqlExpression> updateitems, Dictionary<string, SqlExpression> whereitems)
        {
            return Mapping(tablename).Update(updateitems, whereitems);
        }

        /// <summary>
        /// 根据whereitems删除表中的数据
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="whereitems">删除条件</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Delete(string tablename, Dictionary<string, SqlExpression> whereitems)
        {
            return Mapping(tablename).Delete(whereitems);
        }
        /// <summary>
        /// 执行一个SqlCommand命令，返回单行
        /// </summary>
        /// <param name="cmdType">Cmd类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集</param>
        /// <returns>单行，没有记录时为空集合</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override NameObjectCollection ExecuteSingleRow(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            // Requires the command to produce at least one result set, otherwise Tables[0] throws.
            // With three rows only the first is converted; with zero rows an empty collection is
            // returned, not null.
            DataTable dt = ExecuteFill(cmdType, cmdText, cmdParms).Tables[0];
            return (dt.Rows.Count > 0) ? Tool.DataRow2NameObjectCollection(dt.Rows[0]) : new NameObjectCollection();
        }


        /// <summary>
        /// 执行一个SqlCommand命令，用于本地填充dataset
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集</param>
        /// <returns>返回DataSet</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override DataSet ExecuteFill(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            using (SqlCommand cmd = CreateCommand(cmdType, cmdText, cmdParms))
            {
                DataSet ds = new DataSet();
                // Fill reads every result set into ds.Tables in order; because the connection is
                // already open, the adapter leaves it open afterwards.
                new SqlDataAdapter(cmd).Fill(ds);
                cmd.Parameters.Clear();
                return ds;
            }
        }

        /// <summary>
        /// 执行一个SqlCommand命令，返回事务连接上的SqlDataReader(连接保持打开)
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集</param>
        /// <returns>返回SqlDataReader</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override SqlDataReader ExecuteReader(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            using (SqlCommand cmd = CreateCommand(cmdType, cmdText, cmdParms))
            {
                // The reader stays bound to the transaction's connection after cmd is disposed.
                // Until the caller closes it, other commands on this connection fail unless
                // multiple active result sets are enabled in the connection string.
                SqlDataReader result = cmd.ExecuteReader();
                cmd.Parameters.Clear();
                return result;
            }
        }

        /// <summary>
        /// 在事务的连接与事务中创建SqlCommand
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private SqlCommand CreateCommand(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            // Passing _trans is required because the connection has a pending local transaction.
            SqlCommand cmd = new SqlCommand(cmdText, _connection, _trans);
            cmd.CommandType = cmdType;
            // A null cmdParms simply yields a command with no parameters.
            if (cmdParms != null)
                cmd.Parameters.AddRange(MsSqlProvider.FormatSqlParams(cmdParms));
            return cmd;
        }

        /// <summary>
        /// 在本事务中执行语句的TableMapping
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private TableMapping Mapping(string tablename)
        {
            // A new mapping is created per call over a DBFactory that wraps this transaction
            // instance.
            return new TableMapping(new DBFactory(this), tablename);
        }
    }
}
