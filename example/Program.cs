/*
 * Declares a Team/Member/Skill model as abstract entities mapped by attributes, recreates matching
 * tables in PostgreSQL, and round-trips a team through three separate sessions. CreateTables has
 * to run first because it drops and recreates every table, so each run starts from empty tables.
 * Open builds a fresh session for each use, all sharing the one connection string. Main creates
 * and saves in the first session. It reads the team back and scales the scores in a second
 * session, whose saves land on the rows the first one wrote. A third session lists the members
 * again.
 */
using System;
using System.Collections.Generic;
using Npgsql;
using ODX.Core;

namespace ODX.Example
{
    [Table("Team")]
    public abstract class Team : Entity
    {
        public abstract string Name { get; set; }

        /// <summary>
        /// Members holds the Member entities whose TeamID column, created with a reference to Team
        /// in CreateTables, holds this team's ID.
        /// </summary>
        [Column("TeamID")]
        public abstract IEntityList<Member> Members { get; }
    }

    [Table("Member")]
    public abstract class Member : Entity
    {
        public abstract string Name { get; set; }
        public abstract int Score { get; set; }
        public abstract Team Team { get; set; }

        /// <summary>
        /// The MemberSkill table created below has its own ID plus MemberID and SkillID columns,
        /// one row per member-skill pair.
        /// </summary>
        [LinkTable("MemberSkill")]
        public abstract IEntityList<Skill> Skills { get; }
    }

    [Table("Skill")]
    public abstract class Skill : Entity
    {
        public abstract string Name { get; set; }
    }

    /// <summary>
    /// Creates a team of members from the command line (or a few names of its own), saves it to
    /// PostgreSQL, then reads it back in a second session, changes the scores and saves again.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// The ODX_CONNECTION environment variable, when set, replaces the local default for both
        /// table creation and every session.
        /// </summary>
        private static readonly string connStr = Environment.GetEnvironmentVariable("ODX_CONNECTION")
            ?? "Host=localhost;Username=postgres;Password=postgres;Database=odx";

        public static void Main(string[] args)
        {
            CreateTables();
            // Command-line arguments replace the three default names; with none given, the
            // defaults are used.
            string[] names = args.Length > 0 ? args : new string[] { "Ann", "Bob", "Cid" };

            Session session = Open();
            Team team = session.Create<Team>();
            team.Name = "Blue";
            Skill chess = session.Create<Skill>();
            chess.Name = "chess";
            for (int i = 0; i < names.Length; i++)
            {
                Member member = session.Create<Member>();
                member.Name = names[i];
                // Scores are 1-based positions, so the defaults give Ann 1, Bob 2 and Cid 3.
                member.Score = i + 1;
                team.Members.Add(member);
                // Every member gets the same chess entity, so the save writes one Skill row and
                // one MemberSkill row per member.
                member.Skills.Add(chess);
            }
            session.Save();
            Console.WriteLine("Saved team {0} with {1} members", team.Name, team.Members.Count);

            // A second session starts empty: everything below is read from the database.
            Session second = Open();
            // The single ? marker takes "Blue"; the team is found in the database because the
            // second session starts with no rows.
            Team found = second.SelectOne<Team>("Name = ?", null, "Blue");
            Console.WriteLine("Read team {0} back from PostgreSQL", found.Name);
            foreach (Member member in found.Members)
            {
                List<string> skills = new List<string>();
                foreach (Skill skill in member.Skills)
                {
                    skills.Add(skill.Name);
                }
                Console.WriteLine("  {0}: score {1}, skills: {2}", member.Name, member.Score, string.Join(", ", skills));
                // The change is only in the second session until its Save; with the defaults, the
                // scores become 10, 20 and 30.
                member.Score *= 10;
            }
            second.Save();
            Console.WriteLine("Saved the scores times ten");

            // A third session sorts by Name; every member passes Score >= 10 because each saved
            // score is at least 1 × 10.
            foreach (Member member in Open().Select<Member>("Score >= ?", "Name", 0, 10))
            {
                // member.Team is resolved from the member's TeamID in this third session, which
                // has read only Member rows itself.
                Console.WriteLine("  {0} of team {1} now has score {2}", member.Name, member.Team.Name, member.Score);
            }
        }

        private static Session Open()
        {
            // Schema is built from the registered entity types before the provider is created,
            // because DbDataProvider is given session.Schema.
            Session session = new Session();
            session.RegisterAssembly(typeof(Program).Assembly);
            session.BuildDataSet();
            session.Data = new DbDataProvider(session.Schema, NpgsqlFactory.Instance, connStr);
            return session;
        }

        private static void CreateTables()
        {
            // Text primary keys hold the string IDs the sessions generate for new entities.
            using (NpgsqlConnection conn = new NpgsqlConnection(connStr))
            {
                conn.Open();
                using (NpgsqlCommand command = new NpgsqlCommand(
                    "DROP TABLE IF EXISTS MemberSkill, Member, Skill, Team;" +
                    "CREATE TABLE Team (ID text PRIMARY KEY, Name text);" +
                    "CREATE TABLE Member (ID text PRIMARY KEY, Name text, Score integer, TeamID text REFERENCES Team(ID));" +
                    "CREATE TABLE Skill (ID text PRIMARY KEY, Name text);" +
                    "CREATE TABLE MemberSkill (ID text PRIMARY KEY, MemberID text, SkillID text);", conn))
                {
                    command.ExecuteNonQuery();
                }
            }
        }
    }
}
