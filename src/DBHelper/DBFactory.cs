using System;
using System.Data;
using System.Data.SqlClient;
using System.Reflection;
using DataAbstractions;
using DBHelper.DBProvider;
using SqlTransactions;

namespace DBHelper
{
    /// <summary>
    /// 获取DBFactory对象
    /// </summary>
    public sealed class DBFactory
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="dbType">数据库类型<see cref="DBType"/>枚举</param>
        /// <param name="connectionString">连接字符串</param>
        public DBFactory(DBType dbType, string connectionString)
        {
            _connectionString = connectionString;

            string sqlDBTypeName = typeof(DBType).FullName.Replace("Type", "Provider") + "." + dbType.ToString() + "Provider";

            //创建实例
            _dbProvider = (IDatabaseExecutor)Assembly.Load("DBHelper").CreateInstance(sqlDBTypeName);
        }



        /// <summary>
        /// 构造函数，SQL Server
        /// </summary>
        /// <param name="connectionString">连接字符串</param>
        public DBFactory(string connectionString)
        {
            _connectionString = connectionString;

            //创建实例
            _dbProvider = new MsSqlProvider();
        }

        /// <summary>
        /// 构造函数，TableMapping的语句在事务中执行
        /// </summary>
        /// <param name="transaction">事务</param>
        internal DBFactory(Transaction transaction)
        {
            _transaction = transaction;
        }



        #region public method

        /// <summary>
        /// 非查询语句
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">语句</param>
        /// <returns>行数</returns>
        public int NonQuery(CommandType cmdType, string cmdText)
        {
            return _dbProvider.ExecuteNonQuery(_connectionString, cmdType, cmdText);
        }

        /// <summary>
        /// 非查询语句
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>行数</returns>
        public int NonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return _dbProvider.ExecuteNonQuery(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 非查询语句,存储过程与输出参数使用
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="dbReturn">返回参数</param>
        /// <returns>影响行数</returns>
        public int NonQuery(CommandType cmdType, string cmdText, ref NameObjectCollection dbReturn)
        {
            return _dbProvider.ExecuteNonQuery(_connectionString, cmdType, cmdText, dbReturn, ref dbReturn);
        }

        /// <summary>
        /// 非查询语句,存储过程与输出参数使用
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="cmdParms">参数</param>
        /// <param name="dbReturn">返回参数</param>
        /// <returns>行数</returns>
        public int NonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms, ref NameObjectCollection dbReturn)
        {
            return _dbProvider.ExecuteNonQuery(_connectionString, cmdType, cmdText, cmdParms, ref dbReturn);
        }

        /// <summary>
        /// 非查询语句
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>行数</returns>
        public int NonQuery(CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            return _dbProvider.ExecuteNonQuery(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 查询单行记录
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <returns>单行记录</returns>
        public NameObjectCollection GetDataRow(CommandType cmdType, string cmdText)
        {
            return _dbProvider.ExecuteSingleRow(_connectionString, cmdType, cmdText);
        }

        /// <summary>
        /// 查询单行记录
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>单行记录</returns>
        public NameObjectCollection GetDataRow(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return _dbProvider.ExecuteSingleRow(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 查询单行记录
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>单行记录</returns>
        public NameObjectCollection GetDataRow(CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            return _dbProvider.ExecuteSingleRow(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 获取DataSet对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(CommandType cmdType, string cmdText)
        {
            return _dbProvider.ExecuteFill(_connectionString, cmdType, cmdText);
        }

        /// <summary>
        /// 获取DataSet对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return _dbProvider.ExecuteFill(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 获取DataSet对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataSet</returns>
        public DataSet GetDataSet(CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            return _dbProvider.ExecuteFill(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 获取DataReader对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <returns>DataReader</returns>
        public SqlDataReader GetDataReader(CommandType cmdType, string cmdText)
        {
            return _dbProvider.ExecuteReader(_connectionString, cmdType, cmdText);
        }

        /// <summary>
        /// 获取DataReader对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataReader</returns>
        public SqlDataReader GetDataReader(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return _dbProvider.ExecuteReader(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 获取DataReader对象
        /// </summary>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataReader</returns>
        public SqlDataReader GetDataReader(CommandType cmdType, string cmdText, SqlParameter[] cmdParms)
        {
            return _dbProvider.ExecuteReader(_connectionString, cmdType, cmdText, cmdParms);
        }

        /// <summary>
        /// 创建Transaction
        /// </summary>
        /// <returns>Transaction对象</returns>
        public Transaction CreateTransaction()
        {
            return new ConnectionTransaction(_connectionString);
        }
        #endregion

        #region internal method

        /// <summary>
        /// 查询语句，返回第一个DataTable(语句中的$参数换成@参数)
        /// </summary>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataTable</returns>
        internal DataTable Execute(string cmdText, NameObjectCollection cmdParms)
        {
            return Execute(cmdText, CommandType.Text, cmdParms);
        }

        /// <summary>
        /// 查询语句，返回第一个DataTable(语句中的$参数换成@参数)
        /// </summary>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>DataTable</returns>
        internal DataTable Execute(string cmdText, CommandType cmdType, NameObjectCollection cmdParms)
        {
            cmdText = cmdText.Replace("$", "@");
            return (_transaction == null ? GetDataSet(cmdType, cmdText, cmdParms) : _transaction.ExecuteFill(cmdType, cmdText, cmdParms)).Tables[0];
        }

        /// <summary>
        /// 查询语句，返回第一行第一列(语句中的$参数换成@参数)
        /// </summary>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>第一行第一列的值</returns>
        internal object Scalar(string cmdText, CommandType cmdType, NameObjectCollection cmdParms)
        {
            return Execute(cmdText, cmdType, cmdParms).Rows[0][0];
        }

        /// <summary>
        /// 非查询语句(语句中的$参数换成@参数)
        /// </summary>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdType">执行类型</param>
        /// <param name="cmdParms">参数</param>
        /// <returns>行数</returns>
        internal int NonQuery(string cmdText, CommandType cmdType, NameObjectCollection cmdParms)
        {
            cmdText = cmdText.Replace("$", "@");
            return _transaction == null ? NonQuery(cmdType, cmdText, cmdParms) : _transaction.ExecuteNonQuery(cmdType, cmdText, cmdParms);
        }
        #endregion

        #region private property
        private IDatabaseExecutor _dbProvider;
        private string _connectionString;
        private Transaction _transaction;
        #endregion
    }
}
