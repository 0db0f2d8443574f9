/*
 * Maps one table, named at construction, to select, insert, update, delete and count statements
 * written for SQL Server. Each method builds statement text in a StringBuilder, lets
 * SqlExpression.WhereItemSqlGet append the where clause and fill a NameObjectCollection with
 * parameter values, then hands both to the DBFactory's Execute, NonQuery or Scalar. Single-record
 * reads copy the first returned row into a NameObjectCollection through RowCollectionGet and build
 * the model from it with CreateModel. Parameter names follow fixed patterns: auto_N for dictionary
 * items, upd_auto_N for update assignments, auto_PropertyName for model inserts and the bare
 * property name for model updates.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

namespace DBHelper
{
    public sealed class TableMapping
    {
        #region Feild

        /// <summary>
        /// _noinsertcolumns is set only by the params constructor and is null otherwise. The
        /// model-based Insert overloads check for null before merging it into their ignore list.
        /// </summary>
        private string _tablename { get; set; }
        private IList<string> _noinsertcolumns { get; set; }
        private DBFactory _dbfactory { get; set; }
        #endregion

        #region Basecode

        [MethodImpl(MethodImplOptions.NoInlining)]
        public TableMapping(DBFactory dbfactory,
            string tablename)
        {
            _dbfactory = dbfactory;
            _tablename = tablename;
        }

        /// <summary>
        /// A call with only a factory and a table name binds to the two-argument constructor,
        /// because C# prefers a candidate applicable in its normal form over a params expansion. In
        /// that case no exclusion list is stored.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public TableMapping(DBFactory dbfactory,
            string tablename,
            params string[] noinsertcolumns)
        {
            _dbfactory = dbfactory;
            _tablename = tablename;
            _noinsertcolumns = noinsertcolumns;
        }
        #endregion

        #region Function

        #region GetList

        /// <summary>
        /// 获取数据表原始数据(默认检索所有的数据列)
        /// </summary>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataTable GetList(Dictionary<string, SqlExpression> whereitems,
            string orderexpression,
            params string[] columns)
        {
            // An empty columns array selects *, and otherwise the names are joined with commas as
            // given. For example, Id and Name give "select Id,Name from [T]".
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select {0} from [{1}]",
                columns.Length == 0 ? "*" : string.Join(",", columns),
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            // The where clause is appended before the order by, which must come last in the
            // statement.
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            #region 添加检索的结果排序

            if (!string.IsNullOrEmpty(orderexpression))
            _sql.AppendFormat(" order by {0}", orderexpression);
            #endregion

            return _dbfactory.Execute(_sql.ToString(),
                _objs);
        }

        /// <summary>
        /// 获取数据表原始数据的前n项(默认检索所有的数据列)
        /// </summary>
        /// <param name="maxcout">允许的最大结果数</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataTable GetList(Dictionary<string, SqlExpression> whereitems,
            string orderexpression,
            int maxcout,
            params string[] columns)
        {
            // maxcout goes straight into top N. For example, 10 with no columns named gives
            // "select top 10 * from [T]".
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select top {0} {1} from [{2}]",
                maxcout,
                columns.Length == 0 ? "*" : string.Join(",", columns),
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            #region 添加检索的结果排序

            if (!string.IsNullOrEmpty(orderexpression))
                _sql.AppendFormat(" order by {0}", orderexpression);
            #endregion

            return _dbfactory.Execute(_sql.ToString(),
                _objs);
        }

        /// <summary>
        /// 获取数据表指定之间的分页结果(默认检索所有的数据列)
        /// </summary>
        /// <param name="startindex">检索启始行(默认首结果集结果集计数从1开始)</param>
        /// <param name="endindex">检索结束行</param>
        /// <returns></returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public DataTable GetList(Dictionary<string, SqlExpression> whereitems,
            string orderexpression,
            int startindex,
            int endindex,
            out int recordcount,
            params string[] columns)
        {
            // Numbers the matching rows in an inner query and filters them in the outer one,
            // because SQL Server does not allow a window function's alias in the where clause of
            // the query that computes it. Example: startindex 11 and endindex 20 return rows 11 to
            // 20 inclusive of the ordered, filtered set.
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select TAB_ROWINDEX.* from ");
            _sql.AppendFormat("               (select ROW_NUMBER() Over(");

            #region 添加检索的结果排序

            // ROW_NUMBER needs an order by inside Over. Without an order expression, "(select
            // null)" satisfies that and leaves the numbering order unspecified.
            if (!string.IsNullOrEmpty(orderexpression))
                _sql.AppendFormat(" order by {0}", orderexpression);
            else
                _sql.AppendFormat(" order by (select null)");
            #endregion

            // count(*) over() repeats the number of matched rows, counted before paging, on every
            // row. This lets one query return both the page and the total.
            _sql.AppendFormat(") as ROW_NUM,count(*) over() as RECORD_COUNTINDEX,{0} from [{1}]",
                columns.Length == 0 ? "*" : string.Join(",", columns),
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            // The where clause is placed inside the inner query, so ROW_NUM counts only matching
            // rows.
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            _sql.AppendFormat(") as TAB_ROWINDEX where ROW_NUM <= {0} and ROW_NUM >= {1}", endindex, startindex);

            DataTable _tmp = _dbfactory.Execute(_sql.ToString(),
                _objs);

            // An empty page yields recordcount 0. Otherwise, the total is parsed from the text of
            // the first row's count column.
            recordcount = (_tmp.Rows.Count > 0) ? int.Parse(_tmp.Rows[0]["RECORD_COUNTINDEX"].ToString()) : 0;

            // The helper column is removed, so callers receive ROW_NUM and the selected columns
            // only.
            _tmp.Columns.Remove("RECORD_COUNTINDEX");
            return _tmp;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T GetInfo<T>(Dictionary<string, SqlExpression> whereitems)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select * from [{0}]",
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            // A null table or a table with no rows gives default(T), which is null for reference
            // types. When several rows match, only the first is mapped.
            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            if (db == null || db.Rows.Count == 0) return default(T);

            return (T)RowCollectionGet(db).CreateModel(typeof(T));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T GetInfo<T>(Dictionary<string, SqlExpression> whereitems,
            string columnexpression)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select {0} from [{1}]",
                columnexpression,
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            if (db == null || db.Rows.Count == 0) return default(T);

            return (T)RowCollectionGet(db).CreateModel(typeof(T));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public T GetInfo<T>(Dictionary<string, SqlExpression> whereitems,
            string columnexpression,
            string orderexpression)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select * from ");
            // top 1 together with the optional order by selects a single row, and the outer select
            // wraps it as DATA_RECORD. For example, the order expression "Id desc" returns the row
            // with the highest Id.
            _sql.AppendFormat("               (select top 1 {0} from [{1}]", 
                columnexpression,
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            #region 添加检索的结果排序

            if (!string.IsNullOrEmpty(orderexpression))
                _sql.AppendFormat(" order by {0}", orderexpression);
            #endregion

            // The where clause and the order by are written before this closing parenthesis, so
            // both apply inside the derived table.
            _sql.AppendFormat(") as DATA_RECORD");

            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            if (db == null || db.Rows.Count == 0) return default(T);

            return (T)RowCollectionGet(db).CreateModel(typeof(T));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetInfo(Type modelType,
            Dictionary<string, SqlExpression> whereitems)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select * from [{0}]",
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            // Builds the same statement as the generic overload. It returns null when nothing
            // matched, and otherwise an instance of modelType as object.
            if (db == null || db.Rows.Count == 0) return null;

            return RowCollectionGet(db).CreateModel(modelType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetInfo(Type modelType,
            Dictionary<string, SqlExpression> whereitems,
            string columnexpression)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select {0} from [{1}]",
                columnexpression,
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            if (db == null || db.Rows.Count == 0) return null;

            return RowCollectionGet(db).CreateModel(modelType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public object GetInfo(Type modelType,
            Dictionary<string, SqlExpression> whereitems,
            string columnexpression,
            string orderexpression)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("select * from ");
            _sql.AppendFormat("               (select top 1 {0} from [{1}]",
                columnexpression,
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            #region 添加检索的结果排序

            if (!string.IsNullOrEmpty(orderexpression))
                _sql.AppendFormat(" order by {0}", orderexpression);
            #endregion

            _sql.AppendFormat(") as DATA_RECORD");

            var db = _dbfactory.Execute(_sql.ToString(), _objs);
            if (db == null || db.Rows.Count == 0) return null;

            return RowCollectionGet(db).CreateModel(modelType);
        }

        /// <summary>
        /// Reads only row 0, so callers check that the table has rows before calling it. DBNull
        /// cells are turned into null before CreateModel assigns them.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static NameObjectCollection RowCollectionGet(DataTable table)
        {
            NameObjectCollection _row = new NameObjectCollection();
            foreach (DataColumn column in table.Columns)
            {
                object cell = table.Rows[0][column];
                _row.Add(column.ColumnName, cell == DBNull.Value ? null : cell);
            }
            return _row;
        }
        #endregion

        #region Insert

        /// <summary>
        /// Three passes over insertitems build the column list, the value list and the parameter
        /// values. Because the dictionary is not modified between the passes, it enumerates in the
        /// same order each time, so the Nth column, the $auto_N placeholder and the auto_N value
        /// belong together. Example: {Name, Age} with no operators gives "insert into
        /// [T]([Name],[Age])values($auto_1,$auto_2)".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Insert(Dictionary<string, SqlExpression> insertitems)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("insert into [{0}](", _tablename);

            int index = 0;
            foreach (var item in insertitems)
            {
                index++;

                // A comma follows every name except the last, decided by comparing the running
                // index with Count.
                _sql.AppendFormat("[{0}]{1}",
                    item.Key,
                    index < insertitems.Count ? "," : string.Empty);
            }

            _sql.AppendFormat(")values(");

            index = 0;
            foreach (var item in insertitems)
            {
                index++;

                switch (item.Value.Operate)
                {
                    case SqlExpression.SqlOperate.Add:
                        _sql.AppendFormat("[{0}]+$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.And:
                        _sql.AppendFormat("[{0}]&$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Divide:
                        _sql.AppendFormat("[{0}]/$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Multiply:
                        _sql.AppendFormat("[{0}]*$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Or:
                        _sql.AppendFormat("[{0}]|$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.OrXor:
                        _sql.AppendFormat("[{0}]^|$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Reduce:
                        _sql.AppendFormat("[{0}]-$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Xor:
                        _sql.AppendFormat("[{0}]^$auto_{1}", item.Key, index);
                        break;
                    // Items whose operator is None reach this branch and write only their
                    // placeholder.
                    default:
                        _sql.AppendFormat("$auto_{0}", index);
                        break;
                }

                _sql.AppendFormat("{0}", index < insertitems.Count ? "," : string.Empty);
            }

            _sql.AppendFormat(")");

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();

            index = 0;
            foreach (var item in insertitems)
            {
                index++;

                _objs.Add(string.Format("auto_{0}", index),
                    item.Value.Value);
            }
            #endregion

            // Returns true when at least one row was affected.
            return _dbfactory.NonQuery(_sql.ToString(), CommandType.Text, _objs) > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Insert(Dictionary<string, SqlExpression> insertitems, out int identity)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("insert into [{0}](", _tablename);

            int index = 0;
            foreach (var item in insertitems)
            {
                index++;

                _sql.AppendFormat("[{0}]{1}",
                    item.Key,
                    index < insertitems.Count ? "," : string.Empty);
            }

            _sql.AppendFormat(")values(");

            index = 0;
            foreach (var item in insertitems)
            {
                index++;

                switch (item.Value.Operate)
                {
                    case SqlExpression.SqlOperate.Add:
                        _sql.AppendFormat("[{0}]+$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.And:
                        _sql.AppendFormat("[{0}]&$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Divide:
                        _sql.AppendFormat("[{0}]/$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Multiply:
                        _sql.AppendFormat("[{0}]*$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Or:
                        _sql.AppendFormat("[{0}]|$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.OrXor:
                        _sql.AppendFormat("[{0}]^|$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Reduce:
                        _sql.AppendFormat("[{0}]-$auto_{1}", item.Key, index);
                        break;
                    case SqlExpression.SqlOperate.Xor:
                        _sql.AppendFormat("[{0}]^$auto_{1}", item.Key, index);
                        break;
                    default:
                        _sql.AppendFormat("$auto_{0}", index);
                        break;
                }

                _sql.AppendFormat("{0}", index < insertitems.Count ? "," : string.Empty);
            }

            _sql.Append(@")
                          select @@identity");

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();

            index = 0;
            foreach (var item in insertitems)
            {
                index++;

                _objs.Add(string.Format("auto_{0}", index),
                    item.Value.Value);
            }
            #endregion

            // The scalar result is converted through its text; for example, 42 gives identity 42
            // and returns true. An identity of 0 or below returns false.
            identity = int.Parse(_dbfactory.Scalar(_sql.ToString(), CommandType.Text, _objs).ToString());
            return identity > 0;
        }

        /// <summary>
        /// Inserts every public property of the model except the excluded ones and returns true
        /// when a row was affected.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Insert(object model,
            params string[] ignorecolumns)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("insert into [{0}](", _tablename);

            // Keeps only ignorecolumns names that match a public property exactly, including case,
            // and then merges the constructor's exclusion list with Union, which also removes
            // duplicates.
            IEnumerable<string> _ignorecolulist = ignorecolumns
                .Where(a => model.GetType().GetProperty(a) != null)
                .ToList();

            if (_noinsertcolumns != null)
            {
                _ignorecolulist = _ignorecolulist.Union(_noinsertcolumns);
            }
            // The column list and the placeholder list come from the same filtered property query,
            // so each column pairs with the placeholder of the same property.
            _sql.AppendFormat(string.Join(",",
                model.GetType()
                .GetProperties()
                .Where(a => !_ignorecolulist.Contains(a.Name))
                .Select(b => string.Format("[{0}]", b.Name))));

            _sql.AppendFormat(")values(");

            // Value-type properties get the "@" prefix and other properties get "$", but every
            // value is registered as auto_PropertyName. For example, an int Age and a string Name
            // give @auto_Age and $auto_Name.
            _sql.AppendFormat(string.Join(",",
                model.GetType()
                .GetProperties()
                .Where(a => !_ignorecolulist.Contains(a.Name))
                .Select(b => string.Format("{0}auto_{1}", (b.PropertyType.IsValueType) ? "@" : "$", b.Name))));

            _sql.AppendFormat(")");

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();

            // Values are read by reflection from the same filtered properties, one value per
            // placeholder written above.
            foreach (var item in model.GetType().GetProperties().Where(a => !_ignorecolulist.Contains(a.Name)))
            {
                _objs.Add(string.Format("auto_{0}", item.Name),
                    model.GetType().GetProperty(item.Name).GetValue(model, null));
            }
            #endregion

            return _dbfactory.NonQuery(_sql.ToString(), CommandType.Text, _objs) > 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Insert(object model,
            out int identity, 
            params string[] ignorecolumns)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("insert into [{0}](", _tablename);

            IEnumerable<string> _ignorecolulist = ignorecolumns
                .Where(a => model.GetType().GetProperty(a) != null)
                .ToList();

            if (_noinsertcolumns != null)
            {
                _ignorecolulist = _ignorecolulist.Union(_noinsertcolumns);
            }
            _sql.AppendFormat(string.Join(",",
                model.GetType()
                .GetProperties()
                .Where(a => !_ignorecolulist.Contains(a.Name))
                .Select(b => string.Format("[{0}]", b.Name))));

            _sql.AppendFormat(")values(");

            _sql.AppendFormat(string.Join(",",
                model.GetType()
                .GetProperties()
                .Where(a => !_ignorecolulist.Contains(a.Name))
                .Select(b => string.Format("{0}auto_{1}", (b.PropertyType.IsValueType) ? "@" : "$", b.Name))));

            _sql.Append(@")
                          select @@identity");

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();

            foreach (var item in model.GetType().GetProperties().Where(a => !_ignorecolulist.Contains(a.Name)))
            {
                _objs.Add(string.Format("auto_{0}", item.Name),
                    model.GetType().GetProperty(item.Name).GetValue(model, null));
            }
            #endregion

            identity = int.Parse(_dbfactory.Scalar(_sql.ToString(), CommandType.Text, _objs).ToString());
            return identity > 0;
        }
        #endregion

        #region Update

        /// <summary>
        /// Sets every property except idname and the ignored ones, matching the row on idname, and
        /// returns the affected row count. Example: a model with Id, Name and Age, idname Id and
        /// ignorecolumns Age gives "update [T] set [Name]=$Name where [Id]=$Id".
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Update(object model,
            string idname,
            params string[] ignorecolumns)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("update [{0}] set {1} where {2}", _tablename,
             string.Join(",",
                model.GetType()
                .GetProperties()
                .Where(a => !ignorecolumns.Contains(a.Name) && !string.Equals(idname, a.Name))
                .Select(b => string.Format("[{0}]=${1}", b.Name, b.Name))),
                string.Format("[{0}]=${0}", idname));

            // Values are registered for all properties under their bare names, ignored ones
            // included. The statement does not reference the ignored ones.
            NameObjectCollection _objs = new NameObjectCollection();
            foreach (var item in model.GetType().GetProperties())
            {
                _objs.Add(item.Name,
                    model.GetType().GetProperty(item.Name).GetValue(model, null));
            }

            return _dbfactory.NonQuery(_sql.ToString(), CommandType.Text, _objs);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Update(Dictionary<string, SqlExpression> updateitems,
            Dictionary<string, SqlExpression> whereitems)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("update [{0}] set ",
                this._tablename);

            // index is shared by the set list and its parameter names. Set values use upd_auto_N,
            // so they never share a name with the auto_N keys that WhereItemSqlGet adds to the
            // same collection; an equal key would be overwritten by NameObjectCollection.Add.
            int index = 0;
            NameObjectCollection _objs = new NameObjectCollection();

            #region 添加要修改的数据

            foreach (var item in updateitems)
            {
                index++;

                switch (item.Value.Operate)
                {
                    case SqlExpression.SqlOperate.Add:
                        // Operators update the column in place; for example, {Hits: Add 1} gives
                        // "[Hits]=[Hits]+$upd_auto_1". With no operator, the default branch
                        // assigns the value directly.
                        _sql.AppendFormat("[{0}]=[{0}]+{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.And:
                        _sql.AppendFormat("[{0}]=[{0}]&{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.Divide:
                        _sql.AppendFormat("[{0}]=[{0}]/{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.Multiply:
                        _sql.AppendFormat("[{0}]=[{0}]*{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.Or:
                        _sql.AppendFormat("[{0}]=[{0}]|{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.OrXor:
                        _sql.AppendFormat("[{0}]=[{0}]^|{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.Reduce:
                        _sql.AppendFormat("[{0}]=[{0}]-{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    case SqlExpression.SqlOperate.Xor:
                        _sql.AppendFormat("[{0}]=[{0}]^{1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                    default:
                        _sql.AppendFormat("[{0}]={1}", item.Key, string.Format("$upd_auto_{0}", index));
                        break;
                }

                _sql.AppendFormat("{0}",
                    index < updateitems.Count ? "," : string.Empty);

                // Each value is registered in the same iteration that writes its placeholder, so
                // upd_auto_N always matches the Nth assignment.
                _objs.Add(string.Format("upd_auto_{0}", index), item.Value.Value);
            }
            #endregion

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            // The where clause is appended after the set list, into the same statement and the
            // same collection. An empty whereitems adds no where clause, so the update applies to
            // every row.
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            return _dbfactory.NonQuery(_sql.ToString(), CommandType.Text, _objs);
        }
        #endregion

        #region Delete

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Delete(Dictionary<string, SqlExpression> whereitems)
        {
            StringBuilder _sql = new StringBuilder();
            _sql.AppendFormat("delete from [{0}]",
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            // As with Update, an empty whereitems adds no where clause, and the statement deletes
            // every row. The method returns the affected row count.
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            return _dbfactory.NonQuery(_sql.ToString(), CommandType.Text, _objs);
        }
        #endregion

        #region Count & Sum
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Count(Dictionary<string, SqlExpression> whereitems)
        {
            StringBuilder _sql = new StringBuilder();
            // count(*) without group by always yields exactly one row, so Rows[0] exists even when
            // nothing matches.
            _sql.AppendFormat("select count(*) as total_count from [{0}]",
                this._tablename);

            #region 添加检索的条件建立SQlCommand中的Parameters属性

            NameObjectCollection _objs = new NameObjectCollection();
            SqlExpression.WhereItemSqlGet(whereitems,
                ref _sql,
                ref _objs);
            #endregion

            var rval = _dbfactory.Execute(_sql.ToString(),
                CommandType.Text,
                _objs);
            // The unboxing cast requires the value to arrive as an int, and count(*) returns int
            // in SQL Server.
            return (int)rval.Rows[0]["total_count"];
        }
        #endregion
        #endregion
    }
}
