using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using Xunit;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests.Support;

/// <summary>Calls the hooks as rewritten IL does, and opens/releases a transaction directly at the bridge.</summary>
public static class Host
{
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

    public static void Enter(long id, object a0 = null, object a1 = null, object a2 = null, object a3 = null, object a4 = null) =>
        PH.MgdEnteredFunction64(0, id, Now(), a0, a1, a2, a3, a4);

    public static void Exit(int id, object a0 = null, object a1 = null, object a2 = null) =>
        PH.MgdExitedFunction32(0, id, Bridge.LowInt64(Environment.CurrentManagedThreadId), a0, a1, a2, null, null);

    /// <summary>
    /// Runs body in a transaction opened by an FPNAME entry and released by a STOP_FP exit (ids of
    /// the data profile); returns the transaction id the records carry.
    /// </summary>
    public static string InTransaction(Action body)
    {
        Enter(2001);
        IntPtr fp = PH.HelperThreadLocal.getTlsData();
        Assert.NotEqual(IntPtr.Zero, fp);
        try { body(); }
        finally { Exit(2002); }
        Assert.Equal(IntPtr.Zero, PH.HelperThreadLocal.getTlsData());
        return ((long)fp).ToString();
    }

    /// <summary>SendToNDC records of one function id, as (eventType, text).</summary>
    public static List<(string, string)> Sent(Bridge bridge, int id) =>
        bridge.Records("SendToNDC_BridgeCore").Where(r => r["functionId"] == id.ToString())
            .Select(r => (r["eventType"], r["text"])).ToList();

    public static IntPtr Open()
    {
        int status = 0;
        NativeMethods.startFP_BridgeCore(null, "/test", null, null, null, null, 0, Now(), ref status);
        return NativeMethods.getTlsData_Bridge();
    }

    public static void Release(IntPtr fp)
    {
        NativeMethods.freeTLSData(fp);
        PH.HelperThreadLocal.setTlsData(IntPtr.Zero);
    }

    public static string Fp(IntPtr fp) => ((long)fp).ToString();
}

/// <summary>Stands for the hosting layer's per-request context, which carries the HttpContext.</summary>
public sealed class HostingContext
{
    public HttpContext HttpContext { get; set; }
}
