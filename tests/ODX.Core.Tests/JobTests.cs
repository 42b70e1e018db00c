/*
 * Exercises the mapping layer end to end against PostgreSQL through the Db helper. Tests create
 * entities in a session from Db.Open, save, then check what the store holds by reading it back in
 * a new session. xUnit builds a new instance for each test, so the constructor's Db.Reset runs
 * before every one. Reload is the common read-back path: it selects by ID in a fresh session, so
 * nothing cached in the writing session can answer. Several tests keep two sessions on the same
 * rows to provoke concurrency, unique-key and merge cases.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Npgsql;
using ODX.Core;
using Xunit;

namespace ODX.Core.Tests
{
    public class JobTests
    {
        public JobTests()
        {
            Db.Reset();
        }

        private static Author NewAuthor(Session s, string name)
        {
            Author a = s.Create<Author>();
            a.Name = name;
            // The email is derived from the name, so two authors with the same name clash on the
            // UC_Email constraint that J1 checks and J8_UniqueKeyClash relies on.
            a.Email = name.ToLower() + "@mail";
            return a;
        }

        private static T Reload<T>(T e) where T : Entity
        {
            return Db.Open().SelectOne<T>("ID = ?", null, e.ID);
        }

        [Fact]
        public void J1_Mapping()
        {
            // The schema is the DataSet built from the registered types. A Guid property maps to a
            // string column, matching Cast storing Guids as strings, and the enum maps to int.
            DataSet ds = Db.Open().Schema;
            Assert.Equal(typeof(string), ds.Tables["Author"].PrimaryKey[0].DataType);
            Assert.Equal(typeof(decimal), ds.Tables["Sample"].Columns["Price"].DataType);
            Assert.Equal(typeof(int), ds.Tables["Sample"].Columns["Tone"].DataType);
            Assert.Equal(typeof(string), ds.Tables["Sample"].Columns["Key"].DataType);
            // Relation names follow FK_Parent_Child_Column, so Author to Book through
            // Book.AuthorID is FK_Author_Book_AuthorID.
            Assert.Equal("AuthorID", ds.Relations["FK_Author_Book_AuthorID"].ChildColumns[0].ColumnName);
            Assert.NotNull(ds.Relations["FK_Author_AuthorTag_AuthorID"]);
            Assert.NotNull(ds.Relations["FK_Tag_AuthorTag_TagID"]);
            Assert.IsType<UniqueConstraint>(ds.Tables["AuthorTag"].Constraints["UC_AuthorID_TagID"]);
            // Square's table joins Shape through its own ID column, so a square's row shares the
            // ID of its Shape row.
            Assert.Equal("ID", ds.Relations["FK_Shape_Square_ID"].ChildColumns[0].ColumnName);
            Assert.True(ds.Tables["Shape"].Columns.Contains("TypeDef"));
            Assert.IsType<UniqueConstraint>(ds.Tables["Author"].Constraints["UC_Email"]);
        }

        [Fact]
        public void J1_SelfAssociationWithoutLinkColumnsThrows()
        {
            Session s = new Session();
            s.RegisterAssembly(typeof(Person).Assembly);
            // This session registers the assembly holding Person directly, and BuildDataSet is
            // expected to reject a self-association there that has no link columns.
            OdxException e = Assert.Throws<OdxException>(() => s.BuildDataSet());
            Assert.Contains("self-associating", e.Message);
        }

        [Fact]
        public void J2_CreateAndGeneratedProperties()
        {
            Session s = Db.Open();
            Sample e = s.Create<Sample>();
            Assert.IsAssignableFrom<Sample>(e);
            Assert.NotNull(e.ID);
            // Unset properties read as their type's default, as Cast returns for DBNull: null, 0,
            // Guid.Empty and default DateTime.
            Assert.Null(e.Text);
            Assert.Equal(0, e.Number);
            Assert.Equal(Guid.Empty, e.Key);
            Assert.Equal(default(DateTime), e.Stamp);

            Guid key = Guid.NewGuid();
            DateTime stamp = new DateTime(2026, 12, 14, 10, 30, 5);
            e.Text = "text";
            e.Flag = true;
            e.Number = 42;
            // 1L << 40 is 1099511627776, beyond int range, so the long column must keep more than
            // 32 bits.
            e.Big = 1L << 40;
            e.Ratio = 0.25;
            e.Price = 12.34m;
            e.Stamp = stamp;
            e.Key = key;
            e.Tone = Tone.High;
            s.Save();

            Sample r = Reload(e);
            Assert.Equal(new object[] { "text", true, 42, 1L << 40, 0.25, 12.34m, stamp, key, Tone.High },
                new object[] { r.Text, r.Flag, r.Number, r.Big, r.Ratio, r.Price, r.Stamp, r.Key, r.Tone });

            Circle c = s.Create<Circle>();
            Square q = s.Create<Square>();
            // TypeDef is filled at Create, before any save, so the discriminator is already in the
            // session's Shape rows.
            Assert.Equal("circle", s.Schema.Tables["Shape"].Rows.Find(c.ID)["TypeDef"]);
            Assert.Equal("square", s.Schema.Tables["Shape"].Rows.Find(q.ID)["TypeDef"]);
        }

        [Fact]
        public void J3_ParentReferences()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            Book b = s.Create<Book>();
            Assert.Null(b.Author);
            b.Author = a;
            Assert.Same(a, b.Author);
            s.Save();

            // The author is not in the new session: it is fetched from the store.
            Book b2 = Reload(b);
            // Reading Author on the reloaded book fetches the author row from the store on demand.
            Assert.Equal("Ann", b2.Author.Name);
            b2.Author = null;
            Assert.Null(b2.Author);
        }

        [Fact]
        public void J4_ChildLists()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            Book b1 = s.Create<Book>();
            Book b2 = s.Create<Book>();
            b1.Title = "One";
            b2.Title = "Two";
            // Adding to the child list sets each book's Author reference, which is what the
            // assertion on b1.Author checks.
            a.Books.Add(b1, b2);
            Assert.Equal(2, a.Books.Count);
            Assert.Same(a, b1.Author);
            Assert.True(a.Books.Remove(b1));
            // A second Remove returns false because the book is no longer in the list.
            Assert.False(a.Books.Remove(b1));
            Assert.False(a.Books.Contains(b1));
            // Removing from a child list only clears the book's reference; the book itself stays
            // and is still saved.
            Assert.Null(b1.Author);
            s.Save();

            Author a2 = Reload(a);
            Assert.Equal(new[] { "Two" }, a2.Books.Select(x => x.Title).ToArray());
            // Clear on the reloaded list detaches every book it finds from the author.
            a2.Books.Clear();
            Assert.Empty(a2.Books);
        }

        [Fact]
        public void J5_AssociationLists()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            Tag t1 = s.Create<Tag>();
            Tag t2 = s.Create<Tag>();
            t1.Name = "one";
            a.Tags.Add(t1);
            // The repeated Add is a no-op because a link row for t1 already exists.
            a.Tags.Add(t1);
            // Adding from the Tag side writes to the same link table, so a.Tags sees t2 as well
            // and counts 2.
            t2.Authors.Add(a);
            Assert.Equal(2, a.Tags.Count);
            Assert.Contains(a, t1.Authors);
            Assert.True(a.Tags.Remove(t2));
            Assert.DoesNotContain(a, t2.Authors);
            // Removing from an association list deletes only the link row, never the tag.
            Assert.False(t2.IsDeleted);
            s.Save();

            Author a2 = Reload(a);
            Assert.Equal(new[] { "one" }, a2.Tags.Select(x => x.Name).ToArray());
            Assert.Equal(new[] { "Ann" }, Reload(t1).Authors.Select(x => x.Name).ToArray());
        }

        [Fact]
        public void J6_Queries()
        {
            Session s = Db.Open();
            NewAuthor(s, "Ann");
            NewAuthor(s, "Bob");
            NewAuthor(s, "O'Neil");
            s.Save();

            Session s2 = Db.Open();
            NewAuthor(s2, "Amy");
            // Amy exists only in s2, yet Select mixes her with stored rows: "A%" matches Amy and
            // Ann, sorted by Name.
            Assert.Equal(new[] { "Amy", "Ann" }, s2.Select<Author>("Name LIKE ?", "Name", 0, "A%").Select(x => x.Name).ToArray());
            Assert.Single(s2.Select<Author>(null, "Name", 1));
            // Four is the three stored authors plus unsaved Amy.
            Assert.Equal(4, s2.All<Author>().Count);
            // The apostrophe in the value must survive as data, not end the literal.
            Assert.Equal("O'Neil", s2.SelectOne<Author>("Name = ?", null, "O'Neil").Name);
            // A ? inside quotes is literal text, so only the second ? takes "Bob".
            Assert.Equal("Bob", s2.SelectOne<Author>("Name = '?' OR Name = ?", null, "Bob").Name);
        }

#pragma warning disable CS0618
        [Fact]
        public void J6_SelectNoClientMixReturnsStoredRowsOnly()
        {
            Session s = Db.Open();
            NewAuthor(s, "Ann");
            s.Save();
            NewAuthor(s, "Amy");
            // Unlike Select, this leaves out the unsaved Amy, and it throws once the session has
            // no data provider.
            Assert.Equal(new[] { "Ann" }, s.SelectNoClientMix<Author>(null, null, 0).Select(x => x.Name).ToArray());
            s.Data = null;
            Assert.Throws<OdxException>(() => s.SelectNoClientMix<Author>(null, null, 0));
        }
#pragma warning restore CS0618

        [Fact]
        public void J7_PolymorphicLoading()
        {
            Session s = Db.Open();
            Circle c = s.Create<Circle>();
            c.Name = "c";
            c.Radius = 1;
            Square q = s.Create<Square>();
            q.Name = "q";
            q.Side = 2;
            s.Save();

            // Sorting by Name puts "c" before "q", and each row comes back as its subclass with
            // its own column.
            Shape[] shapes = Db.Open().Select<Shape>(null, "Name", 0);
            Assert.Equal(1.0, Assert.IsAssignableFrom<Circle>(shapes[0]).Radius);
            Assert.Equal(2.0, Assert.IsAssignableFrom<Square>(shapes[1]).Side);

            // Pet has no TypeDef column, so Dog's key decides nothing and the row loads as a Pet.
            s.Create<Dog>().Name = "d";
            s.Save();
            Assert.Equal("d", Db.Open().SelectOne<Pet>().Name);
        }

        [Fact]
        public void J7_CustomFactoryDecidesTheType()
        {
            Session s = Db.Open();
            Truck t = s.Create<Truck>();
            t.Kind = "truck";
            t.Load = 7;
            s.Save();

            // The row is queried as a Vehicle but must come back as a Truck with its Load intact.
            Assert.Equal(7, Assert.IsAssignableFrom<Truck>(Db.Open().SelectOne<Vehicle>()).Load);
        }

        [Fact]
        public void J8_Save()
        {
            // Book comes before Author in the data set; the store's foreign key needs Author first.
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            Book b = s.Create<Book>();
            b.Author = a;
            s.Save();
            // A successful Save leaves the session with no pending changes.
            Assert.False(s.HasChanges());
            Assert.Equal("Ann", Reload(b).Author.Name);

            a.Name = "Anna";
            // A rename and a delete go out in one save.
            b.Delete();
            s.Save();
            Assert.Equal("Anna", Reload(a).Name);
            Assert.Empty(Db.Open().All<Book>());

            // Deleting an author deletes its book too, which the store's foreign key needs gone first.
            s.Create<Book>().Author = a;
            s.Save();
            a.Delete();
            s.Save();
            Assert.Empty(Db.Open().All<Author>());

            // Overwrite: deleting a row that another session already removed.
            Author c = NewAuthor(s, "Cid");
            s.Save();
            Author gone = Reload(c);
            gone.Delete();
            gone.Session.Save();
            c.Delete();
            // In Overwrite mode, deleting a row that is already gone does not fail the save.
            s.Save(SaveMode.Overwrite);
            Assert.Empty(Db.Open().All<Author>());
        }

        [Fact]
        public void J8_VersionedRows()
        {
            Session s = Db.Open();
            Tag t = s.Create<Tag>();
            t.Name = "one";
            s.Save();
            t.Name = "two";
            // Repeated saves on one entity must each succeed, so the session must treat its own
            // last write as the current stored state.
            s.Save();
            t.Name = "three";
            s.Save();

            Tag other = Reload(t);
            Assert.Equal("three", other.Name);
            other.Name = "other";
            other.Session.Save();
            t.Name = "mine";
            // The other session saved after t's last save, so t's copy is stale and its save is
            // refused.
            Assert.Throws<DBConcurrencyException>(() => s.Save());
            // The session that made the latest change can still delete the row.
            other.Delete();
            other.Session.Save();
            Assert.Empty(Db.Open().All<Tag>());
        }

        [Theory]
        [InlineData(SaveMode.ConcurrentFast, false)]
        [InlineData(SaveMode.Concurent, true)]
        public void J8_ConcurrentChangeThrowsAndCommitsNothing(SaveMode mode, bool deleted)
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            s.Save();
            Author other = Reload(a);
            if (deleted) { other.Delete(); } else { other.Name = "Other"; }
            other.Session.Save();

            a.Name = "Mine";
            s.Create<Tag>().Name = "new";
            // A refused save commits nothing, not even the unrelated new tag, and the session
            // keeps its changes.
            Assert.Throws<DBConcurrencyException>(() => s.Save(mode));
            Assert.True(s.HasChanges());
            Assert.Empty(Db.Open().All<Tag>());

            // Overwrite then writes Name as "Mine" even where the other session deleted the row,
            // and stores the tag.
            s.Save(SaveMode.Overwrite);
            Assert.Equal("Mine", Reload(a).Name);
            Assert.Single(Db.Open().All<Tag>());
        }

        [Fact]
        public void J8_UniqueKeyClash()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            s.Save();
            a.Name = "Anna";
            s.Save();

            Session s2 = Db.Open();
            Author dup = NewAuthor(s2, "Ann");
            // The new author has a different ID but the same email as the stored one, so the
            // unique constraint clashes.
            Assert.Throws<DBConcurrencyException>(() => s2.Save());
            // In Complete mode the clash is resolved in favour of s2, leaving dup as the only
            // stored author.
            s2.Save(SaveMode.Complete);
            Assert.Equal(new[] { dup.ID }, Db.Open().All<Author>().Select(x => x.ID).ToArray());
        }

        [Fact]
        public void J8_CompleteStatic()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            // CompleteStatic handles both the first insert and the later update.
            s.Save(SaveMode.CompleteStatic);
            Assert.Equal("Ann", Reload(a).Name);
            a.Name = "Anna";
            s.Save(SaveMode.CompleteStatic);
            Assert.Equal("Anna", Reload(a).Name);
        }

        [Fact]
        public void J9_StateAndUndo()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "A");
            Assert.True(a.IsNew);
            s.Save();
            Assert.False(a.IsNew || a.IsChanged);
            a.Name = "B";
            Assert.True(a.IsChanged);
            // RejectChanges goes back to the last saved value, so the session has no changes left.
            a.RejectChanges();
            Assert.Equal("A", a.Name);
            Assert.False(s.HasChanges());

            // Points are stacked: A, then B, then C are saved with the values current at each
            // call.
            s.SavePoint();
            a.Name = "B";
            s.SavePoint();
            a.Name = "C";
            s.SavePoint();
            a.Name = "D";
            // DeletePoint drops the newest point (C) without touching values, so D stays.
            s.DeletePoint();
            Assert.Equal("D", a.Name);
            // Each RestorePoint pops the newest remaining point: first back to B, then to A.
            s.RestorePoint();
            Assert.Equal("B", a.Name);
            s.RestorePoint();
            Assert.Equal("A", a.Name);
            Assert.False(s.HasChanges());

            a.Delete();
            Assert.True(a.IsDeleted);
        }

        [Fact]
        public void J10_Files()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            string file = Path.GetTempFileName();
            // The file holds the unsaved new author, so s2 loads it as a pending insert and its
            // Save stores it.
            s.SaveToFile(file);

            Session s2 = Db.Open();
            s2.LoadFromFile(file);
            File.Delete(file);
            Assert.True(s2.HasChanges());
            s2.Save();
            Assert.Equal("Ann", Reload(a).Name);
        }

        [Fact]
        public void J11_MergeAndCombine()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            s.Save();

            Session s2 = Db.Open();
            Author a2 = Reload(a);
            a2.Name = "Local";
            DataSet stored = ((DbDataProvider) s.Data).Select("Author", null, null, 0);
            // The local rename arrives in s2 through merging the other session.
            s2.Merge(a2.Session);
            Author mine = s2.SelectOne<Author>();
            s2.Merge(stored);
            // Merging the store's older row does not overwrite the merged local change.
            Assert.Equal("Local", mine.Name);
            // Merging typed rows returns the session's existing wrapper for that ID, the same
            // object as mine.
            Assert.Equal(new[] { mine }, s2.Merge<Author>(stored));

            Session s3 = Db.Open();
            // Merging an entity into a new session yields a separate wrapper there with the same
            // values.
            Author copy = (Author) s3.Merge(mine);
            Assert.NotSame(mine, copy);
            Assert.Equal("Local", copy.Name);

            Session s4 = Db.Open();
            // This author has a new ID but the same email as mine, so Combine matches it by the
            // unique key, as SmartDataSetMerger does when no row has the ID.
            NewAuthor(s4, "Ann").Name = "Same key";
            NewAuthor(s4, "Bob");
            s2.Combine(s4);
            Assert.Equal("Same key", mine.Name);
            // The key match updates mine and Bob is added, giving two rows.
            Assert.Equal(2, s2.Schema.Tables["Author"].Rows.Count);

            Author same = Reload(a);
            same.Name = "Same ID";
            // Here the match is by ID, updating mine again without adding a row.
            s2.Combine(same.Session);
            Assert.Equal("Same ID", mine.Name);
            Assert.Equal(2, s2.Schema.Tables["Author"].Rows.Count);
        }

        [Fact]
        public void J12_Clone()
        {
            Session s = Db.Open();
            Square q = s.Create<Square>();
            q.Name = "q";
            q.Side = 2;
            s.Save();
            // A clone gets a new ID and the same subclass, is new, and copies the values and the
            // TypeDef.
            Square c = (Square) q.Clone();
            Assert.NotEqual(q.ID, c.ID);
            Assert.Equal(q.GetType(), c.GetType());
            Assert.True(c.IsNew);
            Assert.Equal(new object[] { "q", 2.0, "square" },
                new object[] { c.Name, c.Side, s.Schema.Tables["Shape"].Rows.Find(c.ID)["TypeDef"] });
        }

        [Fact]
        public void J13_Refresh()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            s.Save();
            // The books list is read before the other session adds one, so Refresh must update
            // both the name and the list.
            Assert.Empty(a.Books);

            Author other = Reload(a);
            other.Name = "New";
            other.Books.Add(other.Session.Create<Book>());
            other.Session.Save();
            Assert.Equal("Ann", a.Name);
            s.Refresh();
            Assert.Equal("New", a.Name);
            Assert.Single(a.Books);
        }

        [Fact]
        public void J14_Notifications()
        {
            Session s = Db.Open();
            Author a = NewAuthor(s, "Ann");
            Author b = NewAuthor(s, "Bob");
            s.Save();
            // The setup's own events are cleared so only the changes below are recorded.
            a.Events.Clear();
            b.Events.Clear();
            a.Name = "Anna";
            a.Delete();
            Assert.Equal(new[] { "Changing Name", "Changed Name", "Deleting", "Deleted" }, a.Events);
            // Events are per entity: changing a leaves b untouched.
            Assert.Empty(b.Events);

            Author c = NewAuthor(s, "Cid");
            c.Events.Clear();
            // An unsaved author raises the same deletion events.
            c.Delete();
            Assert.Equal(new[] { "Deleting", "Deleted" }, c.Events);
        }

        [Fact]
        public void J15_RawSqlAndClearing()
        {
            Session s = Db.Open();
            NewAuthor(s, "Ann");
            NewAuthor(s, "Bob").Books.Add(s.Create<Book>());
            NewAuthor(s, "Cid");
            s.Save();
            DbDataProvider provider = (DbDataProvider) s.Data;
            // The ? takes "Ann" and the 1 limits the rows, so of Bob and Cid ordered by Name only
            // Bob remains.
            DataTable found = provider.SelectSql("SELECT * FROM Author WHERE Name <> ? ORDER BY Name", "Author", 1, "Ann").Tables["Author"];
            Assert.Equal(new object[] { "Bob" }, found.Rows.Cast<DataRow>().Select(r => r["Name"]).ToArray());

            // A data set that lists Author before Book: the store's foreign key needs Book emptied first.
            Session parentFirst = new Session();
            parentFirst.RegisterType(typeof(Author));
            parentFirst.RegisterType(typeof(Book));
            parentFirst.RegisterType(typeof(Tag));
            parentFirst.BuildDataSet();
            // ClearDatabase must empty both tables even though this data set lists Author before
            // Book.
            new DbDataProvider(parentFirst.Schema, NpgsqlFactory.Instance, Db.ConnectionString).ClearDatabase();
            Assert.Empty(Db.Open().All<Author>());
            Assert.Empty(Db.Open().All<Book>());
        }

        /// <summary>
        /// A minimal data service that only hands over an existing provider.
        /// </summary>
        private class Service : SqlDataService
        {
            private readonly DbDataProvider provider;

            public Service(DbDataProvider provider)
            {
                this.provider = provider;
            }

            protected override DbDataProvider Provider
            {
                get { return provider; }
            }
        }

        [Fact]
        public void J16_DataService()
        {
            Session s = Db.Open();
            // Both saving and selecting below go through the service instead of the provider
            // directly.
            s.Data = new Service((DbDataProvider) s.Data);
            Author a = NewAuthor(s, "Ann");
            s.Save();

            Session s2 = Db.Open();
            s2.Data = new Service((DbDataProvider) s2.Data);
            Assert.Equal("Ann", s2.SelectOne<Author>("Email = ?", null, "ann@mail").Name);
        }
    }
}
