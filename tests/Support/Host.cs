using ILRewriteProfilerHelper;
using Microsoft.AspNetCore.Http;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests.Support;

/// <summary>Calls the hooks as rewritten IL does, and opens/releases a transaction directly at the bridge.</summary>
public static class Host
{
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000;

    public static void Enter(long id, object a0 = null, object a1 = null) =>
        PH.MgdEnteredFunction64(0, id, Now(), a0, a1, null, null, null);

    public static void Exit(int id, object a0 = null, object a1 = null) =>
        PH.MgdExitedFunction32(0, id, Bridge.LowInt64(Environment.CurrentManagedThreadId), a0, a1, null, null, null);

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
