/*
 * Tests for the cache, MongoDB, RabbitMQ, logging and exception hooks, driven through Host and
 * checked against what the bridge captured. Each test captures the bridge first, runs its hook
 * calls inside Host.InTransaction, and only afterwards inspects Host.Sent or bridge.Records, so
 * all records belong to the transaction whose fp string InTransaction returns. The two doubles
 * stand in for library objects of which the hooks use one part: a channel's text, or an
 * operation's Execute. The expected labels and fields show what each numeric hook id is wired to
 * report.
 */
using System.Runtime.CompilerServices;
using Callouts;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Options;
using MongoDB.Bson;
using MongoDB.Driver;
using Tests.Support;
using Xunit;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests;

/// <summary>A RabbitMQ channel as the hooks see it: only its text form is read.</summary>
public sealed class ChannelDouble
{
    /// <summary>
    /// The hooks take the endpoint from this text: the RabbitMQ test expects the backend mq1:5672,
    /// the host and port inside the URI.
    /// </summary>
    public override string ToString() => "Model(1) on Connection(amqp://mq1:5672/orders)";
}

/// <summary>A MongoDB wire operation: the one public Execute the wrapper invokes.</summary>
public sealed class OperationDouble
{
    public string Execute(object connection, CancellationToken cancellationToken)
    {
        // A cancelled token throws here, which lets the callout test check that the exception
        // comes back out of the wrapper.
        cancellationToken.ThrowIfCancellationRequested();
        // The suffix shows whether the token that arrived could be cancelled; a token from a live
        // source gives "ran on conn-1, cancellable".
        return "ran on " + connection + (cancellationToken.CanBeCanceled ? ", cancellable" : "");
    }
}

public class CacheMongoMqLogTests
{
    [Fact]
    public void Redis_EntriesReportFixedLabels_ConnectSetsBackendThatCacheExitReports()
    {
        Bridge bridge = Bridge.Capture("data");
        IDistributedCache cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        string backend = null;
        Host.InTransaction(() =>
        {
            // Connecting with this configuration text sets the backend to its host part alone,
            // cache1, which is read back just after.
            Host.Enter(2047, "cache1:6379,ssl=false");
            Host.Exit(2047, "cache1:6379,ssl=false");
            backend = PH.ND_BE_NAME;
            // These ids are entered without a cache object, yet each must still send exactly one
            // type "0" event whose text is its fixed label.
            foreach (int id in new[] { 2040, 2041, 2042, 2043 })
                Host.Enter(id, null, "user:7", "Ann");
            foreach (int id in new[] { 2044, 2045, 2046 })
                Host.Enter(id, cache, "user:7");
            Host.Exit(2044, cache, "user:7");
            // Id 2048 must send the backend on both entry and exit, two ("1", "cache1") events,
            // unlike the label ids, which send type "0" on entry.
            cache.SetString("user:7", "Ann");
            Host.Enter(2048, cache, "user:7");
            Host.Exit(2048, cache, "user:7");
        });

        Assert.Equal("cache1", backend);
        // Assert.Single over type "0" events makes each id send one label; ids map in order to the
        // expected array, so for example 2044 must give GET and 2046 GET_ASYNC.
        string[] labels = new[] { 2040, 2041, 2042, 2043, 2044, 2045, 2046 }.Select(id => Assert.Single(Host.Sent(bridge, id), s => s.Item1 == "0").Item2).ToArray();
        Assert.Equal(new[] { "GET", "SET", "SET_ASYNC", "GET_ASYNC", "GET", "SET", "GET_ASYNC" }, labels);
        // Only 2044 among the label ids is exited, so only its backend event is checked.
        Assert.Contains(("1", "cache1"), Host.Sent(bridge, 2044));
        Assert.Equal(new[] { ("1", "cache1"), ("1", "cache1") }, Host.Sent(bridge, 2048));
    }

    [Fact]
    public void MongoDB_ConnectionStringSetsBackend_CollectionOperationsReportNamespaceAndOperation()
    {
        Bridge bridge = Bridge.Capture("data");
        // The client only serves to build a collection whose namespace, shop.orders, the hooks
        // report; MongoClient connects lazily, so nothing runs against this address.
        IMongoCollection<BsonDocument> orders = new MongoClient("mongodb://127.0.0.1:27017").GetDatabase("shop").GetCollection<BsonDocument>("orders");
        string backend = null;
        Host.InTransaction(() =>
        {
            // The backend comes from the connection string alone, as a pipe-separated text that
            // must start NA|mongo1|27017|NA|.
            Host.Enter(2050, "mongodb://mongo1:27017");
            backend = PH.ND_BE_NAME;
            foreach (int id in new[] { 2051, 2052, 2053, 2054 })
                Host.Enter(id, orders, new BsonDocument("n", 1));
            // 2051 is the one id exited: its entry carries namespace and operation, its exit
            // carries the backend.
            Host.Exit(2051, orders);
        });

        Assert.StartsWith("NA|mongo1|27017|NA|", backend);
        Assert.Equal(new[] { ("0", "shop.orders_INSERT"), ("1", backend) }, Host.Sent(bridge, 2051));
        // Ids 2052 to 2054 are entered only; each sends one event, the namespace joined to the
        // operation by an underscore.
        Assert.Equal(new[] { "shop.orders_REPLACE", "shop.orders_UPDATE", "shop.orders_DELETE" },
            new[] { 2052, 2053, 2054 }.Select(id => Assert.Single(Host.Sent(bridge, id)).Item2));
    }

    [Fact]
    public void MongoDBCallout_RunsOperationExecuteWithItsArguments_ReturnsItsResult()
    {
        Bridge bridge = Bridge.Capture("data");
        // The backend is set directly, since no connection-string hook runs in this test, and the
        // sent events must repeat it.
        PH.ND_BE_NAME = "NA|mongo1|27017|NA|shop|NA|NA|NA|NA|NA";
        object result = null;
        Host.InTransaction(() =>
        {
            // The returned string proves the callout handed Execute the connection and the token
            // unchanged and gave back its own result.
            result = MongoDBCallout.Execute(new OperationDouble(), "conn-1", new CancellationTokenSource().Token, 0, 0, 2055);
            // When Execute throws, the callout must still send its entry and exit events, so 2055
            // ends up with two pairs.
            Assert.Throws<OperationCanceledException>(() => MongoDBCallout.Execute(new OperationDouble(), "conn-1", new CancellationToken(true), 0, 0, 2055));
        });

        Assert.Equal("ran on conn-1, cancellable", result);
        Assert.Equal(new[] { ("0", ""), ("1", PH.ND_BE_NAME), ("0", ""), ("1", PH.ND_BE_NAME) }, Host.Sent(bridge, 2055));
    }

    [Fact]
    public void RabbitMQ_PublishAndConsume_ReportEndpointFromChannelText()
    {
        Bridge bridge = Bridge.Capture("data");
        ChannelDouble channel = new ChannelDouble();
        Host.InTransaction(() =>
        {
            Host.Enter(2060, channel, "orders", "new");
            Host.Exit(2060, channel, "orders", "new");
            Host.Enter(2061, channel, "orders-queue");
            Host.Exit(2061, channel, "orders-queue");
        });

        // Publish and consume each give one header lookup, with the host and port taken from the
        // channel text.
        Assert.Equal(new[] { "mq1:5672", "mq1:5672" }, bridge.Records("getCallOutInfoHeader").Select(r => r["backendName"]));
        foreach (int id in new[] { 2060, 2061 })
            Assert.Equal(new[] { ("0", ""), ("1", "mq1:5672") }, Host.Sent(bridge, id));
    }

    [Fact]
    public void LogApi_DumpsTheTextAtTheProfilesArgumentPosition()
    {
        Bridge bridge = Bridge.Capture("data");
        string fp = Host.InTransaction(() =>
        {
            Host.Enter(2070, "logger", "order 7 shipped", "third");         // profile: position 2
            Host.Enter(2071, "logger", "second", "third", "fourth", "audit: ok"); // profile: position 5
        });

        // Each dump pairs the transaction's fp with the argument at its profile's position, so
        // with these two entries only the first text and the last text are dumped.
        Assert.Equal(new[] { (fp, "order 7 shipped"), (fp, "audit: ok") },
            bridge.Records("dumpLogMessage_Bridge").Select(r => (r["fp"], r["message"])));
        // 2070 still sends one entry event with empty text; the log text itself goes only through
        // the dump.
        Assert.Equal(new[] { ("0", "") }, Host.Sent(bridge, 2070));
    }

    [Fact]
    public void LoggerLogfile_DumpsItsSecondArgument()
    {
        Bridge bridge = Bridge.Capture("data");
        // A single entry inside the transaction is enough for the dump.
        string fp = Host.InTransaction(() => Host.Enter(2072, "logger", "disk almost full"));

        var dump = Assert.Single(bridge.Records("dumpLogMessage_Bridge"));
        Assert.Equal((fp, "disk almost full"), (dump["fp"], dump["message"]));
    }

    /// <summary>
    /// CallerLineNumber fills line with the caller's source line, so the exception message carries
    /// the line it is thrown on.
    /// </summary>
    private static int Line([CallerLineNumber] int line = 0) => line;

    private static Exception Thrown()
    {
        // Throwing and catching gives the exception a stack trace whose top frame is Thrown, which
        // a new exception that was never thrown would lack.
        try { throw new InvalidOperationException("stock gone at line " + Line()); }
        catch (Exception e) { return e; }
    }

    [Fact]
    public void HandleException_SendsTypeMessageMethodAndLine_NotWhenStackTraceSettingOff()
    {
        Bridge bridge = Bridge.Capture("data");
        Exception thrown = Thrown();
        string fp = Host.InTransaction(() =>
        {
            Host.Enter(2080, "manager", thrown, "policy");
            // With NDBRIDGE_STACK_TRACE at 0 the second entry must send no details; the finally
            // puts it back to 1 for later tests.
            Bridge.Setting("NDBRIDGE_STACK_TRACE", "0");
            try { Host.Enter(2080, "manager", thrown, "policy"); }
            finally { Bridge.Setting("NDBRIDGE_STACK_TRACE", "1"); }
        });

        // Single proves that only the first entry, made with the setting on, sent details.
        var details = Assert.Single(bridge.Records("sendStackTraceDetails"));
        Assert.Equal((fp, "System.InvalidOperationException", thrown.Message, typeof(CacheMongoMqLogTests).FullName + ".Thrown"),
            (details["fp"], details["exceptionType"], details["message"], details["method"]));
        // The reported line must equal the number Line() returned inside Thrown, since the message
        // ends with that number.
        Assert.Equal("stock gone at line " + details["line"], thrown.Message);
    }
}
