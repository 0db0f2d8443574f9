using System;
using System.Data;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Runtime.CompilerServices;
using DBHelper;

namespace SqlTransactions
{
    /// <summary>
    /// 事务类
    /// </summary>
    internal class ConnectionTransaction : Transaction, IDisposable
    {
        private object _helper;
        private object _trans;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Dispose()
        {
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void Dispose(bool disposing)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal ConnectionTransaction(string connectionString)
        {
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Rollback()
        {
            return true;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Commit()
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int ExecuteNonQuery(CommandType cmdType, string cmdText, NameObjectCollection cmdParms, ref NameObjectCollection dbReturn)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Insert(string tablename, object model, params string[] ignorecolumns)
        {
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override bool Insert(string tablename, object model, out int identity, params string[] ignorecolumns)
        {
            identity = 0;
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Update(string tablename, Dictionary<string, SqlExpression> updateitems, Dictionary<string, SqlExpression> whereitems)
        {
            return 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override int Delete(string tablename, Dictionary<string, SqlExpression> whereitems)
        {
            return 0;
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override NameObjectCollection ExecuteSingleRow(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }


        [MethodImpl(MethodImplOptions.NoInlining)]
        public override DataSet ExecuteFill(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override SqlDataReader ExecuteReader(CommandType cmdType, string cmdText, NameObjectCollection cmdParms)
        {
            return null;
        }
    }
}
