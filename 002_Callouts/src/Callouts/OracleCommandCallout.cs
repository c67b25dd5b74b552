/*
 * Wraps a call to an object's non-public, parameterless ExecuteReader so it can be timed and
 * reported through native methods. It first asks isCallOut about the function id. If that is
 * nonzero, it reads the object's CommandText and sends a start report with the current time. It
 * then invokes the real method by reflection and sends an end report with the elapsed
 * milliseconds. Finally it returns the result or rethrows the target's exception.
 */
using System;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using System.Threading;
namespace Callouts
{
    public static class OracleCommandCallout
    {
        private const string CalloutName = "OracleCommand";
		
		/// <summary>
		/// The instance arrives as an untyped object, so its runtime type is used to find both
		/// CommandText and the target method.
		/// </summary>
		public static object ExecuteReader(object This, Int32 opCode, Int32 mdToken, Int32 functionInfo)
        {
            ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "Inside wrapper for ExecuteReader.");
            Type currentClass = This.GetType();
			long delta = 0;
            UInt64 functionId = 0;
            long start = 0;
            long end = 0;
            // Ticks count from year 1, so subtracting this value's ticks gives time since 1970;
            // dividing by 10,000 ticks per millisecond turns 12,500,000 ticks into 1,250 ms.
            DateTime epochStart = new DateTime(1970, 1, 1, 0, 0, 0);
			ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "After initialization in Wrapper of ExecuteReader.");
            try
            {
				functionId = (UInt64)functionInfo;
				// The returned value is used only as a switch, zero or nonzero.
				delta = ILRewriteProfilerHelper.NativeMethods.isCallOut(functionId);
				ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "Callout is "+delta);
                var tlsData = ILRewriteProfilerHelper.ProfilerHelper.HelperThreadLocal.getTlsData();
				ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG,"After getting tlsdata in Wrapper of ExecuteReader.");
				// A zero result skips the start report and leaves start at 0, which then skips the
				// end report too.
				if (delta != 0)
				{
					var commandtext = (string)currentClass.GetProperty("CommandText").GetValue(This);
					// Null or empty text is passed on unchanged; longer text is cut to its first
					// 2,048 characters.
					if (!String.IsNullOrEmpty(commandtext))
					{
						if (commandtext.Length > 2048)
						{
							commandtext = commandtext.Substring(0, 2048);
						}
					}

					DateTime currentTime = DateTime.UtcNow;
					start = (currentTime.Ticks - epochStart.Ticks) / TimeSpan.TicksPerMillisecond;

					// The 0 in the third argument marks this as the start report; the 1 sent later
					// marks the end report.
					ILRewriteProfilerHelper.NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 0, commandtext, -1, start, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
				}
            }
            catch (Exception e)
            {
                // Any failure while building the start report is logged and swallowed, so the
                // target method still runs.
                int currLogLevel = (int)ILRewriteProfilerHelper.NativeMethods.getLogLevel();
                if (currLogLevel >= 0)
                {
                    // Frame 0 is where the exception was thrown; its line number is 0 when no file
                    // information is available.
                    int lineno = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "-----line no=" + lineno);
                }
            }
            ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "Before target method call of ExecuteReader");
			Object result = null;
            ExceptionDispatchInfo failure = null;
            // When no such method is found, result stays null and the wrapper returns null after
            // the end report.
            MethodInfo currMethod = currentClass.GetMethod("ExecuteReader", BindingFlags.NonPublic | BindingFlags.Instance);
            if (currMethod!=null)
            {
                ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "currMethod not null.");
                // Exceptions from the target come unwrapped and are rethrown after the end report.
                try
                {
                    // The empty array matches a target that takes no arguments.
                    result=currMethod.Invoke(This, BindingFlags.DoNotWrapExceptions, null, new object[] { }, null);
                }
                catch (Exception e)
                {
                    failure = ExceptionDispatchInfo.Capture(e);
                }
            }
            else
            {
                ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "currMethod is definitely null.");                
            }

            ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "After target method call of ExecuteReader");
            try
            {
                DateTime currentTime = DateTime.UtcNow;
                end = (currentTime.Ticks - epochStart.Ticks) / TimeSpan.TicksPerMillisecond;
                // For example, a start of 1,000 and an end of 1,250 give a duration of 250 ms.
                long duration = end - start;
				// Thread-local data is fetched again here because the first fetch sits inside the
				// earlier try block's scope.
				var tlsData = ILRewriteProfilerHelper.ProfilerHelper.HelperThreadLocal.getTlsData();
				ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG,"After getting tlsdata in Wrapper of ExecuteReader.");
                // The end report is sent only when the start report set start.
                if (start != 0)
                    ILRewriteProfilerHelper.NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 1, ILRewriteProfilerHelper.ProfilerHelper.ND_BE_NAME, -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
            }
            catch (Exception e)
            {
                int lineno = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ILRewriteProfilerHelper.ProfilerHelper.Log(ILRewriteProfilerHelper.ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "------line no=" + lineno);
            }
            // Rethrowing through the captured dispatch info keeps the target's original stack
            // trace.
            failure?.Throw();
            return result;
        }
    }
}
