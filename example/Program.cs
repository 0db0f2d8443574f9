/*
 * Creates a table with a unique name through the connection string given as the first argument and
 * wraps it in a TableMapping keyed on Id. It then runs the mapping's calls in order: four inserts,
 * a filtered list, a paged list, an update, a single-row read and a delete. After that it runs two
 * transactions, committing the first and rolling back the second, and prints a count and every
 * row. The Where and Print helpers build filter dictionaries and write out DataTables.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBHelper;

namespace DBHelperExample
{
    /// <summary>
    /// 用户实体
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    internal static class Program
    {
        /// <summary>
        /// 参数：连接字符串
        /// </summary>
        private static void Main(string[] args)
        {
            // With no command-line argument, args[0] throws IndexOutOfRangeException before any
            // database work starts.
            DBFactory db = new DBFactory(args[0]);
            // The tick count gives each run a new table name, so a rerun does not collide with a
            // table left by an earlier run.
            string table = "Users_" + DateTime.Now.Ticks;
            db.NonQuery(CommandType.Text, "create table [" + table + "] (Id int identity(1,1) primary key, Name nvarchar(50), Age int)");
            TableMapping users = new TableMapping(db, table, "Id");

            // Each insert reports the new identity value through its out parameter.
            foreach (var (name, age) in new[] { ("ann", 30), ("bob", 40), ("cid", 50), ("dan", 60) })
            {
                users.Insert(new User { Name = name, Age = age }, out int identity);
                Console.WriteLine("inserted {0} with Id {1}", name, identity);
            }
            Print("list, Age > 35, by Age desc", users.GetList(Where("Age", new SqlExpression(SqlExpression.SqlCondition.Than, 35)), "Age desc"));
            Print("page, rows 2-3 by Id", users.GetList(new Dictionary<string, SqlExpression>(), "Id", 2, 3, out int recordcount));
            Console.WriteLine("rows in all: {0}", recordcount);

            Console.WriteLine("updated {0} row(s): bob is a year older",
                users.Update(Where("Age", new SqlExpression(SqlExpression.SqlOperate.Add, 1)), Where("Name", new SqlExpression("bob"))));
            Console.WriteLine("bob is now {0}", users.GetInfo<User>(Where("Name", new SqlExpression("bob"))).Age);
            Console.WriteLine("deleted {0} row(s): dan", users.Delete(Where("Name", new SqlExpression("dan"))));

            using (Transaction tran = db.CreateTransaction())
            {
                tran.Insert(table, new User { Name = "eve", Age = 25 }, "Id");
                tran.Commit();
            }
            using (Transaction tran = db.CreateTransaction())
            {
                tran.Insert(table, new User { Name = "fay", Age = 35 }, "Id");
                tran.Rollback();
            }
            // An empty dictionary is passed wherever no filter is wanted.
            Console.WriteLine("count after committing eve and rolling back fay: {0}", users.Count(new Dictionary<string, SqlExpression>()));
            Print("all rows", users.GetList(new Dictionary<string, SqlExpression>(), "Id"));
        }

        /// <summary>
        /// Returns a dictionary with one entry that maps a column name to its expression.
        /// </summary>
        private static Dictionary<string, SqlExpression> Where(string name, SqlExpression expression)
        {
            return new Dictionary<string, SqlExpression> { { name, expression } };
        }

        /// <summary>
        /// Every row must have Id, Name and Age columns, or the DataRow indexer throws.
        /// </summary>
        private static void Print(string title, DataTable table)
        {
            Console.WriteLine(title + ":");
            foreach (DataRow row in table.Rows)
                Console.WriteLine("  {0} {1} {2}", row["Id"], row["Name"], row["Age"]);
        }
    }
}
