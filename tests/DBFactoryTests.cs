/*
 * Runs DBFactory's command methods against the shared test server: each test makes its own
 * uniquely named Users table through the fixture, then sends text or stored-procedure commands
 * with no parameters, a NameObjectCollection of names and values, or SqlParameter arrays. The
 * tests check affected-row counts, returned rows, filled DataSets, output parameters and errors.
 * Because each table has a fresh name, one test does not see another's rows.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Xunit;

namespace DBHelper.Tests
{
    [Collection("stand-in")]
    public class DBFactoryTests
    {
        private readonly StandInFixture _standIn;
        private readonly DBFactory _db;

        public DBFactoryTests(StandInFixture standIn)
        {
            _standIn = standIn;
            _db = new DBFactory(standIn.ConnectionString);
        }

        [Fact]
        public void ProviderFoundByTypeRunsCommands()
        {
            string table = _standIn.CreateUsers(("ann", 30));
            // Builds the factory from DBType.MsSql as well as the connection string, and expects
            // it to run commands just like the plain constructor.
            DBFactory byType = new DBFactory(DBType.MsSql, _standIn.ConnectionString);

            Assert.Equal(1, byType.NonQuery(CommandType.Text, "update [" + table + "] set Age = 31"));
            // The expected value is a boxed int, so Age must come back as int 31; a long 31 would
            // not be equal.
            Assert.Equal(31, byType.GetDataRow(CommandType.Text, "select Age from [" + table + "]")["Age"]);
        }

        [Fact]
        public void NonQueryReturnsAffectedRows()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50));
            // The name is given without @, and the test expects it to reach @age in the command.
            NameObjectCollection age = new NameObjectCollection(new[] { "age" }, new object[] { 35 });

            // Worked rows: ages 30, 40 and 50 with @age 35 match bob and cid, so 2 rows become 41
            // and 51; ann is deleted next, which leaves 41 and 51.
            Assert.Equal(2, _db.NonQuery(CommandType.Text, "update [" + table + "] set Age = Age + 1 where Age > @age", age));
            Assert.Equal(1, _db.NonQuery(CommandType.Text, "delete from [" + table + "] where Name = @name", new[] { new SqlParameter("@name", "ann") }));
            Assert.Equal(new object[] { 41, 51 }, _db.GetDataSet(CommandType.Text, "select Age from [" + table + "] order by Age")
                .Tables[0].Rows.Cast<DataRow>().Select(r => r[0]));
        }

        [Fact]
        public void OutputParametersComeBackInDbReturn()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            NameObjectCollection dbReturn = new NameObjectCollection();
            // The SqlParameter goes in through dbReturn by ref, and afterwards the test expects
            // the "@total" slot to hold the plain value 2 rather than the parameter.
            dbReturn.Add("@total", new SqlParameter("@total", SqlDbType.Int) { Direction = ParameterDirection.Output });
            _db.NonQuery(CommandType.Text, "set @total = (select count(*) from [" + table + "])", ref dbReturn);
            Assert.Equal(2, dbReturn["@total"]);

            // This call only defines the procedure; the StoredProcedure call below runs its set
            // statement, with @name bound from cmdParms.
            _db.NonQuery(CommandType.Text, "create procedure [AgeOf] @name nvarchar(50), @age int output as set @age = (select Age from [" + table + "] where Name = @name)");
            NameObjectCollection cmdParms = new NameObjectCollection(new[] { "name" }, new object[] { "bob" });
            cmdParms.Add("@age", new SqlParameter("@age", SqlDbType.Int) { Direction = ParameterDirection.Output });
            // Here the output parameter sits in cmdParms, and ages only names the slot expected to
            // receive bob's 40.
            NameObjectCollection ages = new NameObjectCollection(new[] { "@age" }, new object[] { null });
            _db.NonQuery(CommandType.StoredProcedure, "AgeOf", cmdParms, ref ages);
            Assert.Equal(40, ages["@age"]);
        }

        [Fact]
        public void GetDataRowReturnsTheFirstRowOrAnEmptyCollection()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            // Both rows pass Age > 20, and ann comes first by Age; Id 1 comes from the identity
            // column the fixture declares.
            NameObjectCollection row = _db.GetDataRow(CommandType.Text, "select * from [" + table + "] where Age > @age order by Age",
                new NameObjectCollection(new[] { "age" }, new object[] { 20 }));
            Assert.Equal(new object[] { 1, "ann", 30 }, new[] { row["Id"], row["Name"], row["Age"] });
            Assert.Equal("bob", _db.GetDataRow(CommandType.Text, "select Name from [" + table + "] where Age = @age", new[] { new SqlParameter("@age", 40) })["Name"]);
            // No matching row is expected to give an empty collection, not null.
            Assert.Empty(_db.GetDataRow(CommandType.Text, "select * from [" + table + "] where Age > 100"));
        }

        [Fact]
        public void GetDataSetFillsEachResult()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            // Two statements in one batch are expected to fill two tables in order: the filtered
            // names, then the count of all rows.
            DataSet ds = _db.GetDataSet(CommandType.Text, "select Name from [" + table + "] where Age >= @age; select count(*) from [" + table + "]",
                new[] { new SqlParameter("@age", 40) });

            Assert.Equal("bob", ds.Tables[0].Rows.Cast<DataRow>().Single()["Name"]);
            Assert.Equal(2, ds.Tables[1].Rows[0][0]);
        }

        [Fact]
        public void ClosingEachReaderOrItsFailureClosesItsConnection()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));
            // The fixture's string ends with a semicolon, so keywords can be appended. With a pool
            // of one connection, any reader or failed call that kept its connection open would
            // make the next call wait 3 seconds and fail.
            DBFactory onePooledConnection = new DBFactory(_standIn.ConnectionString + "Max Pool Size=1;Connect Timeout=3;");
            string sql = "select Name from [" + table + "] where Age > @age";
            // The three GetDataReader forms: value written into the text, a NameObjectCollection,
            // and SqlParameters.
            Func<string, SqlDataReader>[] forms =
            {
                s => onePooledConnection.GetDataReader(CommandType.Text, s.Replace("@age", "35")),
                s => onePooledConnection.GetDataReader(CommandType.Text, s, new NameObjectCollection(new[] { "age" }, new object[] { 35 })),
                s => onePooledConnection.GetDataReader(CommandType.Text, s, new[] { new SqlParameter("@age", 35) }),
            };

            foreach (Func<string, SqlDataReader> form in forms)
            {
                // An empty command text makes SqlClient throw InvalidOperationException; the next
                // call must still get the single pooled connection.
                Assert.Throws<InvalidOperationException>(() => form(""));
                // Disposing the reader is what must return the connection for the next form.
                using (SqlDataReader reader = form(sql))
                {
                    Assert.True(reader.Read());
                    Assert.Equal("bob", reader.GetString(0));
                }
            }
        }

        [Fact]
        public void SqlErrorReachesTheCaller()
        {
            // The server's error text for a missing table is expected to reach the caller inside a
            // SqlException that names the table.
            SqlException e = Assert.Throws<SqlException>(() => _db.NonQuery(CommandType.Text, "insert into [NoSuchTable] (Name) values ('ann')"));
            Assert.Contains("NoSuchTable", e.Message);
        }
    }
}
