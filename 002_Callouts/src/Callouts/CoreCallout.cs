/*
 * Wraps reflected calls to method2 and ProcessRequestAsync on the runtime type of the object
 * passed in. method2 opens a native flow path. When the bridge returns thread data, it sends start
 * and end events around the call and then closes the path. The target's own exception is held
 * until then and rethrown with its original stack. ProcessRequestAsync only logs and forwards.
 */
using System;
using System.Threading;
using System.Reflection;
using System.Runtime.ExceptionServices;
using ILRewriteProfilerHelper;
using System.Net.Sockets;

namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

    public static class CoreCallout
    {
        /// <summary>
        /// a and b become the two arguments of the target method2, and functionInfo, converted to
        /// ulong, is the function id in every native call.
        /// </summary>
        public static void method2(Object sample, int a, int b, int opCode, int mdToken, long functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Inside the wrapper of method2", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/CoreCallout.cs", 17, "method2");
            long s_time = 0;
            long e_time = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime endTime = DateTime.UtcNow;
            ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Inside the wrapper of method2", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/CoreCallout.cs", 22, "method2");
            // Ticks are 100 ns, so dividing by 10000 gives milliseconds: 25,000,000 ticks become
            // 2,500 ms. This start time is taken before the native start calls, so the reported
            // duration includes them.
            s_time = (endTime - baseTime).Ticks / 10000;

             IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

            int ret = 0;
            NativeMethods.startFP_BridgeCore(null, "method2", "btStr", null, null, null, 0, s_time, ref ret);

            ulong functionId = (ulong)functionInfo;
            // The thread data the bridge returns after the flow path is opened decides below
            // whether events are sent.
            tlsData = NativeMethods.getTlsData_Bridge();
             ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Inside the wrapper of method2", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/CoreCallout.cs", 30, "method2");
            // Without thread data, no events are sent, but the wrapped method2 still runs.
            if (tlsData == IntPtr.Zero)
            {
                // GetMethod returns null if the runtime type has no public instance method2.
                // DoNotWrapExceptions lets the target's own exception surface instead of a
                // TargetInvocationException.
                sample.GetType().GetMethod("method2", BindingFlags.Instance | BindingFlags.Public).Invoke(sample, BindingFlags.DoNotWrapExceptions, null, new object[] { a, b }, null);
                return;
            }
            ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Inside the wrapper of method2", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/CoreCallout.cs",35,"method2");
            // Event code 0 marks the start and carries the absolute start time, while the end
            // event below carries the duration instead.
            NativeMethods.SendToNDC_BridgeCore(tlsData, functionId,0/*EventNotification.SEND_START*/, "method2",-1, s_time, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);

            MethodInfo methodInfo = sample.GetType().GetMethod("method2", BindingFlags.Instance | BindingFlags.Public);
            // Its own exception is rethrown once the end event is sent and the flow path ended.
            ExceptionDispatchInfo failure = null;
            try
            {
                methodInfo.Invoke(sample, BindingFlags.DoNotWrapExceptions, null, new object[] { a, b }, null);
            }
            catch (Exception e)
            {
                failure = ExceptionDispatchInfo.Capture(e);
            }
                
            endTime = DateTime.UtcNow;
            e_time = (endTime - baseTime).Ticks / 10000;
            // Example: a start of 1,000 ms and an end of 1,250 ms give a duration of 250 ms.
            long diff = e_time - s_time;

            NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 1/*EventNotification.SEND_END*/, "method2",
                                               -1, diff, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);

            DateTime baseTime1 = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime endTime1 = DateTime.UtcNow;
            long timeStamp = (endTime1 - baseTime1).Ticks / 10000 /*convert to millisec*/;

            // The flow path is closed with a fresh timestamp after the end event and before any
            // captured exception is rethrown, so a failing target still leaves the path ended.
            NativeMethods.endFP_Bridge(tlsData, functionId, 0, timeStamp);
            failure?.Throw();
           
        }


   /// <summary>
   /// Logs the entry, then runs the wrapped request through the public ProcessRequestAsync of a1
   /// and returns its result.
   /// </summary>
   public static Object ProcessRequestAsync(Object a1, Object a2, int opCode, int mdToken, long functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Inside the wrapper of processRequestAsync", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/CoreCallout.cs", 53,  "ProcessRequestAsync");
            MethodInfo methodInfo = a1.GetType().GetMethod("ProcessRequestAsync", BindingFlags.Instance | BindingFlags.Public);
           // Whatever the target returns, such as a task, is handed back unawaited, so its later
           // faults reach whoever awaits it.
           return methodInfo.Invoke(a1, BindingFlags.DoNotWrapExceptions, null, new object[] { a2 }, null);
        }
    }
}
