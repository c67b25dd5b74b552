/*
 * Reports the exits of instrumented methods to a native collector in the 32-bit path, adding
 * backend details for HTTP, cache, SQL, Oracle, MongoDB and RabbitMQ calls. MgdExitedFunction32
 * resolves the method's name and callout category once per function info, caches both in
 * concurrent maps, and switches on the category to pick what to read from the argument objects.
 * Each reporting branch calls NativeMethods.SendToNDC_BridgeCore with the elapsed time, the
 * managed thread id and the child thread id, then keeps the returned string in strspan. Connection
 * exits can set or clear the shared ND_BE_NAME, which later command and cache exits on any thread
 * send as their backend. Several branches also lower the per-thread helper depth and free the
 * native TLS data once it reaches zero.
 */
using System;
using System.Diagnostics;
using System.Net;
using System.Linq;
using System.Collections.Concurrent;
using System.Threading;
using System.Reflection;

using System.Reflection.Emit;
using System.Security;
using System.Runtime.InteropServices;
using System.Collections.Generic;


using System.Net.Http;
using Microsoft.AspNetCore.Http;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Callout category for each 32-bit function info. It is filled from
        /// NativeMethods.isCallOut on the first exit of a method and reused after that, so each
        /// method is classified once per process.
        /// </summary>
        public static ConcurrentDictionary<uint, int> calloutMap32 = new ConcurrentDictionary<uint, int>();
        /// <summary>
        /// Method name for each 32-bit function info, read once from NativeMethods.getName and then
        /// served from this map.
        /// </summary>
        public static ConcurrentDictionary<uint, string> methodNameMap32 = new ConcurrentDictionary<uint, string>();
        /// <summary>
        /// Counterparts of the two maps above, keyed by 64-bit function info.
        /// </summary>
        public static ConcurrentDictionary<ulong, int> calloutMap = new ConcurrentDictionary<ulong, int>();
        public static ConcurrentDictionary<ulong, string> methodNameMap = new ConcurrentDictionary<ulong, string>();
        /// <summary>
        /// Plain Dictionary that maps a 64-bit key to a native pointer. It does no locking of its
        /// own.
        /// </summary>
        private static Dictionary<Int64, IntPtr> async_op_hashmap = new Dictionary<Int64, IntPtr>();
        
        private static readonly object lockObject = new object(); /* Mutex */
        /// <summary>
        /// Backend name shared by all threads. A Redis Connect exit sets it, and disabled DB
        /// backend naming clears it to empty. Cache, SQL command, MongoDB and Oracle command exits
        /// send whatever value it holds when they run.
        /// </summary>
        public static String ND_BE_NAME = "";
        private static int logLevel = -1;
        private static int helperDepth = -1;
        private static int httpReqFlag = -1;
        private static int httpRespFlag = -1;
        private static int configBackendName = -1;
        /// <summary>
        /// String from the most recent native bridge call on any thread. It is a single static, so
        /// each exit overwrites it.
        /// </summary>
        private static String strspan = null;
        private static int enableNVNDSession = -1;
        private static int enableDBBackendName = -1;
        
        private static IntPtr NDCookiePtr2 = IntPtr.Zero;
        private static IntPtr NVCookiePtr2 = IntPtr.Zero;

        /// <summary>
        /// Each thread lazily gets its own MyThreadLocalData instance the first time it reads
        /// Value.
        /// </summary>
        private static ThreadLocal<MyThreadLocalData> threadLocalData = new ThreadLocal<MyThreadLocalData>(() => new MyThreadLocalData());
        /// <summary>
        /// ThreadStatic applies only to the field right after it. stackTraceFlagSlot and
        /// httpReqRespFlagSlot are ordinary statics shared by all threads.
        /// </summary>
        [ThreadStatic]
        private static LocalDataStoreSlot helperDepthSlot = null;
        private static LocalDataStoreSlot stackTraceFlagSlot = null;
        /// <summary>
        /// A named data slot is allocated or looked up once at type initialization. Data stored
        /// through it with Thread.SetData is still kept per thread.
        /// </summary>
        private static LocalDataStoreSlot httpReqRespFlagSlot = Thread.GetNamedDataSlot("httpReqRespFlag");

        /// <summary>
        /// Per-thread holder for a response object and a numeric response type.
        /// </summary>
        private class MyThreadLocalData
        {
            public object responseObject { get; set; }
            public int responseType { get; set; }
        }

        /// <summary>
        /// Handles one method exit. functionInfo identifies the method for the caches and the
        /// native calls. aLocalVar is used both as the input to PerfCounter.Duration and as the
        /// address of an Int64 child thread id. args0 to args4 are the instrumented method's
        /// arguments, which each branch reads by position. Nothing is reported when the thread has
        /// no native TLS data. Exceptions inside the main block are logged and not rethrown, so a
        /// failure here does not reach the instrumented method's caller.
        /// </summary>
        [SecuritySafeCritical]
        public static void MgdExitedFunction32(uint methodId, Int32 functionInfo, Int32 aLocalVar,
        object args0, object args1, object args2, object args3, object args4)
        {
            // Every native call below takes this pointer. A zero value means the thread has no
            // collector context, so the method returns before doing any lookups.
            IntPtr tlsData = HelperThreadLocal.getTlsData();
            string strFunctionName = null;

            if (tlsData == IntPtr.Zero)
               return;

            // In the default unchecked context this cast wraps, so a negative Int32 maps to a
            // large uint. For example, -1 becomes 4294967295. The same uint is used as the key in
            // both caches and in every native call.
            uint uniqueFunctionInfo = (uint)functionInfo ;

            Int64 currentNotification = 0;

           IntPtr currentFunctionName = IntPtr.Zero;

            // ContainsKey and the indexer are two separate operations. Two threads can both miss,
            // and each then calls getName. The later write replaces the earlier one with the same
            // name.
            if (methodNameMap32.ContainsKey(uniqueFunctionInfo))
                strFunctionName = methodNameMap32[uniqueFunctionInfo];
            else
            {
                currentFunctionName = NativeMethods.getName(uniqueFunctionInfo);
                // The native name is read as an ANSI string. Every branch below matches on the
                // suffix of this full name, using EndsWith.
                strFunctionName = Marshal.PtrToStringAnsi(currentFunctionName);
                methodNameMap32[uniqueFunctionInfo] = strFunctionName;
            }

            
            // Catches failures from the native calls, from reflection and from casts on the
            // arguments. They are logged in the handler at the end instead of propagating.
            try{
                      unsafe{
                            // The unsafe block is required by the pointer read of aLocalVar.
                            // endTime is computed from the same value and passed unchanged to
                            // every native call.
                            Int64 endTime = global::ProfilerHelper.PerfCounter.Duration(aLocalVar);

                            Int64 childThreadId = 0;
                            // This treats aLocalVar as the address of an 8-byte value and reads it
                            // directly. The caller must pass a valid address, or the read faults.
                            childThreadId = *(Int64*)aLocalVar;
                            

                            int iCallOutOrNot = 0 ;

                            // Same cache-then-fill pattern as the name map. A category of 0 means
                            // the method is not a callout and takes the plain report in the outer
                            // else branch.
                            if (calloutMap32.ContainsKey(uniqueFunctionInfo))
                            iCallOutOrNot = (int)calloutMap32[uniqueFunctionInfo];
                            else
                            {
                                iCallOutOrNot = NativeMethods.isCallOut(uniqueFunctionInfo);
                                calloutMap32[uniqueFunctionInfo] = iCallOutOrNot;
                            }

                            if (iCallOutOrNot != 0)
                            {
                            // Each category matches specific method names. A name that matches no
                            // branch within its category sends nothing. Category 4 frees the TLS
                            // data without reporting. Categories with no case of their own fall to
                            // default and send a plain record.
                            switch (iCallOutOrNot)
                            {
                                // Request entry points. The ASP.NET Core branch sends the real
                                // response status. The classic System.Web branch sends 0. Both
                                // lower the helper depth after reporting.
                                case 35:
                                    if(strFunctionName.EndsWith("Microsoft.AspNetCore.Hosting.HostingApplication.ProcessRequestAsync"))
                                    {
                                        try
                                        {
                                            int helperdepth = 0;
                                            int statusCode = 0;
                                            // The property is read by reflection from args1's
                                            // runtime type. If the property is missing, the call
                                            // throws a NullReferenceException. If the value is not
                                            // a DefaultHttpContext, the cast throws. Either
                                            // exception is caught by the catch block that encloses
                                            // this branch.
                                            DefaultHttpContext httpContext = (DefaultHttpContext)args1.GetType().GetProperty("HttpContext").GetValue(args1, null); 
                                            if (httpContext == null)
                                            {
                                                // Breaking out here leaves the switch without
                                                // lowering the helper depth.
                                                Log(1,"Leave:HttpContext is passed null for method: [" + strFunctionName.ToString() + "]",srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }   
                                            // The response status, for example 404, is sent in the
                                            // status slot where most other branches send -1.
                                            statusCode = httpContext.Response.StatusCode;
                                            try
                                            {
                                                // The managed thread id is sent as the notification
                                                // value, widened to ulong in the call.
                                                currentNotification = Thread.CurrentThread.ManagedThreadId ;
                                                IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", statusCode, endTime, (ulong)currentNotification, 0, null, null, childThreadId);
                                                strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                                
                                            }
                                            catch (Exception excl)
                                            {
                                                // The stack frame details are computed, but only the
                                                // fixed message is logged.
                                                var st1 = new StackTrace(excl, true);
                                                var line1 = st1.GetFrame(0).GetFileLineNumber();
                                                var lineno1 = new StackTrace(excl, true).GetFrame(0).GetFileLineNumber();
                                                Log(1,"Leave:currentNotification for method: [" + strFunctionName.ToString() + "]",srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                            }   
                                            // This runs in its own try so that a failed report
                                            // above still lowers the depth. Depth is decreased
                                            // first and then read back. For example, going from 1
                                            // to 0 with the native end flag at 1 frees the TLS
                                            // data, while going from 2 to 1 keeps it for the outer
                                            // frames.
                                            try
                                            {
                                                HelperThreadLocal.reduceHelperDepth();
                                                helperdepth = (int)HelperThreadLocal.getHelperDepth();
                                                int endfpFlag = NativeMethods.getEndfpFlag(tlsData);
                                                if(helperdepth <= 0) {
                                                    if(endfpFlag == 1) NativeMethods.freeTLSData(tlsData);
                                                }
                                            }
                                            catch (Exception ex) {
                                                var st = new StackTrace(ex, true);
                                                var line = st.GetFrame(0).GetFileLineNumber();
                                                var lineno = new StackTrace(ex, true).GetFrame(0).GetFileLineNumber();
                                            }
                                        }
                                        catch (Exception e)
                                        {
                                            var st = new StackTrace(e, true);
                                            var line = st.GetFrame(0).GetFileLineNumber();
                                            var lineno = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
                                        }   
                                    } 
                                    else if(strFunctionName.EndsWith("System.Web.HttpRuntime.ProcessRequestNoDemand"))
                                    {
                                        // Unlike the ASP.NET Core branch, this one has no inner
                                        // try blocks. Any failure jumps to the outer catch and
                                        // skips the depth reduction.
                                        int helperdepth = 0;
                                        int statusCode = 0;
                                        currentNotification = Thread.CurrentThread.ManagedThreadId ;
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", statusCode, endTime, (ulong)currentNotification, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                        HelperThreadLocal.reduceHelperDepth();
                                        IntPtr ptrhelperdepth = HelperThreadLocal.getHelperDepth();
                                        // getHelperDepth returns an IntPtr here. ToInt32 throws an
                                        // OverflowException on a 64-bit process if the value does
                                        // not fit in an Int32.
                                        helperdepth = ptrhelperdepth.ToInt32();
                                        int endfpFlag = NativeMethods.getEndfpFlag(tlsData);
                                        if(helperdepth <= 0) {
                                          if(endfpFlag == 1) NativeMethods.freeTLSData(tlsData);
                                        }
                                        
                                    }
                                    break;
                                // A mixed group of methods. Request-stream, NLog error and
                                // exception-handling exits are reported. A thread-pool work item
                                // exit only lowers the depth. The hosted request exit lowers the
                                // depth and then reports.
                                case 5:
                                    if (strFunctionName.EndsWith("System.Net.HttpWebRequest.GetRequestStream") || strFunctionName.EndsWith("System.Net.HttpWebRequest.BeginGetRequestStream")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    } else if (strFunctionName.EndsWith("System.Threading.IThreadPoolWorkItem.ExecuteWorkItem")) {
                                        HelperThreadLocal.reduceHelperDepth();
                                    }else if (strFunctionName.EndsWith("System.ServiceModel.Activation.HostedHttpRequestAsyncResult.OnBeginRequest")) {
                                        HelperThreadLocal.reduceHelperDepth();
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    else if (strFunctionName.EndsWith("NLog.Logger.Error")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    else if (strFunctionName.EndsWith("Microsoft.Practices.EnterpriseLibrary.ExceptionHandling.ExceptionManager.HandleException")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;

                                // args0's runtime type decides between the HttpClient path and the
                                // HttpWebRequest path. A null args0 throws in GetType and ends in
                                // the outer catch.
                                case 3:  // Http Web requests
                                    
                                    Type type = args0.GetType();
                                    
                                    if (type == null)
                                    {
                                      Log(1,"Type of args[0] returned as null so breaking.",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                      break;
                                    }
                                    bool isValidTypeforCallOut = false;
                                    
                                    // EndsWith on the full type name accepts both the client and
                                    // its handler, because either one can be the instance whose
                                    // SendAsync is instrumented.
                                    if(type.FullName.EndsWith("System.Net.Http.HttpClient") || type.FullName.EndsWith("System.Net.Http.HttpClientHandler"))
                                    {
                                        isValidTypeforCallOut = true;
                                    }

                                    if (isValidTypeforCallOut)
                                    {
                                        if(strFunctionName.EndsWith("System.Net.Http.HttpClient.SendAsync") || strFunctionName.EndsWith("System.Net.Http.HttpClientHandler.SendAsync") || strFunctionName.EndsWith("System.Net.Http.HttpClient.GetAsync"))
                                        {
                                            // SendAsync passes its request message; GetAsync its
                                            // address, for which a GET message stands in.
                                            HttpRequestMessage httpRequest =  getHttpClientRequest(args0, args1);

                                            if (httpRequest == null)
                                            {
                                                Log(0,"Enter:HttpClient instance is passed null",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }

                                            // The configured naming mode decides how
                                            // getBackendNameForHttpClient builds the backend name
                                            // from the request.
                                            int configuredBackendName = get_configBackendName();
                                            String backendName = getBackendNameForHttpClient(httpRequest, configuredBackendName);

                                            int headeraddflag = 0;
                                            // The CallOutDone header marks a request that has
                                            // already been reported. headeraddflag tells the
                                            // native side whether this exit added the header (1)
                                            // or found it already present (0). For example, if
                                            // HttpClient.SendAsync adds it, the handler's
                                            // SendAsync on the same message then sends 0.
                                            if (!(httpRequest.Headers.Contains("CallOutDone")))
                                            {
                                                headeraddflag = 1;
                                                httpRequest.Headers.Add("CallOutDone", "1");
                                            }
                                            // The status is always sent as 200 here, together with
                                            // the request's original URI text.
                                            IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, backendName, 200, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, headeraddflag, httpRequest.RequestUri.OriginalString, null, childThreadId);
                                            strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                        }
                                    }                                    
                                    else
                                    {
                                        if (strFunctionName.EndsWith("System.Net.HttpWebRequest.GetResponse") || strFunctionName.EndsWith("System.Net.HttpWebRequest.BeginGetResponse")) {
                                            // The direct cast throws an InvalidCastException if
                                            // args0 is neither an HttpClient nor an HttpWebRequest
                                            // type. That exception is caught by the outer catch.
                                            HttpWebRequest httpReq = (System.Net.HttpWebRequest)args0;

                                            if (httpReq == null)
                                            {
                                                Log(1,"Leave:HttpWebRequest instance is passed null for System.Net.HttpWebRequest.GetResponse",srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                                break; 
                                            }
                                            int configuredBackendName = get_configBackendName();
                                            String backendName = getBackendName(httpReq, configuredBackendName);
                                            int headeraddflag = 0;
                                            // Headers.Get returns null for a missing header, so
                                            // IsNullOrEmpty treats both a missing header and an
                                            // empty one as not yet marked.
                                            if (String.IsNullOrEmpty(httpReq.Headers.Get("CallOutDone")))
                                            {
                                                headeraddflag = 1;
                                                httpReq.Headers.Add("CallOutDone","1");
                                            }
                                            IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, backendName, 200, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, headeraddflag, httpReq.RequestUri.OriginalString, null, childThreadId);
                                            strspan = Marshal.PtrToStringAnsi(lpnd_cookie);

                                        }
                                    }
                                    break;
                                // The Redis Connect exit only records the backend name. The
                                // distributed cache exits that follow report using that shared
                                // name.
                                case 16: //Redis Cache

                                    if (strFunctionName.EndsWith("StackExchange.Redis.ConnectionMultiplexer.Connect")) {
                                        if (NativeMethods.enableDBBackendName_Bidge() == 1) {
                                            Type redisType = args0.GetType();
                                            
                                            if (redisType == null)
                                            {
                                                Log(1,"Enter:RedisCache  instance is passed null ",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }

                                            // The backend name is the text before the first colon
                                            // of the connection's ToString. For example,
                                            // "cachehost:6379,ssl=false" gives "cachehost". Split
                                            // always returns at least one element, so index 0
                                            // exists.
                                            String systemInfo = args0.ToString();
                                            String[] substrings = systemInfo.Split(':');
                                            ND_BE_NAME = substrings[0];
                                        } else {
                                            ND_BE_NAME = "";
                                        }
                                    } else if (strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;
                                // Connection opens here only read the connection string, or clear
                                // ND_BE_NAME when DB naming is disabled. Command and cache exits
                                // report with ND_BE_NAME.
                                case 10: //ADO.NET DB hit
                                    if (strFunctionName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.Open") || strFunctionName.EndsWith("Microsoft.Data.SqlClient.SqlConnection.OpenAsync") || strFunctionName.EndsWith("Microsoft.EntityFrameworkCore.Storage.RelationalConnection.OpenAsync")) {
                                        if (NativeMethods.enableDBBackendName_Bidge() == 1) {
                                            Type sqlClientType = args0.GetType();
                                            
                                            if (sqlClientType == null)
                                            {
                                                Log(1,"Enter:SqlConnection instance is passed null for [" + strFunctionName.ToString() + "]",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }

                                            // Reading ConnectionString by reflection lets this one
                                            // code path serve any connection type that exposes
                                            // that property. A missing property causes a
                                            // NullReferenceException.
                                            string sqlConnectionString = (string)sqlClientType.GetProperty("ConnectionString").GetValue(args0, null); 
                                            Log(1,"ConnectionString received for: "+strFunctionName,srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                            string backendName = getBackendNameForSql(sqlConnectionString);
                                        } else {
                                            ND_BE_NAME = "";
                                        }
                                    } else if (strFunctionName.EndsWith("RabbitMQ.Client.Impl.ModelBase.QueueDeclare") || strFunctionName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicGet")) {
                                        Type rabbitMQType = args0.GetType();
                                        
                                        if (rabbitMQType == null)
                                        {
                                            Log(1,"Exit :BasicGet instance is passed null ",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                            break;
                                        }
                                        // A single space is sent as the backend name for these
                                        // queue exits.
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, " ", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    } else if (strFunctionName.EndsWith("System.Data.SqlClient.SqlConnection.OpenAsync")) {
                                        // Like the Microsoft.Data branch above, this reads the
                                        // connection string only when DB backend naming is
                                        // enabled. When it is disabled, it clears the shared name.
                                        if (NativeMethods.enableDBBackendName_Bidge() == 1) {
                                            Type sqlClientType = args0.GetType();
                                            
                                            if (sqlClientType == null)
                                            {
                                                break;
                                            }
                                            string sqlConnectionString = (string)sqlClientType.GetProperty("ConnectionString").GetValue(args0, null); 
                                            Log(1,"ConnectionString received for: "+strFunctionName,srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                            string backendName = getBackendNameForSql(sqlConnectionString);
                                            Log(1,"OpenAsync Get: MgdExited64 BackendName after tokenize " + backendName, srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                        } else {
                                            ND_BE_NAME = "";
                                        }
                                    } else if (strFunctionName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.RunExecuteReader") || strFunctionName.EndsWith("Microsoft.Data.SqlClient.SqlCommand.ExecuteReader") || strFunctionName.EndsWith("System.Data.SqlClient.SqlCommand.InternalExecuteNonQuery")) {
                                        // The command's hash code is sent as an extra handle, so
                                        // the collector can relate this command exit to the entry
                                        // that carried the same handle.
                                        int handle = args0.GetHashCode();
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId, (int)handle);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
       
                                    } else if (strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetString") || strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.SetString") || strFunctionName.EndsWith("Microsoft.Extensions.Caching.Distributed.DistributedCacheExtensions.GetStringAsync")) {
                                        
                                        // These cache method names also appear under category 16.
                                        // Which branch runs depends on the category that isCallOut
                                        // returned for the method.
                                        Type sqlRedisCacheType = args1.GetType();
                                        if (sqlRedisCacheType == null)
                                        {
                                            Log(0,"Enter:RedisCache object is passed null ",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                            break;
                                        }
                                        
                                        // The direct cast requires args1 to be a string key. Any
                                        // other type throws and ends in the outer catch.
                                        // getCachedString uses args0 as the cache object.
                                        string key = (string)args1;
                                        string sResult = getCachedString(args0, key);

                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;

                                case 15: //MongoDB DB hit
                                    // The `1 in these names is the generic arity of the collection
                                    // type as it appears in the full method name.
                                    if (strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.InsertOneAsync") || strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.ReplaceOneAsync") || strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateOneAsync") || strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteOneAsync") || strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.DeleteManyAsync") || strFunctionName.EndsWith("MongoDB.Driver.MongoCollectionBase`1.UpdateManyAsync")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;

                                // Covers both the System.Data and the managed Oracle providers
                                // with the same pattern. Open reads the connection string when
                                // naming is enabled and otherwise clears ND_BE_NAME. Command exits
                                // report with ND_BE_NAME.
                                case 28: //OracleClient  
                                    if (strFunctionName.EndsWith("System.Data.OracleClient.OracleConnection.Open")) {
                                        if (NativeMethods.enableDBBackendName_Bidge() == 1) {
                                            Type oraConnectionType = args0.GetType();

                                            if (oraConnectionType == null)
                                            {
                                                Log(0,"Enter:OracleConnection instance is passed null for [" + strFunctionName.ToString() + "]",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }
                                            string oracleConnectionString = (string)oraConnectionType.GetProperty("ConnectionString").GetValue(args0, null); 
                                            Log(1,"ConnectionString received for: "+strFunctionName,srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                            string backendName = getBackendNameForOracle(oracleConnectionString);
                                        } else {
                                            ND_BE_NAME = "";
                                        }
                                    } else if (strFunctionName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteReader") || strFunctionName.EndsWith("System.Data.OracleClient.OracleCommand.ExecuteNonQueryInternal")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    } else if (strFunctionName.EndsWith("Oracle.ManagedDataAccess.Client.OracleConnection.Open")) {
                                        if (NativeMethods.enableDBBackendName_Bidge() == 1) {
                                            Type oraConnectionType = args0.GetType();

                                            if (oraConnectionType == null)
                                            {
                                                Log(0,"Enter:OracleConnection instance is passed null for [" + strFunctionName.ToString() + "]",srcFileName,GetLineNumber(),"MgdExitedFunction32");
                                                break;
                                            }
                                            string oracleConnectionString = (string)oraConnectionType.GetProperty("ConnectionString").GetValue(args0, null); 
                                            Log(1,"ConnectionString received for: "+strFunctionName,srcFileName, GetLineNumber(),"MgdExitedFunction32");
                                            string backendName = getBackendNameForOracle(oracleConnectionString);
                                        } else {
                                            ND_BE_NAME = "";
                                        }
                                    } else if (strFunctionName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteReader") || strFunctionName.EndsWith("Oracle.ManagedDataAccess.Client.OracleCommand.ExecuteNonQuery")) {
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, ND_BE_NAME, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;
                                // Plain report with an empty backend name and status -1.
                                case 83: 
                                    IntPtr lpnd_cookie1 = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                    strspan = Marshal.PtrToStringAnsi(lpnd_cookie1);
                                    break;
                                // The method's own full name is sent as the backend name.
                                // endFP_Bridge is then called, and its string replaces the one
                                // just stored in strspan.
                                case 6:
                                    IntPtr lpnd_cookie2 = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1,strFunctionName, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                    strspan = Marshal.PtrToStringAnsi(lpnd_cookie2);
                                    IntPtr lpnd_cookie3 = NativeMethods.endFP_Bridge(tlsData, (uint)uniqueFunctionInfo, 0, childThreadId);
                                    strspan = Marshal.PtrToStringAnsi(lpnd_cookie3);
                               
                                    break;
                                // The connection text is taken from args0 in both cases. The
                                // destination comes from args1 for BasicConsume and from args2 for
                                // BasicPublish, following their different argument positions. Both
                                // send 1 where the HTTP branches send the header flag.
                                case 13: //RabbitMQ basicPublish and BasicConsume
                                    if (strFunctionName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicConsume")) {
                                        String connectionString1 = args0.ToString();
                                        String backendName = getConnectionStringForMQ(connectionString1);
                                        String destination1 = args1.ToString();
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, backendName, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    } else if (strFunctionName.EndsWith("RabbitMQ.Client.Impl.ModelBase.BasicPublish")) {
                                        String connectionString2 = args0.ToString();
                                        String backendName = getConnectionStringForMQ(connectionString2);
                                        String destination2 = args2.ToString();
                                        IntPtr lpnd_cookie = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, backendName, -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 1, null, null, childThreadId);
                                        strspan = Marshal.PtrToStringAnsi(lpnd_cookie);
                                    }
                                    break;

                                //For Txn methods
                                case 4:
                                    // Transaction methods free the native TLS data directly. No
                                    // exit record is sent, and neither the helper depth nor the
                                    // end flag is checked.
                                    NativeMethods.freeTLSData(tlsData);

                                    break;
                                case 100:
                                    if(tlsData == IntPtr.Zero){
                                        break;
                                    }
                                    // Reports first and then lowers the helper depth. Unlike
                                    // category 35, it never frees the TLS data here.
                                    IntPtr lpnd_cookie4 = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                    strspan = Marshal.PtrToStringAnsi(lpnd_cookie4);
                                    HelperThreadLocal.reduceHelperDepth();
                                    break;

                                default:
                                    // Categories with no dedicated case are reported with an empty
                                    // backend name and status -1.
                                    IntPtr lpnd_cookie5 = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1, "", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                    strspan = Marshal.PtrToStringAnsi(lpnd_cookie5);
                                    break;
                            }
                            }else{
                                // Non-callout methods are still reported, so that every
                                // instrumented exit reaches the native side with its timing.
                                IntPtr lpnd_cookie6 = NativeMethods.SendToNDC_BridgeCore(tlsData, (uint)uniqueFunctionInfo, 1,"", -1, endTime, (ulong)Thread.CurrentThread.ManagedThreadId, 0, null, null, childThreadId);
                                strspan = Marshal.PtrToStringAnsi(lpnd_cookie6);
                            }
                      }
                }
                catch (Exception e){
                       // GetFileLineNumber returns 0 when no symbol information is loaded, so the
                       // logged position can be 0. The log line carries the method name, the
                       // thread id and the exception message.
                       int lineno = new StackTrace(e, true).GetFrame(0).GetFileLineNumber();
					   Log(1,"Exception Occurred: For method: [" + strFunctionName.ToString() + "] for thread id: [" + Thread.CurrentThread.ManagedThreadId.ToString() + "] Exception in : "+ e.Message + "---line no=" + lineno.ToString(),srcFileName,GetLineNumber(),"MgdExitedFunction32");

                }
   
        }
    }
}
