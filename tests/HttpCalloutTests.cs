/*
 * Tests for outgoing HTTP: the hooks that tag requests and report their end, and the HttpClient
 * and HttpWebRequest callouts that wrap real requests. Each test captures the bridge under "web",
 * opens an fp with Host.Open, releases it in finally, and then checks the SendToNDC_BridgeCore and
 * getCallOutInfoHeader records against that fp. The callout tests send to Server, a local
 * HttpListener that echoes method, path and body, so the returned text proves that the real
 * request and response passed through. The failure test sends to a port that was just freed, so
 * connections are refused. AssertStartAndEnd expects exactly one entry and one exit per hook id.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Callouts;
using Tests.Support;
using Xunit;
using Record = Tests.Support.Record;

// Blocking waits keep each test on one thread: the transaction is the calling thread's.
#pragma warning disable xUnit1031

namespace Tests;

/// <summary>Outgoing HTTP: the kind 3 hooks and the HttpClient / HttpWebRequest wrappers.</summary>
public class HttpCalloutTests
{
    [Fact]
    public void HttpHooks_AddCorrelationAndCallOutDone_ReportBackendAndUrl()
    {
        Bridge bridge = Bridge.Capture("web");
        IntPtr fp = Host.Open();
        HttpClient client = new HttpClient();
        // Nothing needs to listen on these ports: the hooks are called directly and no request is
        // sent.
        HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, "http://127.0.0.1:5055/api/items");
        HttpWebRequest web = WebRequest.CreateHttp("http://127.0.0.1:5056/legacy");
        HttpClient based = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5057/api/") };
        string span;
        try
        {
            Host.Enter(1010, client, message);
            Host.Exit(1010, client, message);
            Host.Enter(1020, based, "orders");
            Host.Exit(1020, based, "orders");
            Host.Enter(1011, web);
            // The last event before Exit must be 1011's entry; its span has to equal the
            // traceparent header the hook put on the web request.
            span = bridge.Records("SendToNDC_BridgeCore").Last()["span"];
            Host.Exit(1011, web);
        }
        finally
        {
            Host.Release(fp);
        }

        List<Record> headers = bridge.Records("getCallOutInfoHeader");
        // One header lookup per request, in entry order, each naming host:port as the backend.
        Assert.Equal(new[] { "127.0.0.1:5055", "127.0.0.1:5057", "127.0.0.1:5056" }, headers.Select(h => h["backendName"]));
        // The header value the bridge produced must be the one placed on the request as
        // CavNDFPInstance.
        Assert.Equal(headers[0]["header"], message.Headers.GetValues("CavNDFPInstance").Single());
        Assert.Equal(headers[2]["header"], web.Headers["CavNDFPInstance"]);
        // Exit marks both requests with CallOutDone set to 1.
        Assert.Equal(("1", "1"), (message.Headers.GetValues("CallOutDone").Single(), web.Headers["CallOutDone"]));
        Assert.Equal(span, web.Headers["traceparent"]);
        IEnumerable<(string, string, string, string)> exits = bridge.Records("SendToNDC_BridgeCore")
            .Where(r => r["eventType"] == "1").Select(r => (r["fp"], r["text"], r["url"], r["flag"]));
        Assert.Equal(new[]
        {
            (Host.Fp(fp), "127.0.0.1:5055", "http://127.0.0.1:5055/api/items", "1"),
            (Host.Fp(fp), "127.0.0.1:5057", "http://127.0.0.1:5057/api/orders", "1"),
            (Host.Fp(fp), "127.0.0.1:5056", "http://127.0.0.1:5056/legacy", "1"),
        }, exits);
    }

    [Fact]
    public void HttpClientCallout_GetAndBothSends_ReturnRealResponses_AndReportStartAndEnd()
    {
        using Server server = new Server();
        Bridge bridge = Bridge.Capture("web");
        IntPtr fp = Host.Open();
        HttpClient client = new HttpClient();
        string[] bodies;
        try
        {
            // The body abc must reach the server, so the echo proves the content was forwarded.
            HttpRequestMessage post = new HttpRequestMessage(HttpMethod.Post, server.Url + "/send") { Content = new StringContent("abc") };
            HttpRequestMessage get = new HttpRequestMessage(HttpMethod.Get, server.Url + "/opt");
            // The callouts return object; the cast fails unless each is a
            // Task<HttpResponseMessage>.
            bodies = new[]
            {
                HttpClientCallout.GetAsync(client, server.Url + "/get", 0, 0, 1020),
                HttpClientCallout.SendAsync(client, post, 0, 0, 1021),
                HttpClientCallout.SendAsync(client, get, (int)HttpCompletionOption.ResponseContentRead, CancellationToken.None, 0, 0, 1022),
            }.Select(t => ((Task<HttpResponseMessage>)t).Result.Content.ReadAsStringAsync().Result).ToArray();
        }
        finally
        {
            Host.Release(fp);
        }

        // A GET has no body, so its echo ends in the space after the path.
        Assert.Equal(new[] { "GET /get ", "POST /send abc", "GET /opt " }, bodies);
        // HttpClient callouts end with the text httpClient rather than the host.
        AssertStartAndEnd(bridge, fp, 1020, "httpClient");
        AssertStartAndEnd(bridge, fp, 1021, "httpClient");
        AssertStartAndEnd(bridge, fp, 1022, "httpClient");
    }

    [Fact]
    public void HttpWebRequestCallout_GetResponseAndGetRequestStream_ReturnRealOnes_AndReportStartAndEnd()
    {
        using Server server = new Server();
        Bridge bridge = Bridge.Capture("web");
        IntPtr fp = Host.Open();
        HttpWebRequest get = WebRequest.CreateHttp(server.Url + "/resp");
        HttpWebRequest post = WebRequest.CreateHttp(server.Url + "/upload");
        post.Method = "POST";
        string[] bodies;
        try
        {
            // The stream must be the real request stream, which the upload echo of data proves.
            using (Stream body = (Stream)HttpWebRequestCallout.GetRequestStream(post, 0, 0, 1024))
                body.Write("data"u8);
            // post.GetResponse is called directly, so only the get request passes through the
            // response callout and causes a header lookup.
            bodies = new[] { (WebResponse)HttpWebRequestCallout.GetResponse(get, 0, 0, 1023), post.GetResponse() }
                .Select(r => { using (r) return new StreamReader(r.GetResponseStream()).ReadToEnd(); }).ToArray();
        }
        finally
        {
            Host.Release(fp);
        }

        Assert.Equal(new[] { "GET /resp ", "POST /upload data" }, bodies);
        Assert.Equal(server.Url.Substring(7), Assert.Single(bridge.Records("getCallOutInfoHeader"))["backendName"]);
        AssertStartAndEnd(bridge, fp, 1023, server.Url.Substring(7));
        // The request-stream callout ends with empty text.
        AssertStartAndEnd(bridge, fp, 1024, "");
    }

    [Fact]
    public void HttpCallouts_FailedRequests_ThrowTheRealError_AfterReportingStartAndEnd()
    {
        // Binding port 0 and stopping at once yields a free port that nothing listens on, so the
        // requests below are refused.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string closed = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Bridge bridge = Bridge.Capture("web");
        IntPtr fp = Host.Open();
        HttpClient client = new HttpClient();
        try
        {
            Task get = (Task)HttpClientCallout.GetAsync(client, closed + "/get", 0, 0, 1020);
            Assert.Throws<HttpRequestException>(() => get.GetAwaiter().GetResult());
            Task send = (Task)HttpClientCallout.SendAsync(client, new HttpRequestMessage(HttpMethod.Get, closed + "/send"), 0, 0, 1021);
            Assert.Throws<HttpRequestException>(() => send.GetAwaiter().GetResult());
            // With an already-cancelled token the callout must surface the cancellation; ThrowsAny
            // accepts any OperationCanceledException subtype.
            Task cancelled = (Task)HttpClientCallout.SendAsync(client, new HttpRequestMessage(HttpMethod.Get, closed + "/opt"),
                (int)HttpCompletionOption.ResponseContentRead, new CancellationToken(true), 0, 0, 1022);
            Assert.ThrowsAny<OperationCanceledException>(() => cancelled.GetAwaiter().GetResult());
            // HttpWebRequest reports a refused connection as WebException.
            Assert.Throws<WebException>(() => HttpWebRequestCallout.GetResponse(WebRequest.CreateHttp(closed + "/resp"), 0, 0, 1023));
            // A GET request cannot give a request stream, so ProtocolViolationException comes
            // before any connection is tried.
            Assert.Throws<ProtocolViolationException>(() => HttpWebRequestCallout.GetRequestStream(WebRequest.CreateHttp(closed + "/upload"), 0, 0, 1024));
        }
        finally
        {
            Host.Release(fp);
        }

        // Each failed call must still send both events, with the same end texts as the successful
        // calls.
        foreach (int id in new[] { 1020, 1021, 1022 })
            AssertStartAndEnd(bridge, fp, id, "httpClient");
        AssertStartAndEnd(bridge, fp, 1023, closed.Substring(7));
        AssertStartAndEnd(bridge, fp, 1024, "");
    }

    private static void AssertStartAndEnd(Bridge bridge, IntPtr fp, int id, string endText)
    {
        // Records are filtered by functionId, so the ids within one test must be distinct.
        List<Record> sends = bridge.Records("SendToNDC_BridgeCore").Where(r => r["functionId"] == id.ToString()).ToList();
        // Exactly one entry and then one exit; a missing or doubled event fails here.
        Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
        Assert.Equal(Host.Fp(fp), sends[0]["fp"]);
        Assert.Equal(endText, sends[1]["text"]);
    }

    /// <summary>A listener on 127.0.0.1 that answers "METHOD /path body".</summary>
    private sealed class Server : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public string Url { get; }

        public Server()
        {
            // HttpListener takes a URL prefix rather than picking a port, so a free port is found
            // by binding port 0 and releasing it at once.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            listener.Prefixes.Add(Url + "/");
            listener.Start();
            // Serve runs in the background for the server's life; Dispose stops it by closing the
            // listener.
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            // Closing the listener makes GetContextAsync throw; the filter swallows that only once
            // listening has stopped, so other faults still end the task faulted.
            try
            {
                while (true)
                {
                    HttpListenerContext call = await listener.GetContextAsync();
                    string body = await new StreamReader(call.Request.InputStream).ReadToEndAsync();
                    // The echo is the method, a space, the path, a space, then the body, as in
                    // "POST /send abc".
                    byte[] answer = Encoding.UTF8.GetBytes(call.Request.HttpMethod + " " + call.Request.Url.AbsolutePath + " " + body);
                    await call.Response.OutputStream.WriteAsync(answer);
                    // Closing the response ends it, so the client's read of the body completes.
                    call.Response.Close();
                }
            }
            catch (Exception) when (!listener.IsListening)
            {
            }
        }

        public void Dispose() => listener.Close();
    }
}
