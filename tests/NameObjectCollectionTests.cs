/*
 * Checks NameObjectCollection as a list of name-value pairs read by name regardless of case or by
 * position, and turned into a model by matching names to properties.
 */
using Xunit;

namespace DBHelper.Tests
{
    public class NameObjectCollectionTests
    {
        public class Person
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void IndexersAddRemoveAndClear()
        {
            NameObjectCollection noc = new NameObjectCollection(new[] { "Id", "Name" }, new object[] { 1, "ann" });

            // Names match without regard to case; a missing name or an index past the end reads as
            // null instead of throwing.
            Assert.Equal(1, noc["id"]);
            Assert.Equal("ann", noc[1]);
            Assert.Null(noc["Missing"]);
            Assert.Null(noc[5]);

            noc["NAME"] = "bob";
            // Setting an unknown name adds nothing, as the Count of 2 shows.
            noc["Missing"] = "x";
            noc[0] = 2;
            Assert.Equal(new object[] { 2, "bob" }, new[] { noc["Id"], noc["Name"] });
            Assert.Equal(2, noc.Count);

            // Adding an existing name replaces its value, so the two Age adds leave one Age entry:
            // 3 entries in all.
            noc.Add("Name", "cid");
            noc.Add("Age", null);
            noc.Add("Age", 30);
            Assert.Equal(3, noc.Count);
            Assert.Equal("cid", noc["Name"]);

            noc.Remove("Age");
            noc.RemoveAt(0);
            Assert.Single(noc);
            Assert.Equal("cid", noc[0]);

            noc.Clear();
            Assert.Empty(noc);
        }

        [Fact]
        public void CreateModelFillsProperties()
        {
            NameObjectCollection noc = new NameObjectCollection();
            noc.Add("Id", 7);
            noc.Add("name", "ann");
            noc.Add("Age", 30);

            // Age has no Person property and is expected to be skipped; "name" still fills Name.
            Person person = (Person)noc.CreateModel(typeof(Person));

            Assert.Equal(7, person.Id);
            Assert.Equal("ann", person.Name);
        }
    }
}
