/*
 * Wraps five command execution calls, reporting each as a pair of native events around the real
 * method. Every static method gets the command object as @this plus a functionInfo value, and
 * invokes the non-public method of the same runtime type by reflection. Before the call it asks
 * NativeMethods.isCallOut about functionInfo; on a nonzero answer it reads CommandText, caps it at
 * 2048 characters and sends a start event (type 0) with the start time in milliseconds since the
 * Unix epoch. After the call it sends an end event (type 1) with the elapsed milliseconds.
 * Telemetry errors are only logged, while the target's own exception is held and rethrown after
 * the end event.
 */
using ILRewriteProfilerHelper;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Diagnostics.Tracing;
using Microsoft.AspNetCore.Http;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Net.Http.Headers;
using Microsoft.AspNetCore;

namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

    /// <summary>
    /// Holds no state between calls beyond a constant: each wrapper keeps its timing, result and
    /// captured exception in locals, so concurrent calls on different threads share nothing here.
    /// </summary>
    public static class SqlCommandCallout
    {
        private const string CalloutName = "SqlCommand";

        public static object RunExecuteReader(object @this, int cmdBehavior, int runBehavior, bool returnStream, string method, int opCode, int mdToken, int functionInfo)
        {

            ProfilerHelper.Log (0,"Inside wrapper for RunExecuteReader.");

            // @this must be non-null: GetType runs outside any try, so a null throws here before
            // any event is sent or the real method runs.
            Type @type = @this.GetType();

            long callout = 0;
            ulong fi = 0;
            // startTime stays 0 unless the start event path completes its timing step; the end
            // step checks it to decide whether an end event is sent.
            long startTime = 0;
            long endTime = 0;
            // Its Kind is Unspecified, but only its Ticks are used, so subtracting them from
            // DateTime.UtcNow.Ticks gives the time elapsed since the Unix epoch in UTC.
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

            ProfilerHelper.Log (0,"After initialization in Wrapper of RunExecuteReader.");

            try
            {
                // An int cast to ulong is sign-extended, so a negative value such as -1 becomes
                // 18446744073709551615; fi keeps that value for both events.
                fi = (ulong) functionInfo;
                // A nonzero result enables the start event; zero skips it and therefore the end
                // event too, but the real method still runs and its result is returned.
                callout = NativeMethods.isCallOut(fi);

                ProfilerHelper.Log (0,"Callout is " + callout.ToString());

                // The same pointer goes into the start event; it is fetched again later for the
                // end event rather than carried over.
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of RunExecuteReader.");

                if (callout != 0)
                {
                
                    if (tlsData == IntPtr.Zero)
                    {
                    }

                    // Read by reflection from the runtime type; if that type has no CommandText
                    // property, GetProperty returns null, GetValue throws, the catch below logs it
                    // and startTime stays 0, so neither event is sent.
                    string commandText = (string) @type.GetProperty("CommandText").GetValue(@this, null);

                    // A null or empty text is sent unchanged; a 3000-character text is cut to its
                    // first 2048 characters, while one of exactly 2048 is kept whole.
                    if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                    {
                        commandText = commandText.Substring(0, 2048);
                    }

                    DateTime currentDate = DateTime.UtcNow;
                    // 10,000 ticks make one millisecond, so a tick difference of 15,000,000 gives
                    // startTime 1500; any real current time gives a nonzero value, which the end
                    // step relies on.
                    startTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;

                    // Event type 0 carries the command text and the absolute start time in
                    // milliseconds, tagged with the current managed thread id.
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 0, commandText, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                }
            }
            catch (Exception e)
            {
                // Failures while preparing or sending the start event are swallowed so that
                // telemetry does not stop the real call; they are logged only when the native log
                // level is at least 0.
                if (NativeMethods.getLogLevel() >= 0)
                {
                        // With file info requested, the top frame names the line that threw; when
                        // no symbols are available GetFileLineNumber yields 0.
                        var st = new StackTrace (e, true);
                        // Get the top stack frame
                        var frame = st.GetFrame (0);
                        // Get the line number from the stack frame
                        var line = frame.GetFileLineNumber ();

                        ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line.ToString());
                }
            }

            ProfilerHelper.Log (0,"Before target method call of RunExecuteReader");

            // Stays null when no matching target is found, and that null is what the caller then
            // receives.
            object res = null;
            // ExceptionDispatchInfo keeps the original stack trace, so the later Throw surfaces
            // the exception as if it came straight from the target.
            ExceptionDispatchInfo failure = null;

            // The real method is the non-public instance RunExecuteReader of the runtime type of
            // @this that takes the four arguments above; the driver has other overloads of that
            // name. If none is found, res stays null and the start and end events are still
            // reported. The target's own exception is rethrown once the end event is sent.
            System.Reflection.MethodInfo currMethod = @type.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).FirstOrDefault(m => m.Name == "RunExecuteReader" && m.GetParameters().Length == 4);

            if (currMethod != null)
            {
                ProfilerHelper.Log(0, "currMethod not null.");
                try
                {
                    // DoNotWrapExceptions makes Invoke throw the target's own exception instead of
                    // a TargetInvocationException, so the caller sees the same exception type as a
                    // direct call would give.
                    res = currMethod.Invoke(@this, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { cmdBehavior, runBehavior, returnStream, method}, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                
            }
            else
            {
                ProfilerHelper.Log(0, "currMethod is definitely null.");
            }

            ProfilerHelper.Log (0,"After target method call of RunExecuteReader");

            try
            {
                DateTime currentDate = DateTime.UtcNow;
                // Taken after the target returned or threw, so totalTime spans everything between
                // the two timestamps, including lookup and logging; a start of 1000 and an end of
                // 1250 give 250 ms.
                endTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;
                long totalTime = endTime - startTime;
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of RunExecuteReader.");
        
                // Event type 1 closes the event type 0 opened before the call, so it is sent only
                // when that set startTime. It is sent with the same fi and the current managed
                // thread id, and the call is synchronous, so both events come from one thread.
                if (startTime != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 1, ProfilerHelper.ND_BE_NAME, -1, totalTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                    // Errors while sending the end event are logged without the log-level check
                    // used before the call, and they never replace the target's result or
                    // exception.
                    var st = new StackTrace (e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame (0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber ();

                    ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line.ToString());
            }

            // Runs only after both telemetry steps; when the target succeeded, failure is null and
            // res is returned.
            failure?.Throw();
            return res;
        }


        /// <summary>
        /// Follows the same start event, invoke, end event flow as RunExecuteReader, for a target
        /// that takes no arguments.
        /// </summary>
        public static object ExecuteScalar(object @this, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log (0,"Inside wrapper for ExecuteScalar.");

            Type @type = @this.GetType();

            long callout = 0;
            ulong fi = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

            ProfilerHelper.Log (0,"After initialization in Wrapper of ExecuteScalar.");

            try
            {
                fi = (ulong) functionInfo;
                // As in RunExecuteReader, a zero answer skips both events but not the real call.
                callout = NativeMethods.isCallOut(fi);

                ProfilerHelper.Log (0,"Callout is " + callout.ToString());

                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of ExecuteScalar.");

                if (callout != 0)
                {
                
                    if (tlsData == IntPtr.Zero)
                    {
                    }

                    string commandText = (string) @type.GetProperty("CommandText").GetValue(@this, null);

                    if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                    {
                        commandText = commandText.Substring(0, 2048);
                    }

                    DateTime currentDate = DateTime.UtcNow;
                    // Milliseconds since the epoch; a nonzero value here is what later allows the
                    // end event.
                    startTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;

                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 0, commandText, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                }
            }
            catch (Exception e)
            {
                // Start-event failures are swallowed so ExecuteScalar itself still runs.
                if (NativeMethods.getLogLevel() >= 0)
                {
                        var st = new StackTrace (e, true);
                        // Get the top stack frame
                        var frame = st.GetFrame (0);
                        // Get the line number from the stack frame
                        var line = frame.GetFileLineNumber ();

                        ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line.ToString());
                }
            }

            ProfilerHelper.Log (0,"Before target method call of ExecuteScalar");

            object res = null;
            ExceptionDispatchInfo failure = null;

            // Searches non-public instance methods only, so a public ExecuteScalar on the runtime
            // type is not matched; without a match the wrapper returns null.
            System.Reflection.MethodInfo currMethod = @type.GetMethod("ExecuteScalar", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (currMethod != null)
            {
                ProfilerHelper.Log(0, "currMethod not null.");
                try
                {
                    // The empty argument array fits a parameterless target; a target that needs
                    // arguments makes Invoke throw, and that is captured and rethrown like the
                    // target's own failure.
                    res = currMethod.Invoke(@this, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[]{}, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                
            }
            else
            {
                ProfilerHelper.Log(0, "currMethod is definitely null.");
            }

            ProfilerHelper.Log (0,"After target method call of ExecuteScalar");

            try
            {
                DateTime currentDate = DateTime.UtcNow;
                endTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;
                long totalTime = endTime - startTime;
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of ExecuteScalar.");
        
                // The end event pairs with the start event through the same fi and is skipped when
                // no start time was recorded.
                if (startTime != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 1, ProfilerHelper.ND_BE_NAME, -1, totalTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                    var st = new StackTrace (e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame (0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber ();

                    ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line.ToString());
            }

            // The held exception is rethrown only after the end event has been attempted.
            failure?.Throw();
            return res;
        }

         /// <summary>
         /// Logs its entry at level 2 instead of 0; otherwise the timing and event flow match the
         /// other wrappers.
         /// </summary>
         public static object ExecuteReader(object @this, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log (2,"Inside wrapper for ExecuteReader.");

            Type @type = @this.GetType();

            long callout = 0;
            ulong fi = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);;

            try
            {
                fi = (ulong) functionInfo;
                // A zero answer leaves startTime at 0, which later suppresses the end event as
                // well.
                callout = NativeMethods.isCallOut(fi);

                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                if (callout != 0)
                {
                
                    if (tlsData == IntPtr.Zero)
                    {
                    }

                    // A missing CommandText property makes this throw into the catch below, so no
                    // events are sent for this call.
                    string commandText = (string) @type.GetProperty("CommandText").GetValue(@this, null);

                    if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                    {
                        commandText = commandText.Substring(0, 2048);
                    }

                    DateTime currentDate = DateTime.UtcNow;
                    // Ticks divided by 10,000 give whole milliseconds since the Unix epoch.
                    startTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;

                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 0, commandText, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                        var st = new StackTrace (e, true);
                        // Get the top stack frame
                        var frame = st.GetFrame (0);
                        // Get the line number from the stack frame
                        var line = frame.GetFileLineNumber ();

                        ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line.ToString());
                }
            }

            object res = null;
            ExceptionDispatchInfo failure = null;

            // Only a non-public instance ExecuteReader is found by name; when none exists the
            // wrapper logs it and returns null.
            System.Reflection.MethodInfo currMethod = @type.GetMethod("ExecuteReader", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (currMethod != null)
            {
                try
                {
                    // Invoked with no arguments, so only a parameterless target can succeed; any
                    // failure is held for rethrow after the end event.
                    res = currMethod.Invoke( @this, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] {}, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
            }
            else
                ProfilerHelper.Log(0, "Invoked method for ExecuteReader is null.");

            try
            {
                DateTime currentDate = DateTime.UtcNow;
                endTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;
                long totalTime = endTime - startTime;
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
        
                // totalTime is end minus start in milliseconds, sent only when the start event
                // path set startTime.
                if (startTime != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 1, ProfilerHelper.ND_BE_NAME, -1, totalTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                    var st = new StackTrace (e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame (0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber ();

                    ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line.ToString());
            }

            // Rethrows with the original stack trace once telemetry is done; otherwise the reader
            // from the target is returned.
            failure?.Throw();
            return res;
        }

        /// <summary>
        /// The start and end events are reported in the same way as the other wrappers. The
        /// non-public ExecuteReader that takes a CommandBehavior runs in between, and its reader is
        /// returned.
        /// </summary>
        public static object ExecuteReaderWithBehavior(object @this, int cmdBehavior, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log (2,"Inside wrapper for ExecuteReaderWithBehavior.");

            Type @type = @this.GetType();

            long callout = 0;
            ulong fi = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);;

            try
            {
                fi = (ulong) functionInfo;
                // A nonzero answer turns on both the start and the end event for this call.
                callout = NativeMethods.isCallOut(fi);

                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                if (callout != 0)
                {
                
                    if (tlsData == IntPtr.Zero)
                    {
                    }

                    // Same CommandText read as the other wrappers; if it fails, the catch logs it
                    // and neither event is sent.
                    string commandText = (string) @type.GetProperty("CommandText").GetValue(@this, null);

                    if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                    {
                        commandText = commandText.Substring(0, 2048);
                    }

                    DateTime currentDate = DateTime.UtcNow;
                    // Ticks divided by 10,000 give milliseconds since the Unix epoch.
                    startTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;

                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 0, commandText, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                        var st = new StackTrace (e, true);
                        // Get the top stack frame
                        var frame = st.GetFrame (0);
                        // Get the line number from the stack frame
                        var line = frame.GetFileLineNumber ();

                        ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line.ToString());
                }
            }

            object res = null;
            ExceptionDispatchInfo failure = null;

            // Lookup and invoke share one try, so a failure in either is logged here and then
            // rethrown after the end event.
            try
            {
                // The exact parameter list selects the overload taking only a CommandBehavior, so
                // no other ExecuteReader overload can be picked.
                System.Reflection.MethodInfo currMethod = @type.GetMethod("ExecuteReader", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, new Type[] { typeof(System.Data.CommandBehavior) }, null);
                // cmdBehavior is cast to the enum so the boxed argument has the parameter's exact
                // type; enum casts do not check range, so a number with no named member still
                // passes.
                if (currMethod != null)
                    res = currMethod.Invoke(@this, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] { (System.Data.CommandBehavior)cmdBehavior }, null);
                else
                    ProfilerHelper.Log(0, "Invoked method for ExecuteReader is null.");
            }
            catch (Exception e)
            {
                    var st = new StackTrace(e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame(0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber();

                    ProfilerHelper.Log(0, "Exception in target method for getResponse: " + e.Message + "------line no=" + line.ToString());
                    failure = ExceptionDispatchInfo.Capture(e);
            }

            try
            {
                DateTime currentDate = DateTime.UtcNow;
                endTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;
                long totalTime = endTime - startTime;
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
        
                // The end event is sent only when a start time was recorded, keeping the type 0
                // and type 1 events paired.
                if (startTime != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 1, ProfilerHelper.ND_BE_NAME, -1, totalTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                    var st = new StackTrace (e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame (0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber ();

                    ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line.ToString());
            }

            // Any held exception surfaces after the end event; otherwise the reader returned by
            // the target is passed back.
            failure?.Throw();
            return res;
        }

        /// <summary>
        /// Returns int rather than object: the target's boxed result is unboxed, and 0 is returned
        /// when no target is found.
        /// </summary>
        public static int ExecuteNonQuery(object @this, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log (0,"Inside wrapper for ExecuteNonQuery.");

            Type @type = @this.GetType();

            long callout = 0;
            ulong fi = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0);

            ProfilerHelper.Log (0,"After initialization in Wrapper of ExecuteNonQuery.");

            try
            {
                fi = (ulong) functionInfo;
                // A nonzero answer enables both events; zero still lets ExecuteNonQuery run.
                callout = NativeMethods.isCallOut(fi);

                ProfilerHelper.Log (0,"Callout is " + callout.ToString());

                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of ExecuteNonQuery.");

                if (callout != 0)
                {
                
                    if (tlsData == IntPtr.Zero)
                    {
                    }

                    // A missing CommandText property throws into the catch below and leaves
                    // startTime at 0.
                    string commandText = (string) @type.GetProperty("CommandText").GetValue(@this, null);

                    if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                    {
                        commandText = commandText.Substring(0, 2048);
                    }

                    DateTime currentDate = DateTime.UtcNow;
                    // 10,000 ticks per millisecond; a nonzero result here later permits the end
                    // event.
                    startTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;

                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 0, commandText, -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                        var st = new StackTrace (e, true);
                        // Get the top stack frame
                        var frame = st.GetFrame (0);
                        // Get the line number from the stack frame
                        var line = frame.GetFileLineNumber ();

                        ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line.ToString());
                }
            }

            ProfilerHelper.Log (0,"Before target method call of ExecuteNonQuery");

            // This 0 is the value returned when no non-public ExecuteNonQuery is found.
            int res = (int) 0;
            ExceptionDispatchInfo failure = null;

            // Only non-public instance methods are searched, so a public ExecuteNonQuery on the
            // runtime type does not match.
            System.Reflection.MethodInfo currMethod = @type.GetMethod("ExecuteNonQuery", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

            if (currMethod != null)
            {
                ProfilerHelper.Log(0, "currMethod not null.");
                try
                {
                    // Unboxing requires the target to return exactly an int; any other type throws
                    // InvalidCastException, which is captured and rethrown like a target failure.
                    res = (int) currMethod.Invoke( @this, System.Reflection.BindingFlags.DoNotWrapExceptions, null, new object[] {}, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
                
            }
            else
            {
                ProfilerHelper.Log(0, "currMethod is definitely null.");
            }

            ProfilerHelper.Log (0,"After target method call of ExecuteNonQuery");

            try
            {
                DateTime currentDate = DateTime.UtcNow;
                endTime = (currentDate.Ticks - unixEpoch.Ticks)/10000;
                long totalTime = endTime - startTime;
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                ProfilerHelper.Log (0,"After getting tlsdata in Wrapper of ExecuteNonQuery.");
        
                // Sends the elapsed milliseconds under the same fi as the start event, only when
                // startTime was set.
                if (startTime != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, fi, 1, ProfilerHelper.ND_BE_NAME, -1, totalTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                    var st = new StackTrace (e, true);
                    // Get the top stack frame
                    var frame = st.GetFrame (0);
                    // Get the line number from the stack frame
                    var line = frame.GetFileLineNumber ();

                    ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line.ToString());
            }

            // Rethrows the target's exception after telemetry, or returns its row count.
            failure?.Throw();
            return res;
        }
    }
}
