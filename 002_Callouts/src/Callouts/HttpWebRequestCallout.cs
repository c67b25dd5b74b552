/*
 * Wraps the synchronous GetResponse and GetRequestStream calls of an HttpWebRequest so that each
 * call is reported to the native layer through NativeMethods.SendToNDC_BridgeCore, first as an
 * entry event and then as an exit event. Each wrapper asks NativeMethods.isCallOut whether the
 * function id passed in as functionInfo should be tracked. It then records a start time in
 * milliseconds, calls the real method and sends the elapsed time. Failures in the reporting steps
 * are logged and swallowed, while an exception from the real call is held and rethrown after the
 * exit event, so the caller sees the same outcome as an unwrapped call. GetRequestStream also
 * attaches a CavNDFPInstance header, and both wrappers can mark the request with a CallOutDone
 * header that the other one reads.
 */
using System;
using System.Threading;
using System.Runtime.InteropServices;
using System.Runtime.ExceptionServices;
using ILRewriteProfilerHelper;
namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

  public static class HttpWebRequestCallout
  {
    private const string CalloutName = "HttpWebRequest";
    /// <summary>
    /// Returns the WebResponse of the real call as object, or rethrows the real call's exception
    /// once the exit step has run.
    /// </summary>
    public static object GetResponse(object HttpWebRequest, int opCode, int mdToken, int functionInfo)
    {
      ProfilerHelper.Log(2, "Inside wrapper for GetResponse.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 45, "GetResponse");
      // The cast sits outside any try block, so an argument of another type throws
      // InvalidCastException to the caller before any event is sent.
      System.Net.HttpWebRequest currMethodObj = (System.Net.HttpWebRequest)HttpWebRequest;
      // Stays 0 when isCallOut reports 0 or throws, and that 0 suppresses both the entry event and
      // the exit event.
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      long getResponseStartTime = 0;
      long amsStartTime = 0;

      // Timestamps are (now - originTime).Ticks / 10000, turning 100-nanosecond ticks into
      // milliseconds; 1.5 seconds after originTime gives 15,000,000 ticks and so 1500 ms.
      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      DateTime localTimeFrThrdSwth;
      try
      {
        // Method entry for callee GetResponse.
        opCodeInt64 = (ulong)functionInfo;

        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        // The thread handle goes with every event; the exit step fetches it again instead of
        // reusing this value.
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        if (ISOutCall != 0)
        {
          int config_backendName = ProfilerHelper.get_configBackendName();
          string backendName = ProfilerHelper.getBackendName(currMethodObj, config_backendName);
          localTimeFrThrdSwth = DateTime.UtcNow;
          getResponseStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);
          // A third argument of 0 marks the entry event; the exit event passes 1 and puts the
          // duration where this start timestamp goes.
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, "", -1, getResponseStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        // Entry failures are logged only when the native log level is 0 or higher, and they never
        // stop the real call.
        if (NativeMethods.getLogLevel() >= 0)
        {
          // GetFileLineNumber of the top stack frame is 0 when debug symbols are unavailable.
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 104, "GetResponse");
        }
      }
      // Calling of Callee and storing its value in a variable.
      object returnValue1 = null;
      // Holds the real call's exception so that it can be rethrown later with its original stack
      // trace.
      ExceptionDispatchInfo failure = null;
      // Any exception from the real GetResponse is logged here, and rethrown to the caller after
      // the exit event is sent.
      try
      {
        returnValue1 = currMethodObj.GetResponse();
      }
      catch (Exception e1)
      {
        int line1 = new System.Diagnostics.StackTrace(e1, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in target method for getResponse: " + e1.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 128, "GetResponse");
        failure = ExceptionDispatchInfo.Capture(e1);
      }

      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        amsStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        // Elapsed milliseconds of the real call; for example, a start of 1500 and an end of 1740
        // give 240.
        long msClogTime = amsStartTime - getResponseStartTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        // Both the thread handle and the isCallOut result must be non-zero, so a call whose entry
        // event was skipped for isCallOut gets no exit event either.
        if (tlsThrd1 != IntPtr.Zero && ISOutCall != 0)
        {
          int config_backendName = ProfilerHelper.get_configBackendName();
          string backendName = ProfilerHelper.getBackendName(currMethodObj, config_backendName);
          int callOutDone = 0;
          // The first exit for a request finds no CallOutDone header, adds one and reports
          // callOutDone as 1. A later exit on the same request object reports 0, and so does an
          // exit after GetRequestStream has added the header. An exception from reading or
          // changing the headers skips the exit event and is only logged.
          if (String.IsNullOrEmpty(currMethodObj.Headers.Get("CallOutDone")))
          {
            callOutDone = 1;
            currMethodObj.Headers.Add("CallOutDone", "1");
          }
          // Unlike the entry event, the exit event carries the backend name and the callOutDone
          // flag.
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, backendName, -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, callOutDone, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 183, "GetResponse");
      }
      // Rethrows the held exception after reporting; when the real call succeeded, failure is null
      // and the response is returned.
      failure?.Throw();
      return returnValue1;
    }

    /// <summary>
    /// Follows the same entry, call and exit order as GetResponse and returns the request Stream as
    /// object. Before the entry event, it also attaches a CavNDFPInstance header taken from the
    /// native layer when the request lacks one.
    /// </summary>
    public static object GetRequestStream(object httpWebRequest, int opCode, int mdToken, int functionInfo)
    {
      System.Net.HttpWebRequest currMethodObj = (System.Net.HttpWebRequest)httpWebRequest;
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      long getRequestStreamStartTime = 0;
      long amsStartTime = 0;

      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      DateTime localTimeFrThrdSwth;
      try
      {
        // Method entry for callee GetRequestStream.
        opCodeInt64 = (ulong)functionInfo;

        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        if (ISOutCall != 0)
        {
          int config_backendName = ProfilerHelper.get_configBackendName();
          ProfilerHelper.Log(0, "After getting config_backendName in Wrapper of GetResponseAsync.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 238, "GetRequestStream");
          string backendName = ProfilerHelper.getBackendName(currMethodObj, config_backendName);
          ProfilerHelper.Log(0, "After getting backendName in Wrapper of GetResponseAsync.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 241, "GetRequestStream");
          // Get returns null when the header is absent and an empty string when it is present with
          // no value; both cases lead to a freshly set header.
          if (String.IsNullOrEmpty(currMethodObj.Headers.Get("CavNDFPInstance")))
          {
            // The result is a native pointer to an ANSI string for this thread and backend name; a
            // zero pointer or an empty string leaves the headers unchanged.
            IntPtr NDFPHdrInfo_pArray = NativeMethods.getCallOutInfoHeader(tlsThrd1, backendName);
            if (NDFPHdrInfo_pArray != IntPtr.Zero)
            {
              string Callout_x_priteria_ndfp_hdr = Marshal.PtrToStringAnsi(NDFPHdrInfo_pArray);
              if (!String.IsNullOrEmpty(Callout_x_priteria_ndfp_hdr))
              {
                // Removing first makes an existing empty entry get replaced, because Add on a name
                // that is already present appends another value to it.
                currMethodObj.Headers.Remove("CavNDFPInstance");
                currMethodObj.Headers.Add("CavNDFPInstance", Callout_x_priteria_ndfp_hdr);
              }
            }
          }
          // The start time is taken after the header work, so that work is left out of the
          // reported duration.
          localTimeFrThrdSwth = DateTime.UtcNow;
          getRequestStreamStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, "", -1, getRequestStreamStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        if (NativeMethods.getLogLevel() >= 0)
        {
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 286, "GetRequestStream");
        }
      }
      // Calling of Callee and storing its value in a variable.
      object returnValue1 = null;
      ExceptionDispatchInfo failure = null;
      try
      {
        // This runs after the header has been set, so the attached value goes out with the
        // request.
        returnValue1 = currMethodObj.GetRequestStream();
      }
      catch (Exception e1)
      {
        int line1 = new System.Diagnostics.StackTrace(e1, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in target method for GetRequestStream: " + e1.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 303, "GetRequestStream");
        failure = ExceptionDispatchInfo.Capture(e1);
      }

      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        amsStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        long msClogTime = amsStartTime - getRequestStreamStartTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        // Unlike GetResponse, only the isCallOut result is checked here, not the thread handle.
        if (ISOutCall != 0)
        {
          int config_backendName = ProfilerHelper.get_configBackendName();
          string backendName = ProfilerHelper.getBackendName(currMethodObj, config_backendName);
          ProfilerHelper.Log(0, "After getting backendName in Wrapper of GetRequestStream.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 326, "GetRequestStream");
          // Marking the request here makes a later GetResponse on the same object report
          // callOutDone as 0.
          if (String.IsNullOrEmpty(currMethodObj.Headers.Get("CallOutDone")))
          {
            currMethodObj.Headers.Add("CallOutDone", "1");
          }
          // This exit event passes an empty name and a callOutDone of 0, whatever the header check
          // above found.
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, "", -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/HttpWebRequestCallout.cs", 345, "GetRequestStream");
      }
      // Rethrows the held exception after reporting; otherwise the stream is returned.
      failure?.Throw();
      return returnValue1;
    }
  }
}
