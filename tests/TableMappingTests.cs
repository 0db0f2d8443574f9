/*
 * Tests TableMapping over DBFactory. Each test passes maps from column names to SqlExpression
 * values or conditions, and checks selected rows, paging counts, models read back, and the rows
 * left after inserts, updates and deletes. Each test makes its own Users table through the shared
 * fixture and reads results either through the mapping or through the fixture's Rows.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Xunit;
using static DBHelper.SqlExpression;

namespace DBHelper.Tests
{
    [Collection("stand-in")]
    public class TableMappingTests
    {
        private readonly StandInFixture _standIn;
        private readonly DBFactory _db;

        public TableMappingTests(StandInFixture standIn)
        {
            _standIn = standIn;
            _db = new DBFactory(standIn.ConnectionString);
        }

        /// <summary>
        /// Keeps the tuples' order; a repeated name would make ToDictionary throw.
        /// </summary>
        private static Dictionary<string, SqlExpression> Items(params (string Name, SqlExpression Expression)[] items)
        {
            return items.ToDictionary(i => i.Name, i => i.Expression);
        }

        private static string[] Names(DataTable table)
        {
            return table.Rows.Cast<DataRow>().Select(r => (string)r["Name"]).ToArray();
        }

        [Fact]
        public void GetListSelectsWhereOrderAndColumns()
        {
            TableMapping users = new TableMapping(_db, _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50)));

            // Age > 35 keeps bob and cid; Age desc puts cid first. The two trailing names are
            // expected to be the only columns returned.
            DataTable list = users.GetList(Items(("Age", new SqlExpression(SqlCondition.Than, 35))), "Age desc", "Name", "Age");

            Assert.Equal(new[] { "cid", "bob" }, Names(list));
            Assert.Equal(2, list.Columns.Count);
        }

        [Fact]
        public void GetListTakesTheFirstRows()
        {
            TableMapping users = new TableMapping(_db, _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50)));

            // 2 is a row count here: the first two rows by Age desc, with no where items.
            Assert.Equal(new[] { "cid", "bob" }, Names(users.GetList(Items(), "Age desc", 2)));
        }

        [Fact]
        public void GetListPagesAndCountsAllMatchingRows()
        {
            TableMapping users = new TableMapping(_db, _standIn.CreateUsers(("ann", 10), ("bob", 20), ("cid", 30), ("dan", 40), ("eve", 50)));

            // Worked paging: Age > 10 leaves bob, cid, dan, eve (recordcount 4). The two numbers
            // are expected to act as first and last row, counted from 1, so rows 2 to 3 give cid
            // and dan.
            DataTable page = users.GetList(Items(("Age", new SqlExpression(SqlCondition.Than, 10))), "Age", 2, 3, out int recordcount);

            Assert.Equal(new[] { "cid", "dan" }, Names(page));
            Assert.Equal(4, recordcount);
            // The row-number column used for paging is expected to be gone from the result.
            Assert.DoesNotContain("RECORD_COUNTINDEX", page.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            // With no where items and an empty order, rows 1 to 2 of all 5 come back.
            Assert.Equal(2, users.GetList(Items(), "", 1, 2, out recordcount).Rows.Count);
            Assert.Equal(5, recordcount);
        }

        [Fact]
        public void GetInfoReadsOneModel()
        {
            TableMapping users = new TableMapping(_db, _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50)));
            Dictionary<string, SqlExpression> bob = Items(("Id", new SqlExpression(2)));
            Dictionary<string, SqlExpression> young = Items(("Age", new SqlExpression(SqlCondition.Less, 45)));
            Dictionary<string, SqlExpression> nobody = Items(("Age", new SqlExpression(SqlCondition.Than, 99)));

            // GetInfo is expected to fill a model from the first matching row, or return null when
            // none match; the extra strings are the column list and then the order.
            Assert.Equal(40, users.GetInfo<User>(bob).Age);
            Assert.Equal("bob", users.GetInfo<User>(bob, "Id,Name").Name);
            // young matches ann and bob; Age desc reads bob, while plain Age further down reads
            // ann.
            Assert.Equal("bob", users.GetInfo<User>(young, "Name", "Age desc").Name);
            Assert.Null(users.GetInfo<User>(nobody, "Name", "Age"));
            Assert.Equal(40, ((User)users.GetInfo(typeof(User), bob)).Age);
            Assert.Equal("bob", ((User)users.GetInfo(typeof(User), bob, "Name")).Name);
            Assert.Equal("ann", ((User)users.GetInfo(typeof(User), young, "Name", "Age")).Name);
            Assert.Null(users.GetInfo(typeof(User), nobody));
        }

        [Fact]
        public void InsertFromItems()
        {
            string table = _standIn.CreateUsers(("ann", 30));
            TableMapping users = new TableMapping(_db, table);

            Assert.True(users.Insert(Items(("Name", new SqlExpression("bob")), ("Age", new SqlExpression(40)))));
            Assert.True(users.Insert(Items(("Name", new SqlExpression("cid")), ("Age", new SqlExpression(50))), out int identity));

            // ann has Id 1 and bob 2, so cid's identity is 3.
            Assert.Equal(3, identity);
            Assert.Equal(new[] { "ann:30", "bob:40", "cid:50" }, _standIn.Rows(table));
        }

        [Fact]
        public void InsertFromModelLeavesOutIgnoredAndNoInsertColumns()
        {
            string table = _standIn.CreateUsers(("ann", 30));
            // Id is given as a column to leave out of inserts, so the table's identity sets it
            // despite Id = 9 in the models.
            TableMapping users = new TableMapping(_db, table, "Id");

            // Age is left out for this insert only, so bob's Age stays null and prints as "bob:".
            Assert.True(users.Insert(new User { Id = 9, Name = "bob", Age = 40 }, "Age"));
            Assert.True(users.Insert(new User { Id = 9, Name = "cid", Age = 50 }, out int identity));

            Assert.Equal(3, identity);
            Assert.Equal(new[] { "ann:30", "bob:", "cid:50" }, _standIn.Rows(table));
        }

        [Fact]
        public void UpdateModelById()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            // Id is expected to serve as the key for the where, and Age is left out of the set, so
            // row 2 only gets the new Name: 1 row changed.
            Assert.Equal(1, new TableMapping(_db, table).Update(new User { Id = 2, Name = "bea", Age = 99 }, "Id", "Age"));

            Assert.Equal(new[] { "ann:30", "bea:40" }, _standIn.Rows(table));
        }

        [Fact]
        public void UpdateItemsAppliesTheOperate()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40));

            // Add with 5 makes the set Age = Age + 5, so bob's 40 becomes 45; the second map is
            // the where.
            int rows = new TableMapping(_db, table).Update(Items(("Age", new SqlExpression(SqlOperate.Add, 5)), ("Name", new SqlExpression("bea"))),
                Items(("Id", new SqlExpression(2))));

            Assert.Equal(1, rows);
            Assert.Equal(new[] { "ann:30", "bea:45" }, _standIn.Rows(table));
        }

        [Fact]
        public void DeleteAndCountByWhere()
        {
            string table = _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50));
            TableMapping users = new TableMapping(_db, table);

            // EqualThan 40 counts bob and cid (40 and 50): 2.
            Assert.Equal(2, users.Count(Items(("Age", new SqlExpression(SqlCondition.EqualThan, 40)))));
            Assert.Equal(1, users.Delete(Items(("Id", new SqlExpression(2)))));
            Assert.Equal(new[] { "ann:30", "cid:50" }, _standIn.Rows(table));
        }

        [Fact]
        public void WhereItemsSelectTheirRows()
        {
            TableMapping users = new TableMapping(_db, _standIn.CreateUsers(("ann", 30), ("bob", 40), ("cid", 50)));
            // OrBegin and OrEnd mark the first and last items of a group joined by or.
            SqlExpression orBegin = new SqlExpression("ann") { OrLinkFlag = SqlWhereOrLink.OrBegin };
            SqlExpression orEnd = new SqlExpression(50) { OrLinkFlag = SqlWhereOrLink.OrEnd };

            // Expected counts for Age against 40 over ages 30, 40, 50: Equal 1, NotEqual 2, Less
            // 1, EqualLess 2, Than 1, EqualThan 2. Like "o" matches only bob, and Age > 30 with
            // Name like "c" matches only cid, so plain items are joined by and.
            Assert.Equal(
                new[] { 1, 2, 1, 2, 1, 2, 1, 1 },
                new[] { SqlCondition.Equal, SqlCondition.NotEqual, SqlCondition.Less, SqlCondition.EqualLess, SqlCondition.Than, SqlCondition.EqualThan }
                    .Select(c => users.Count(Items(("Age", new SqlExpression(c, 40)))))
                    .Concat(new[]
                    {
                        users.Count(Items(("Name", new SqlExpression(SqlCondition.Like, "o")))),
                        users.Count(Items(("Age", new SqlExpression(SqlCondition.Than, 30)), ("Name", new SqlExpression(SqlCondition.Like, "c")))),
                    }));
            // Id > 0 and (Name = ann or Age = 50) gives ann and cid.
            Assert.Equal(new[] { "ann", "cid" }, Names(users.GetList(Items(("Id", new SqlExpression(SqlCondition.Than, 0)), ("Name", orBegin), ("Age", orEnd)), "Id")));
            // With the group first and Id < 2 after it, only ann matches.
            Assert.Equal(new[] { "ann" }, Names(users.GetList(Items(("Name", orBegin), ("Age", orEnd), ("Id", new SqlExpression(SqlCondition.Less, 2))), "Id")));
        }
    }
}
