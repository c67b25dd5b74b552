/*
 * Tests for the startup hook's assembly resolution, CoreCallout's wrappers and the helper's Log
 * level filter. The wrapper tests call CoreCallout without opening a transaction first, capture
 * the bridge under "web", and check that the wrapper started its own fp, sent entry and exit
 * events against it and ended it. Target stands in for the wrapped object: it records the
 * arguments it got and divides by the second, so passing zero makes it throw.
 */
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Loader;
using Callouts;
using Tests.Support;
using Xunit;
using Record = Tests.Support.Record;
using PH = ILRewriteProfilerHelper.ProfilerHelper;

namespace Tests;

/// <summary>The startup hook, CoreCallout's wrappers and the helper's Log.</summary>
public class HelperTests
{
    [Fact]
    public void StartupHook_LoadsAssemblyLyingBesideHelper_NotOneLyingNowhere()
    {
        // The agent lies in its own folder, as with DOTNET_STARTUP_HOOKS (the test folder is
        // probed by the test runner itself, so it would prove nothing).
        string agentDir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "agent-" + Guid.NewGuid().ToString("N"))).FullName;
        string agentPath = Path.Combine(agentDir, "ProfilerHelper.dll");
        File.Copy(typeof(PH).Assembly.Location, agentPath);
        string name = "Shared" + Guid.NewGuid().ToString("N");
        // A fresh assembly with a unique name and one public type, saved only into the agent
        // folder, so no other probing path can find it.
        PersistedAssemblyBuilder builder = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        builder.DefineDynamicModule(name).DefineType("Marker", TypeAttributes.Public).CreateType();
        builder.Save(Path.Combine(agentDir, name + ".dll"));
        try
        {
            // A separate load context keeps this copy apart from the helper assembly the tests
            // already load.
            Assembly agent = new AssemblyLoadContext("agent").LoadFromAssemblyPath(agentPath);
            // Initialize is invoked by reflection, the static method the runtime calls for a
            // startup hook.
            agent.GetType("StartupHook", true).GetMethod("Initialize").Invoke(null, null);
            // Loading by bare name succeeds only if the hook resolves names to files in its own
            // folder.
            Assert.NotNull(Assembly.Load(new AssemblyName(name)).GetType("Marker"));
            // An unknown name must still fail with FileNotFoundException, so the hook does not
            // mask missing assemblies.
            Assert.Throws<FileNotFoundException>(() => Assembly.Load(new AssemblyName("Absent" + Guid.NewGuid().ToString("N"))));
        }
        finally
        {
            Directory.Delete(agentDir, true);
        }
    }

    [Fact]
    public void CoreCalloutMethod2_CallsTargetWithRealArguments_ReportsAndEndsItsTransaction()
    {
        Bridge bridge = Bridge.Capture("web");
        Target target = new Target();
        CoreCallout.method2(target, 3, 4, 0, 0, 1040);

        Record start = Assert.Single(bridge.Records("startFP_BridgeCore"));
        Host.Release((IntPtr)long.Parse(start["fp"]));
        // The target got the real arguments 3 and 4; 3 / 4 does not throw.
        Assert.Equal((3, 4), target.Got);
        List<Record> sends = bridge.Records("SendToNDC_BridgeCore");
        Assert.Equal(new[] { "0", "1" }, sends.Select(r => r["eventType"]));
        // Entry and exit both carry the fp the wrapper started and the wrapped method's name.
        Assert.All(sends, r => Assert.Equal((start["fp"], "method2"), (r["fp"], r["text"])));
        Assert.Equal(start["fp"], Assert.Single(bridge.Records("endFP_Bridge"))["fp"]);
    }

    [Fact]
    public void CoreCalloutMethod2_TargetThrows_RethrowsItsError_AfterEndingItsTransaction()
    {
        Bridge bridge = Bridge.Capture("web");
        // A b of 0 makes Target divide by zero, and the wrapper must rethrow that same exception
        // type.
        Assert.Throws<DivideByZeroException>(() => CoreCallout.method2(new Target(), 3, 0, 0, 0, 1040));

        Record start = Assert.Single(bridge.Records("startFP_BridgeCore"));
        Host.Release((IntPtr)long.Parse(start["fp"]));
        // Even when the target throws, the exit event and endFP are still sent for the started fp.
        Assert.Equal(new[] { "0", "1" }, bridge.Records("SendToNDC_BridgeCore").Select(r => r["eventType"]));
        Assert.Equal(start["fp"], Assert.Single(bridge.Records("endFP_Bridge"))["fp"]);
    }

    [Fact]
    public async Task CoreCalloutProcessRequestAsync_RunsWrappedRequestAndReturnsItsResult()
    {
        // The wrapper returns object, which must be a Task<string> carrying the target's own
        // result.
        object result = CoreCallout.ProcessRequestAsync(new Target(), "ctx-1", 0, 0, 0);
        Assert.Equal("done ctx-1", await (Task<string>)result);
    }

    [Fact]
    public void Log_WritesOnlyWhenAgentLevelReachesIt()
    {
        // Console.Error is swapped for a StringWriter and restored in finally, so later output
        // goes to the real stream again.
        TextWriter original = Console.Error;
        StringWriter captured = new StringWriter();
        Console.SetError(captured);
        try
        {
            // Info must reach the current agent level and DEBUG must not; the unique suffix keeps
            // other output from matching.
            PH.Log(PH.LogLevel.Info, "info-line-7f3");
            PH.Log(PH.LogLevel.DEBUG, "debug-line-7f3");
        }
        finally
        {
            Console.SetError(original);
        }
        Assert.Contains("info-line-7f3", captured.ToString());
        Assert.DoesNotContain("debug-line-7f3", captured.ToString());
    }

    public sealed class Target
    {
        public (int, int) Got;
        public void method2(int a, int b)
        {
            Got = (a, b);
            // A zero b throws DivideByZeroException after Got is set.
            _ = a / b;
        }
        public Task<string> ProcessRequestAsync(object context) => Task.FromResult("done " + context);
    }
}
