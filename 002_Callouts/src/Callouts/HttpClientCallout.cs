/*
 * Wraps HttpClient.GetAsync and two SendAsync overloads so that each real request runs between a
 * start report and an end report sent through NativeMethods. Each object-returning entry point
 * forwards its arguments to an async Internal method and hands back the resulting task typed as
 * object. Each Internal method first asks isCallOut whether this function is reported. If it is,
 * the method sends a start record carrying the Unix-millisecond start time, awaits the real call
 * while capturing any failure, and then sends an end record carrying the elapsed milliseconds.
 * Finally it rethrows the captured failure or returns the response. Errors raised while reporting
 * are only logged and never reach the caller.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;

using ILRewriteProfilerHelper;
namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

    /// <summary>
    /// Holds no mutable state; every value a call needs lives in that call's locals, so concurrent
    /// requests never mix their timing data.
    /// </summary>
    public static class HttpClientCallout
    {
        private const string CalloutName = "HttpClient";

        /// <summary>
        /// Because GetAsyncInternal is async, it runs synchronously up to its first incomplete
        /// await, so the start record is already sent when this method returns the task.
        /// </summary>
        public static object GetAsync(object @this, object requestUri, int opCode, int mdToken, int functionInfo)
        {
            
            return GetAsyncInternal(@this, requestUri, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// The steps run in a fixed order: decide whether to report, send the start record, run the
        /// request, send the end record, then rethrow or return. The rethrow comes last so that a
        /// failed request still produces an end record.
        /// </summary>
        public static async Task<HttpResponseMessage> GetAsyncInternal(object @this, object requestUri, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Inside wrapper for GetAsync.");
            // These casts sit outside every try block, so a wrong argument type faults the
            // returned task before any record is sent.
            HttpClient client = (HttpClient)@this;
            string reqUri = (string)requestUri;
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After initialization in Wrapper of GetAsync.");
            // These defaults are what the end block sees if the first try fails early; for
            // example, if isCallOut throws, callOut stays 0 and no end record is sent.
            long callOut = 0;
            UInt64 finfoPtr = 0;
            long startTime = 0;
            long endTime = 0;
            // The DateTime has an unspecified Kind, and subtraction ignores Kind, so UtcNow minus
            // this value gives milliseconds since the Unix epoch in UTC.
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0); // Unix epoch start
            try
            {
                // In an unchecked context a negative int widens with sign extension, so -1 becomes
                // 2^64 - 1 instead of throwing.
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Callout is " + callOut);
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of GetAsync.");
                if (callOut != 0)
                {
                    DateTime nowInUTC = DateTime.UtcNow;
                    // Integer division by 10,000 ticks per millisecond truncates the result; for
                    // example, 25,004,999 ticks becomes 2,500 ms.
                    startTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                    // The start record uses flag 0, an empty name and the absolute start time. If
                    // this call throws, callOut is already nonzero, so the end record is still
                    // sent later.
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 0, "", -1, startTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of GetAsync.");
                }
            }
            catch (Exception e)
            {
                // Logging here depends on the native log level, unlike the other two catch blocks,
                // which always log.
                if (NativeMethods.getLogLevel() >= 0)
                {
                    // GetFileLineNumber returns 0 when no symbol file is available, so the logged
                    // line number can be 0.
                    int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "-----line no=" + LineNumber);
                }
            }

            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before target method call of GetAsync");
            HttpResponseMessage response = null;
            // The failure is kept rather than thrown so that the end record below can still run.
            ExceptionDispatchInfo failure = null;
            try
            {
                // ConfigureAwait(false) lets the rest of this method continue on a thread-pool
                // thread instead of the caller's context.
                response = await client.GetAsync(reqUri).ConfigureAwait(false);
           }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in target method for GetAsync: " + e.Message + "------line no=" + LineNumber);
                // Only this wrapper logs the inner exception's message.
                if (e.InnerException != null)
                {
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "InnerException in target method for GetAsync: " + e.InnerException.Message);
                }
                // Capture keeps the original stack trace so that the later Throw reports where the
                // request actually failed.
                failure = ExceptionDispatchInfo.Capture(e);
            }
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After target method call of GetAsync");
            try
            {
                DateTime nowInUTC = DateTime.UtcNow;
                // Duration is end minus start in milliseconds; for example, a start of 1,000 and
                // an end of 1,250 gives 250. When callOut is 0, startTime stays 0, but duration is
                // then never sent.
                endTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                long duration = endTime - startTime;
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before getting tlsdata in Wrapper of GetAsync.");
                // The TLS data is read again because the code after the await may run on a
                // different thread from the one that sent the start record.
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of GetAsync.");
                if (callOut != 0)
                {
                    int isCallOutDone = 1;
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before calling SendToNDC_BridgeCore in wrapper of GetAsync");
                    // The end record uses flag 1, the name "httpClient", the duration in place of
                    // the start time and a done flag of 1. Its thread id is read after the await,
                    // so it can differ from the thread id in the start record.
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 1, "httpClient", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, isCallOutDone, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of GetAsync");
                }
            }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "------line no=" + LineNumber);
            }

            // This rethrows the captured exception with its original stack. If there was no
            // failure, the response is returned; response is only null when failure is set.
            failure?.Throw();
            return response;
        }
        /// <summary>
        /// Overload that also carries a completion option and a boxed cancellation token; it logs
        /// once here and again inside the Internal method.
        /// </summary>
        public static object SendAsync(object @this, object request, int completionOption, object cancellationToken, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Inside wrapper for SendAsyncWithParam.");
            return SendAsyncInternal(@this, request, completionOption, cancellationToken, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// Follows the same report, run, report, rethrow sequence as GetAsyncInternal, but sends a
        /// prepared HttpRequestMessage and passes the option and token through.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsyncInternal(object @this, object request, int completionOption, object cancellationToken, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Inside wrapper for SendAsyncInternal.");
            HttpClient client = (HttpClient)@this;
            // A failed cast here faults the returned task before isCallOut is consulted.
            HttpRequestMessage req = (HttpRequestMessage)request;
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After initialization in Wrapper of SendAsync.");
            Int64 callOut = 0;
            UInt64 finfoPtr = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0); // Unix epoch start

            try
            {
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Callout is " + callOut);
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of SendAsync.");
                if (callOut != 0)
                {
                    DateTime nowInUTC = DateTime.UtcNow;
                    startTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 0, "", -1, startTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of SendAsync.");
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "-----line no=" + LineNumber);
                }
            }

            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before target method call of SendAsync");
            HttpResponseMessage response = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // completionOption is cast straight to HttpCompletionOption. cancellationToken
                // must be a boxed CancellationToken; a null value throws when it is unboxed, and
                // that exception is logged below and rethrown like any request failure.
                response = await client.SendAsync(req, ((HttpCompletionOption)completionOption), ((CancellationToken)cancellationToken)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in target method for SendAsync: " + e.Message + "------line no=" + LineNumber);
                // Unlike the GetAsync wrapper, this catch block does not log any inner exception.
                failure = ExceptionDispatchInfo.Capture(e);
            }
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After target method call of SendAsync");
            try
            {
                DateTime nowInUTC = DateTime.UtcNow;
                endTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                long duration = endTime - startTime;
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before getting tlsdata in Wrapper of SendAsync.");
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of SendAsync.");
                if (callOut != 0)
                {
                    int isCallOutDone = 1;
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before calling SendToNDC_BridgeCore in wrapper of SendAsync");
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 1, "httpClient", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, isCallOutDone, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of SendAsync");
                }
            }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "------line no=" + LineNumber);
            }

            failure?.Throw();
            return response;
        }

        /// <summary>
        /// Overload without an option or token; it forwards to the five-argument SendAsyncInternal,
        /// which calls HttpClient.SendAsync with its defaults.
        /// </summary>
        public static object SendAsync(object @this, object request, int opCode, int mdToken, int functionInfo)
        {
            return SendAsyncInternal(@this, request, opCode, mdToken, functionInfo);
        }

        /// <summary>
        /// Uses the same reporting sequence as the other two wrappers; only the request call
        /// differs.
        /// </summary>
        public static async Task<HttpResponseMessage> SendAsyncInternal(object @this, object request, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Inside wrapper for SendAsync.");
            HttpClient client = (HttpClient)@this;
            HttpRequestMessage req = (HttpRequestMessage)request;
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After initialization in Wrapper of SendAsync.");
            long callOut = 0;
            UInt64 finfoPtr = 0;
            long startTime = 0;
            long endTime = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0); // Unix epoch start


            try
            {
                finfoPtr = (UInt64)functionInfo;
                callOut = NativeMethods.isCallOut(finfoPtr);
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Callout is " + callOut.ToString());

                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of SendAsync.");
                if (callOut != 0)
                {
                    DateTime nowInUTC = DateTime.UtcNow;
                    startTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 0, "", -1, startTime, (UInt64)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of SendAsync.");
                }
            }
            catch (Exception e)
            {
                if (NativeMethods.getLogLevel() >= 0)
                {
                    int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "-----line no=" + LineNumber);
                }
            }

            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before target method call of SendAsync");
            HttpResponseMessage response = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // With no option given, HttpClient.SendAsync waits for the full response content
                // before this await completes.
                response = await client.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in target method for SendAsync: " + e.Message + "------line no=" + LineNumber);
                failure = ExceptionDispatchInfo.Capture(e);
            }
            ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After target method call of SendAsync");
            try
            {
                DateTime nowInUTC = DateTime.UtcNow;
                endTime = (nowInUTC - baseTime).Ticks / TimeSpan.TicksPerMillisecond;
                // If callOut is nonzero but the start block threw before it set startTime,
                // duration equals endTime, the full Unix-millisecond count.
                long duration = endTime - startTime;
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before getting tlsdata in Wrapper of SendAsync.");
                IntPtr tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After getting tlsdata in Wrapper of SendAsync.");
                if (callOut != 0)
                {
                    int isCallOutDone = 1;
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Before calling SendToNDC_BridgeCore in wrapper of SendAsync");
                    NativeMethods.SendToNDC_BridgeCore(tlsData, finfoPtr, 1, "httpClient", -1, duration, (UInt64)Thread.CurrentThread.ManagedThreadId, isCallOutDone, null, null, 0, 0);
                    ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "After calling SendToNDC_BridgeCore in wrapper of SendAsync");
                }
            }
            catch (Exception e)
            {
                int LineNumber = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                ProfilerHelper.Log(ProfilerHelper.LogLevel.DEBUG, "Exception in : " + e.Message + "------line no=" + LineNumber);
            }

            // As in the other wrappers, the rethrow happens only after the end record, so callers
            // see the same exception the request raised.
            failure?.Throw();
            return response;
        }
    }
}
