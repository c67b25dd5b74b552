/*
 * Wraps DbCommand's reader, non-query and scalar execution so that a run is reported to the native
 * bridge as a start event and then an end event carrying the elapsed milliseconds. Each wrapper
 * follows the same order. It reports the start inside a try, runs the real command while capturing
 * any exception, and reports the end inside a second try. It then rethrows the captured exception
 * or returns the result. Exceptions raised while reporting are caught and logged rather than
 * passed on. The non-query and scalar paths report only when isCallOut returns nonzero, and they
 * send up to 2048 characters of the command text at start; the reader path sends an empty text.
 */
using System;
using System.Threading;
using System.Net.Sockets;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ExceptionServices;
using ILRewriteProfilerHelper;
using System.Data;
using System.Data.Common;

namespace Callouts
{
    using ProfilerHelper = ILRewriteProfilerHelper.ProfilerHelper;

  public static class DbCommandCallout
    {
        private const string CalloutName = "DbCommandCallout";

        /// <summary>
        /// The behavior value arrives as an int and is cast to CommandBehavior. The reader runs
        /// between the two guarded reporting blocks and is returned to the caller.
        /// </summary>
        public static object ExecuteDbDataReader(object @this, int behavior, int opCode, int mdToken, int functionInfo)
        {
            ProfilerHelper.Log(ProfilerHelper.LogLevel.Info, "Inside the wrapper of ExecuteDbDataReader of class DBCommand", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",36,  "ExecuteDbDataReader");
            DbCommand command = (DbCommand) @this;
            // Behavior bits pass through unchanged. For example, 33 becomes SingleResult |
            // CloseConnection, so closing the returned reader also closes the connection.
            CommandBehavior enumBehavior = (CommandBehavior)behavior;
            long callOut = 0;
            ulong functionId = 0;
            IntPtr tlsData;
           long s_time = 0;
            long e_time = 0;
            long diff = 0;
            
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime endTime ;
          try
          {
            // The unchecked conversion sign-extends a negative id: a functionInfo of -1 becomes
            // ulong 18446744073709551615.
            functionId = (ulong)functionInfo;
            callOut = NativeMethods.isCallOut(functionId);

            tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

            
                 endTime = DateTime.UtcNow;
                // Ticks are 100 ns, so dividing by 10000 gives milliseconds since the Unix epoch;
                // this start time is the base for the duration sent at the end.
                s_time = ( endTime - baseTime).Ticks / 10000;

               // Event code 0 marks the start, and the empty text field is where the other
               // wrappers send the SQL.
               NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 0/*EventNotification.SEND_START*/,
                                               "",-1, s_time, (ulong) Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);
            
          }
           catch(Exception ee)
            {
              // The exception is logged only when the native log level is at least Error's numeric
              // value; otherwise it passes silently.
              if(NativeMethods.getLogLevel() >= (int) ProfilerHelper.LogLevel.Error)
              {
                  // The true flag loads file information, and frame 0 is the innermost frame,
                  // where the exception was thrown; its reported position is 0 when no debug
                  // symbols are available.
                  StackTrace t = new StackTrace(ee, true);
                  StackFrame sf = t.GetFrame(0);
                  int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
                  ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "-----line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",77, "ExecuteDbDataReader");
               
              }
            }

            // A failure of the reader is rethrown to the caller once the end event is sent.
            DbDataReader reader = null;
            ExceptionDispatchInfo failure = null;
            try
            {
                // The timed span ends as soon as the reader is returned, so time spent reading
                // rows later is not part of the reported duration. The caller owns the reader and
                // must dispose it.
                reader = command.ExecuteReader(enumBehavior);
            }
            catch (Exception ee)
            {
                // Capturing the exception instead of rethrowing it here lets the end event go out
                // even when the command fails.
                failure = ExceptionDispatchInfo.Capture(ee);
            }

            try{
                  endTime = DateTime.UtcNow;
                  e_time = ( endTime - baseTime).Ticks / 10000;
                  diff = e_time - s_time;
                  // Thread data is read again after the command, and the end event is skipped when
                  // it is zero.
                  tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                 if(tlsData != IntPtr.Zero)
                  {
                        int cbTableSizeValue = 0;
                         NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 1/*EventNotification.SEND_END*/,
                         "",-1, diff, (ulong) Thread.CurrentThread.ManagedThreadId, cbTableSizeValue, null, null, 0L, 0);
                  }
                }
                   catch (Exception ee)
                    {
                          // Unlike the start block, this catch logs regardless of the native log
                          // level.
                          StackTrace t = new StackTrace(ee, true);
                          StackFrame sf = t.GetFrame(0);
                          int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
                          ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "------line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",154, "ExecuteDbDataReader");
                    
                    }
              // Throw restores the original stack trace, so a failed command never reaches the
              // return and never hands back a null reader.
              failure?.Throw();
              return reader;
        }

        /// <summary>
        /// When the native side marks this function as a call-out, the command text is reported at
        /// start. The method then runs ExecuteNonQuery and returns its affected-row count after the
        /// end event.
        /// </summary>
        public static int ExecuteNonQuery(object @this,  int opCode, int mdToken, int functionInfo)
        {
         	// The runtime type is used to read CommandText by reflection, which works for any
         	// command exposing a public CommandText property.
         	Type tt = @this.GetType();

            long callOut = 0;
            ulong functionId = 0;
            IntPtr tlsData;
            long s_time = 0;
            long e_time = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime endTime ;
            try{
                    functionId = (ulong)functionInfo;
                    callOut = NativeMethods.isCallOut(functionId);

                    tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                    // When isCallOut returns 0, no start event is sent and s_time stays 0, which
                    // also suppresses the end event below.
                    if(callOut != 0)
	                    {
                       // A null or empty command text skips the length check and is sent as it is.
                       string sqlQuery = (string)tt.GetProperty("CommandText").GetValue(@this, null);
                          if(!string.IsNullOrEmpty(sqlQuery))
                          {
                              // Longer text is cut to its first 2048 characters, so a
                              // 5000-character query sends only characters 0 to 2047.
                              if(sqlQuery.Length > 2048)
                                sqlQuery = sqlQuery.Substring(0, 2048);
                          }
	                    	 endTime = DateTime.UtcNow;
                      	s_time = ( endTime - baseTime).Ticks / 10000;

		                    NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 0/*EventNotification.SEND_START*/,
		                                               sqlQuery,-1, s_time, (ulong) Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);
                    }

	         }
              catch(Exception ee)
              {
              if(NativeMethods.getLogLevel() >= (int) ProfilerHelper.LogLevel.Error)
                  {
              StackTrace t = new StackTrace(ee, true);
                  StackFrame sf = t.GetFrame(0);
                  int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
              ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "-----line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",230, "ExecuteNonQuery");

             }
              }

         	int result = 0;
         	// This cast sits outside the guarded blocks, so a target that is not a DbCommand
         	// throws InvalidCastException here straight to the caller.
         	DbCommand command = (DbCommand) @this;
         	// An exception from the query reaches the caller unchanged, after the end event.
         	ExceptionDispatchInfo failure = null;
         	try
         	{
         	    result = command.ExecuteNonQuery();
         	}
         	catch (Exception ee)
         	{
         	    failure = ExceptionDispatchInfo.Capture(ee);
         	}

            try{
                  endTime = DateTime.UtcNow;
                  e_time = ( endTime - baseTime).Ticks / 10000;
                  // Example: an s_time of 1,000,000 ms and an e_time of 1,000,180 ms give a diff
                  // of 180 ms.
                  long diff = e_time - s_time;
                  tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                  // The end event carries the backend name rather than the SQL text sent at start,
                  // and is sent only when the start event set s_time.
                  if(s_time != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 1/*EventNotification.SEND_END*/,
                                               ProfilerHelper.ND_BE_NAME,-1, diff, (ulong) Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);
                }
                   catch (Exception ee)
                    {
                          StackTrace t = new StackTrace(ee, true);
                          StackFrame sf = t.GetFrame(0);
                          int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
                          ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "------line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",289, "ExecuteNonQuery");
                     
                    }
            // The query's exception is rethrown with its original stack, so the default 0 is never
            // returned for a failed query.
            failure?.Throw();
            return result;
       
        }

         /// <summary>
         /// Uses the same call-out gating, text truncation and event order as ExecuteNonQuery, but
         /// returns the first column of the first row as an object.
         /// </summary>
         public static Object ExecuteScalar(object @this,  int opCode, int mdToken, int functionInfo)
        {
         	Type tt = @this.GetType();

            long callOut = 0;
            ulong functionId = 0;
            IntPtr tlsData;
            long s_time = 0;
            long e_time = 0;
            DateTime baseTime = new DateTime(1970, 1, 1, 0, 0, 0);
            DateTime endTime ;
            try{
                    functionId = (ulong)functionInfo;
                    callOut = NativeMethods.isCallOut(functionId);

                    tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();
                    
                    // Without the call-out flag, no events are sent for this run, because the end
                    // block also checks s_time.
                    if(callOut != 0)
	                    {
	                    	string sqlQuery = (string)tt.GetProperty("CommandText").GetValue(@this, null);
                          if(!string.IsNullOrEmpty(sqlQuery))
                          {
                              if(sqlQuery.Length > 2048)
                                sqlQuery = sqlQuery.Substring(0, 2048);
                          }
	                      	 endTime = DateTime.UtcNow;
	                      	s_time = ( endTime - baseTime).Ticks / 10000;

		                    NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 0/*EventNotification.SEND_START*/,
		                                               sqlQuery,-1, s_time, (ulong) Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);
                  
	                    }
	         }
                   catch (Exception ee)
                    {
                          if(NativeMethods.getLogLevel() >= (int) ProfilerHelper.LogLevel.Error)
                           {
                             StackTrace t = new StackTrace(ee, true);
                             StackFrame sf = t.GetFrame(0);
                             int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
                             ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "-----line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",365, "ExecuteScalar");
                           }
                    }

         	object result = null;
         	DbCommand command = (DbCommand) @this;
         	// The scalar result passes back to the caller as is. Exceptions from the query
         	// propagate after the end event.
         	ExceptionDispatchInfo failure = null;
         	try
         	{
         	    // ExecuteScalar returns null when the result set has no rows and DBNull.Value when
         	    // the first cell holds a database null; both reach the caller unchanged.
         	    result = command.ExecuteScalar();
         	}
         	catch (Exception ee)
         	{
         	    failure = ExceptionDispatchInfo.Capture(ee);
         	}

            try{
                  endTime = DateTime.UtcNow;
                  e_time = ( endTime - baseTime).Ticks / 10000;
                  long diff = e_time - s_time;
                  tlsData = ProfilerHelper.HelperThreadLocal.getTlsData();

                  // The end event carries the backend name and the elapsed time in milliseconds,
                  // and is sent only when the start event set s_time.
                  if(s_time != 0)
                    NativeMethods.SendToNDC_BridgeCore(tlsData, functionId, 1/*EventNotification.SEND_END*/,
                                               ProfilerHelper.ND_BE_NAME,-1, diff, (ulong) Thread.CurrentThread.ManagedThreadId, 0, null, null, 0L, 0);
                }
                   catch (Exception ee)
                    {
                          StackTrace t = new StackTrace(ee, true);
                          StackFrame sf = t.GetFrame(0);
                          int lNumber = sf.GetFileLineNumber();       //GETTING LINE NUMBER
                          ProfilerHelper.Log(ProfilerHelper.LogLevel.Error, "Exception in : " + ee.Message + "------line no=" + lNumber, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/DbCommandCallout.cs",423, "ExecuteScalar");
                     
                    }
            // As in the other wrappers, a captured failure is rethrown only after the end event
            // has been attempted.
            failure?.Throw();
            return result;

        }   
    }
}
