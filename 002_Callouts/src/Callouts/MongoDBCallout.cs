/*
 * Wraps an Execute method that takes a connection and a cancellation token, and reports it to the
 * native layer as an entry event and an exit event through NativeMethods.SendToNDC_BridgeCore. The
 * entry event is sent without regard to the isCallOut result. The exit event, carrying
 * ProfilerHelper.ND_BE_NAME and the elapsed milliseconds, is attempted whether or not the real
 * method was found or succeeded. The real method is looked up by name on the runtime type of _this
 * and invoked by reflection with both arguments passed through. An exception from it is held and
 * rethrown after the exit event.
 */
using System;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using ILRewriteProfilerHelper;
namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

  public static class MongoDBCallout
  {

    /// <summary>
    /// Returns whatever the invoked Execute returns, or null when the runtime type has no public
    /// instance Execute.
    /// </summary>
    public static object Execute(object _this, object connection, object cancellationToken, int opCode, int mdToken, int functionInfo)
    {
      ProfilerHelper.Log(0, "Inside the wrapper Execute of class mongoDB", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 30, "Execute");
      Type type = _this.GetType();
      // Passed through unchanged as the second argument of the invoked method.
      Object arg3 = cancellationToken;
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      long startTime = 0;
      long endTime = 0;

      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      DateTime localTimeFrThrdSwth;
      try
      {
        // Method entry for callee Execute.
        opCodeInt64 = (ulong)functionInfo;

        // The result is kept, but in this wrapper it does not decide whether either event is sent.
        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        ProfilerHelper.Log(2, "After getting TLSdata in Wrapper of Execute", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 55, "Execute");
        localTimeFrThrdSwth = DateTime.UtcNow;
        // Start time in milliseconds since originTime (ticks divided by 10000); it stays 0 if an
        // earlier entry step throws.
        startTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);
        ProfilerHelper.Log(2, "Before SendToNDC_BridgeCore", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 59, "Execute");
        NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, "", -1, startTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
      }
      catch (Exception e)
      {
        if (NativeMethods.getLogLevel() >= 0)
        {
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 70, "Execute");
        }
      }
      ProfilerHelper.Log(2, "Before target method call of Execute", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 77, "Execute");
      object returnValue1 = null;
      ExceptionDispatchInfo failure = null;
      // Searches public instance methods of the runtime type, inherited ones included, by name
      // alone.
      MethodInfo currMethod = ((type).GetMethod("Execute", BindingFlags.Public | BindingFlags.Instance));
      if (currMethod != null)
      {
        ProfilerHelper.Log(0, "currMethod not null.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 85, "Execute");
        // Exceptions from the target come unwrapped and are rethrown after the exit event.
        try
        {
          returnValue1 = currMethod.Invoke(_this, BindingFlags.DoNotWrapExceptions, null, new Object[] { connection, arg3 }, null);
        }
        catch (Exception e)
        {
          failure = ExceptionDispatchInfo.Capture(e);
        }
      }
      else
      {
        // With no method found, nothing is invoked; the exit event is still sent and null is
        // returned.
        ProfilerHelper.Log(0, "currMethod is definitely null.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 91, "Execute");
      }

      ProfilerHelper.Log(2, "After target method call of Execute", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 95, "Execute");
      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        endTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        // Elapsed milliseconds covering the lookup and the invocation; for example, a start of
        // 2000 and an end of 2035 give 35.
        long msClogTime = endTime - startTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        // The exit event (third argument 1) is sent whatever isCallOut reported for this call.
        NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, ProfilerHelper.ND_BE_NAME, -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        ProfilerHelper.Log(2, "After calling SendToNDC_BridgeCore in wrapper of Execute", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 107, "Execute");
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/MongoDBcallout.cs", 114, "Execute");
      }

      // Rethrows the held exception after reporting; otherwise the invoked method's result, or
      // null, is returned.
      failure?.Throw();
      return returnValue1;
    }
  }

}
