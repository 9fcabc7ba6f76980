/*
 * Performs HTTP string uploads, string downloads and file downloads. Each call first tries a
 * helper executable in a child process, writing a JSON request to its standard input and reading a
 * JSON reply from its standard output; when the helper is absent, it uses WebClient directly with
 * a timeout. The static constructor sets up the shared serializer and adds TLS 1.2 to the
 * process-wide protocols before the first call. A Host header is removed from the normal header
 * list and applied through HttpWebRequest.Host. The three public methods handle a failed helper
 * differently: UploadString throws, DownloadString retries directly, and DownloadFile retries and
 * reports the outcome through its message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace FensaVia.Services
{
    /// <summary>
    /// Cầu nối network out-of-process cho add-in CorelDRAW.
    /// Request ngoài được chạy qua FensaVia.NetBridge.exe nếu tìm thấy,
    /// nếu không thì gọi trực tiếp bằng WebClient có timeout.
    /// </summary>
    internal static class NetworkBridgeClient
    {
        /// <summary>
        /// Used when a caller passes zero or a negative timeout. The helper process is given this
        /// value plus 5000 ms to exit.
        /// </summary>
        private const int DefaultTimeoutMilliseconds = 20000;
        private const string BridgeExeName = "FensaVia.NetBridge.exe";

        private static readonly JavaScriptSerializer Json;

        /// <summary>
        /// Runs once before first use. The |= keeps any protocols already enabled and only adds TLS
        /// 1.2.
        /// </summary>
        static NetworkBridgeClient()
        {
            Json = new JavaScriptSerializer();
            Json.MaxJsonLength = int.MaxValue;
            TryEnableTls12();
        }

        /// <summary>
        /// When the helper is found, its answer is final: success returns the body, and failure
        /// throws InvalidOperationException with no direct retry. The WebClient path runs only when
        /// no helper is found, sends POST if method is blank, and lets its own exceptions
        /// propagate.
        /// </summary>
        public static string UploadString(string url, string method, string body, Dictionary<string, string> headers, int timeoutMilliseconds)
        {
            NetworkBridgeResponse bridgeResponse;
            if (TryRunBridge("uploadString", url, method, body, null, headers, timeoutMilliseconds, out bridgeResponse))
            {
                if (bridgeResponse != null && bridgeResponse.Success)
                    return bridgeResponse.Body ?? string.Empty;

                throw new InvalidOperationException(bridgeResponse != null && !string.IsNullOrWhiteSpace(bridgeResponse.Message)
                    ? bridgeResponse.Message
                    : "Network bridge không thực hiện được yêu cầu.");
            }

            using (TimeoutWebClient client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
            {
                client.Encoding = Encoding.UTF8;
                ApplyHeaders(client, headers);
                return client.UploadString(url, string.IsNullOrWhiteSpace(method) ? "POST" : method, body ?? string.Empty);
            }
        }

        public static string DownloadString(string url, Dictionary<string, string> headers, int timeoutMilliseconds)
        {
            NetworkBridgeResponse bridgeResponse;
            // A true return always comes with a non-null response, so Success can be read safely.
            // Any helper failure, including a timeout, falls through to the direct download, so a
            // 20000 ms request can wait 25000 ms for the helper and then up to 20000 ms more.
            if (TryRunBridge("downloadString", url, "GET", null, null, headers, timeoutMilliseconds, out bridgeResponse)
                && bridgeResponse.Success)
                return bridgeResponse.Body ?? string.Empty;

            using (TimeoutWebClient client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
            {
                client.Encoding = Encoding.UTF8;
                ApplyHeaders(client, headers);
                return client.DownloadString(url);
            }
        }

        /// <summary>
        /// Reports download errors through the return value and message instead of throwing. A
        /// blank URL or destination is rejected before any process or network call.
        /// </summary>
        public static bool DownloadFile(string url, string destinationPath, Dictionary<string, string> headers, int timeoutMilliseconds, out string message)
        {
            message = string.Empty;

            if (string.IsNullOrWhiteSpace(url))
            {
                message = "URL tải file không hợp lệ.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                message = "Đường dẫn lưu file không hợp lệ.";
                return false;
            }

            NetworkBridgeResponse bridgeResponse;
            if (TryRunBridge("downloadFile", url, "GET", null, destinationPath, headers, timeoutMilliseconds, out bridgeResponse))
            {
                if (bridgeResponse.Success)
                {
                    message = string.IsNullOrWhiteSpace(bridgeResponse.Message) ? "Đã tải file." : bridgeResponse.Message;
                    return true;
                }

                // This failure text is overwritten by the outcome of the direct attempt below.
                message = bridgeResponse.Message ?? string.Empty;
            }

            // fallback trực tiếp nếu bridge lỗi. Vẫn giữ timeout để khỏi treo UI.
            try
            {
                using (TimeoutWebClient client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
                {
                    ApplyHeaders(client, headers);
                    // Writes the response bytes straight to the destination path, so no text
                    // encoding is set on this client.
                    client.DownloadFile(url, destinationPath);
                }

                message = "Đã tải file.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Không tải được file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns false only when no helper exe is found or Process.Start gives null; callers read
        /// that as "use the direct path". Every other outcome returns true with a non-null
        /// response, so errors, timeouts and bad output all arrive as a failed response. The
        /// request keys (action, url, method, body, destination_path, timeout_ms, headers) are the
        /// contract the helper reads.
        /// </summary>
        private static bool TryRunBridge(string action, string url, string method, string body, string destinationPath, Dictionary<string, string> headers, int timeoutMilliseconds, out NetworkBridgeResponse response)
        {
            response = null;

            string bridgePath = FindBridgeExePath();
            if (string.IsNullOrWhiteSpace(bridgePath))
                return false;

            int timeout = NormalizeTimeout(timeoutMilliseconds);
            Dictionary<string, object> request = new Dictionary<string, object>();
            request["action"] = action ?? string.Empty;
            request["url"] = url ?? string.Empty;
            request["method"] = string.IsNullOrWhiteSpace(method) ? "GET" : method;
            request["body"] = body ?? string.Empty;
            request["destination_path"] = destinationPath ?? string.Empty;
            request["timeout_ms"] = timeout;
            // A null header map is sent as an empty object, so the helper always receives a
            // headers key.
            request["headers"] = headers ?? new Dictionary<string, string>();

            Process process = null;

            try
            {
                ProcessStartInfo psi = new ProcessStartInfo();
                psi.FileName = bridgePath;
                psi.UseShellExecute = false;
                psi.RedirectStandardInput = true;
                psi.RedirectStandardOutput = true;
                psi.RedirectStandardError = true;
                psi.CreateNoWindow = true;
                psi.StandardOutputEncoding = Encoding.UTF8;
                psi.StandardErrorEncoding = Encoding.UTF8;

                process = Process.Start(psi);
                if (process == null)
                    return false;

                // Both output streams start draining before input is written and before the wait,
                // so a child that fills a pipe buffer cannot block while the parent waits for it
                // to exit.
                Task<string> stdoutTask = process.StandardOutput.ReadToEndAsync();
                Task<string> stderrTask = process.StandardError.ReadToEndAsync();

                // Disposing the writer closes standard input, which tells the helper the whole
                // request has been sent.
                using (StreamWriter input = process.StandardInput)
                {
                    input.Write(Json.Serialize(request));
                }

                // The helper gets its own timeout plus 5 seconds of slack, so a 8000 ms request
                // waits up to 13000 ms before the process is killed.
                bool exited = process.WaitForExit(timeout + 5000);
                if (!exited)
                {
                    SafeKill(process);
                    response = NetworkBridgeResponse.Fail("Network bridge quá thời gian chờ.");
                    return true;
                }

                // Called only after exit, so these calls just collect the fully drained streams.
                string stdout = stdoutTask.Result;
                string stderr = stderrTask.Result;

                if (string.IsNullOrWhiteSpace(stdout))
                {
                    // Standard error text becomes the failure message when the helper printed
                    // nothing to standard output.
                    response = NetworkBridgeResponse.Fail(string.IsNullOrWhiteSpace(stderr) ? "Network bridge không trả về dữ liệu." : stderr);
                    return true;
                }

                // A JSON object becomes a dictionary; a reply that is an array or a scalar gives
                // null and the generic failure below, while malformed JSON throws into the catch.
                Dictionary<string, object> map = Json.DeserializeObject(stdout) as Dictionary<string, object>;
                response = NetworkBridgeResponse.FromMap(map);
                if (response == null)
                    response = NetworkBridgeResponse.Fail("Network bridge trả về dữ liệu không hợp lệ.");

                return true;
            }
            catch (Exception ex)
            {
                response = NetworkBridgeResponse.Fail("Không chạy được network bridge: " + ex.Message);
                return true;
            }
            finally
            {
                // Runs on every path, including after a kill, so the process handle is always
                // released.
                if (process != null)
                    process.Dispose();
            }
        }

        /// <summary>
        /// Checks, in order, the folder of the executing assembly, the application base directory
        /// and an Addons subfolder of it, and returns the first file that exists, or an empty
        /// string. Each step has its own try so one failure does not skip the other candidates. The
        /// search runs again on every request.
        /// </summary>
        private static string FindBridgeExePath()
        {
            List<string> candidates = new List<string>();

            try
            {
                // Thư mục add-in chứa DLL chính.
                string currentAssemblyPath = Assembly.GetExecutingAssembly().Location;
                string assemblyFolder = Path.GetDirectoryName(currentAssemblyPath);
                if (!string.IsNullOrWhiteSpace(assemblyFolder))
                    candidates.Add(Path.Combine(assemblyFolder, BridgeExeName));
            }
            catch
            {
            }

            try
            {
                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrWhiteSpace(baseDir))
                {
                    candidates.Add(Path.Combine(baseDir, BridgeExeName));
                    candidates.Add(Path.Combine(baseDir, "Addons", "FensaVia", BridgeExeName));
                }
            }
            catch
            {
            }

            foreach (string candidate in candidates)
            {
                try
                {
                    if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
                        return candidate;
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        private static void ApplyHeaders(WebClient client, Dictionary<string, string> headers)
        {
            if (client == null || headers == null)
                return;

            foreach (KeyValuePair<string, string> kv in headers)
            {
                // Blank keys are skipped, and null values are sent as empty strings.
                if (string.IsNullOrWhiteSpace(kv.Key))
                    continue;

                // Host được đặt riêng trên HttpWebRequest trong TimeoutWebClient.
                if (string.Equals(kv.Key, "Host", StringComparison.OrdinalIgnoreCase))
                    continue;

                client.Headers[kv.Key] = kv.Value ?? string.Empty;
            }
        }

        /// <summary>
        /// A missing key or null value gives an empty string, which means the URL's own host is
        /// used; a present value is trimmed.
        /// </summary>
        private static string GetHostHeader(Dictionary<string, string> headers)
        {
            if (headers == null)
                return string.Empty;

            string value;
            return headers.TryGetValue("Host", out value) ? (value ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// For example, 0 or -1 becomes 20000.
        /// </summary>
        private static int NormalizeTimeout(int timeoutMilliseconds)
        {
            return timeoutMilliseconds > 0 ? timeoutMilliseconds : DefaultTimeoutMilliseconds;
        }

        private static void TryEnableTls12()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// The process can exit between the HasExited check and Kill, so errors here are ignored.
        /// </summary>
        private static void SafeKill(Process process)
        {
            try
            {
                if (process != null && !process.HasExited)
                    process.Kill();
            }
            catch
            {
            }
        }

        /// <summary>
        /// WebClient has no timeout setting, so this subclass sets Timeout (waiting for the
        /// response) and ReadWriteTimeout (stream reads and writes) on every request it creates.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMilliseconds;
            private readonly string _hostHeader;

            public TimeoutWebClient(int timeoutMilliseconds, string hostHeader)
            {
                _timeoutMilliseconds = timeoutMilliseconds;
                _hostHeader = hostHeader ?? string.Empty;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = _timeoutMilliseconds;

                    HttpWebRequest httpRequest = request as HttpWebRequest;
                    if (httpRequest != null)
                    {
                        httpRequest.ReadWriteTimeout = _timeoutMilliseconds;
                        // Overrides the Host header sent while still connecting to the address in
                        // the URL; a blank value leaves the default host.
                        if (!string.IsNullOrWhiteSpace(_hostHeader))
                            httpRequest.Host = _hostHeader;
                    }
                }

                return request;
            }
        }

        /// <summary>
        /// Created only by Fail or FromMap, and its private setters keep it unchanged after that.
        /// </summary>
        private sealed class NetworkBridgeResponse
        {
            public bool Success { get; private set; }
            public string Message { get; private set; }
            public string Body { get; private set; }

            public static NetworkBridgeResponse Fail(string message)
            {
                return new NetworkBridgeResponse
                {
                    Success = false,
                    Message = message ?? string.Empty,
                    Body = string.Empty
                };
            }

            /// <summary>
            /// Missing keys give false or empty, so a reply without "success" counts as a failure.
            /// </summary>
            public static NetworkBridgeResponse FromMap(Dictionary<string, object> map)
            {
                if (map == null)
                    return null;

                return new NetworkBridgeResponse
                {
                    Success = GetBool(map, "success"),
                    Message = GetString(map, "message"),
                    Body = GetString(map, "body")
                };
            }

            private static bool GetBool(Dictionary<string, object> map, string key)
            {
                object value;
                if (map == null || !map.TryGetValue(key, out value) || value == null)
                    return false;

                if (value is bool)
                    return (bool)value;

                // Also accepts a string "true" in any case; other values, such as the number 1,
                // read as false.
                return string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase);
            }

            private static string GetString(Dictionary<string, object> map, string key)
            {
                object value;
                if (map == null || !map.TryGetValue(key, out value) || value == null)
                    return string.Empty;

                return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }
    }
}
