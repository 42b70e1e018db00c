/*
 * Declares a test model of abstract entities mapped to PostgreSQL tables through attributes, plus
 * a helper that recreates those tables and opens sessions over them. Reset drops and recreates
 * every table empty. Open registers each type in Model, builds the session's data set, and only
 * then attaches a database provider built from the resulting Schema. The assembly attribute turns
 * off parallel test runs, so tests never run at the same moment against the tables that Reset
 * drops.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;
using ODX.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ODX.Core.Tests
{
    public enum Tone { Low, High }

    [Table("Book")]
    public abstract class Book : Entity
    {
        public abstract string Title { get; set; }
        public abstract Author Author { get; set; }
    }

    [Table("Author")]
    [UniqueConstraint("Email")]
    public abstract class Author : Entity
    {
        /// <summary>
        /// Each hook override below appends one entry, so a change to Name adds "Changing Name" and
        /// "Changed Name".
        /// </summary>
        public List<string> Events = new List<string>();

        public abstract string Name { get; set; }
        public abstract string Email { get; set; }
        /// <summary>
        /// Names the foreign key column on Book that this list follows, matching Book.AuthorID
        /// REFERENCES Author(ID) in Reset.
        /// </summary>
        [Column("AuthorID")]
        public abstract IEntityList<Book> Books { get; }
        /// <summary>
        /// Tag.Authors names the same link table, so both sides read and write the AuthorTag rows,
        /// which hold AuthorID and TagID.
        /// </summary>
        [LinkTable("AuthorTag")]
        public abstract IEntityList<Tag> Tags { get; }

        protected override void OnChanging(DataColumnChangeEventArgs e) { Events.Add("Changing " + e.Column.ColumnName); }
        protected override void OnChanged(DataColumnChangeEventArgs e) { Events.Add("Changed " + e.Column.ColumnName); }
        protected override void OnDeleting(DataRowChangeEventArgs e) { Events.Add("Deleting"); }
        protected override void OnDeleted(DataRowChangeEventArgs e) { Events.Add("Deleted"); }
    }

    /// <summary>Has a RowVersion column, so saves compare only the version.</summary>
    [Table("Tag")]
    public abstract class Tag : Entity
    {
        public abstract string Name { get; set; }
        public abstract string RowVersion { get; set; }
        [LinkTable("AuthorTag")]
        public abstract IEntityList<Author> Authors { get; }
    }

    [Table("Sample")]
    public abstract class Sample : Entity
    {
        public abstract string Text { get; set; }
        public abstract bool Flag { get; set; }
        public abstract int Number { get; set; }
        public abstract long Big { get; set; }
        public abstract double Ratio { get; set; }
        public abstract decimal Price { get; set; }
        public abstract DateTime Stamp { get; set; }
        public abstract Guid Key { get; set; }
        /// <summary>
        /// Stored in an integer column, so Low is 0 and High is 1.
        /// </summary>
        public abstract Tone Tone { get; set; }
    }

    /// <summary>
    /// The Shape table carries the TypeDef column, which holds the key that picks the subclass of
    /// each row.
    /// </summary>
    [HierarchyRoot]
    [Table("Shape")]
    public abstract class Shape : Entity
    {
        public abstract string Name { get; set; }
    }

    /// <summary>
    /// Has no table of its own, so Radius lives in the Shape table.
    /// </summary>
    [TypeDef("circle")]
    public abstract class Circle : Shape
    {
        public abstract double Radius { get; set; }
    }

    /// <summary>
    /// Its own table holds only ID and Side, while Name stays in Shape.
    /// </summary>
    [TypeDef("square")]
    [Table("Square")]
    public abstract class Square : Shape
    {
        public abstract double Side { get; set; }
    }

    /// <summary>A TypeDef key in a table without a TypeDef column decides nothing.</summary>
    [Table("Pet")]
    public abstract class Pet : Entity
    {
        public abstract string Name { get; set; }
    }

    [TypeDef("dog")]
    public abstract class Dog : Pet
    {
    }

    /// <summary>A caller's factory: a row of kind "truck" is a Truck.</summary>
    public class VehicleFactory : IEntityFactory
    {
        public Type DefineType(DataRow row)
        {
            // The match is exact and case-sensitive, so "Truck" gives null just like any other
            // kind.
            return row["Kind"].ToString() == "truck" ? typeof(Truck) : null;
        }
    }

    /// <summary>
    /// Passes a factory type instead of a key string, so the factory's DefineType picks the class
    /// of each row.
    /// </summary>
    [TypeDef(typeof(VehicleFactory))]
    [Table("Vehicle")]
    public abstract class Vehicle : Entity
    {
        public abstract string Kind { get; set; }
    }

    [Table("Truck")]
    public abstract class Truck : Vehicle
    {
        public abstract int Load { get; set; }
    }

    /// <summary>A self-association without explicit link columns: mapping it throws.</summary>
    [Table("Person")]
    public abstract class Person : Entity
    {
        [LinkTable("Friends")]
        public abstract IEntityList<Person> Friends { get; }
    }

    internal static class Db
    {
        /// <summary>
        /// The environment variable, when set, overrides the local default.
        /// </summary>
        internal static readonly string ConnectionString = Environment.GetEnvironmentVariable("ODX_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres;Database=odx";

        internal static readonly Type[] Model = { typeof(Book), typeof(Author), typeof(Tag), typeof(Sample), typeof(Shape), typeof(Circle), typeof(Square), typeof(Vehicle), typeof(Truck), typeof(Pet), typeof(Dog) };

        /// <summary>Drops and creates the model's tables, empty.</summary>
        internal static void Reset()
        {
            // Listing all tables in one DROP lets PostgreSQL drop Book and the Author it
            // references together, and IF EXISTS lets this run on an empty database.
            Execute(@"DROP TABLE IF EXISTS Book, Author, Tag, AuthorTag, Sample, Square, Shape, Vehicle, Truck, Pet;
                CREATE TABLE Author (ID text PRIMARY KEY, Name text, Email text UNIQUE);
                CREATE TABLE Book (ID text PRIMARY KEY, Title text, AuthorID text REFERENCES Author(ID));
                CREATE TABLE Tag (ID text PRIMARY KEY, Name text, RowVersion text);
                CREATE TABLE AuthorTag (ID text PRIMARY KEY, AuthorID text, TagID text);
                CREATE TABLE Sample (ID text PRIMARY KEY, Text text, Flag boolean, Number integer, Big bigint,
                    Ratio double precision, Price numeric, Stamp timestamp, Key text, Tone integer);
                CREATE TABLE Shape (ID text PRIMARY KEY, TypeDef text, Name text, Radius double precision);
                CREATE TABLE Square (ID text PRIMARY KEY, Side double precision);
                CREATE TABLE Vehicle (ID text PRIMARY KEY, Kind text);
                CREATE TABLE Truck (ID text PRIMARY KEY, Load integer);
                CREATE TABLE Pet (ID text PRIMARY KEY, Name text);");
        }

        internal static void Execute(string sql)
        {
            // Each call opens and disposes its own connection, so nothing stays open between
            // calls.
            using (NpgsqlConnection conn = new NpgsqlConnection(ConnectionString))
            {
                conn.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(sql, conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>Opens a session over the model as a caller does.</summary>
        internal static Session Open()
        {
            Session session = new Session();
            foreach (Type type in Model)
            {
                session.RegisterType(type);
            }
            // Must follow every RegisterType, since it builds the Schema that the next line reads.
            session.BuildDataSet();
            session.Data = new DbDataProvider(session.Schema, NpgsqlFactory.Instance, ConnectionString);
            return session;
        }
    }
}
