// Plays the native profiler's part for one incoming request, the way rewritten IL calls the
// helper: entry hook on ProcessRequestAsync, an HTTP call and a SQL command through the
// callout wrappers, then DisposeContext and the exit hooks. The agent's stand-in (stubs/)
// writes one record per call to NDBRIDGE_OUT, or to standard error when that is unset.
using System.Data;
using System.Data.Common;
using System.Net;
using System.Runtime.InteropServices;
using Callouts;
using Hooks = ILRewriteProfilerHelper.ProfilerHelper;
using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;

const long ProcessRequestAsync = 1, DisposeContext = 2, HttpClientSendAsync = 3, SqliteExecuteReader = 4;

// A listener on 127.0.0.1 answers the outgoing call.
int port = 18080 + Environment.ProcessId % 1000;
using HttpListener listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{port}/");
listener.Start();
_ = Task.Run(async () =>
{
    HttpListenerContext call = await listener.GetContextAsync();
    byte[] body = "pong"u8.ToArray();
    await call.Response.OutputStream.WriteAsync(body);
    call.Response.Close();
});

DefaultHttpContext context = new DefaultHttpContext();
context.Request.Path = "/orders/42";
context.Request.Headers["CavNDFPInstance"] = "upstream-7";
HostingContext hosting = new HostingContext { HttpContext = context };

Hooks.MgdEnteredFunction64(0, ProcessRequestAsync, Now(), null, hosting, null, null, null);

HttpClient client = new HttpClient();
HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, $"http://127.0.0.1:{port}/ping");
// Waited for on this thread, which keeps working for the transaction; the wrapper's own end
// record comes from the thread that resumes after its await, which a profiler ties to the
// transaction through its thread-pool hooks (not played here).
var response = ((Task<HttpResponseMessage>)HttpClientCallout.SendAsync(client, request, 0, 0, (int)HttpClientSendAsync)).GetAwaiter().GetResult();
Console.WriteLine($"HTTP {(int)response.StatusCode}: {response.Content.ReadAsStringAsync().GetAwaiter().GetResult()}");

using (SqliteConnection connection = new SqliteConnection("Data Source=:memory:"))
{
    connection.Open();
    SqliteCommand command = connection.CreateCommand();
    command.CommandText = "SELECT 6 * 7";
    using DbDataReader reader = (DbDataReader)DbCommandCallout.ExecuteDbDataReader(command, (int)CommandBehavior.Default, 0, 0, (int)SqliteExecuteReader);
    reader.Read();
    Console.WriteLine($"SQL: {reader.GetInt64(0)}");
}

context.Response.StatusCode = 200;
context.Response.Headers["Content-Type"] = "text/plain";
Hooks.MgdExitedFunction32(0, (int)ProcessRequestAsync, LowInt64(Environment.CurrentManagedThreadId), null, hosting, null, null, null);
Hooks.MgdEnteredFunction64(0, DisposeContext, Now(), null, hosting, null, null, null);
Hooks.MgdExitedFunction32(0, (int)DisposeContext, LowInt64(Environment.CurrentManagedThreadId), null, hosting, null, null, null);
Console.WriteLine("request transaction done");

static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

// The exit hook reads an Int64 through an Int32 address, so the host hands it one below 2 GiB.
static unsafe int LowInt64(long value)
{
    for (long hint = 0x20000000; hint < 0x70000000; hint += 0x01000000)
    {
        IntPtr page = Mmap((IntPtr)hint, (UIntPtr)4096, 3, 0x02 | 0x20 | 0x100000, -1, IntPtr.Zero);
        if (page == (IntPtr)hint)
        {
            *(long*)page = value;
            return (int)hint;
        }
    }
    throw new InvalidOperationException("no page below 2 GiB");
}

[DllImport("libc", EntryPoint = "mmap")]
static extern IntPtr Mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);

/// <summary>Stands for the hosting layer's per-request context, which carries the HttpContext.</summary>
sealed class HostingContext
{
    public HttpContext HttpContext { get; set; }
}
