/*
 * Declares the P/Invoke entry points of the native library ndbridge, each bound by its exported
 * name and resolved by the runtime when it is first called. Most calls take an IntPtr tlsData
 * handle, which ProfilerHelper.HelperThreadLocal keeps per thread and otherwise gets from
 * getTlsData_Bridge. For a request, startFP_BridgeCore must run before getTlsData_Bridge, because
 * HelperThreadLocal reads the handle right after the start and marks the HttpContext only when
 * that handle is nonzero.
 */
using System;
using System.Runtime.InteropServices;

namespace ILRewriteProfilerHelper
{
    /// <summary>
    /// The native agent's bridge. Every call from the helper to the profiler goes through here.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The library name has no prefix or extension, so the runtime probes platform forms such
        /// as ndbridge.dll or libndbridge.so.
        /// </summary>
        private const string Bridge = "ndbridge";

        [DllImport(Bridge)]
        public static extern int isCallOut(ulong functionId);

        [DllImport(Bridge)]
        public static extern IntPtr getName(ulong functionId);

        [DllImport(Bridge)]
        public static extern int getArgsPosForCustomLog(string method);

        /// <summary>
        /// handle is optional, so callers that omit it pass 0 from the call site. Strings use the
        /// default marshalling: ANSI on Windows and UTF-8 elsewhere.
        /// </summary>
        [DllImport(Bridge)]
        public static extern IntPtr SendToNDC_BridgeCore(IntPtr tlsData, ulong functionId, int eventType, string text, int status, long time, ulong threadId, int flag, string url, string args, long childThreadId, int handle = 0);

        /// <summary>
        /// status is passed by reference so the native side can write it back. getTlsData starts it
        /// at 0 and passes null for btName, cookies and headers.
        /// </summary>
        [DllImport(Bridge)]
        public static extern void startFP_BridgeCore(string fpInstance, string url, string btName, string query, string cookies, string headers, int nested, long startTime, ref int status);

        [DllImport(Bridge)]
        public static extern IntPtr endFP_Bridge(IntPtr tlsData, ulong functionId, int status, long time);

        [DllImport(Bridge)]
        public static extern int getEndfpFlag(IntPtr tlsData);

        [DllImport(Bridge)]
        public static extern void freeTLSData(IntPtr tlsData);

        [DllImport(Bridge)]
        public static extern IntPtr getTlsData_Bridge();

        [DllImport(Bridge)]
        public static extern void setTlsData_Bridge(IntPtr tlsData);

        [DllImport(Bridge)]
        public static extern IntPtr getCallOutInfoHeader(IntPtr tlsData, string backendName);

        [DllImport(Bridge)]
        public static extern void CaptureHttpReqRespHeaders(IntPtr tlsData, string headers, string kind, int status);

        [DllImport(Bridge)]
        public static extern void sendStackTraceDetails(IntPtr tlsData, string stackTrace, string fileName, string exceptionType, string className, string message, string method, int line, string cause);

        /// <summary>
        /// A bool without MarshalAs is read as a 4-byte BOOL, so any nonzero native int becomes
        /// true.
        /// </summary>
        [DllImport(Bridge)]
        public static extern bool SendStackTraceData(string stackTrace);

        [DllImport(Bridge)]
        public static extern void dumpLogMessage_Bridge(IntPtr tlsData, string message);

        /// <summary>
        /// Log calls this only while its cached level is -1, then drops messages above the level it
        /// returned.
        /// </summary>
        [DllImport(Bridge)]
        public static extern int getLogLevel();

        [DllImport(Bridge)]
        public static extern int enableDBBackendName_Bidge();

        [DllImport(Bridge)]
        public static extern int SetenableNDNFDataTransferForPH();

        [DllImport(Bridge)]
        public static extern int enableStackTraceFromPH_Bridge();

        /// <summary>
        /// ProfilerHelper caches this. With 0, HTTP backends are named host:port; any other value
        /// appends the URI path.
        /// </summary>
        [DllImport(Bridge)]
        public static extern int getConfigBackendName_Bridge();
    }
}
