/*
 * Feeds commands and connections of four real ADO.NET drivers straight to the hooks, inside a
 * transaction from Host.InTransaction, with data-profile function ids. Command entries must send
 * the command text and its parameters. Connection hooks set PH.ND_BE_NAME, a pipe-separated
 * backend name built from the connection string. Later command exits report that name as their
 * text.
 */
using System.Data;
using Microsoft.Data.SqlClient;
using MySqlConnector;
using Npgsql;
using Oracle.ManagedDataAccess.Client;
using Tests.Support;
using Xunit;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests;

public class SqlHookTests
{
    /// <summary>
    /// About 3,050 characters long, so the cut to the first 2048 characters in the sent text is
    /// visible.
    /// </summary>
    private static readonly string LongSql = "SELECT name FROM t WHERE id = @id AND name = @name -- " + new string('x', 3000);

    private static IDbCommand Prepared(IDbCommand command, string prefix)
    {
        command.CommandText = LongSql;
        // Oracle parameters are named without the @ prefix, and the reported args use the names
        // exactly as set.
        foreach ((string name, object value) in new[] { ("id", (object)7), ("name", "Ann") })
        {
            IDbDataParameter p = command.CreateParameter();
            p.ParameterName = prefix + name;
            p.Value = value;
            command.Parameters.Add(p);
        }
        return command;
    }

    [Fact]
    public void CommandEntries_AllFourDrivers_ReportTextCutAt2048AndParameters()
    {
        Bridge bridge = Bridge.Capture("data");
        var cases = new (int id, IDbCommand command, string args)[]
        {
            (2011, Prepared(new SqlCommand(), "@"), "@id=7,@name=Ann"),
            (2013, Prepared(new MySqlCommand(), "@"), "@id=7,@name=Ann"),
            (2015, Prepared(new NpgsqlCommand(), "@"), "@id=7,@name=Ann"),
            (2017, Prepared(new OracleCommand(), ""), "id=7,name=Ann"),
        };
        string fp = Host.InTransaction(() =>
        {
            foreach (var c in cases)
                Host.Enter(c.id, c.command);
        });

        foreach (var c in cases)
        {
            // Exactly one record per command id, sent at entry as event 0 on the transaction
            // InTransaction returned.
            Support.Record sent = Assert.Single(bridge.Records("SendToNDC_BridgeCore"), r => r["functionId"] == c.id.ToString());
            Assert.Equal((fp, "0", LongSql.Substring(0, 2048), c.args), (sent["fp"], sent["eventType"], sent["text"], sent["args"]));
        }
    }

    [Fact]
    public void ConnectionOpen_SetsBackendName_CommandExitsReportIt()
    {
        Bridge bridge = Bridge.Capture("data");
        List<string> names = new List<string>();
        SqlCommand select = new SqlCommand("SELECT 1");
        Host.InTransaction(() =>
        {
            // "tcp:sql1,1433" yields host sql1 and port 1433, which the following 2011 exit sends
            // as its text.
            Host.Exit(2010, new SqlConnection("Server=tcp:sql1,1433;Database=shop;User Id=u;Password=p"));
            Host.Exit(2011, select);
            // Connection entries update the name immediately, so it is read right after each one.
            Host.Enter(2012, new MySqlConnection("Server=my1;Port=3306;Database=shop;User ID=u;Password=p"));
            names.Add(PH.ND_BE_NAME);
            Host.Enter(2014, new NpgsqlConnection("Host=pg1;Port=5432;Database=shop;Username=u;Password=p"));
            names.Add(PH.ND_BE_NAME);
            // An "ora1:1521/FREEPDB1" data source gives host, port and service; the 2017 exit that
            // follows reports it.
            Host.Exit(2016, new OracleConnection("User Id=u;Password=p;Data Source=ora1:1521/FREEPDB1"));
            Host.Exit(2017, new OracleCommand("SELECT 1 FROM dual"));
            // A full descriptor also yields host, port and service name, here ora2, 1522 and
            // sales.
            Host.Exit(2016, new OracleConnection("User Id=u;Password=p;Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST=ora2)(PORT=1522))(CONNECT_DATA=(SERVICE_NAME=sales)))"));
            names.Add(PH.ND_BE_NAME);
            // A connection with no settings leaves the name as an empty string, replacing the
            // earlier value.
            Host.Enter(2012, new MySqlConnection());
            names.Add(PH.ND_BE_NAME);
        });

        Assert.Equal(new[] { ("1", "NA|sql1|1433|NA|shop|NA|NA|NA|NA|NA") }, Host.Sent(bridge, 2011));
        // The handle field is the command object's hash code, so start and end records of one
        // command can be matched.
        Assert.Equal(select.GetHashCode().ToString(), bridge.Records("SendToNDC_BridgeCore").Single(r => r["functionId"] == "2011")["handle"]);
        Assert.Equal(new[] { ("1", "NA|ora1|1521|NA|FREEPDB1|NA|NA|NA|NA|NA") }, Host.Sent(bridge, 2017));
        Assert.Equal(new[]
        {
            "NA|my1|3306|NA|shop|NA|NA|NA|NA|NA",
            "NA|pg1|5432|NA|shop|NA|NA|NA|NA|NA",
            "NA|ora2|1522|NA|sales|NA|NA|NA|NA|NA",
            "",
        }, names);
    }
}
