using System;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace DBHelper
{
    /// <summary>
    /// 事务基类，定义简易数据库操作
    /// </summary>
    public abstract class Transaction : IDisposable
    {

        /// <summary>
        /// 回滚当前事务中的更改
        /// </summary>
        /// <returns>bool.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Rollback()
        {
            return true;
        }
        /// <summary>
        /// 提交当前事务中的更改
        /// </summary>
        /// <returns>bool.</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Commit()
        {
            return true;
        }
        /// <summary>
        /// 执行一个SqlCommand，并返回受影响的行数
        /// </summary>
        /// <param name="cmdType">cmd类型</param>
        /// <param name="cmdText">cmd语句</param>
        /// <param name="cmdParms">cmd参数</param>
        /// <returns>受影响的行数</returns>
        /// <remarks>如果存在参数集，则必须在执行命令之前对参数进行赋值</remarks>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms, ref NameObjectCollection dbReturn)
        {
            return 0;
        }

        /// <summary>
        /// 根据反射，以当前实体向数据库插入一行数据
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="model">实体</param>
        /// <param name="ignorecolumns">忽略的字段</param>
        /// <returns>是否正确插入</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Insert(string tablename, object model, params string[] ignorecolumns)
        {
            return true;
        }

        /// <summary>
        /// 根据反射，以当前实体向数据库插入一行数据，识图返回自增量
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="model">实体</param>
        /// <param name="identity">自增量</param>
        /// <param name="ignorecolumns">忽略的字段</param>
        /// <returns>是否正确插入</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool Insert(string tablename, object model, out int identity, params string[] ignorecolumns)
        {
            identity = 0;
            return true;
        }
        /// <summary>
        /// 更新表
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="updateitems">更新的字段</param>
        /// <param name="whereitems">where字段</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int Update(string tablename, Dictionary<string, SqlExpression> updateitems, Dictionary<string, SqlExpression> whereitems)
        {
            return 0;
        }

        /// <summary>
        /// 根据whereitems删除表中的数据
        /// </summary>
        /// <param name="tablename">表名</param>
        /// <param name="whereitems">删除条件</param>
        /// <returns>受影响的行数</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual int Delete(string tablename, Dictionary<string, SqlExpression> whereitems)
        {
            return 0;
        }


        /// <summary>
        /// 执行一个SqlCommand命令，返回单行
        /// </summary>
        /// <param name="cmdType">Cmd类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集,为空时赋值成DBNull.Value</param>
        /// <returns>返回值</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual NameObjectCollection ExecuteSingleRow(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }


        /// <summary>
        /// 执行一个SqlCommand命令，用于本地填充dataset
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集,为空时赋值成DBNull.Value</param>
        /// <returns>返回DataSet</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual DataSet ExecuteFill(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }

        /// <summary>
        /// 执行一个SqlCommand命令，用于本地填充datareader
        /// </summary>
        /// <param name="cmdType">命令类型</param>
        /// <param name="cmdText">SQL语句</param>
        /// <param name="cmdParms">参数集,为空时赋值成DBNull.Value</param>
        /// <returns>返回SqlDataReader</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual SqlDataReader ExecuteReader(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }
        /// <summary>
        /// 释放资源
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose()
        {
        }
    }
}
