using System;
using System.Data;
using System.IO;
using System.Linq;
using SqlServerStandIn;
using Xunit;

namespace DBHelper.Tests
{
    /// <summary>
    /// 数据库测试共用的SQL Server替身：127.0.0.1的空闲端口，新的数据库文件
    /// </summary>
    public sealed class StandInFixture
    {
        public StandInFixture()
        {
            int port = new TdsServer(Path.Combine(Path.GetTempPath(), "dbhelper-tests-" + Guid.NewGuid().ToString("N") + ".db")).Start(0);
            ConnectionString = "Data Source=127.0.0.1," + port + ";Initial Catalog=dbhelper;User ID=sa;Password=sa;";
        }

        public string ConnectionString { get; }

        /// <summary>
        /// 新建一个Users表(Id自增、Name、Age)，写入给出的(Name, Age)行，返回表名
        /// </summary>
        public string CreateUsers(params (string Name, int Age)[] rows)
        {
            DBFactory db = new DBFactory(ConnectionString);
            string table = "Users_" + Guid.NewGuid().ToString("N");
            // identity(1,1) gives the inserted rows Ids 1, 2, 3 in order, which tests use to pick
            // rows by Id.
            db.NonQuery(CommandType.Text, "create table [" + table + "] (Id int identity(1,1) primary key, Name nvarchar(50), Age int)");
            foreach (var row in rows)
            {
                NameObjectCollection values = new NameObjectCollection(new[] { "name", "age" }, new object[] { row.Name, row.Age });
                // Each row is inserted with its own command, so Ids follow the order of the rows
                // given.
                db.NonQuery(CommandType.Text, "insert into [" + table + "] (Name, Age) values (@name, @age)", values);
            }
            return table;
        }

        /// <summary>
        /// 表中按Id排序的行，写成"Name:Age"
        /// </summary>
        public string[] Rows(string table)
        {
            // Rows come in Id order as Name:Age; a null Age prints as empty, e.g. "bob:".
            return new DBFactory(ConnectionString).GetDataSet(CommandType.Text, "select Name, Age from [" + table + "] order by Id")
                .Tables[0].Rows.Cast<DataRow>().Select(r => r["Name"] + ":" + r["Age"]).ToArray();
        }
    }

    /// <summary>
    /// Users表的实体
    /// </summary>
    public class User
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    /// <summary>
    /// Ties the collection name to this fixture, so xUnit creates one StandInFixture for all
    /// classes in the collection.
    /// </summary>
    [CollectionDefinition("stand-in")]
    public class StandInCollection : ICollectionFixture<StandInFixture>
    {
    }
}
