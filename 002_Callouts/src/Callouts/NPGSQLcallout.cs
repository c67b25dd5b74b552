/*
 * Wraps the parameterless ExecuteReader of an Npgsql command object and reports the call to the
 * native layer as an entry event and an exit event through NativeMethods.SendToNDC_BridgeCore. As
 * in the MongoDB wrapper, neither event depends on the isCallOut result, and the exit event
 * carries ProfilerHelper.ND_BE_NAME and the elapsed milliseconds. The real method is looked up and
 * invoked by reflection inside a single try block. As a result, lookup failures and reader
 * failures alike are logged, held and rethrown after the exit event.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using ILRewriteProfilerHelper;
namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

  public static class NpgsqlCallout
  {

    /// <summary>
    /// Returns the reader from the invoked method as object, or null when the runtime type declares
    /// no public parameterless ExecuteReader.
    /// </summary>
    public static object ExecuteReader(object _this, int opCode, int mdToken, int functionInfo)
    {
      ProfilerHelper.Log(0, "Inside the wrapper ExecuteReader of class NpgsqlCommand", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 30, "ExecuteReader");
      Type type = _this.GetType();
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      long expsqlStartTime = 0;
      long endTime = 0;

      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      ProfilerHelper.Log(2, "After Initialisation of ExecuteReader of class NpgsqlCommand", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 40, "ExecuteReader");
      DateTime localTimeFrThrdSwth;
      try
      {
        // Method entry for callee ExecuteReader.
        opCodeInt64 = (ulong)functionInfo;

        // The result is kept, but here it does not decide whether either event is sent.
        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        ProfilerHelper.Log(2, "After getting TLSdata in Wrapper of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 55, "ExecuteReader");

        localTimeFrThrdSwth = DateTime.UtcNow;
        // Start time in milliseconds since originTime; it stays 0 if an earlier entry step throws.
        expsqlStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);
        ProfilerHelper.Log(2, "Before SendToNDC_BridgeCore", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 59, "ExecuteReader");
        NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, "", -1, expsqlStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
      }
      catch (Exception e)
      {
        if (NativeMethods.getLogLevel() >= 0)
        {
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in Npgsql : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 70, "ExecuteReader");
        }
      }
      ProfilerHelper.Log(2, "Before target method call of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 77, "ExecuteReader");
      object returnValue1 = null;
      ExceptionDispatchInfo failure = null;
      MethodInfo currentMethod = null;
      try
      {


        // DeclaredOnly limits the search to methods declared on the runtime type itself, so an
        // ExecuteReader inherited from a base class is not found. The empty Type array selects the
        // overload with no parameters.
        currentMethod = type.GetMethod("ExecuteReader", BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.Instance, null, new Type[] { }, null);

        if (currentMethod != null)
        {
          // Exceptions from the invoked reader are logged, and rethrown to the caller after the
          // exit event.
          returnValue1 = currentMethod.Invoke(_this, BindingFlags.DoNotWrapExceptions, null, new Object[] { }, null);
        }
        else
        {
          // Nothing is invoked here; the exit event is still sent and null is returned.
          ProfilerHelper.Log(0, "currMethod is definitely null.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 98, "ExecuteReader");
        }

        // Reached only when neither the lookup nor the invocation threw.
        ProfilerHelper.Log(2, "After target method call of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 102, "ExecuteReader");
      }
      catch (Exception e)
      {
        // Also catches errors from GetMethod, which are rethrown later just like errors from the
        // reader.
        ProfilerHelper.Log(0, "Exception in Npgsql : " + e.Message + "", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 106, "ExecuteReader");
        failure = ExceptionDispatchInfo.Capture(e);
      }
      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        endTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        // Elapsed milliseconds covering the lookup and the invocation; for example, a start of
        // 3000 and an end of 3120 give 120.
        long msClogTime = endTime - expsqlStartTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        // The exit event (third argument 1) is sent whatever isCallOut reported for this call.
        NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, ProfilerHelper.ND_BE_NAME, -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        ProfilerHelper.Log(2, "After calling SendToNDC_BridgeCore in wrapper of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 119, "ExecuteReader");
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/NpgsqlCallout.cs", 126, "ExecuteReader");
      }

      // Rethrows the held exception after reporting; otherwise the reader, or null, is returned.
      failure?.Throw();
      return returnValue1;
    }
  }
}
