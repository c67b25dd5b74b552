/*
 * Wraps IDbCommand.ExecuteReader and ExecuteNonQuery so that each database call is reported to the
 * native layer. The entry event carries the command text, and the exit event carries
 * ProfilerHelper.ND_BE_NAME and the elapsed milliseconds. Both methods use the same order: ask
 * NativeMethods.isCallOut about functionInfo, read CommandText by reflection and send the entry
 * event, run the real command through the IDbCommand interface, then send the exit event and
 * rethrow any held database exception. The start timestamp links the two steps: it is set only
 * after the command text has been read, and the exit event is sent only when it is non-zero.
 */
using System;
using System.Data;
using System.Reflection;
using System.Threading;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using ILRewriteProfilerHelper;
namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

  public class IDbCommandCallout
  {
    private const string CalloutName = "IDbCommandCallout";
    /// <summary>
    /// Returns the IDataReader from the real call as object. The real call goes through a cast to
    /// IDbCommand, while the CommandText lookup uses the runtime type.
    /// </summary>
    public static object ExecuteReader(object _this, int opCode, int mdToken, int functionInfo)
    {
      ProfilerHelper.Log(0, "Inside wrapper for ExecuteReader.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 35, "ExecuteReader");
      Type type = _this.GetType();
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      // Start time in milliseconds. It stays 0 when isCallOut reports 0 or when an entry step
      // before the timestamp throws, such as reading CommandText.
      long getRequestStreamStartTime = 0;
      long amsStartTime = 0;

      // Timestamps are milliseconds since originTime, obtained by dividing 100-nanosecond ticks by
      // 10000.
      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      DateTime localTimeFrThrdSwth;
      ProfilerHelper.Log(0, "After initialization in Wrapper of ExecuteReader.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 46, "ExecuteReader");
      try
      {
        // Method entry for callee ExecuteReader.
        opCodeInt64 = (ulong)functionInfo;

        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        ProfilerHelper.Log(0, "Callout is " + ISOutCall, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 60, "ExecuteReader");
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        ProfilerHelper.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 63, "ExecuteReader");
        if (ISOutCall != 0)
        {
          // If the runtime type has no public CommandText property, GetProperty returns null and
          // this line throws NullReferenceException. The entry catch logs it, and since no start
          // time was set, the exit event is skipped too.
          String cmdText = (String)type.GetProperty("CommandText").GetValue(_this, null);

          if (!String.IsNullOrEmpty(cmdText))
          {
            // Caps the text sent to the native layer at 2048 characters. A 5000-character
            // statement is cut to its first 2048 characters, while null or empty text is sent as
            // it is.
            if (cmdText.Length > 2048)
            {
              cmdText = cmdText.Substring(0, 2048);
            }
          }

          localTimeFrThrdSwth = DateTime.UtcNow;
          getRequestStreamStartTime = (long)(((localTimeFrThrdSwth - originTime).Ticks) / 10000);
          // The entry event (third argument 0) carries the possibly shortened command text where
          // the HTTP wrappers pass an empty name.
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, cmdText, -1, getRequestStreamStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        // Logged only at native log level 0 or above; the real command still runs.
        if (NativeMethods.getLogLevel() >= 0)
        {
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 93, "ExecuteReader");
        }
      }

      // Calling of Callee and storing its value in a variable.
      ProfilerHelper.Log(0, "Before target method call of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 101, "ExecuteReader");
      // A database exception is kept until the exit event is sent, then rethrown to the caller.
      object returnValue1 = 0;
      ExceptionDispatchInfo failure = null;

      // The cast is outside any try block, so an object that is not an IDbCommand throws
      // InvalidCastException to the caller, possibly after the entry event has already been sent.
      System.Data.IDbCommand currMeth = (System.Data.IDbCommand)_this;
      try
      {
        // Unlike the HTTP wrappers, the database exception is captured here without being logged.
        returnValue1 = currMeth.ExecuteReader();
      }
      catch (Exception e1)
      {
        failure = ExceptionDispatchInfo.Capture(e1);
      }
      ProfilerHelper.Log(0, "After target method call of ExecuteReader", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 109, "ExecuteReader");
      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        amsStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        // Elapsed milliseconds; for example, a start of 1500 and an end of 1740 give 240. When the
        // entry step was skipped, this value is not sent.
        long msClogTime = amsStartTime - getRequestStreamStartTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        ProfilerHelper.Log(0, "After getting tlsdata in Wrapper of ExecuteReader.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 119, "ExecuteReader");
        // The exit event is sent only when the entry event set the start time, and the backend
        // name comes from ProfilerHelper.ND_BE_NAME rather than from the command.
        if (getRequestStreamStartTime != 0)
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, ProfilerHelper.ND_BE_NAME, -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 126, "ExecuteReader");
      }
      // Rethrows the held database exception after reporting; otherwise the reader is returned.
      failure?.Throw();
      return returnValue1;
    }

    /// <summary>
    /// Follows the same order as ExecuteReader and returns the int from IDbCommand.ExecuteNonQuery,
    /// which ADO.NET providers use for the number of rows affected.
    /// </summary>
    public static int ExecuteNonQuery(object _this, int opCode, int mdToken, int functionInfo)
    {
      ProfilerHelper.Log(0, "Inside wrapper for ExecuteNonQuery.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 140, "ExecuteNonQuery");
      Type type = _this.GetType();
      long ISOutCall = 0;
      ulong opCodeInt64 = 0;
      long getRequestStreamStartTime = 0;
      long amsStartTime = 0;

      DateTime originTime = new DateTime(1970, 1, 1, 0, 0, 0);
      DateTime localTimeFrThrdSwth;
      ProfilerHelper.Log(0, "After initialization in Wrapper of ExecuteNonQuery.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 151, "ExecuteNonQuery");
      try
      {
        // Method entry for callee ExecuteNonQuery.
        opCodeInt64 = (ulong)functionInfo;

        ISOutCall = NativeMethods.isCallOut(opCodeInt64);
        ProfilerHelper.Log(0, "Callout is " + ISOutCall, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 165, "ExecuteNonQuery");
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();

        ProfilerHelper.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 168, "ExecuteNonQuery");
        if (ISOutCall != 0)
        {
          // Same reflective lookup as in ExecuteReader; a missing CommandText property again skips
          // both events.
          String cmdText = (String)type.GetProperty("CommandText").GetValue(_this, null);

          if (!String.IsNullOrEmpty(cmdText))
          {
            // Same 2048-character cap as in ExecuteReader; for example, a 3000-character statement
            // is sent as its first 2048 characters.
            if (cmdText.Length > 2048)
            {
              cmdText = cmdText.Substring(0, 2048);
            }
          }

          localTimeFrThrdSwth = DateTime.UtcNow;
          getRequestStreamStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);
          // Entry event with the possibly shortened command text; it is sent only after the start
          // time above has been set.
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 0, cmdText, -1, getRequestStreamStartTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
        }
      }
      catch (Exception e)
      {
        if (NativeMethods.getLogLevel() >= 0)
        {
          int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
          ProfilerHelper.Log(0, "Exception in : " + e.Message + "-----line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 198, "ExecuteNonQuery");
        }
      }

      // Calling of Callee and storing its value in a variable.
      ProfilerHelper.Log(0, "Before target method call of ExecuteNonQuery", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 206, "ExecuteNonQuery");
      int returnValue1 = 0;
      ExceptionDispatchInfo failure = null;

      System.Data.IDbCommand currMeth = (System.Data.IDbCommand)_this;
      // As in ExecuteReader, an exception from the real call is rethrown after the exit event.
      try
      {
        // Runs whether or not the entry event was sent; the reporting never blocks the real
        // command.
        returnValue1 = currMeth.ExecuteNonQuery();
      }
      catch (Exception e1)
      {
        failure = ExceptionDispatchInfo.Capture(e1);
      }
      //Method exit for callee.
      try
      {
        localTimeFrThrdSwth = DateTime.UtcNow;
        amsStartTime = (long)((localTimeFrThrdSwth - originTime).Ticks / 10000);

        // Computed even when the entry step was skipped, in which case the start is 0 and the
        // guard below keeps this value from being sent.
        long msClogTime = amsStartTime - getRequestStreamStartTime;
        IntPtr tlsThrd1 = ProfilerHelper.HelperThreadLocal.getTlsData();
        ProfilerHelper.Log(0, "After getting tlsdata in Wrapper of ExecuteNonQuery.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 232, "ExecuteNonQuery");
        // As in ExecuteReader, exit is reported only when entry was.
        if (getRequestStreamStartTime != 0)
          NativeMethods.SendToNDC_BridgeCore(tlsThrd1, opCodeInt64, 1, ProfilerHelper.ND_BE_NAME, -1, msClogTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, 0, 0);
      }
      catch (Exception e)
      {
        int line1 = new System.Diagnostics.StackTrace(e, true).GetFrame(0).GetFileLineNumber();
        ProfilerHelper.Log(0, "Exception in : " + e.Message + "------line no=" + line1.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/IDbCommandCallout.cs", 239, "ExecuteNonQuery");
      }
      // Rethrows the held exception after reporting; otherwise the row count is returned.
      failure?.Throw();
      return returnValue1;
    }

  }
}
