/*
 * Runs each SQL callout wrapper on a real in-memory SQLite database, inside a transaction opened
 * by Host.InTransaction. Each test checks that the wrapper returns what the underlying command
 * returns. It also checks the start (0) and end (1) records sent for its function id. Command
 * doubles shaped like rewritten driver commands let the SqlClient, Npgsql and Oracle wrappers find
 * their original member by reflection. xUnit builds a new SqlCalloutTests for every test, so each
 * test gets a fresh two-row table, a fresh capture file and the backend name set in the
 * constructor.
 */
using System.Data;
using System.Data.Common;
using Callouts;
using Microsoft.Data.Sqlite;
using Tests.Support;
using Xunit;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests;

/// <summary>
/// Stands for a driver command after the profiler's rewrite: the original members the wrappers
/// invoke by reflection are non-public here, and they do their work on Sqlite.
/// </summary>
public class SqlCommandDouble
{
    /// <summary>
    /// Every original member forwards to this command, so results and errors are SQLite's own.
    /// </summary>
    protected readonly SqliteCommand Inner;
    /// <summary>
    /// -1 is no defined CommandBehavior, so a test can tell that the behaviour-taking original ran
    /// and received the value the wrapper was given.
    /// </summary>
    public CommandBehavior Seen = (CommandBehavior)(-1);
    public SqlCommandDouble(SqliteCommand inner) => Inner = inner;
    public string CommandText => Inner.CommandText;
    /// <summary>
    /// Only behavior is used; the other parameters exist so the signature matches what the wrapper
    /// looks up.
    /// </summary>
    private SqliteDataReader RunExecuteReader(CommandBehavior behavior, int runBehavior, bool returnStream, string method)
    {
        Seen = behavior;
        return Inner.ExecuteReader(behavior);
    }
    private object ExecuteScalar() => Inner.ExecuteScalar();
    private SqliteDataReader ExecuteReader() => Inner.ExecuteReader();
    private int ExecuteNonQuery() => Inner.ExecuteNonQuery();
}

/// <summary>The behaviour overload lives alone here: the parameterless wrapper's lookup takes no types.</summary>
public class SqlBehaviorCommandDouble : SqlCommandDouble
{
    public SqlBehaviorCommandDouble(SqliteCommand inner) : base(inner) { }
    /// <summary>
    /// Private and declared only on the derived type, so the wrapper must search the runtime type's
    /// non-public members to reach it.
    /// </summary>
    private SqliteDataReader ExecuteReader(CommandBehavior behavior)
    {
        Seen = behavior;
        return Inner.ExecuteReader(behavior);
    }
}

/// <summary>NpgsqlCommand after rewrite: a public parameterless ExecuteReader declared on the type itself.</summary>
public class NpgsqlCommandDouble(SqliteCommand inner)
{
    public string CommandText => inner.CommandText;
    /// <summary>
    /// Public and declared on the type itself, unlike the private originals on the other doubles.
    /// </summary>
    public SqliteDataReader ExecuteReader() => inner.ExecuteReader();
}

/// <summary>OracleCommand after rewrite: the original ExecuteReader is non-public.</summary>
public class OracleCommandDouble(SqliteCommand inner)
{
    public string CommandText => inner.CommandText;
    private SqliteDataReader ExecuteReader() => inner.ExecuteReader();
}

public sealed class SqlCalloutTests : IDisposable
{
    /// <summary>
    /// An in-memory SQLite database lives only while this connection is open, so Dispose drops the
    /// table after each test.
    /// </summary>
    private readonly SqliteConnection connection = new SqliteConnection("Data Source=:memory:");
    private readonly Support.Bridge bridge;

    public SqlCalloutTests()
    {
        connection.Open();
        Command("CREATE TABLE t (id INTEGER, name TEXT); INSERT INTO t VALUES (1, 'Ann'), (2, 'Bob')").ExecuteNonQuery();
        // Capture comes after setup, so the setup statement leaves no records; the backend name
        // set next is the text every end record is expected to carry.
        bridge = Support.Bridge.Capture("data");
        PH.ND_BE_NAME = "NA|db1|5432|NA|shop|NA|NA|NA|NA|NA";
    }

    public void Dispose() => connection.Dispose();

    private SqliteCommand Command(string sql) => new SqliteCommand(sql, connection);

    /// <summary>
    /// Reads the first column of every row and disposes the reader. For the two setup rows this
    /// gives "Ann,Bob".
    /// </summary>
    private static string Names(object reader)
    {
        List<string> names = new List<string>();
        using (DbDataReader r = (DbDataReader)reader)
            while (r.Read())
                names.Add(r.GetString(0));
        return string.Join(",", names);
    }

    /// <summary>Each id was reported once at start (with text, or "" when the wrapper sends none) and once at end with the backend.</summary>
    private void AssertStartAndEnd(params (int id, string startText)[] calls)
    {
        // Host.Sent keeps record order, so the exact comparison demands exactly one start followed
        // by one end per id.
        foreach (var (id, startText) in calls)
            Assert.Equal(new[] { ("0", startText), ("1", PH.ND_BE_NAME) }, Host.Sent(bridge, id));
    }

    [Fact]
    public void DbCommandCallout_OnSqlite_ReturnsReaderRowsAndScalar_ReportsStartAndEnd()
    {
        const string update = "UPDATE t SET name = upper(name)", count = "SELECT count(*) FROM t", names = "SELECT name FROM t ORDER BY id";
        object affected = null, scalar = null, rows = null;
        // The update runs before the select inside the same transaction, which is why the names
        // come back upper-cased as "ANN,BOB".
        Host.InTransaction(() =>
        {
            affected = DbCommandCallout.ExecuteNonQuery(Command(update), 0, 0, 2021);
            scalar = DbCommandCallout.ExecuteScalar(Command(count), 0, 0, 2022);
            rows = Names(DbCommandCallout.ExecuteDbDataReader(Command(names), (int)CommandBehavior.Default, 0, 0, 2020));
        });

        // SQLite returns count(*) as a long, so the scalar is 2L while the affected-row count is
        // the int 2.
        Assert.Equal((2, 2L, "ANN,BOB"), (affected, scalar, rows));
        AssertStartAndEnd((2021, update), (2022, count));
        // Function 2020 sends empty text at both start and end, unlike the other two, whose end
        // carries the backend name.
        Assert.Equal(new[] { ("0", ""), ("1", "") }, Host.Sent(bridge, 2020));
    }

    [Fact]
    public void IDbCommandCallout_OnSqlite_ReturnsReaderRowsAndCount_ReportsStartAndEnd()
    {
        const string insert = "INSERT INTO t VALUES (3, 'Cy')", names = "SELECT name FROM t ORDER BY id";
        object affected = null, rows = null;
        Host.InTransaction(() =>
        {
            affected = IDbCommandCallout.ExecuteNonQuery(Command(insert), 0, 0, 2024);
            rows = Names(IDbCommandCallout.ExecuteReader(Command(names), 0, 0, 2023));
        });

        // The insert runs first, so the reader sees three rows and reports one affected row.
        Assert.Equal((1, "Ann,Bob,Cy"), (affected, rows));
        AssertStartAndEnd((2024, insert), (2023, names));
    }

    [Fact]
    public void SqlCommandCallout_AllFiveInvokeTheOriginal_ReturnItsResult()
    {
        const string names = "SELECT name FROM t ORDER BY id", count = "SELECT count(*) FROM t", delete = "DELETE FROM t WHERE id = 2";
        SqlCommandDouble run = new SqlCommandDouble(Command(names));
        SqlBehaviorCommandDouble withBehavior = new SqlBehaviorCommandDouble(Command(names));
        List<object> results = new List<object>();
        Host.InTransaction(() =>
        {
            // The CommandBehavior goes through the wrapper as an int; run.Seen below shows it
            // reaches the original unchanged.
            results.Add(Names(SqlCommandCallout.RunExecuteReader(run, (int)CommandBehavior.SingleResult, 1, false, "ExecuteReader", 0, 0, 2025)));
            results.Add(SqlCommandCallout.ExecuteScalar(new SqlCommandDouble(Command(count)), 0, 0, 2026));
            results.Add(Names(SqlCommandCallout.ExecuteReader(new SqlCommandDouble(Command(names)), 0, 0, 2027)));
            results.Add(Names(SqlCommandCallout.ExecuteReaderWithBehavior(withBehavior, (int)CommandBehavior.SequentialAccess, 0, 0, 2028)));
            // The delete runs last, so every earlier read still sees both rows.
            results.Add(SqlCommandCallout.ExecuteNonQuery(new SqlCommandDouble(Command(delete)), 0, 0, 2029));
        });

        const string both = "Ann,Bob";
        Assert.Equal(new object[] { both, 2L, both, both, 1 }, results);
        Assert.Equal((CommandBehavior.SingleResult, CommandBehavior.SequentialAccess), (run.Seen, withBehavior.Seen));
        AssertStartAndEnd((2025, names), (2026, count), (2027, names), (2028, names), (2029, delete));
    }

    [Fact]
    public void NpgsqlAndOracleCallouts_InvokeTheOriginalExecuteReader_ReturnItsReader()
    {
        const string names = "SELECT name FROM t ORDER BY id";
        object npgsql = null, oracle = null;
        Host.InTransaction(() =>
        {
            npgsql = Names(NpgsqlCallout.ExecuteReader(new NpgsqlCommandDouble(Command(names)), 0, 0, 2030));
            oracle = Names(OracleCommandCallout.ExecuteReader(new OracleCommandDouble(Command(names)), 0, 0, 2031));
        });

        const string both = "Ann,Bob";
        Assert.Equal((both, both), (npgsql, oracle));
        // The Npgsql wrapper starts with empty text, while the Oracle wrapper sends the command
        // text.
        AssertStartAndEnd((2030, ""), (2031, names));
    }

    [Fact]
    public void SqlCallouts_FailingCommand_ThrowTheDriversOwnError_AfterReportingStartAndEnd()
    {
        const string bad = "SELECT name FROM missing";
        var calls = new (int id, Func<object> run)[]
        {
            (2020, () => DbCommandCallout.ExecuteDbDataReader(Command(bad), (int)CommandBehavior.Default, 0, 0, 2020)),
            (2021, () => DbCommandCallout.ExecuteNonQuery(Command(bad), 0, 0, 2021)),
            (2022, () => DbCommandCallout.ExecuteScalar(Command(bad), 0, 0, 2022)),
            (2023, () => IDbCommandCallout.ExecuteReader(Command(bad), 0, 0, 2023)),
            (2024, () => IDbCommandCallout.ExecuteNonQuery(Command(bad), 0, 0, 2024)),
            (2025, () => SqlCommandCallout.RunExecuteReader(new SqlCommandDouble(Command(bad)), 0, 1, false, "ExecuteReader", 0, 0, 2025)),
            (2026, () => SqlCommandCallout.ExecuteScalar(new SqlCommandDouble(Command(bad)), 0, 0, 2026)),
            (2027, () => SqlCommandCallout.ExecuteReader(new SqlCommandDouble(Command(bad)), 0, 0, 2027)),
            (2028, () => SqlCommandCallout.ExecuteReaderWithBehavior(new SqlBehaviorCommandDouble(Command(bad)), 0, 0, 0, 2028)),
            (2029, () => SqlCommandCallout.ExecuteNonQuery(new SqlCommandDouble(Command(bad)), 0, 0, 2029)),
            (2030, () => NpgsqlCallout.ExecuteReader(new NpgsqlCommandDouble(Command(bad)), 0, 0, 2030)),
            (2031, () => OracleCommandCallout.ExecuteReader(new OracleCommandDouble(Command(bad)), 0, 0, 2031)),
        };
        Host.InTransaction(() =>
        {
            // Assert.Throws needs the exact type, so a wrapper that let reflection wrap the SQLite
            // error in another exception would fail here.
            foreach (var c in calls)
                Assert.Throws<SqliteException>(c.run);
        });

        // Even though every call threw, each id still has a start and an end record, so the end is
        // reported on failure too.
        foreach (var c in calls)
            Assert.Equal(new[] { "0", "1" }, Host.Sent(bridge, c.id).Select(s => s.Item1));
    }

    [Fact]
    public void SqlCallouts_FunctionNotInProfile_RunTheCommand_ReportNothing()
    {
        // This id is absent from the data profile, so the wrappers must still run the command but
        // send nothing.
        const int unlisted = 2990;
        const string count = "SELECT count(*) FROM t", names = "SELECT name FROM t ORDER BY id";
        List<object> results = new List<object>();
        Host.InTransaction(() =>
        {
            results.Add(DbCommandCallout.ExecuteNonQuery(Command("UPDATE t SET id = id"), 0, 0, unlisted));
            results.Add(DbCommandCallout.ExecuteScalar(Command(count), 0, 0, unlisted));
            results.Add(Names(IDbCommandCallout.ExecuteReader(Command(names), 0, 0, unlisted)));
            results.Add(IDbCommandCallout.ExecuteNonQuery(Command("UPDATE t SET id = id"), 0, 0, unlisted));
            results.Add(Names(SqlCommandCallout.RunExecuteReader(new SqlCommandDouble(Command(names)), 0, 1, false, "ExecuteReader", 0, 0, unlisted)));
            results.Add(SqlCommandCallout.ExecuteScalar(new SqlCommandDouble(Command(count)), 0, 0, unlisted));
            results.Add(Names(SqlCommandCallout.ExecuteReader(new SqlCommandDouble(Command(names)), 0, 0, unlisted)));
            results.Add(Names(SqlCommandCallout.ExecuteReaderWithBehavior(new SqlBehaviorCommandDouble(Command(names)), 0, 0, 0, unlisted)));
            results.Add(SqlCommandCallout.ExecuteNonQuery(new SqlCommandDouble(Command("UPDATE t SET id = id")), 0, 0, unlisted));
            results.Add(Names(OracleCommandCallout.ExecuteReader(new OracleCommandDouble(Command(names)), 0, 0, unlisted)));
        });

        const string both = "Ann,Bob";
        // "UPDATE t SET id = id" touches both rows, so it affects 2 even though nothing changes.
        Assert.Equal(new object[] { 2, 2L, both, 2, both, 2L, both, both, 2, both }, results);
        Assert.Empty(Host.Sent(bridge, unlisted));
    }
}
