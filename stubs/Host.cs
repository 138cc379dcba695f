// Stand-in for the ERP host's API (the Soneta.* namespaces): only the types and members that src/
// calls, written from those callers, plus the host's own part that the example and the tests play
// (log-in, opening a view, the progress bar). Everything the host keeps is read from the tables of
// schema.sql through the one Connection of the logged-in Database.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Soneta.Business;
using Soneta.Business.App;
using Soneta.Business.Db;
using Soneta.Business.Db.TableContext;
using Soneta.Business.Runtime;
using Soneta.Core;
using Soneta.Core.DbTuples;
using Soneta.Core.Obfuscation.Params;

namespace Soneta.Business
{
    public class ContextAttribute : Attribute
    {
    }

    public class NewRowAttribute : Attribute
    {
        public NewRowAttribute(Type rowType)
        {
        }
    }

    public enum ActionTarget { ToolbarWithText }
    public enum ActionMode { Progress, ReadOnlySession }
    public enum ActionIcon { Pipe }

    public class ActionAttribute : Attribute
    {
        public ActionAttribute(string caption)
        {
        }

        public ActionTarget Target { get; set; }
        public ActionMode Mode { get; set; }
        public ActionIcon Icon { get; set; }
        public int Priority { get; set; }
    }

    public class BusException(string message) : Exception(message)
    {
    }

    /// <summary>
    /// What the host hands to the plug-in: the session, its login, and a bag of objects keyed by type.
    /// </summary>
    public class Context(Session session)
    {
        private readonly Dictionary<Type, object> items = new Dictionary<Type, object>();

        public Session Session => session;
        public Login Login => session?.Login;
        public void Get<T>(out T value) => value = (T)items.GetValueOrDefault(typeof(T));
        public void Set(object value) => items[value.GetType()] = value;
        public void Remove(Type type) => items.Remove(type);
    }

    public class ContextBase(Context context)
    {
        public Session Session => context.Session;
    }

    public interface ICommittable
    {
        object OnCommitting(Context cx);
        object OnCommitted(Context cx);
    }

    public interface ITransaction : IDisposable
    {
        void Commit();
    }

    /// <summary>
    /// src edits no business rows through a session, so a session has nothing to save or refresh
    /// and its edit transaction writes nothing; the raw SQL goes through the Database's transaction.
    /// </summary>
    public class Session(Login login) : IDisposable
    {
        public Login Login => login;
        public ITransaction Logout(bool editMode) => new Transaction(null);
        public void Save() { }
        public void InvokeChanged() { }
        public void Dispose() { }
    }

    public class BusinessModule
    {
        private readonly Connection cn;

        private BusinessModule(Session session)
        {
            cn = session.Login.Database.PeekConnection(DatabaseType.DbConnection);
        }

        public static BusinessModule GetInstance(Context cx) => new BusinessModule(cx.Session);
        public static BusinessModule GetInstance(Session session) => new BusinessModule(session);

        public Indexer<int, string> SystemInfos => new(ident =>
            cn.Rows("select Value from SystemInfos where Ident = @0", ident).FirstOrDefault()?["Value"] as string);

        public RuntimeFieldDefTable RuntimeFieldDefs => new(cn);

        public class OperatorExRow
        {
            public bool AllowDataObfuscation { get; init; }
        }

        public class RuntimeFieldDefTable(Connection cn)
        {
            public Indexer<DbTupleDefinition, IEnumerable<RuntimeFieldDefinition>> WgDefinition => new(def =>
                cn.Rows("select ID, Name, Lp, FieldType from RuntimeFieldDefs where Definition = @0 order by ID", def.ID)
                    .Select(r => new RuntimeFieldDefinition
                    {
                        ID = Convert.ToInt32(r["ID"]),
                        Name = (string)r["Name"],
                        Lp = Convert.ToInt32(r["Lp"]),
                        FieldType = Enum.Parse<RuntimeFieldType>((string)r["FieldType"])
                    }));
        }
    }

    /// <summary>
    /// A key of a host table: gives what is stored under the value it is indexed with.
    /// </summary>
    public class Indexer<TKey, TValue>(Func<TKey, TValue> read)
    {
        public TValue this[TKey key] => read(key);
    }

    public class Key(IEnumerable<object> rows)
    {
        public View CreateView() => new View(rows);
    }

    /// <summary>
    /// The rows of a key that meet the condition.
    /// </summary>
    public class View(IEnumerable<object> rows) : IEnumerable
    {
        public bool AllowNew { get; set; }
        public bool AllowEdit { get; set; }
        public FieldCondition Condition { get; set; }
        public IEnumerator GetEnumerator() => rows.Where(r => Condition == null || Condition.Accepts(r)).GetEnumerator();
    }

    public class ViewInfo
    {
        public string ResourceName { get; set; }
        public NewRowAttribute[] NewRows { get; set; }
        public event EventHandler<ContextEventArgs> InitContext;
        public event EventHandler<CreateViewEventArgs> CreateView;

        // The host's part: it raises InitContext when it opens the view, then CreateView each time it
        // shows the view, and shows args.View.
        public View Open(Context cx)
        {
            InitContext?.Invoke(this, new ContextEventArgs(cx));
            return Show(cx);
        }

        public View Show(Context cx)
        {
            var args = new CreateViewEventArgs(cx);
            CreateView?.Invoke(this, args);
            return args.View;
        }
    }
}

namespace Soneta.Business.App
{
    public class Operator
    {
        public object Extension { get; init; }
    }

    public class Login
    {
        public Database Database { get; private init; }
        public Operator Operator { get; private init; }
        public Session CreateSession(bool readOnly, bool config) => new Session(this);

        /// <summary>
        /// The host's log-in: creates the tables of schema.sql where they are missing (and runs
        /// sampleSql on a file that did not exist), starts the SQL Server stand-in on the file and
        /// logs in the operator with the given ID.
        /// </summary>
        public static Login LogIn(string databaseFile, int operatorId, string sampleSql = null)
        {
            bool created = !File.Exists(databaseFile);
            using (var sqlite = new SqliteConnection("Data Source=" + databaseFile))
            {
                sqlite.Open();
                var command = sqlite.CreateCommand();
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql"))
                    + (created ? sampleSql : null);
                command.ExecuteNonQuery();
            }
            var database = new Database(Stubs.SqlServer.Start(databaseFile));
            var allowed = database.PeekConnection(DatabaseType.DbConnection)
                .Rows("select AllowDataObfuscation from Operators where ID = @0", operatorId).Single()[0];
            return new Login
            {
                Database = database,
                Operator = new Operator
                {
                    Extension = new BusinessModule.OperatorExRow { AllowDataObfuscation = Convert.ToBoolean(allowed) }
                }
            };
        }
    }

    public enum DatabaseType { DbConnection }
    public enum ExecuteMode { ExecuteDbReader, ExecuteNonQuery }

    /// <summary>
    /// One SqlConnection to the SQL Server stand-in, opened at log-in.
    /// </summary>
    public class Database
    {
        private readonly Connection connection;

        internal Database(string connectionString)
        {
            var sql = new SqlConnection(connectionString);
            sql.Open();
            connection = new Connection(sql);
        }

        public Connection PeekConnection(DatabaseType type) => connection;

        /// <summary>
        /// Begins a transaction on the connection: the raw SQL's writes stay only when it is committed.
        /// </summary>
        public IDatabaseTransaction Logout() => new Transaction(connection);
    }

    public class Connection
    {
        private readonly SqlConnection sql;

        internal Connection(SqlConnection sql)
        {
            this.sql = sql;
        }

        /// <summary>
        /// Values are bound as @0, @1, ...; a reader is returned as it is, else the row count.
        /// </summary>
        public object ExecuteCommand(ExecuteMode mode, string commandText, List<object> values = null)
        {
            var command = new SqlCommand(commandText, sql);
            for (int i = 0; i < values?.Count; i++)
                command.Parameters.AddWithValue("@" + i, values[i]);
            return mode == ExecuteMode.ExecuteDbReader ? command.ExecuteReader() : command.ExecuteNonQuery();
        }

        internal List<DataRow> Rows(string commandText, params object[] values)
        {
            var table = new DataTable();
            using (var reader = (SqlDataReader)ExecuteCommand(ExecuteMode.ExecuteDbReader, commandText, values.ToList()))
                table.Load(reader);
            return table.Rows.Cast<DataRow>().ToList();
        }
    }

    /// <summary>
    /// Without a connection it is a session's edit transaction, which has nothing to write.
    /// </summary>
    internal class Transaction : IDatabaseTransaction
    {
        private readonly Connection connection;
        private bool ended;

        public Transaction(Connection connection)
        {
            this.connection = connection;
            connection?.ExecuteCommand(ExecuteMode.ExecuteNonQuery, "BEGIN TRANSACTION");
        }

        public void Commit() => End("COMMIT");
        public void Dispose() => End("ROLLBACK");

        private void End(string commandText)
        {
            if (!ended)
                connection?.ExecuteCommand(ExecuteMode.ExecuteNonQuery, commandText);
            ended = true;
        }
    }
}

namespace Soneta.Business.Db
{
    public interface IDatabaseTransaction : ITransaction
    {
    }

    public class FieldCondition(Func<object, bool> accepts)
    {
        internal bool Accepts(object row) => accepts(row);

        public static FieldCondition operator &(FieldCondition a, FieldCondition b) =>
            a == null ? b : new FieldCondition(row => a.Accepts(row) && b.Accepts(row));

        public class Equal(string field, object value)
            : FieldCondition(row => Equals(row.GetType().GetProperty(field).GetValue(row), value))
        {
        }
    }
}

namespace Soneta.Business.Db.TableContext
{
    public class ContextEventArgs(Context context) : EventArgs
    {
        public Context Context => context;
    }

    public class CreateViewEventArgs(Context context) : ContextEventArgs(context)
    {
        public Session Session => Context.Session;
        public View View { get; set; }
    }
}

namespace Soneta.Business.UI
{
    public interface IWizardExtender
    {
        string GetNextCaption(string stepName, Context cx);
        object Next(string stepName, Context cx);
    }

    public class DataFormStyleAttribute : Attribute
    {
        public bool UseWizard { get; set; }
        public int DefaultWidth { get; set; }
        public int DefaultHeight { get; set; }
        public bool UseFinalWizard { get; set; }
    }

    /// <summary>
    /// The host's progress bar: it shows what an action writes to Trace under the category "Progress".
    /// </summary>
    public class ProgressBar(Action<object> show) : TraceListener
    {
        public override void Write(object value, string category)
        {
            if (category == "Progress")
                show(value);
        }

        public override void Write(string message) { }
        public override void WriteLine(string message) { }
    }
}

namespace Soneta.Business.Runtime
{
    public enum RuntimeFieldType { Text, List, Number }

    public class RuntimeFieldDefinition
    {
        public int ID { get; init; }
        public string Name { get; init; }
        public int Lp { get; init; }
        public RuntimeFieldType FieldType { get; init; }
    }
}

namespace Soneta.Core.DbTuples
{
    public class DbTupleDefinition
    {
        public int ID { get; init; }
        public string Symbol { get; init; }
    }

    public class DbTuple
    {
        public int ID { get; init; }
    }
}

namespace Soneta.Core.Obfuscation.Params
{
    public enum ObfuscateType { Wszystkie, Techniczna, Osobowa }

    /// <summary>
    /// All tables until one is chosen.
    /// </summary>
    public class ObfuscableTable
    {
        public string TableName { get; set; }
        public bool IsAll => TableName == null;
    }

    public class ServiceObfuscateParams
    {
        public ServiceObfuscateParams(Context context)
        {
        }

        public ObfuscateType Type { get; set; }
        public ObfuscableTable ObfuscableTable { get; } = new ObfuscableTable();
    }
}

namespace Soneta.Core
{
    public class Obfuscable
    {
        public Obfuscable(Context context)
        {
        }
    }

    public class ServiceObfuscateDef
    {
        public string Name { get; init; }
        public ObfuscateType ObfuscateType { get; init; }
        public string TableName { get; init; }
    }

    public class CoreModule
    {
        private readonly Connection cn;

        private CoreModule(Session session)
        {
            cn = session.Login.Database.PeekConnection(DatabaseType.DbConnection);
        }

        public static CoreModule GetInstance(Context cx) => new CoreModule(cx.Session);
        public static CoreModule GetInstance(Session session) => new CoreModule(session);

        public IEnumerable<DbTupleDefinition> TuplesDefs => cn.Rows("select ID, Symbol from TupleDefs order by ID")
            .Select(r => new DbTupleDefinition { ID = Convert.ToInt32(r["ID"]), Symbol = (string)r["Symbol"] });

        public DbTupleTable Tuples => new(cn);
        public ObfuscateDefTable ObfuscateDefs => new(cn);

        public class DbTupleTable(Connection cn)
        {
            public Indexer<DbTupleDefinition, IEnumerable<DbTuple>> WgDefinicja => new(def =>
                cn.Rows("select ID from Tuples where Definition = @0 order by ID", def.ID)
                    .Select(r => new DbTuple { ID = Convert.ToInt32(r["ID"]) }));
        }

        public class ObfuscateDefTable(Connection cn)
        {
            public Key ByName => new(cn.Rows("select Name, ObfuscateType, TableName from ObfuscateDefs order by Name")
                .Select(r => new ServiceObfuscateDef
                {
                    Name = (string)r["Name"],
                    ObfuscateType = Enum.Parse<ObfuscateType>((string)r["ObfuscateType"]),
                    TableName = (string)r["TableName"]
                }).ToList());
        }
    }

    /// <summary>
    /// The host's own preparation for analysis; of it, the stand-in keeps the reason in system info 801.
    /// </summary>
    public class SendToAnalyzeWizard
    {
        public SendToAnalyzeWizard(Context context)
        {
        }

        public string ReasonMessage { get; set; }

        public void OnCommitting(Context cx)
        {
            cx.Login.Database.PeekConnection(DatabaseType.DbConnection).ExecuteCommand(ExecuteMode.ExecuteNonQuery,
                "update SystemInfos set Value = @0 where Ident = 801", new List<object> { ReasonMessage });
        }
    }
}

namespace Soneta.Tools
{
    public static class CoreTools
    {
        // The stand-in has no translations.
        public static string Translate(string text) => text;
        public static bool IsNullOrEmpty(this string text) => string.IsNullOrEmpty(text);
    }
}

namespace Soneta.Types
{
    public class CaptionAttribute : Attribute
    {
        public CaptionAttribute(string caption)
        {
        }
    }
}

namespace Soneta.Langs
{
    public class TranslateIgnoreAttribute : Attribute
    {
    }
}
