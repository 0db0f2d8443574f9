// SQL Server 替身(stand-in)，仅供测试与示例使用：把T-SQL交给SQLite执行，结果写成TDS令牌。
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace SqlServerStandIn
{
    /// <summary>
    /// RPC参数
    /// </summary>
    internal sealed class Param
    {
        public string Name;
        public bool Output;
        public TdsType Type;
        public object Value;
    }

    /// <summary>
    /// 一个客户端连接的SQLite连接
    /// </summary>
    internal sealed class SqliteRunner : IDisposable
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Compiled;
        private static readonly Regex CreateProcedure = new Regex(@"^\s*create\s+proc(?:edure)?\s+([\w.\[\]]+)[\s\S]*?\bas\b([\s\S]*)$", Options);
        private static readonly Regex SetVariable = new Regex(@"^[\s;]*set\s+(@\w+)\s*=\s*([^;]*)", Options);
        private static readonly Regex Dml = new Regex(@"^[\s;]*(insert|update|delete)\b", Options);
        private static readonly Regex Identity = new Regex(@"\bint\s+identity\s*\(\s*\d+\s*,\s*\d+\s*\)(\s+primary\s+key)?", Options);
        private static readonly Regex LastIdentity = new Regex(@";?\s*\bselect\s+@@identity\b", Options);
        private static readonly Regex Top = new Regex(@"\bselect\s+top\s+(\d+)\s+", Options);
        private static readonly Regex RowNumberWithoutOrder = new Regex(@"\brow_number\s*\(\s*\)\s*over\s*\(\s*\)", Options);

        private readonly SqliteConnection _connection;
        private readonly ConcurrentDictionary<string, string> _procedures;

        public SqliteRunner(string file, ConcurrentDictionary<string, string> procedures)
        {
            _procedures = procedures;
            _connection = new SqliteConnection("Data Source=" + file + ";Pooling=False");
            _connection.Open();
            using (SqliteCommand cmd = _connection.CreateCommand())
            {
                cmd.CommandText = "PRAGMA journal_mode=WAL; PRAGMA busy_timeout=10000;";
                cmd.ExecuteNonQuery();
            }
        }

        private sqlite3 Db => _connection.Handle;

        /// <summary>
        /// 执行批处理，或按名称执行存储过程；存储过程的定义只保存下来
        /// </summary>
        public void Run(TdsWriter w, string sql, List<Param> ps, string procedure, bool rpc)
        {
            Match create = CreateProcedure.Match(sql ?? "");
            if (procedure != null)
            {
                if (!_procedures.TryGetValue(ProcedureName(procedure), out sql))
                    throw new Exception("Could not find stored procedure '" + procedure + "'.");
            }
            else if (create.Success)
            {
                // Only the body after AS is kept, in this in-memory dictionary, and nothing in it
                // is checked until the procedure is called; SQL Server parses the procedure and
                // stores it in the database when it is created.
                _procedures[ProcedureName(create.Groups[1].Value)] = create.Groups[2].Value;
                return;
            }

            Execute(w, Translate(sql), ps, rpc ? (byte)0xFF : (byte)0xFD);
            for (int i = 0; rpc && i < ps.Count; i++)
            {
                if (!ps[i].Output) continue;
                w.Write((byte)0xAC);
                w.Write((ushort)i);
                w.BVarChar(ps[i].Name);
                w.Write((byte)0x01);
                w.Write(0u);
                w.Write((ushort)0);
                ps[i].Type.Write(w);
                ps[i].Type.WriteValue(w, ps[i].Value);
            }
        }

        /// <summary>
        /// 执行不带参数、不返回结果的语句(事务请求用)
        /// </summary>
        public void Execute(string sql)
        {
            Execute(new TdsWriter(), sql, new List<Param>(), 0xFD);
        }

        /// <summary>
        /// 连接被客户端重置时回滚未结束的事务
        /// </summary>
        public void Reset()
        {
            if (raw.sqlite3_get_autocommit(Db) == 0) Execute("ROLLBACK");
        }

        public void Dispose()
        {
            _connection.Dispose();
        }

        private static string ProcedureName(string name)
        {
            // Brackets and any schema prefix are dropped, so dbo.P and x.P name the same procedure
            // here, unlike in SQL Server.
            name = name.Replace("[", "").Replace("]", "");
            return name.Substring(name.LastIndexOf('.') + 1);
        }

        /// <summary>
        /// SQLite没有的T-SQL：select top N、select @@identity、int identity(1,1)；同SQL Server一样拒绝没有order by的ROW_NUMBER() over()
        /// </summary>
        private static string Translate(string sql)
        {
            if (RowNumberWithoutOrder.IsMatch(sql))
                throw new Exception("The function 'ROW_NUMBER' must have an OVER clause with ORDER BY.");
            // The seed and increment are dropped, so numbering follows SQLite's autoincrement from
            // 1 by 1 rather than the declared values.
            sql = Identity.Replace(sql, "integer primary key autoincrement");
            sql = LastIdentity.Replace(sql, ";select last_insert_rowid()");
            for (Match m; (m = Top.Match(sql)).Success;)
            {
                int start = m.Index + m.Length, end = start, depth = 0;
                bool quoted = false;
                for (; end < sql.Length; end++)
                {
                    char c = sql[end];
                    if (c == '\'') quoted = !quoted;
                    if (quoted) continue;
                    if (c == '(') depth++;
                    if ((c == ')' && --depth < 0) || (c == ';' && depth == 0)) break;
                }
                sql = sql.Substring(0, m.Index) + "select " + sql.Substring(start, end - start)
                    + " limit " + m.Groups[1].Value + sql.Substring(end);
            }
            return sql;
        }

        /// <summary>
        /// 逐条执行语句：结果集写成COLMETADATA、ROW与DONE，增删改写带行数的DONE；set @p = 表达式给参数赋值
        /// </summary>
        private void Execute(TdsWriter w, string sql, List<Param> ps, byte doneToken)
        {
            while (!string.IsNullOrWhiteSpace(sql))
            {
                Match set = SetVariable.Match(sql);
                if (set.Success)
                {
                    Param p = ps.Find(a => string.Equals(a.Name, set.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                        ?? throw new Exception("Must declare the scalar variable \"" + set.Groups[1].Value + "\".");
                    List<object[]> value = Query("select " + set.Groups[2].Value, ps, out _, out _, out _);
                    p.Value = value[0][0];
                    sql = sql.Substring(set.Length);
                    continue;
                }

                int before = raw.sqlite3_total_changes(Db);
                List<object[]> rows = Query(sql, ps, out string[] names, out string[] types, out string tail);
                if (names.Length > 0)
                {
                    TdsType[] columns = names.Select((_, i) => TdsType.ForColumn(types[i], rows.Select(r => r[i]))).ToArray();
                    w.Write((byte)0x81);
                    w.Write((ushort)names.Length);
                    for (int i = 0; i < names.Length; i++)
                    {
                        w.Write(0u);
                        w.Write((ushort)0x0001);
                        columns[i].Write(w);
                        w.BVarChar(names[i]);
                    }
                    foreach (object[] row in rows)
                    {
                        w.Write((byte)0xD1);
                        for (int i = 0; i < names.Length; i++) columns[i].WriteValue(w, row[i]);
                    }
                    w.Done(doneToken, 0x11, 0xC1, rows.Count);
                }
                else if (Dml.IsMatch(sql))
                {
                    w.Done(doneToken, 0x11, 0xC3, raw.sqlite3_total_changes(Db) - before);
                }
                sql = tail;
            }
        }

        /// <summary>
        /// 准备并执行第一条语句，按名称绑定参数，返回所有行
        /// </summary>
        private List<object[]> Query(string sql, List<Param> ps, out string[] names, out string[] types, out string tail)
        {
            List<object[]> rows = new List<object[]>();
            if (raw.sqlite3_prepare_v2(Db, sql, out sqlite3_stmt stmt, out tail) != raw.SQLITE_OK) throw Error();
            using (stmt)
            {
                int count = stmt.IsInvalid ? 0 : raw.sqlite3_column_count(stmt);
                names = new string[count];
                types = new string[count];
                if (stmt.IsInvalid) return rows;

                for (int i = 0; i < count; i++)
                {
                    names[i] = raw.sqlite3_column_name(stmt, i).utf8_to_string();
                    types[i] = raw.sqlite3_column_decltype(stmt, i).utf8_to_string();
                }
                for (int i = 1; i <= raw.sqlite3_bind_parameter_count(stmt); i++)
                {
                    string name = raw.sqlite3_bind_parameter_name(stmt, i).utf8_to_string();
                    object value = ps.Find(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase))?.Value;
                    // A name not found in ps is bound as NULL here, where SQL Server reports an
                    // undeclared variable. Decimal values go through double and can lose the
                    // exactness SQL Server keeps.
                    if (value is byte[] blob) raw.sqlite3_bind_blob(stmt, i, blob);
                    else if (value is string || value is DateTime) raw.sqlite3_bind_text(stmt, i, value is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss.fff") : (string)value);
                    else if (value is double || value is decimal) raw.sqlite3_bind_double(stmt, i, Convert.ToDouble(value));
                    else if (value != null) raw.sqlite3_bind_int64(stmt, i, Convert.ToInt64(value));
                    else raw.sqlite3_bind_null(stmt, i);
                }

                int rc;
                while ((rc = raw.sqlite3_step(stmt)) == raw.SQLITE_ROW)
                {
                    object[] row = new object[count];
                    for (int i = 0; i < count; i++)
                    {
                        switch (raw.sqlite3_column_type(stmt, i))
                        {
                            case raw.SQLITE_INTEGER: row[i] = raw.sqlite3_column_int64(stmt, i); break;
                            case raw.SQLITE_FLOAT: row[i] = raw.sqlite3_column_double(stmt, i); break;
                            case raw.SQLITE_TEXT: row[i] = raw.sqlite3_column_text(stmt, i).utf8_to_string(); break;
                            case raw.SQLITE_BLOB: row[i] = raw.sqlite3_column_blob(stmt, i).ToArray(); break;
                        }
                    }
                    rows.Add(row);
                }
                if (rc != raw.SQLITE_DONE) throw Error();
            }
            return rows;
        }

        private Exception Error()
        {
            return new Exception(raw.sqlite3_errmsg(Db).utf8_to_string());
        }
    }
}
