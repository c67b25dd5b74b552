using System;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Threading;

namespace ILRewriteProfilerHelper
{ 
    public partial class ProfilerHelper
    {

	/// <summary>
	/// functionInfo, cast to ulong, is the key for both caches and for every native call below.
	/// aLocalVar is taken as the call's timestamp. args0 to args4 are the intercepted method's
	/// arguments as objects; which slot holds what depends on the branch, for example args0 is the
	/// command object for the SQL command branches and args1 is the hosting context for the ASP.NET
	/// Core branches.
	/// </summary>
	[System.Security.SecuritySafeCritical]
          public static  void  MgdEnteredFunction64(uint methodId, long functionInfo, long  aLocalVar,  object  args0, object  args1,  object  args2 ,  object  args3, object args4)
          {

                    // The base time is set to the Unix epoch only while it still holds
                    // DateTime.MinValue, so later calls leave an already set value alone.
                    if (HelperThreadLocal.baseTime == DateTime.MinValue)
                        HelperThreadLocal.baseTime = new DateTime(1970, 1, 1, 0, 0, 0);             

                    // The name lookup below runs before the try block, so an exception raised
                    // while resolving or caching the name is not caught by the handler at the end
                    // of the method.
                    string method = null;
                    // The long is reinterpreted as unsigned, so a negative value wraps around; for
                    // example -1 becomes 18446744073709551615. The same ulong is used as the key
                    // in methodNameMap, calloutMap and in every native call.
                    ulong azeroBasedFunctionID = (ulong)functionInfo;                   
                    IntPtr namePtr = IntPtr.Zero;
 
                    // On a cache hit the stored name is reused; on a miss the native side is asked
                    // once and the answer is stored, so each key pays for the native lookup and
                    // the string marshalling only the first time it is seen.
                    if (methodNameMap.ContainsKey(azeroBasedFunctionID))
                    {
                        method = (string) methodNameMap[azeroBasedFunctionID];
                    }
                    else
                    {
                        // getName hands back a pointer to an ANSI string; PtrToStringAnsi copies
                        // it into a managed string, and for IntPtr.Zero it yields null. Whatever
                        // comes back, null included, is stored under the key at the next step.
                        namePtr = NativeMethods.getName(azeroBasedFunctionID);
                        method = Marshal.PtrToStringAnsi(namePtr);
                        methodNameMap[azeroBasedFunctionID] = (string)method;
                    }

          try{
                   // The timestamp is taken from aLocalVar and passed unchanged into both
                   // timestamp slots of every SendToNDC_BridgeCore call below, except
                   // FinishRequest, which passes 0 in the first slot.
                   long aTimeStamp = 0;
                   aTimeStamp = aLocalVar;
                   // The thread's current context pointer is read once up front. Branches that
                   // need it test it against IntPtr.Zero; some branches replace it before use,
                   // such as the ASP.NET Core request start, the thread-pool execute branches and
                   // FPNAME.
                   IntPtr tlsData = HelperThreadLocal.getTlsData();

                    // Zero from the lookup means the method is not a callout and leads to the
                    // plain branch at the end; a non-zero value is compared with the EventType
                    // constants in the switch.
                    int isCallOut = 0;

                    // Same cache-on-first-use pattern as the name map: isCallOut is asked once per
                    // key and the integer answer, zero included, is remembered in calloutMap.
                    if (calloutMap.ContainsKey(azeroBasedFunctionID))
                    {
                        isCallOut = (int)calloutMap[azeroBasedFunctionID];
                    } 
           
                    else
                    {
                        isCallOut = NativeMethods.isCallOut(azeroBasedFunctionID);
                        calloutMap[azeroBasedFunctionID] = isCallOut;
                    }              
     
                    // Every non-zero event type enters the switch; a value that matches none of
                    // the listed cases lands in default, which sends a plain record when a context
                    // exists.
                    if (isCallOut != 0)
                    {
                        switch (isCallOut)
                        {
                            // START_FP covers request-level entries. Only three method suffixes do
                            // anything here; any other name reaching this case falls through to
                            // the break at the end without sending a record.
                            case (int)EventType.START_FP: 
                                    string url = "UnknownUrl"; string curentInstance = null;
                                    // Matching is by suffix of the resolved name, so any name that
                                    // ends with this text selects the branch, whatever precedes
                                    // it.
                                    if (method.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync"))
                                    {
                                        // args1 is the hosting application's context object; its
                                        // HttpContext is read by reflection through a property
                                        // named HttpContext. If that property is missing,
                                        // GetProperty returns null and the following GetValue
                                        // throws, which the outer catch logs.
                                        Type type = ((object)args1).GetType();
                                        if (type == null)
                                        {
                                            Log(1, "The type object is null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1660, "MgdEnteredFunction64");
                                            break;
                                        }

                                        // The reflected value is cast to the ASP.NET Core
                                        // HttpContext, so an object of another type throws
                                        // InvalidCastException and ends the call in the outer
                                        // catch.
                                        Microsoft.AspNetCore.Http.HttpContext context = (Microsoft.AspNetCore.Http.HttpContext)type.GetProperty("HttpContext").GetValue(args1, null);

                                        if(context == null)
                                        {
                                            Log(1, "HttpContext is passed null for ProcessRequestNotificationPrivate", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1672, "MgdEnteredFunction64");
                                            break;
                                        }

                                        // The URL recorded is only the request path, without host
                                        // or query string.
                                        Microsoft.AspNetCore.Http.PathString p = context.Request.Path;
                                        url = p.ToString();
                                        // The incoming header value is cast from StringValues to
                                        // string; when the header is absent the StringValues is
                                        // empty and the cast yields null, which is what getTlsData
                                        // receives as curentInstance.
                                        curentInstance = (string) context.Request.Headers["CavNDFPInstance"];

                                        //Currently not supporting Core nested urls and hence not calling the stop fp
                                        tlsData = HelperThreadLocal.getTlsData(context, curentInstance, url, args1);

                                        // The context-aware getTlsData overload replaces the value
                                        // read at the top; if it gives IntPtr.Zero nothing is sent
                                        // and the helper depth is left unchanged.
                                        if(tlsData == IntPtr.Zero) 
                                            break;

                                        // The start record carries the request path as its text
                                        // and -1 as the status. The returned pointer is turned
                                        // into a managed string and stored in strspan, as every
                                        // record call below does.
                                        IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, url, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCData);
                                        //Increment helper count for nested method callout
                                        HelperThreadLocal.incrementHelperDepth(method);
                                    }

                                    else if (method.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
                                    {
                                        // The System.Web entry does not refresh or check tlsData
                                        // and never assigns url, so the record goes out with the
                                        // pointer read at the top and the text "UnknownUrl".
                                        IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, url, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCData);

                                        //Increment helper count for nested method callout
                                        HelperThreadLocal.incrementHelperDepth(method);
                                    }
                                    
                                    else if (method.EndsWith("Logger.logfile"))
                                    {
                                        // Log file entries need both a context and a non-zero
                                        // answer from SetenableNDNFDataTransferForPH; if either is
                                        // missing the message is dropped.
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        int flag = NativeMethods.SetenableNDNFDataTransferForPH();
                                        if(flag == 0)
                                            break;

                                        // args1 is cast straight to string, so a non-string
                                        // argument throws InvalidCastException and is logged by
                                        // the outer catch; a null or empty message is skipped.
                                        string args = (string)args1; 
                                        if (!string.IsNullOrEmpty(args))
                                            NativeMethods.dumpLogMessage_Bridge(tlsData, args);
                                    }
                                    // Ends START_FP for all its sub-branches; the Logger.logfile
                                    // branch sends no SendToNDC_BridgeCore record of its own.
                                    break;

                            // THREAD_POOL hands the context from the thread that queues work to
                            // the thread that runs it. The queueing branches store tlsData in
                            // async_op_hashmap under the work object's hash code, and the
                            // executing branches look it up with the same hash and install it on
                            // their own thread.
                            case (int)EventType.THREAD_POOL:
                                    // Queueing needs a live context on the calling thread; without
                                    // one nothing is stored and the execute side will find no
                                    // entry.
                                    if (method.EndsWith("System.Threading.ThreadPool.QueueUserWorkItemHelper"))
                                    {
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        object args = args0;
                                    
                                        if (args == null)
                                        {
                                            Log(1, "AsyncOP QueueUserWorkItemHelper Enqueue- QueueUserWorkItemCallBack object passed null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1739, "MgdEnteredFunction64");
                                            break;
                                        }

                                        long apt;
                                        // The key is the queued callback's hash code widened to
                                        // long. ExecuteWorkItem recomputes the hash of the object
                                        // it receives, which is how the entry is found again on
                                        // the pool thread.
                                        apt = args.GetHashCode();
                                        // All reads and writes of async_op_hashmap in this method
                                        // take lockObject, since queueing and executing happen on
                                        // different threads.
                                        lock (lockObject)
                                        {
                                                // Insert if new, otherwise replace: a second enqueue
                                                // with the same hash code overwrites the earlier
                                                // context, so the most recent queueing thread wins.
                                                if(!async_op_hashmap.ContainsKey(apt))
                                                    async_op_hashmap.Add(apt, tlsData);
    
                                                else
                                                {
                                                    async_op_hashmap.Remove(apt);
                                                    async_op_hashmap.Add(apt, tlsData);
                                                }
                                        }
                                    }

                                    else  if (method.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem"))
                                    {
                                        bool bRet;

                                        // On the execute side args0 is the work item itself; a
                                        // null item is logged and nothing else happens.
                                        object apt = args0;

                                        if (apt == null)
                                        {
                                            Log(1, "AsyncOP ExecuteWorkItem- 0th argument passed null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1763, "MgdEnteredFunction64");
                                            break;
                                        }

                                        long qk = apt.GetHashCode();
                        
                                       // TryGetValue sets tlsData to IntPtr.Zero when the key is
                                       // missing, which turns into the early break below. The
                                       // lookup and the removal take the lock separately, and the
                                       // entry is removed whether or not it was found.
                                       lock (lockObject)
                                           async_op_hashmap.TryGetValue(qk, out tlsData);

                                       lock (lockObject)
                                       {
                                           bRet = async_op_hashmap.Remove(qk);
                                       }

                                        // No stored context means the item was queued without one,
                                        // or was never seen by the queueing branch; the pool
                                        // thread is then left untouched.
                                        if (tlsData == IntPtr.Zero)
                                            break;

                                        // The depth is raised first and then the captured pointer
                                        // is installed as this thread's context, so later callouts
                                        // on the pool thread report under the context of the
                                        // thread that queued the work.
                                        HelperThreadLocal.incrementHelperDepth(method);
                                        HelperThreadLocal.setTlsData(tlsData);
                                    }

                                    else  if (method.EndsWith("System.Runtime.IOThreadScheduler.ScheduleCallbackLowPriNoFlow"))
                                    {

                                        // Same insert-or-replace scheme as
                                        // QueueUserWorkItemHelper, but the key object is args1
                                        // here, not args0.
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        object args = args1;

                                        if (args == null)
                                        {
                                            Log(1, "AsyncOP [" + method + "] 1st argument passed null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1803, "MgdEnteredFunction64");
                                            break;
                                        }

                                        long apt;
                                        apt = args.GetHashCode();
  
                                        lock (lockObject)
                                        {
                                                if(!async_op_hashmap.ContainsKey(apt))
                                                    async_op_hashmap.Add(apt, tlsData);

                                                else
                                                {
                                                    async_op_hashmap.Remove(apt);
                                                    async_op_hashmap.Add(apt, tlsData);
                                                }
                                        }
                                    }

                                    else  if (method.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest"))
                                    {
                                        // Executes the counterpart of
                                        // ScheduleCallbackLowPriNoFlow: args0's hash code is
                                        // looked up and removed, and if no entry exists the
                                        // context is sought again through
                                        // getTlsData_from_Bridge_Context_Items using the method
                                        // name.
                                        bool bRet;

                                        object apt = args0;

                                        if (apt == null)
                                        {
                                            Log(1, "AsyncOP [" + method + "] 0th argument passed null for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1826, "MgdEnteredFunction64");
                                            break;
                                        }

                                        long apt1 = apt.GetHashCode();

                                        lock (lockObject)
                                           async_op_hashmap.TryGetValue(apt1, out tlsData);

                                        lock (lockObject)
                                        {
                                            bRet = async_op_hashmap.Remove(apt1);
                                        }

                                        // This fallback is what sets this branch apart from
                                        // ExecuteWorkItem: a missing map entry does not end the
                                        // call unless the context-items lookup also returns
                                        // IntPtr.Zero.
                                        if (tlsData == IntPtr.Zero)
                                        {
                                            //Passing the signature to get tlsdata from Context Items
                                            tlsData = getTlsData_from_Bridge_Context_Items(method);
                                            if(tlsData == IntPtr.Zero)
                                                break;
                                        }

                                        // Here the pointer is installed before the depth is
                                        // raised, the reverse of the ExecuteWorkItem order, and a
                                        // record with empty text follows.
                                        HelperThreadLocal.setTlsData(tlsData);
                                        HelperThreadLocal.incrementHelperDepth(method);

                                        int iStateInner=0;
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                    }

                                    else  if (method.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || method.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream"))
                                    {

                                        // Outgoing HttpWebRequest branch: a context is required,
                                        // args0 must be the HttpWebRequest itself (a null request
                                        // just stops), and the backend name is worked out from the
                                        // request and the configured backend-name setting.
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        HttpWebRequest args = (HttpWebRequest)args0;
                                        if (args == null)
                                            break;

                                        int configBackendName = get_configBackendName();
                                        string backendName = getBackendName(args, configBackendName);

                                            string oldHeaders;
                                            IntPtr r;     
                                        
                                            // Headers.Get returns null for a missing header, so a
                                            // header is added only when the request has no
                                            // non-empty value for it. The value comes from
                                            // getCallOutInfoHeader for this context and backend; a
                                            // zero pointer or empty string leaves the request
                                            // unchanged.
                                            if (string.IsNullOrEmpty(args.Headers.Get("CavNDFPInstance")))
                                            {
                                                r = NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                                if(r != IntPtr.Zero)
                                                {
                                                    oldHeaders = Marshal.PtrToStringAnsi(r);
                                                    if (!string.IsNullOrEmpty(oldHeaders))
                                                    {
                                                        // Remove before Add so the request ends up with
                                                        // exactly one value for this header rather than an
                                                        // appended second value.
                                                        args.Headers.Remove("CavNDFPInstance");
                                                        args.Headers.Add("CavNDFPInstance", oldHeaders);
                                                    }
                                                }
                                            }

                                        // The record is sent even when no header was added, with
                                        // empty text and status -1.
                                        int iStateInner=0;
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                    }

                                    else if (method.EndsWith("log4net.ILog.Error"))
                                    {
                                        // log4net Error calls only mark the call with an
                                        // empty-text record; the message arguments are not read.
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        int iStateInner=0;
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                    }

                                    else if (method.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException"))
                                    {
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        // Stack details are sent only when
                                        // enableStackTraceFromPH_Bridge answers 1; with any other
                                        // answer the branch goes straight to the plain record at
                                        // the end.
                                        int stateflag = NativeMethods.enableStackTraceFromPH_Bridge();
                                        if(stateflag == 1)
                                        {
                                            object exceptionobj = args1;

                                            // A null exception argument breaks out of the case,
                                            // which also skips the plain record sent further down.
                                            if (exceptionobj == null)
                                            {
                                                Log(1, "Enter:Exception instance is passed null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1943, "MgdEnteredFunction64");
                                                break;
                                            }

                                            // The test is on the text of the runtime type's name,
                                            // so any type whose full name contains "Exception" is
                                            // accepted and then cast to Exception.
                                            if (exceptionobj.GetType().ToString().Contains("Exception"))
                                            {
                                                var myexception = (Exception)exceptionobj;

                                                // StackTrace(exception, true) asks for file and line
                                                // info; when no symbols are available GetFileName
                                                // returns null and GetFileLineNumber returns 0.
                                                // Frame 0 is the first frame of the exception's
                                                // trace.
                                                var frames = new System.Diagnostics.StackTrace(myexception, true).GetFrames();
                                                int FrameCount = new System.Diagnostics.StackTrace(myexception, true).FrameCount;
                                                int fileLineNo = new System.Diagnostics.StackTrace(myexception, true).GetFrame(0).GetFileLineNumber();
                                                string fileName = new System.Diagnostics.StackTrace(myexception, true).GetFrame(0).GetFileName();
                                                string MethodName = new System.Diagnostics.StackTrace(myexception, true).GetFrame(0).GetMethod().Name.ToString();
                                                string ClassName = new System.Diagnostics.StackTrace(myexception, true).GetFrame(0).GetMethod().DeclaringType.ToString();
                                                // ClassMethod joins the declaring type and the
                                                // method name with a dot; for example type
                                                // Shop.Orders and method Save give
                                                // "Shop.Orders.Save".
                                                string ClassMethod = ClassName + "." + MethodName;

                                                // The four branches cover all combinations of inner
                                                // exception and file info. "FileName" stands in when
                                                // no line info is available, and "ExceptionCause:-"
                                                // stands in when there is no inner exception.
                                                if ((myexception.InnerException == null) && (fileName == null))
                                                {
                                                    NativeMethods.sendStackTraceDetails(tlsData, myexception.StackTrace, "FileName", myexception.GetType().ToString(), ClassName.ToString(), myexception.Message, ClassMethod, fileLineNo, "ExceptionCause:-");
                                                }

                                                else if (myexception.InnerException == null)
                                                {
                                                    NativeMethods.sendStackTraceDetails(tlsData, myexception.StackTrace, fileName, myexception.GetType().ToString(), ClassName.ToString(), myexception.Message, ClassMethod, fileLineNo, "ExceptionCause:-");
                                                }
                                                else if (fileName == null)
                                                {
                                                    NativeMethods.sendStackTraceDetails(tlsData, myexception.StackTrace, "FileName", myexception.GetType().ToString(), ClassName.ToString(), myexception.Message, ClassMethod, fileLineNo, myexception.InnerException.ToString());
                                                }
                                                else
                                                {
                                                    NativeMethods.sendStackTraceDetails(tlsData, myexception.StackTrace, fileName, myexception.GetType().ToString(), ClassName.ToString(), myexception.Message, ClassMethod, fileLineNo, myexception.InnerException.ToString());
                                                }
                                            }
                                        }

                                        // Reached whether or not stack details were sent, as long
                                        // as no break fired above; the record carries empty text
                                        // and status -1.
                                        int iStateInner=0;
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                    }

                                    // End of START_FP handling for all its sub-branches.
                                    break;

                            // STOP_FP closes a request. Without a context there is nothing to
                            // close, so the call is logged with the method name and thread id and
                            // ends.
                            case (int)EventType.STOP_FP: 
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        Log(1, "Break as tlsData is null from Bridge, CallContext and ND_TX_DATA for method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 1990, "MgdEnteredFunction64");
                                        break;
                                    }

                                    else if (method.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.DisposeContext"))
                                    {
                                        // As in the start branch, args1 carries the HttpContext
                                        // property read by reflection; a missing property throws
                                        // and is logged by the outer catch.
                                        Microsoft.AspNetCore.Http.HttpContext context = (Microsoft.AspNetCore.Http.HttpContext)args1.GetType().GetProperty("HttpContext").GetValue(args1, null);

                                        if(context == null)
                                        {
                                            Log(1, "FinishPipeline: context null for method:" + method, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2002, "MgdEnteredFunction64");
                                            break;
                                        }

                                        // The status stays -1 when there is no Response object; -1
                                        // also suppresses the header capture below.
                                        int statusCode = -1;
                                        if(context.Response != null)
                                            statusCode = context.Response.StatusCode;

                                        var responseHeaders = context.Response;

                                        // Response headers are flattened into
                                        // "name=value&name=value"; an '=' inside a value is first
                                        // escaped as %3d so it cannot be mistaken for the
                                        // name/value separator.
                                        StringBuilder stringBuilder = new StringBuilder();

                                        foreach (var usrHdr in responseHeaders.Headers)
                                        {
                                            // The StringValues header value is converted to
                                            // string, which joins several values with commas;
                                            // those commas become %2C in the escaping step below.
                                            string value = new StringBuilder(usrHdr.Value).Replace("=", "%3d").ToString();
                                            stringBuilder.Append(usrHdr.Key + "=" + value + "&");
                                        }
                       
                                        // The trailing '&' (and any trailing space) left by the
                                        // loop is trimmed; no headers at all gives an empty
                                        // string, which skips the capture call.
                                        string headers = stringBuilder.ToString().TrimEnd(new[] { '&', ' ' });
                                        // Keeps the string when its length is at most 2048 and
                                        // cuts it to the first 2048 characters otherwise. The cut
                                        // is made before the second escaping pass, so the escaped
                                        // text can be longer than 2048.
                                        headers = (headers.Length - 2048 <= 0) ? headers : headers.Substring(0, 2048);
                            
                                        // Second escaping pass. For example headers Content-Type:
                                        // text/html and X-A: a=b become
                                        // "Content-Type=text/html&X-A=a%3db" and then
                                        // "Content-Type=text%2Fhtml&X-A=a%3db"; '&' and '='
                                        // separators are left as they are.
                                        string headersVarified = new StringBuilder(headers).Replace(",", "%2C").Replace("\n", "%0A").Replace("\r", "%0D").Replace("'" , "%27").Replace("\"", "%22").Replace("\\" , "%5C").Replace("|", "%7C").Replace(":", "%3A").Replace("^", "%5E").Replace("/","%2F").ToString();

                                        try
                                        {
                                            // The capture call is made only with a known status
                                            // and non-empty headers; the flag slot is reset to 0
                                            // afterwards either way, and an exception here is
                                            // logged without stopping the branch.
                                            if (!string.IsNullOrEmpty(headersVarified) && statusCode != -1)
                                                NativeMethods.CaptureHttpReqRespHeaders(tlsData, headersVarified, "resp", statusCode);
                                            Thread.SetData(httpReqRespFlagSlot, 0);
                                        }
                                        catch (Exception ex)
                                        {
                                            int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                            Log(0,"Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception in httpReqRespFlagSlot: "+ex.Message+"---line no="+tmp_lineno,"/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs",2059,"MgdEnteredFunction64");
                                        }
                            
                                        int iStateInner=0;
                                        // Unlike the start record, this one carries the response
                                        // status code.
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", statusCode, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);

                                        // ND_ORIG_REQUEST in the context's Items gates the
                                        // endFP_Bridge call; removing it first means a second
                                        // DisposeContext on the same context finds no key and does
                                        // not end the request again. strspan then holds
                                        // endFP_Bridge's answer rather than the record's.
                                        if(context!=null && context.Items != null && context.Items.ContainsKey(ND_ORIG_REQUEST))
                                        {
                                            context.Items.Remove(ND_ORIG_REQUEST);
                                            IntPtr r = NativeMethods.endFP_Bridge(tlsData, azeroBasedFunctionID, statusCode, aTimeStamp);
                                            strspan = Marshal.PtrToStringAnsi(r);
                                        }

                                    }

                                    else if (method.EndsWith("System.Web.HttpRuntime.FinishRequest"))
                                        {
                                            // System.Web requests end with status -1 fixed; no
                                            // status code is read from the request here.
                                            int iStatus = -1;

                                        try
                                        {
                                            // When the thread's httpReqRespFlag data slot holds 1
                                            // it is reset to 0. A failure here, such as an empty
                                            // slot that cannot be unboxed to int, is logged
                                            // together with the current stack trace, and the
                                            // branch goes on.
                                            if (httpReqRespFlagSlot != null)
                                            {
                                                if(((int)Thread.GetData(Thread.GetNamedDataSlot("httpReqRespFlag"))) == 1)
                                            {
                                                    Thread.SetData(httpReqRespFlagSlot, 0);
                                                }
                                            }
                                        }
                                        catch (Exception ex)
                                        {
                                            int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                                Log(0,"Exception in httpReqRespFlagSlot: "+ex.Message+"-----line no"+tmp_lineno,"/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs",2097,"MgdEnteredFunction64");                                         
                                                string stackTrace = System.Environment.StackTrace;
                                              Log(0,"MgdEnteredFunction64-StackTrace:\n"+stackTrace,"/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs",2099,"MgdEnteredFunction64");                                         
                                            }

                                        int iStateInner=0;
                                        // Both the end record and endFP_Bridge run for every
                                        // FinishRequest that has a context; this record passes 0
                                        // in the first timestamp slot and aTimeStamp only in the
                                        // second.
                                        IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", iStatus, 0, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);

                                        IntPtr r = NativeMethods.endFP_Bridge(tlsData, azeroBasedFunctionID, iStatus, aTimeStamp);
                                        strspan = Marshal.PtrToStringAnsi(r);
                                         }
                                    break;

                            // EXIT_METHOD handles outgoing HTTP calls. With no context the current
                            // managed stack is offered to SendStackTraceData and also logged when
                            // that call reports true.
                            case (int)EventType.EXIT_METHOD:
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        string stackTrace = System.Environment.StackTrace;

                                        if (NativeMethods.SendStackTraceData(stackTrace))
                                            Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2121, "MgdEnteredFunction64");
                                    }
                                    else
                                    {
                                        // The runtime type of args0 decides between the HttpClient
                                        // path and the HttpWebRequest path; a null args0 throws
                                        // here and is caught by the outer handler.
                                        Type argsType = args0.GetType();
                                        if (argsType == null)
                                        {
                                            Log(1, "Type of args[0] returned as null so breaking.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2131, "MgdEnteredFunction64");
                                        }
                                        else
                                        {
                                            bool isHttpClient = false;
                                            // A type counts as HttpClient when its full name ends
                                            // with HttpClient or HttpClientHandler; such an
                                            // instance is handled only for the three
                                            // SendAsync/GetAsync names, and other names on it send
                                            // nothing.
                                            if (argsType.FullName.EndsWith("System.Net.Http.HttpClient") || argsType.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
                                                isHttpClient = true;

                                            if (isHttpClient)
                                            {
                                                if (method.EndsWith("System.Net.Http.HttpClient.SendAsync") || method.EndsWith("System.Net.Http.HttpClientHandler.SendAsync") || method.EndsWith("System.Net.Http.HttpClient.GetAsync"))
                                                {
                                                    // getHttpClientRequest works out the
                                                    // HttpRequestMessage from the instance and args1;
                                                    // without a message nothing is added or sent.
                                                    HttpRequestMessage requestMessage = getHttpClientRequest(args0, args1);
                                                    if (requestMessage == null)
                                                    {
                                                        Log(0, "Enter:HttpRequestMessage passed null", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2150, "MgdEnteredFunction64");
                                                        break;
                                                    }

                                                    int configBackendName = get_configBackendName();
                                                    string backendName = getBackendNameForHttpClient(requestMessage, configBackendName);

                                                    // A header is added only when the message does not
                                                    // already carry one; a zero pointer from
                                                    // getCallOutInfoHeader is logged, and an empty
                                                    // string adds nothing.
                                                    if (!requestMessage.Headers.Contains("CavNDFPInstance"))
                                                    {
                                                        IntPtr r = NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                                        if (r == IntPtr.Zero)
                                                        {
                                                            Log(2, "getCallOutInfoHeader returned null for method: " + method, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2164, "MgdEnteredFunction64");
                                                        }
                                                        else
                                                        {
                                                            string callOutHeader = Marshal.PtrToStringAnsi(r);
                                                            if (!string.IsNullOrEmpty(callOutHeader))
                                                            {
                                                                requestMessage.Headers.Add("CavNDFPInstance", callOutHeader);
                                                            }
                                                        }
                                                    }

                                                    int iStateInner=0;
                                                    // The HttpClient record is sent with status 200
                                                    // fixed, whether or not a header was added.
                                                    IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", 200, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                                    strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                                }
                                            }
                                            else if (method.EndsWith("System.Net.HttpWebRequest.GetResponse") || method.EndsWith("System.Net.HttpWebRequest.BeginGetResponse"))
                                            {
                                                if(tlsData == IntPtr.Zero)
                                                    break;

                                                HttpWebRequest args = (HttpWebRequest)args0;
                                                if (args == null)
                                                    break;

                                                int configBackendName = get_configBackendName();
                                                string backendName = getBackendName(args, configBackendName);

                                                string oldHeaders;
                                                IntPtr r;

                                                // Same header rule as GetRequestStream, except that
                                                // the value is added without a prior Remove; the
                                                // condition already ensures no non-empty value is
                                                // present.
                                                if (string.IsNullOrEmpty(args.Headers.Get("CavNDFPInstance")))
                                                {
                                                    r = NativeMethods.getCallOutInfoHeader(tlsData, backendName);
                                                    if(r == IntPtr.Zero)
                                                    {
                                                        Log(2, "getCallOutInfoHeader returned null for method: " + method, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2218, "MgdEnteredFunction64");
                                                    }
                                                    else
                                                    {
                                                        oldHeaders = Marshal.PtrToStringAnsi(r);
                                                        if (!string.IsNullOrEmpty(oldHeaders))
                                                        {
                                                            args.Headers.Add("CavNDFPInstance", oldHeaders);
                                                        }
                                                    }
                                                }

                                                int iStateInner=0;
                                                // Records with status 200 fixed, logs the returned
                                                // string, then hands the request and context to
                                                // getpropogationheader, so that call sees strspan
                                                // already updated.
                                                IntPtr ptrNDCDataInner = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", 200, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                                strspan = Marshal.PtrToStringAnsi(ptrNDCDataInner);
                                                Log(0, "Before calling grtpropogationheader function --strspan sendtondc "+strspan, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2255, "MgdEnteredFunction64");
                                                getpropogationheader(args0, tlsData);
                                            }
                                        }
                                    }
                                    break;

                              // SQL_OBJECTS groups database, cache and queue calls. Without a
                              // context the stack is offered to SendStackTraceData and the case
                              // ends.
                              case (int)EventType.SQL_OBJECTS:
                                   if (tlsData == IntPtr.Zero)
                                   {
                                        string stackTrace = System.Environment.StackTrace;

                                       if (NativeMethods.SendStackTraceData(stackTrace))
                                          Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2365, "MgdEnteredFunction64");
                                       break;
                                   }

                                      // Connection-open calls for these clients are recognised but
                                      // deliberately produce no record; only command execution is
                                      // reported.
                                      if (method.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") ||
                                           method.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") ||
                                          method.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync"))
                                      {
                                        break;
                                      }

				      else if (method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") ||
							method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") ||
							method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
				      {
						// For the distributed-cache string helpers, the key is the second argument
						// and args0 is the cache object. The key's value is read with the cache's
						// own Get, as GetString reads it.
						Type instanceObj = ((object)args1).GetType();
						// args1 is cast to string as the key and read through getCachedString
						// before the type test below, so a failure in either call happens before
						// that test.
						string key = (string)args1;
						string value = getCachedString(args0, key);
						      if (instanceObj == null)
						      {
								      Log(0, "Enter:RedisCache object is passed null ", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2389, "MgdEnteredFunction64");
								      break;
						      }
						      // The record text here is the shared ND_BE_NAME field, which the
						      // Redis and MongoDB branches assign, and the third argument is 1
						      // rather than the 0 used elsewhere.
						      IntPtr returnObj = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 1, ND_BE_NAME, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null,   null , aTimeStamp, 0);
						      strspan = Marshal.PtrToStringAnsi(returnObj);
				      }

                                        else if (method.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") ||
                                                 method.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader")||
                                                 method.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery"))
                                                 
                                        {
                                            // For SqlCommand calls args0 is the command. Its hash
                                            // code is taken here and passed as the last argument
                                            // of the record, unboxed back to int.
                                            Type q = ((object)args0).GetType();
                                            object commandObject = ((object)args0).GetHashCode();

                                            if (q == null)
                                            {
                                                Log(1, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2416, "MgdEnteredFunction64");
                                                break;
                                            }

                                            // CommandText is read by reflection by property name;
                                            // a type without that property makes GetProperty
                                            // return null and the outer catch log the failure.
                                            string commandText = (string)q.GetProperty("CommandText").GetValue(((object)args0), null);

                                            string arrValue = null;

                                            // Parameter extraction has its own catch, so a failure
                                            // there is logged and the record still goes out with
                                            // arrValue left null.
                                            try
                                            {
                                                arrValue = GetParameterValueForSql(((object)args0));
                                            }
                                            catch (Exception ex)
                                            {
                                                int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                                Log(1, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2432, "MgdEnteredFunction64");

                                            }

                                            // Long SQL is cut to its first 2048 characters; for
                                            // example a 5000-character statement is sent as
                                            // characters 0 to 2047. Null or short text is passed
                                            // as is.
                                            if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                                            {
                                                commandText = commandText.Substring(0, 2048);
                                            }
                                            
                                            // The record carries the SQL text, the parameter
                                            // string in the tenth slot and the command's hash code
                                            // in the last slot.
                                            IntPtr r = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, commandText, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, arrValue, aTimeStamp, (int)commandObject);
                                            strspan = Marshal.PtrToStringAnsi(r);
                                        }

                                    else if (method.EndsWith("RabbitMQ.Client.Impl.ModelBase.QueueDeclare") ||
                                                 method.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicGet")
                                              )
                                    {
                                        // RabbitMQ QueueDeclare and BasicGet reaching this case
                                        // only send a record whose text is a single space.
                                        Type q = ((object)args0).GetType();
                                        if (q == null)
                                        {
                                                Log(1, "Enter:BasicGet instance is passed null ", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2451, "MgdEnteredFunction64");
                                                break;
                                        }
                                        IntPtr r = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, " ", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,
                                                0,  null, null, aTimeStamp,   0);
                                        strspan = Marshal.PtrToStringAnsi(r);
                                    }

                                    else if (method.EndsWith("MySqlConnector.MySqlConnection.Open"))
                                        {
                                        // The MySqlConnector connection string is read by
                                        // reflection when the property exists;
                                        // getBackendNameForSql is called even when it stays null,
                                        // and no record is sent for the open call.
                                        Type instanceObj = ((object)args0).GetType();
                                        string conString = null;
                                        PropertyInfo pInfo = instanceObj.GetProperty("ConnectionString");
                                        if (pInfo != null)
                                            conString = (string)pInfo.GetValue(((object)args0), null);

                                        getBackendNameForSql(conString);

                                    }

                                    else if (method.EndsWith("MySqlConnector.MySqlCommand.ExecuteReader"))
                                    {
                                        // Same command handling as SqlCommand. The return below
                                        // leaves the method; because nothing follows the switch,
                                        // this ends the call exactly as a break would.
                                        Type q = ((object)args0).GetType();
                                        if (q == null)
                                        {
                                                Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs",2473,"MgdEnteredFunction64");
                                                return;
                                        }

                                        string commandText = (string)q.GetProperty("CommandText").GetValue(((object)args0), null);

                                        string arrValue = null;

                                        try
                                        {
                                            arrValue = GetParameterValueForSql(((object)args0));
                                        }
                                        catch (Exception ex)
                                        {
                                            int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                            Log(0, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2485, "MgdEnteredFunction64");
                                        }

                                        if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                                        {
                                            commandText = commandText.Substring(0, 2048);
                                        }

                                            int iStateInner=0;
                                            object commandObject = ((object)args0).GetHashCode();

                                            // Before the native call the command object and the
                                            // type code 8 are stored in this thread's
                                            // threadLocalData. The pointer returned by this call
                                            // is not turned into a string, so strspan keeps its
                                            // earlier value.
                                            threadLocalData.Value.responseObject = (object)args0;
                                            threadLocalData.Value.responseType = 8;

                                            IntPtr r1 = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0,  commandText, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, arrValue, aTimeStamp, (int)commandObject);
                                    }
                                    break;

                                    // Npgsql_SQL has no context check at its start. The connection
                                    // string is passed to getBackendNameForSql only when the
                                    // ConnectionString property exists, unlike the MySQL open
                                    // branch.
                                    case (int)EventType.Npgsql_SQL:
                                    if (method.EndsWith("Npgsql.NpgsqlConnection.Open"))
                                    {
                                        Type instanceObj = ((object)args0).GetType();
                                        string conString = null;
                                        PropertyInfo pInfo = instanceObj.GetProperty("ConnectionString");
                                        if (pInfo != null)
                                        {
                                            conString = (string)pInfo.GetValue(((object)args0), null);
                                            getBackendNameForSql(conString);
                                        }

                                    }
                                    else if (method.EndsWith("Npgsql.NpgsqlCommand.ExecuteReader"))
                                            {
                                                // Mirrors the MySqlConnector command branch: text
                                                // via reflection, parameters via
                                                // GetParameterValueForSql with their own catch,
                                                // 2048-character cut, command object stored in
                                                // threadLocalData, and the hash code in the last
                                                // slot.
                                                Type q = ((object)args0).GetType();
                                        if (q == null)
                                        {
                                                Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2520, "MgdEnteredFunction64");
                                            return;
                                        }

                                                string commandText = (string)q.GetProperty("CommandText").GetValue(((object)args0), null);

                                                string arrValue = null;

                                                try
                                                {
                                                    arrValue = GetParameterValueForSql(((object)args0));
                                                }
                                                catch (Exception ex)
                                                {

                                                int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                                Log(0, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message+ "---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2532, "MgdEnteredFunction64");

                                                }

                                                if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                                                {
                                                    commandText = commandText.Substring(0, 2048);
                                                }

                                                int iState=0;
                                                object commandObject = ((object)args0).GetHashCode();

                                           threadLocalData.Value.responseObject = (object)args0;
                                           threadLocalData.Value.responseType = 8;

                                                IntPtr r1 = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0,  commandText, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, arrValue, aTimeStamp,  (int)commandObject);
                                        }
                                        break;

                           // LOG_API forwards a message from a custom logging method; which
                           // argument holds it comes from the native side.
                           case (int)EventType.LOG_API:
                                 if (tlsData == IntPtr.Zero)
                                    break;
 
                                    bool logEntrySent = false;
                                    try
                                    {
                                        // getArgsPosForCustomLog gives a 1-based position: 1
                                        // selects args0, 2 args1 and so on up to 5 for args4. For
                                        // example a position of 3 reads args2. Any other value is
                                        // logged and leaves the message null.
                                        int messageloc = NativeMethods.getArgsPosForCustomLog(method);
                                    string Logmessage = null;
                                    if (messageloc == 1)
                                    {
                                        // Only an argument whose runtime type is exactly string is
                                        // used; a null argument at the chosen position throws on
                                        // GetType and goes to the catch below.
                                        if (args0.GetType() == typeof(string))
                                        {
                                            Logmessage = (string)(args0);
                                        }
                                    }
                                    else if (messageloc == 2)
                                    {
                                        if (args1.GetType() == typeof(string))
                                        {
                                            Logmessage = (string)(args1);
                                        }
                                    }
                                    else if (messageloc == 3)
                                    {
                                        if (args2.GetType() == typeof(string))
                                        {
                                            Logmessage = (string)(args2);
                                        }
                                    }
                                    else if (messageloc == 4)
                                    {
                                        if (args3.GetType() == typeof(string))
                                        {
                                            Logmessage = (string)(args3);
                                        }
                                    }
                                    else if (messageloc == 5)
                                    {
                                        if (args4.GetType() == typeof(string))
                                        {
                                            Logmessage = (string)(args4);
                                        }
                                    }
                                    else
                                    {
                                        Log(0, "Position of argument in method is greater than 4 or equal to 0 and currently we do not handle for these cases.", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2805, "MgdEnteredFunction64");
                                    }

                                    // A null or empty message is not dumped, but the record below
                                    // is still sent.
                                    if (!string.IsNullOrEmpty(Logmessage))
                                        {
                                        NativeMethods.dumpLogMessage_Bridge(tlsData, Logmessage);
                                    }

                                    IntPtr ptrNDCDataLog = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp, 0);
                                    strspan = Marshal.PtrToStringAnsi(ptrNDCDataLog);
                                    // Set only after the first record has gone out, so it stays
                                    // false when anything above throws.
                                    logEntrySent = true;

                                }
                                    catch (Exception ex)
                                    {
                                        int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                        Log(0, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message + "---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2820, "MgdEnteredFunction64");
                                    }

					 // This second record, with the method name as its text, is sent only when
					 // the try/catch failed before the first one was sent.
					 IntPtr ptrNDCDataNone;
					 // Sent with the method name as text; in that case strspan is taken from this
					 // record.
					 if (!logEntrySent)
					 {
					     ptrNDCDataNone = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, method, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null , aTimeStamp, 0);
					     strspan = Marshal.PtrToStringAnsi(ptrNDCDataNone);
					 }

                                break;

                                // REDIS handles StackExchange.Redis and distributed-cache calls.
                                // With no context the stack is offered to SendStackTraceData and
                                // the case ends.
                                case (int)EventType.REDIS:
                                            if(tlsData == IntPtr.Zero)
                                            {
                                                 string stackTrace = System.Environment.StackTrace;

                                                 if (NativeMethods.SendStackTraceData(stackTrace))
                                                     Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2273, "MgdEnteredFunction64");
                                                 break;
                                            }

                                             if (method.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect"))
                                             {
                                                 // Connecting clears the shared ND_BE_NAME field, the
                                                 // text used by the distributed-cache branch under
                                                 // SQL_OBJECTS; no record is sent for Connect.
                                                 ND_BE_NAME= "";
                                             }

                                              else if (method.EndsWith("StackExchange.Redis.RedisDatabase.StringSet") ||
                                             method.EndsWith("StackExchange.Redis.RedisDatabase.StringSetAsync") ||
                                             method.EndsWith("StackExchange.Redis.RedisDatabase.StringGet") ||
                                             method.EndsWith("StackExchange.Redis.RedisDatabase.StringGetAsync"))
                                             {
                                                 string LogMessage = null;
                                                 // The record text is a fixed operation label, not
                                                 // the Redis key; for example a name ending in
                                                 // RedisDatabase.StringSetAsync produces "SET_ASYNC".
                                                 // Since matching is by suffix, "StringGet" does not
                                                 // match a name ending in "StringGetAsync".
                                                 if (method.EndsWith("StackExchange.Redis.RedisDatabase.StringGet"))
                                                     LogMessage = "GET";
                                                 else if (method.EndsWith("StackExchange.Redis.RedisDatabase.StringSetAsync"))
                                                     LogMessage = "SET_ASYNC";
                                                 else if (method.EndsWith("StackExchange.Redis.RedisDatabase.StringSet"))
                                                     LogMessage = "SET";
                                                 else if (method.EndsWith("StackExchange.Redis.RedisDatabase.StringGetAsync"))
                                                     LogMessage = "GET_ASYNC";

					 IntPtr ptrNDCDataRedis;
					 ptrNDCDataRedis = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, LogMessage, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null , aTimeStamp, 0);
					 strspan = Marshal.PtrToStringAnsi(ptrNDCDataRedis);
                                             }

                                             else if (method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") ||
                                             method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") ||
                                                 method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                             {
                                                 Type instanceObj = ((object)args1).GetType();
                                                 // The key read from args1 is overwritten with an
                                                 // operation label below, so the record carries
                                                 // "GET", "SET" or "GET_ASYNC" rather than the cache
                                                 // key. Unlike the SQL_OBJECTS variant, the third
                                                 // argument here is 0.
                                                 string key = (string)args1;

                                             if (instanceObj == null)
                                                 {
                                                     Log(0, "Enter:RedisCache object is passed null ", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2336, "MgdEnteredFunction64");
                                                     break;
                                                 }

                                                 if (method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString"))
                                                     key = "GET";
                                                 else if (method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString"))
                                                     key = "SET";
                                                 else if (method.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync"))
                                                     key = "GET_ASYNC";

                                                     IntPtr returnObj = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, key, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null,   null , aTimeStamp, 0);
                                                     strspan = Marshal.PtrToStringAnsi(returnObj);
                                             }
                                             break;

				    // MongoClient covers MongoDB driver calls. With no context the stack is
				    // offered to SendStackTraceData and the case ends.
				    case (int)EventType.MongoClient:
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        string stackTrace = System.Environment.StackTrace;

                                        if (NativeMethods.SendStackTraceData(stackTrace))
                                            Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2554, "MgdEnteredFunction64");
                                        break;
                                    }

                                    if (method.EndsWith("MongoDB.Driver.MongoClientSettings.FromConnectionString"))
                                    {
                                        
                                            Type instanceObj = ((object)args0).GetType();
                                            if(instanceObj == null)
                                            {
                                                    Log(1, "instance is passed null for [" + method + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2563, "MgdEnteredFunction64");                                            
                                                    break;
                                            }

                                            //This is the connectionStr as : "mongodb://localhost:27017/admin"
                                            string[] conArr = ((string)args0).Split(':');
                                            ND_BE_NAME = string.Format("NA|{0}|{1}|NA|{2}|NA|NA|NA|NA|NA", conArr[1].Substring(2), conArr[2], conArr[0]);
                                    }
                                    else if (method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.InsertOneAsync") ||
                        method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.ReplaceOne") ||
                                        method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.Find") ||
                        method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.DeleteOneAsync") ||
                        method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.DeleteManyAsync") ||
                        method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.UpdateManyAsync"))
                                    {
                                        // For these extension methods the label starts empty, so
                                        // the record text is just the suffix, such as "_INSERT"; a
                                        // name matching none of the suffix tests, such as Find,
                                        // sends an empty string.
                                        string operation = String.Empty;

                                        if (method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.InsertOneAsync"))
                                            operation += "_INSERT";
                                        else if (method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.ReplaceOneAsync") || method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.ReplaceOne"))
                                            operation += "_REPLACE";
                                        else if (method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.UpdateOneAsync") || method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.UpdateManyAsync"))
                                            operation += "_UPDATE";
                                        else if (method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.DeleteOneAsync") || method.EndsWith("MongoDB.Driver.IMongoCollectionExtensions.DeleteManyAsync"))
                                            operation += "_DELETE";

                                        IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, operation, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCData);
                                    }
                                    else if (method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") ||
                    method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") ||
                    method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") ||
                    method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") ||
                    method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") ||
                    method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
                                    {
                                        Type instanceObj = ((object)args0).GetType();
                                        if(instanceObj == null)
                                        {
                                                Log(1, "instance is passed null for [" + method + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2632, "MgdEnteredFunction64");
                                                break;
                                        }

                                        // For collection methods the namespace is read by
                                        // reflection from args0's CollectionNamespace property,
                                        // and its FullName prefixes the label.
                                        object collectionNamespace = instanceObj.GetProperty("CollectionNamespace").GetValue(((object)args0), null);

                                        if (collectionNamespace == null)
                                        {
                                                Log(1, "collectionNamespace is passed null for [" + method + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2640, "MgdEnteredFunction64");
                                                break;
                                        }

                                        string collection = (string)(collectionNamespace.GetType().GetProperty("FullName").GetValue(collectionNamespace, null));
                                        Log(1, "inside mgdentered: collection: " + collection, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2644, "MgdEnteredFunction64");
                                        // For example a collection namespace "shop.orders" and a
                                        // DeleteManyAsync call give the record text
                                        // "shop.orders_DELETE".
                                        string operation = collection;

                                        if (method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync"))
                                            operation += "_INSERT";
                                        else if (method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync"))
                                            operation += "_REPLACE";
                                        else if (method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync"))
                                            operation += "_UPDATE";
                                        else if (method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || method.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync"))
                                            operation += "_DELETE";

                                        IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, operation, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCData);
                                    }

                                    break;

                            // ORACLE_SQL covers both Oracle clients. With no context the stack is
                            // offered to SendStackTraceData and the case ends; Open calls send
                            // nothing.
                            case (int)EventType.ORACLE_SQL:
                                    if (tlsData == IntPtr.Zero)
                                    {
                                        string stackTrace = System.Environment.StackTrace;

                                        if (NativeMethods.SendStackTraceData(stackTrace))
                                            Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2683, "MgdEnteredFunction64");
                                        break;
                                    }

                                    if (method.EndsWith("System.Data.OracleClient.OracleConnection.Open") ||
                                      method.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open"))
                                    {
                                        break;
                                    }

                                    // The System.Data.OracleClient commands send the (possibly
                                    // cut) SQL text without parameters and with 0 in the hash-code
                                    // slot.
                                    if (method.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") ||
                                     method.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal"))
                                    {
                                        Type q = ((object)args0).GetType();

                                        if (q == null)
                                        {
                                            Log(0, "Enter:OracleConnection instance is passed null for ["+ method + "]", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2707, "MgdEnteredFunction64");
                                            break;
                                        }

                                        string commandText = (string)q.GetProperty("CommandText").GetValue(((object)args0), null);

                                        if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                                        {
                                            commandText = commandText.Substring(0, 2048);
                                        }

                                        IntPtr r1 = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0,  commandText, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(r1);
                                    }

                                    else if (method.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") ||
                                         method.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery"))

                                    {
                                        Type q = ((object)args0).GetType();

                                        if (q == null)
                                        {
                                                Log(0, "Enter:ExecuteQuery instance is passed null for System.Data.SqlClient", "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2728, "MgdEnteredFunction64");
                                            break;
                                        }

                                        string commandText = (string)q.GetProperty("CommandText").GetValue(((object)args0), null);

                                        string arrValue = null;

                                        try
                                        {
                                            // The managed Oracle driver also sends parameters,
                                            // extracted by GetParameterValueForOracle; a failure
                                            // there is logged and arrValue stays null.
                                            arrValue = GetParameterValueForOracle(((object)args0));
                                        }
                                        catch (Exception ex)
                                        {
                                            int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                            Log(0, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message+"---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2742, "MgdEnteredFunction64");
                                        }

                                        if (!string.IsNullOrEmpty(commandText) && commandText.Length > 2048)
                                        {
                                            commandText = commandText.Substring(0, 2048);
                                        }

                                        IntPtr r1 = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, commandText, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, arrValue, aTimeStamp, 0);
                                        strspan = Marshal.PtrToStringAnsi(r1);
                                    }
                                    break;

                                case (int) EventType.FPNAME:
                                    // FPNAME starts a new flow named after the method itself, then
                                    // reads the context pointer back from the native side rather
                                    // than relying on the value read at the top.
                                    int iFlag = 0;
                                    NativeMethods.startFP_BridgeCore(null, method, "btStr", null, null, null, 0, aTimeStamp, ref iFlag);
                                        tlsData = NativeMethods.getTlsData_Bridge();

                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        // The record's text is the method name; with no context
                                        // after the start call nothing is sent.
                                        IntPtr ptrNDCDataFP = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, method, -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataFP);
                                        break;

                                 case (int)EventType.RABBIT_MQ:
						    // For RabbitMQ consume and publish the text of args0 is turned into a
						    // connection string and passed to getCallOutInfoHeader; this case does
						    // not check tlsData before those calls.
						    if (method.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume"))
						    {
							    string callingmethod = ((object)args0).ToString();
							    string connectionStringMQ = getConnectionStringForMQ(callingmethod);

							    IntPtr r = NativeMethods.getCallOutInfoHeader(tlsData, connectionStringMQ);

							    // Both RabbitMQ records carry empty text and status -1.
							    IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
							    strspan = Marshal.PtrToStringAnsi(ptrNDCData);
						    }

						    else if (method.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish"))
						    {
							    string callingmethod = ((object)args0).ToString();
							    string connectionStringMQ = getConnectionStringForMQ(callingmethod);

							    IntPtr r = NativeMethods.getCallOutInfoHeader(tlsData, connectionStringMQ);

							    IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
							    strspan = Marshal.PtrToStringAnsi(ptrNDCData);
						    }
                                        break;

                                    case (int)EventType.THREAD_ENTRY:
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        // The helper depth is read before it is raised at the end
                                        // of this case, so only an entry at depth 0 pushes the
                                        // pointer to the native side with setTlsData_Bridge;
                                        // nested entries on the same thread skip that step.
                                        int PHDepth = (int)HelperThreadLocal.getHelperDepth();
                                        if(PHDepth < 1)
                                        {
                                           NativeMethods.setTlsData_Bridge(tlsData);
                                        }

                                        IntPtr ptrNDCDataProcess = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataProcess);
                                        HelperThreadLocal.incrementHelperDepth(method);
                                        break;

                                    default:
                                        if(tlsData == IntPtr.Zero)
                                            break;

                                        // Unlisted event types send a plain record with empty text
                                        // when a context exists.
                                        IntPtr ptrNDCDataDefault = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId,0,  null, null, aTimeStamp,0);
                                        strspan = Marshal.PtrToStringAnsi(ptrNDCDataDefault);
                                       break;
                             }
                    }
 
                    else
                    {
                        // Non-callout methods: without a context the only action is to log the
                        // stack for Socket.InitializeSockets; with one, the pointer value is
                        // logged and a plain record is sent.
                        if (tlsData == IntPtr.Zero)
                        {
                            if (method.EndsWith("System.Net.Sockets.Socket.InitializeSockets"))
                            {
                                string stackTrace = System.Environment.StackTrace;

                                Log(1, "StackTrace dumped:\n" + stackTrace, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2901, "MgdEnteredFunction64");
                            }
                        }

                        else
                        {
                                Log(1, "HERE tlsdata:" + tlsData.ToString(), "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2908, "MgdEnteredFunction64");
                            IntPtr ptrNDCData = NativeMethods.SendToNDC_BridgeCore(tlsData, azeroBasedFunctionID, 0, "", -1, aTimeStamp, (ulong)System.Threading.Thread.CurrentThread.ManagedThreadId, 0, null, null, aTimeStamp, 0);
                            strspan = Marshal.PtrToStringAnsi(ptrNDCData);
                       }
                }
          }

          catch (Exception ex)
          {
              // Any exception in the dispatch ends here and is not rethrown, so it does not reach
              // the instrumented method. The logged line number comes from the exception's first
              // frame and is 0 when no symbols are available.
              int tmp_lineno = new System.Diagnostics.StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
              Log(0, "Exception Occurred: For method: [" + method + "] for thread id: [" + System.Threading.Thread.CurrentThread.ManagedThreadId + "] Exception: [" + ex.Message+"---line no="+tmp_lineno, "/home/team/review_4.13.0/priteria/prod-src/core/netdiagnosticsagent/dotnetagent/agent/ProfilerHelperCoreLatest/ProfilerHelper.cs", 2919, "MgdEnteredFunction64");
          }
      }
     }
}
