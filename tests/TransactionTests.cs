/*
 * Tests the Transaction from DBFactory.CreateTransaction. Changes made through it are expected to
 * be stored only after Commit, and to be gone after Rollback or after disposal without either.
 * Reads through the same transaction are expected to see its uncommitted rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Xunit;

namespace DBHelper.Tests
{
    [Collection("stand-in")]
    public class TransactionTests
    {
        private readonly StandInFixture _standIn;
        private readonly DBFactory _db;

        public TransactionTests(StandInFixture standIn)
        {
            _standIn = standIn;
            _db = new DBFactory(standIn.ConnectionString);
        }

        /// <summary>
        /// A one-entry map of column to expression, used both for set values and for where items.
        /// </summary>
        private static Dictionary<string, SqlExpression> Item(string name, SqlExpression expression)
        {
            return new Dictionary<string, SqlExpression> { { name, expression } };
        }

        [Fact]
        public void CommittedChangesAreStored()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            using (Transaction tran = _db.CreateTransaction())
            {
                // Id is named as the column to leave out, so the identity assigns 3 after ann and
                // bob.
                Assert.True(tran.Insert(table, new User { Name = "cid", Age = 50 }, out int identity, "Id"));
                Assert.Equal(3, identity);
                Assert.True(tran.Insert(table, new User { Name = "dan", Age = 60 }, "Id"));
                // Age + 5 for the row whose Name is ann: 30 becomes 35.
                Assert.Equal(1, tran.Update(table, Item("Age", new SqlExpression(SqlExpression.SqlOperate.Add, 5)), Item("Name", new SqlExpression("ann"))));
                Assert.Equal(1, tran.Delete(table, Item("Name", new SqlExpression("bob"))));
                // dan is the only row with Age 60, so it is renamed eve.
                Assert.Equal(1, tran.ExecuteNonQuery(CommandType.Text, "update [" + table + "] set Name = @name where Age = 60",
                    new NameObjectCollection(new[] { "name" }, new object[] { "eve" })));
                Assert.True(tran.Commit());
            }

            // bob was deleted; in Id order this leaves ann 35, cid 50, eve 60.
            Assert.Equal(new[] { "ann:35", "cid:50", "eve:60" }, _standIn.Rows(table));
        }

        [Fact]
        public void RolledBackOrDisposedChangesAreNotStored()
        {
            string table = _standIn.CreateUsers(("ann", 30));

            using (Transaction tran = _db.CreateTransaction())
            {
                tran.Insert(table, new User { Name = "bob", Age = 40 }, "Id");
                Assert.True(tran.Rollback());
            }
            using (Transaction tran = _db.CreateTransaction())
            {
                // Disposed without Commit or Rollback; the test expects the delete to be undone,
                // so ann stays.
                tran.Delete(table, Item("Name", new SqlExpression("ann")));
            }

            Assert.Equal(new[] { "ann:30" }, _standIn.Rows(table));
        }

        [Fact]
        public void CommandsSeeTheTransactionsOwnRows()
        {
            string table = _standIn.CreateUsers();

            using (Transaction tran = _db.CreateTransaction())
            {
                tran.Insert(table, new User { Name = "ann", Age = 30 }, "Id");

                Assert.Equal("ann", tran.ExecuteSingleRow(CommandType.Text, "select Name from [" + table + "] where Age = @age",
                    new NameObjectCollection(new[] { "age" }, new object[] { 30 }))["Name"]);
                // null is passed as the parameters when the text has none.
                Assert.Empty(tran.ExecuteSingleRow(CommandType.Text, "select Name from [" + table + "] where Age > 100", null));
                Assert.Single(tran.ExecuteFill(CommandType.Text, "select * from [" + table + "]", null).Tables[0].Rows);
                using (SqlDataReader reader = tran.ExecuteReader(CommandType.Text, "select Age from [" + table + "]", null))
                {
                    Assert.True(reader.Read());
                    Assert.Equal(30, reader.GetInt32(0));
                }

                NameObjectCollection cmdParms = new NameObjectCollection();
                cmdParms.Add("@total", new SqlParameter("@total", SqlDbType.Int) { Direction = ParameterDirection.Output });
                // The output parameter sits in cmdParms, and dbReturn names the slot expected to
                // receive the count of 1 seen inside the transaction.
                NameObjectCollection dbReturn = new NameObjectCollection(new[] { "@total" }, new object[] { null });
                tran.ExecuteNonQuery(CommandType.Text, "set @total = (select count(*) from [" + table + "])", cmdParms, ref dbReturn);
                Assert.Equal(1, dbReturn["@total"]);
            }
        }
    }
}
