/*
 * Acts as a command-line HTTP bridge. It reads one JSON request object from standard input,
 * performs an upload, a string download or a file download with WebClient, and writes one JSON
 * object with success, message and body to standard output. Main reads the request fields through
 * GetString, GetInt and GetHeaders, then dispatches on the action value. Each return in Main goes
 * through WriteResponse, whose result becomes the process exit code: 0 on success, 2 for invalid
 * input or an unknown action, and 1 for exceptions. Each transfer builds a fresh TimeoutWebClient
 * that carries the timeout and any Host header.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace FensaVia.NetBridge
{
    internal static class Program
    {
        private const int DefaultTimeoutMilliseconds = 20000;

        private static int Main(string[] args)
        {
            JavaScriptSerializer json = new JavaScriptSerializer();
            // Raising the limit keeps large request or response bodies from tripping the
            // serializer's default length limit.
            json.MaxJsonLength = int.MaxValue;

            // Both console streams use UTF-8, so the caller must write the request and read the
            // reply as UTF-8 for non-ASCII text to round-trip.
            Console.InputEncoding = Encoding.UTF8;
            Console.OutputEncoding = Encoding.UTF8;

            try
            {
                // This runs before any request is created, because ServicePointManager settings
                // only affect connections opened afterwards.
                TryEnableTls12();

                // Reads until end of input, so the caller must close its side of standard input or
                // this call blocks.
                string rawRequest = Console.In.ReadToEnd();
                if (string.IsNullOrWhiteSpace(rawRequest))
                    return WriteResponse(json, false, "Không có dữ liệu yêu cầu.", string.Empty, 2);

                // A JSON object deserializes to Dictionary<string, object>, while an array or
                // scalar does not, so the cast yields null and the request is rejected with exit
                // code 2.
                var request = json.DeserializeObject(rawRequest) as Dictionary<string, object>;
                if (request == null)
                    return WriteResponse(json, false, "Yêu cầu không hợp lệ.", string.Empty, 2);

                string action = GetString(request, "action");
                string url = GetString(request, "url");
                string method = GetString(request, "method");
                string body = GetString(request, "body");
                string destinationPath = GetString(request, "destination_path");
                // timeout_ms may arrive as a number or a string, since GetInt parses its text
                // form. An unparseable value falls back to 20000, and values of zero or below are
                // replaced later by NormalizeTimeout.
                int timeoutMilliseconds = GetInt(request, "timeout_ms", DefaultTimeoutMilliseconds);
                var headers = GetHeaders(request);

                // The URL is checked before the action, so a request missing both reports the URL
                // error.
                if (string.IsNullOrWhiteSpace(url))
                    return WriteResponse(json, false, "URL không hợp lệ.", string.Empty, 2);

                // Action names match case-insensitively, and a missing action falls through to the
                // unsupported-action reply.
                if (string.Equals(action, "uploadString", StringComparison.OrdinalIgnoreCase))
                {
                    string response = UploadString(url, method, body, headers, timeoutMilliseconds);
                    return WriteResponse(json, true, "OK", response, 0);
                }

                if (string.Equals(action, "downloadString", StringComparison.OrdinalIgnoreCase))
                {
                    string response = DownloadString(url, headers, timeoutMilliseconds);
                    return WriteResponse(json, true, "OK", response, 0);
                }

                if (string.Equals(action, "downloadFile", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrWhiteSpace(destinationPath))
                        return WriteResponse(json, false, "Đường dẫn lưu file không hợp lệ.", string.Empty, 2);

                    DownloadFile(url, destinationPath, headers, timeoutMilliseconds);
                    return WriteResponse(json, true, "Đã tải file.", string.Empty, 0);
                }

                return WriteResponse(json, false, "Action không được hỗ trợ: " + action, string.Empty, 2);
            }
            catch (WebException ex)
            {
                // When the server answered with an error status, its body becomes both the message
                // and the body. For failures with no response, such as a timeout, ex.Message is
                // used and the body stays empty.
                string body = ReadWebExceptionBody(ex);
                string message = string.IsNullOrWhiteSpace(body) ? ex.Message : body;
                return WriteResponse(json, false, message, body, 1);
            }
            catch (Exception ex)
            {
                // Other failures, such as a malformed URI or a file write error, also exit with 1,
                // but with an empty body.
                return WriteResponse(json, false, ex.Message, string.Empty, 1);
            }
        }

        private static string UploadString(string url, string method, string body, Dictionary<string, string> headers, int timeoutMilliseconds)
        {
            using (var client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
            {
                client.Encoding = Encoding.UTF8;
                ApplyHeaders(client, headers);
                // A blank method defaults to POST, and a missing body is sent as an empty string.
                // The client's UTF-8 Encoding governs both the request body and the decoded reply.
                return client.UploadString(url, string.IsNullOrWhiteSpace(method) ? "POST" : method, body ?? string.Empty);
            }
        }

        private static string DownloadString(string url, Dictionary<string, string> headers, int timeoutMilliseconds)
        {
            using (var client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
            {
                client.Encoding = Encoding.UTF8;
                ApplyHeaders(client, headers);
                return client.DownloadString(url);
            }
        }

        private static void DownloadFile(string url, string destinationPath, Dictionary<string, string> headers, int timeoutMilliseconds)
        {
            // For a bare file name this yields no directory, so creation is skipped and the file
            // lands relative to the working directory. CreateDirectory also builds missing parent
            // folders.
            string directoryPath = Path.GetDirectoryName(destinationPath);
            if (!string.IsNullOrWhiteSpace(directoryPath))
                Directory.CreateDirectory(directoryPath);

            using (var client = new TimeoutWebClient(NormalizeTimeout(timeoutMilliseconds), GetHostHeader(headers)))
            {
                ApplyHeaders(client, headers);
                client.DownloadFile(url, destinationPath);
            }
        }

        /// <summary>
        /// Blank keys are dropped, and null values become empty strings. Host is left out here
        /// because TimeoutWebClient applies it through HttpWebRequest.Host instead.
        /// </summary>
        private static void ApplyHeaders(WebClient client, Dictionary<string, string> headers)
        {
            if (client == null || headers == null)
                return;

            foreach (var header in headers)
            {
                if (string.IsNullOrWhiteSpace(header.Key))
                    continue;

                if (string.Equals(header.Key, "Host", StringComparison.OrdinalIgnoreCase))
                    continue;

                client.Headers[header.Key] = header.Value ?? string.Empty;
            }
        }

        /// <summary>
        /// The lookup is case-insensitive because GetHeaders builds its dictionary with
        /// OrdinalIgnoreCase, so "host" also matches. A whitespace-only value trims to empty, and
        /// TimeoutWebClient ignores an empty value.
        /// </summary>
        private static string GetHostHeader(Dictionary<string, string> headers)
        {
            if (headers == null)
                return string.Empty;

            string hostHeader;
            return headers.TryGetValue("Host", out hostHeader) ? (hostHeader ?? string.Empty).Trim() : string.Empty;
        }

        /// <summary>
        /// The JSON is written without a trailing newline. The exit code is passed straight
        /// through, so Main can return this call directly.
        /// </summary>
        private static int WriteResponse(JavaScriptSerializer json, bool success, string message, string body, int exitCode)
        {
            var response = new Dictionary<string, object>();
            response["success"] = success;
            response["message"] = message ?? string.Empty;
            response["body"] = body ?? string.Empty;

            Console.Out.Write(json.Serialize(response));
            return exitCode;
        }

        /// <summary>
        /// Keys are compared case-insensitively, so if two keys differ only in case, the one
        /// enumerated later wins. Values become text with the invariant culture, so 5 becomes "5"
        /// and true becomes "True". A headers value that is neither map type yields an empty
        /// dictionary.
        /// </summary>
        private static Dictionary<string, string> GetHeaders(Dictionary<string, object> request)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (request == null)
                return headers;

            object rawHeaders;
            if (!request.TryGetValue("headers", out rawHeaders) || rawHeaders == null)
                return headers;

            var rawMap = rawHeaders as Dictionary<string, object>;
            if (rawMap != null)
            {
                foreach (var kvp in rawMap)
                    headers[kvp.Key] = kvp.Value != null ? Convert.ToString(kvp.Value, CultureInfo.InvariantCulture) : string.Empty;

                return headers;
            }

            var stringMap = rawHeaders as Dictionary<string, string>;
            if (stringMap != null)
            {
                foreach (var kvp in stringMap)
                    headers[kvp.Key] = kvp.Value ?? string.Empty;
            }

            return headers;
        }

        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null)
                return string.Empty;

            // JSON numbers and booleans are turned into their invariant text here, so 30000
            // becomes "30000".
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static int GetInt(Dictionary<string, object> map, string key, int defaultValue)
        {
            string value = GetString(map, key);
            int parsed;
            // "15000" parses to 15000. "1.5", "abc" or a number beyond the int range fail to parse
            // and return defaultValue.
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed
                : defaultValue;
        }

        private static int NormalizeTimeout(int timeoutMilliseconds)
        {
            // Zero or negative values fall back to 20000, so -1 never reaches the request as an
            // infinite timeout.
            return timeoutMilliseconds > 0 ? timeoutMilliseconds : DefaultTimeoutMilliseconds;
        }

        /// <summary>
        /// Any error while reading the body is swallowed, so Main still reports the original
        /// WebException instead of failing a second time.
        /// </summary>
        private static string ReadWebExceptionBody(WebException ex)
        {
            try
            {
                if (ex == null || ex.Response == null)
                    return string.Empty;

                using (Stream stream = ex.Response.GetResponseStream())
                {
                    if (stream == null)
                        return string.Empty;

                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        private static void TryEnableTls12()
        {
            try
            {
                // The OR keeps the protocols already enabled. If setting it fails, the error is
                // ignored and requests use the existing defaults.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// WebClient calls GetWebRequest for every request, so the override applies the timeout and
        /// Host to each one it sends.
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
                    // Timeout bounds the wait for the response, while ReadWriteTimeout bounds each
                    // stream read or write. A stalled body transfer therefore also ends after the
                    // same interval.
                    request.Timeout = _timeoutMilliseconds;

                    HttpWebRequest httpRequest = request as HttpWebRequest;
                    if (httpRequest != null)
                    {
                        httpRequest.ReadWriteTimeout = _timeoutMilliseconds;

                        // With an empty Host the request keeps the host taken from the URL.
                        // Otherwise the connection goes to the URL's address while sending the
                        // given host name.
                        if (!string.IsNullOrWhiteSpace(_hostHeader))
                            httpRequest.Host = _hostHeader;
                    }
                }

                return request;
            }
        }
    }
}
