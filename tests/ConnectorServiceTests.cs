/*
 * These tests check ConnectorService.TupleAnonimizujWork on the sample database. Each one reads
 * the file directly afterwards, checking both the line-per-field FieldsCode text of a tuple and
 * its RuntimeIndexedFields rows.
 */
using System.Collections.Generic;
using Soneta.Business.Runtime;
using Soneta.Core.DbTuples;
using Xunit;

namespace dorbenor.anonimizacja.Tests
{
    public class ConnectorServiceTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so every test logs into its own
        /// temporary database file.
        /// </summary>
        private readonly Database db = new Database();

        private static RuntimeFieldDefinition Field(int id, string name, int lp, RuntimeFieldType type) =>
            new RuntimeFieldDefinition { ID = id, Name = name, Lp = lp, FieldType = type };

        [Fact]
        public void TupleAnonimizujWorkReplacesListedFieldsWithinTheLines()
        {
            // The service writes through the logged-in connection, while db.Read opens a separate
            // SQLite connection. The asserts therefore see the writes only once they are
            // committed.
            var service = new ConnectorService(db.LogIn(1).Session);
            var fields = new List<RuntimeFieldDefinition>
            {
                Field(1, "Imie", 0, RuntimeFieldType.Text),
                Field(3, "Kraj", 2, RuntimeFieldType.List),
                Field(4, "PESEL", 3, RuntimeFieldType.Number),
                Field(5, "Stanowisko", 4, RuntimeFieldType.Text),
                Field(7, "Telefon", 5, RuntimeFieldType.Text)
            };

            // The fields are matched to lines of FieldsCode by Lp. Lp 0 and 2 are replaced, while
            // Lp 5 has no line in the five-line text, so nothing is written for it.
            service.TupleAnonimizujWork(1, fields, new DbTupleDefinition { ID = 1, Symbol = "APP9" });

            // Nazwisko is not given and Stanowisko is not listed for APP9; Telefon lies past the last line.
            Assert.Equal(new[] { "zanonimizowano\r\nKowalski\r\nzanonimizowano\r\n85010112345\r\nKierownik" },
                db.Read("select FieldsCode from Tuples where ID = 1"));
            Assert.Equal(new[] { "zanonimizowano", "zanonimizowano", "Kierownik" },
                db.Read("select Data from RuntimeIndexedFields where Parent = 1 order by FieldDef"));
        }

        [Fact]
        public void TupleAnonimizujWorkLeavesASymbolWithNoListAsItWas()
        {
            var service = new ConnectorService(db.LogIn(1).Session);

            // Both storages are asserted, so a change to either the code text or the indexed Data
            // alone fails the test.
            service.TupleAnonimizujWork(3, new List<RuntimeFieldDefinition> { Field(6, "Imie", 0, RuntimeFieldType.Text) },
                new DbTupleDefinition { ID = 2, Symbol = "SLOWNIK" });

            Assert.Equal(new[] { "Imie\r\nZostaje" }, db.Read("select FieldsCode from Tuples where ID = 3"));
            Assert.Equal(new[] { "Imie" }, db.Read("select Data from RuntimeIndexedFields where Parent = 3"));
        }
    }
}
