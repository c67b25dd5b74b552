/*
 * Drives the helper's entry and exit hooks through Host, as rewritten IL would call them, and
 * reads back what the bridge wrote for the web profile. The request test follows one request from
 * entry to whichever of two exit hooks comes last. The thread test hands a transaction to a worker
 * thread through a shared work-item object. The FPNAME test starts a transaction named after a
 * method.
 */
using Microsoft.AspNetCore.Http;
using Tests.Support;
using Xunit;
using Record = Tests.Support.Record;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests;

/// <summary>Request transactions, thread hand-off and FPNAME, through the entry and exit hooks.</summary>
public class RequestHookTests
{
    [Fact]
    public void RequestTransaction_StartsWithUrlAndUpstream_DisposeSendsHeadersAndEnds_EitherExitReleases()
    {
        // Both call orders run in one test, each with a fresh capture file, so both paths must
        // pass the same assertions.
        foreach (bool disposeFirst in new[] { false, true })
        {
            Bridge bridge = Bridge.Capture("web");
            DefaultHttpContext context = new DefaultHttpContext();
            context.Request.Path = "/orders/42";
            context.Request.Headers["CavNDFPInstance"] = "upstream-7";
            HostingContext hosting = new HostingContext { HttpContext = context };

            // The hosting context goes in the second argument slot, and entry takes the url and
            // the CavNDFPInstance value from its HttpContext.
            Host.Enter(1001, null, hosting);
            // Status and header are set after entry, yet the header and end records carry them, so
            // they are read when the request is reported.
            context.Response.StatusCode = 201;
            context.Response.Headers["X-Order"] = "42";
            if (disposeFirst)
            {   // DisposeContext ran before the pipeline returned: the kind 35 exit releases
                Host.Enter(1002, null, hosting);
                Host.Exit(1001, null, hosting);
            }
            else
            {   // the pipeline returned first: DisposeContext's kind 4 exit releases
                Host.Exit(1001, null, hosting);
                Host.Enter(1002, null, hosting);
                Host.Exit(1002, null, hosting);
            }
            // In either order exactly one release has happened here, and this thread's transaction
            // slot is already cleared.
            Assert.Single(bridge.Records("freeTLSData"));
            Assert.Equal(IntPtr.Zero, PH.HelperThreadLocal.getTlsData());
            // In the dispose-first order the pending 1002 exit comes after the release; the single
            // freeTLSData record checked below shows it does not release again.
            if (disposeFirst)
                Host.Exit(1002, null, hosting);

            Record start = Assert.Single(bridge.Records("startFP_BridgeCore"));
            Assert.Equal(("/orders/42", "upstream-7"), (start["url"], start["fpInstance"]));
            string fp = start["fp"];
            Record headers = Assert.Single(bridge.Records("CaptureHttpReqRespHeaders"));
            Assert.Equal((fp, "resp", "201"), (headers["fp"], headers["kind"], headers["status"]));
            Assert.Contains("X-Order=42", headers["headers"]);
            Record end = Assert.Single(bridge.Records("endFP_Bridge"));
            Assert.Equal((fp, "201"), (end["fp"], end["status"]));
            Assert.Equal(fp, Assert.Single(bridge.Records("freeTLSData"))["fp"]);
            Assert.Empty(bridge.Records("error"));
        }
    }

    [Fact]
    public void ThreadPool_WorkItemCarriesTransactionToExecutingThread_ThreadEntryRaisesAndLowersDepth()
    {
        Bridge bridge = Bridge.Capture("web");
        IntPtr fp = Host.Open();
        object workItem = new object();
        // Entry 1003 on this thread ties the open transaction to workItem; the worker picks it up
        // by passing the same object to 1004.
        Host.Enter(1003, workItem);

        int workerId = 0;
        List<object> seen = new List<object>();
        Thread worker = new Thread(() =>
        {
            workerId = Environment.CurrentManagedThreadId;
            Host.Enter(1004, workItem);
            // Depth goes 1 after 1004, 2 after the nested 1005, then back to 1 and 0, and the
            // worker's slot is cleared when 1004 exits.
            seen.Add(PH.HelperThreadLocal.getHelperDepth());
            Host.Enter(1005);
            seen.Add(PH.HelperThreadLocal.getHelperDepth());
            Host.Exit(1005);
            seen.Add(PH.HelperThreadLocal.getHelperDepth());
            Host.Exit(1004, workItem);
            seen.Add(PH.HelperThreadLocal.getHelperDepth());
            seen.Add(PH.HelperThreadLocal.getTlsData());
        });
        worker.Start();
        worker.Join();
        Host.Release(fp);

        Assert.Equal(new object[] { (IntPtr)1, (IntPtr)2, (IntPtr)1, IntPtr.Zero, IntPtr.Zero }, seen);
        // Only the worker's records are kept: one start (0) and one end (1), both for the main
        // thread's transaction, with nothing extra for the nested 1005.
        List<Record> onWorker = bridge.Records("SendToNDC_BridgeCore").Where(r => r["threadId"] == workerId.ToString()).ToList();
        Assert.Equal(new[] { "0", "1" }, onWorker.Select(r => r["eventType"]));
        Assert.All(onWorker, r => Assert.Equal(Host.Fp(fp), r["fp"]));
    }

    [Fact]
    public void FpName_EntryStartsTransactionNamedAfterMethod_ExitReportsAndEndsIt()
    {
        Bridge bridge = Bridge.Capture("web");
        Host.Enter(1030);
        Host.Exit(1030);

        Record start = Assert.Single(bridge.Records("startFP_BridgeCore"));
        // The fp field is the native pointer written as a decimal long, so it is parsed back to
        // release the transaction.
        Host.Release((IntPtr)long.Parse(start["fp"]));
        Assert.Equal("Tests.Jobs.NightlyReport", start["url"]);
        List<Record> sends = bridge.Records("SendToNDC_BridgeCore");
        Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
        Assert.All(sends, r => Assert.Equal((start["fp"], "Tests.Jobs.NightlyReport"), (r["fp"], r["text"])));
        Assert.Equal(start["fp"], Assert.Single(bridge.Records("endFP_Bridge"))["fp"]);
    }
}
