using System;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;

namespace ILRewriteProfilerHelper
{
    public partial class ProfilerHelper
    {
        /// <summary>
        /// Kinds of instrumented methods, as the native agent's isCallOut answers them.
        /// </summary>
        public enum EventType
        {
            EXIT_METHOD = 3,
            STOP_FP = 4,
            THREAD_POOL = 5,
            FPNAME = 6,
            SQL_OBJECTS = 10,
            Npgsql_SQL = 12,
            RABBIT_MQ = 13,
            MongoClient = 15,
            REDIS = 16,
            ORACLE_SQL = 28,
            START_FP = 35,
            LOG_API = 83,
            THREAD_ENTRY = 100
        }

        public enum LogLevel
        {
            Error = 0,
            Info = 1,
            DEBUG = 2
        }

        /// <summary>
        /// Key of the HttpContext item that marks a request whose transaction this helper opened.
        /// </summary>
        public const string ND_ORIG_REQUEST = "ND_ORIG_REQUEST";

        private static readonly string srcFileName = "ProfilerHelper.2.cs";

        private static int GetLineNumber([CallerLineNumber] int lineNumber = 0)
        {
            return lineNumber;
        }

        /// <summary>
        /// Writes one line to standard error when the agent's log level reaches the given level.
        /// </summary>
        public static void Log(int level, string message, string fileName = null, int lineNumber = 0, string methodName = null)
        {
            if (logLevel == -1)
                logLevel = NativeMethods.getLogLevel();
            if (logLevel < level)
                return;
            string where = fileName == null ? "" : " [" + System.IO.Path.GetFileName(fileName) + ":" + lineNumber + " " + methodName + "]";
            Console.Error.WriteLine("ProfilerHelper " + (LogLevel)level + where + " " + message);
        }

        public static void Log(LogLevel level, string message, string fileName = null, int lineNumber = 0, string methodName = null)
        {
            Log((int)level, message, fileName, lineNumber, methodName);
        }

        /// <summary>
        /// Per-thread state: the transaction this thread works for and the depth of tracked frames.
        /// </summary>
        public static class HelperThreadLocal
        {
            [ThreadStatic]
            public static DateTime baseTime;
            [ThreadStatic]
            private static IntPtr tlsData;
            [ThreadStatic]
            private static int depth;

            public static IntPtr getTlsData()
            {
                if (tlsData != IntPtr.Zero)
                    return tlsData;
                return NativeMethods.getTlsData_Bridge();
            }

            /// <summary>
            /// Request start: opens a transaction for the URL, tied to the upstream one when the
            /// request carried its instance, and marks the context so that DisposeContext ends it.
            /// </summary>
            public static IntPtr getTlsData(HttpContext context, string fpInstance, string url, object hostingContext)
            {
                int status = 0;
                long startTime = global::ProfilerHelper.PerfCounter.Start();
                NativeMethods.startFP_BridgeCore(fpInstance, url, null, context.Request.QueryString.ToString(), null, null, 0, startTime, ref status);
                tlsData = NativeMethods.getTlsData_Bridge();
                if (tlsData != IntPtr.Zero)
                    context.Items[ND_ORIG_REQUEST] = true;
                return tlsData;
            }

            public static void setTlsData(IntPtr data)
            {
                tlsData = data;
            }

            public static void incrementHelperDepth(string method)
            {
                depth++;
            }

            /// <summary>
            /// When the outermost tracked frame leaves, the thread stops working for the
            /// transaction it held.
            /// </summary>
            public static void reduceHelperDepth()
            {
                if (depth > 0)
                    depth--;
                if (depth == 0)
                    tlsData = IntPtr.Zero;
            }

            public static IntPtr getHelperDepth()
            {
                return (IntPtr)depth;
            }
        }

        public static int get_configBackendName()
        {
            if (configBackendName == -1)
                configBackendName = NativeMethods.getConfigBackendName_Bridge();
            return configBackendName;
        }

        private static string getBackendNameForUri(Uri uri, int configBackendName)
        {
            string backendName = uri.Host + ":" + uri.Port;
            return configBackendName == 0 ? backendName : backendName + uri.AbsolutePath;
        }

        public static string getBackendName(HttpWebRequest request, int configBackendName)
        {
            return getBackendNameForUri(request.RequestUri, configBackendName);
        }

        public static string getBackendNameForHttpClient(HttpRequestMessage request, int configBackendName)
        {
            return getBackendNameForUri(request.RequestUri, configBackendName);
        }

        /// <summary>
        /// The string a distributed cache holds for key, read with the cache's own Get as
        /// GetString reads it (GetString itself is instrumented, so its hooks don't call it).
        /// </summary>
        private static string getCachedString(object cache, string key)
        {
            byte[] cached = ((Microsoft.Extensions.Caching.Distributed.IDistributedCache)cache).Get(key);
            return cached == null ? null : System.Text.Encoding.UTF8.GetString(cached);
        }

        /// <summary>
        /// The request of an HttpClient call: SendAsync's own message, or for GetAsync's string or
        /// Uri a GET message to that address, taken against the client's BaseAddress when relative.
        /// </summary>
        private static HttpRequestMessage getHttpClientRequest(object client, object request)
        {
            if (request == null || request is HttpRequestMessage)
                return (HttpRequestMessage)request;
            Uri uri = request as Uri ?? new Uri((string)request, UriKind.RelativeOrAbsolute);
            Uri baseAddress = (client as HttpClient)?.BaseAddress;
            return new HttpRequestMessage(HttpMethod.Get, uri.IsAbsoluteUri || baseAddress == null ? uri : new Uri(baseAddress, uri));
        }

        private static string connectionStringValue(DbConnectionStringBuilder builder, params string[] keys)
        {
            foreach (string key in keys)
            {
                if (builder.TryGetValue(key, out object value) && !string.IsNullOrEmpty(Convert.ToString(value)))
                    return Convert.ToString(value);
            }
            return null;
        }

        private static string setBackendName(string host, string port, string database)
        {
            ND_BE_NAME = string.Format("NA|{0}|{1}|NA|{2}|NA|NA|NA|NA|NA", host ?? "NA", port ?? "NA", database ?? "NA");
            return ND_BE_NAME;
        }

        /// <summary>
        /// Host, port and database of a SQL connection string, e.g. "Server=db1,1433;Database=shop"
        /// gives "NA|db1|1433|NA|shop|NA|NA|NA|NA|NA".
        /// </summary>
        public static string getBackendNameForSql(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                ND_BE_NAME = "";
                return ND_BE_NAME;
            }
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string host = connectionStringValue(builder, "Host", "Server", "Data Source", "Address", "Addr", "Network Address");
            string port = connectionStringValue(builder, "Port");
            if (host != null)
            {
                host = host.StartsWith("tcp:", StringComparison.OrdinalIgnoreCase) ? host.Substring(4) : host;
                int comma = host.IndexOf(',');
                if (comma > 0)
                {
                    port ??= host.Substring(comma + 1).Trim();
                    host = host.Substring(0, comma);
                }
            }
            return setBackendName(host, port, connectionStringValue(builder, "Database", "Initial Catalog"));
        }

        /// <summary>
        /// Host, port and service of an Oracle data source, given either as host:port/service or as
        /// a descriptor with HOST, PORT and SERVICE_NAME (or SID).
        /// </summary>
        public static string getBackendNameForOracle(string connectionString)
        {
            if (string.IsNullOrEmpty(connectionString))
            {
                ND_BE_NAME = "";
                return ND_BE_NAME;
            }
            DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
            string dataSource = connectionStringValue(builder, "Data Source", "DataSource") ?? "";
            if (dataSource.Contains('('))
            {
                Func<string, string> part = key =>
                {
                    Match m = Regex.Match(dataSource, "\\(\\s*" + key + "\\s*=\\s*([^)\\s]+)\\s*\\)", RegexOptions.IgnoreCase);
                    return m.Success ? m.Groups[1].Value : null;
                };
                return setBackendName(part("HOST"), part("PORT"), part("SERVICE_NAME") ?? part("SID"));
            }
            Match ez = Regex.Match(dataSource, "^(?://)?([^:/]+)(?::(\\d+))?(?:/([^:/]+))?");
            if (!ez.Success)
                return setBackendName(null, null, null);
            Func<int, string> group = i => ez.Groups[i].Success ? ez.Groups[i].Value : null;
            return setBackendName(group(1), group(2), group(3));
        }

        /// <summary>
        /// The command's parameters as one "name=value" list, e.g. "@id=7,@name=Ann".
        /// </summary>
        public static string GetParameterValueForSql(object command)
        {
            IDbCommand dbCommand = (IDbCommand)command;
            return string.Join(",", dbCommand.Parameters.Cast<IDataParameter>()
                .Select(p => p.ParameterName + "=" + (p.Value == null || p.Value == DBNull.Value ? "null" : Convert.ToString(p.Value))));
        }

        public static string GetParameterValueForOracle(object command)
        {
            return GetParameterValueForSql(command);
        }

        /// <summary>
        /// The host:port endpoint named in a channel's text, e.g. "amqp://mq1:5672" gives
        /// "mq1:5672"; text without one is returned as it is.
        /// </summary>
        public static string getConnectionStringForMQ(string channelText)
        {
            if (channelText == null)
                return null;
            Match m = Regex.Match(channelText, "([A-Za-z0-9.\\-]+):(\\d+)");
            return m.Success ? m.Value : channelText;
        }

        public static IntPtr getTlsData_from_Bridge_Context_Items(string method)
        {
            return NativeMethods.getTlsData_Bridge();
        }

        /// <summary>
        /// Puts the span string of the record just sent on the outgoing request as its
        /// traceparent header, unless it is empty or the request already has one.
        /// </summary>
        public static void getpropogationheader(object request, IntPtr tlsData)
        {
            HttpWebRequest webRequest = request as HttpWebRequest;
            if (webRequest == null || string.IsNullOrEmpty(strspan))
                return;
            if (string.IsNullOrEmpty(webRequest.Headers.Get("traceparent")))
                webRequest.Headers.Add("traceparent", strspan);
        }
    }
}
