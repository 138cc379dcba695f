using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Data.Sqlite;
using Soneta.Business;
using Soneta.Business.App;

namespace dorbenor.anonimizacja.Tests
{
    /// <summary>
    /// A fresh copy of example/sample.sql per test, logged in as the example does it.
    /// </summary>
    internal class Database
    {
        private static readonly string Sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "sample.sql"));
        private readonly string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db");

        public Context LogIn(int operatorId) => new Context(Login.LogIn(file, operatorId, Sample).CreateSession(false, false));

        /// <summary>
        /// The first column of each row, read from the file itself: only what was committed.
        /// </summary>
        public List<string> Read(string sql)
        {
            var values = new List<string>();
            using var connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            var command = connection.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            while (reader.Read())
                values.Add(reader.GetString(0));
            return values;
        }
    }
}
