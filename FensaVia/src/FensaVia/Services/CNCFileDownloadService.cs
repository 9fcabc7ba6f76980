/*
 * Downloads a marketplace file to disk. It turns a stored link or Google Drive id into an ordered
 * list of candidate URLs and tries each candidate in turn. Every attempt writes to a temporary
 * ".download" file, first through NetworkBridgeClient and then through WebClient. The temporary
 * file is moved to the final path only when it is at least 512 bytes and does not begin like an
 * HTML page. Failures come back as false with a text message rather than as exceptions, and the
 * last candidate's error becomes that message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using FensaVia.Models;

namespace FensaVia.Services
{
    internal static class CNCFileDownloadService
    {
        /// <summary>
        /// Results smaller than this count as failed downloads; empty bodies and short error
        /// replies fall in this range.
        /// </summary>
        private const long MinDownloadedBytes = 512;

        public static bool DownloadFile(CNCFileItem file, string localFilePath, out string message)
        {
            message = string.Empty;
            if (file == null)
            {
                message = "Không có thông tin file cần tải.";
                return false;
            }

            // The file is reduced to one URL first, and the string overload then expands it. A
            // Drive direct URL contains id= on a google.com subdomain, so it yields the direct, uc
            // and confirm=t variants, while the later duplicate entries are dropped.
            return DownloadFile(BuildDownloadUrl(file), localFilePath, out message);
        }

        public static bool DownloadFile(string sourceValue, string localFilePath, out string message)
        {
            message = string.Empty;
            // The candidate check comes before the path check, so a file without a usable source
            // reports that error even when the path is also bad.
            var urls = BuildDownloadCandidates(sourceValue);
            if (urls.Count == 0)
            {
                message = "Máy chủ chưa trả về link tải hợp lệ cho file này.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(localFilePath))
            {
                message = "Đường dẫn lưu file không hợp lệ.";
                return false;
            }

            var folder = Path.GetDirectoryName(localFilePath);
            // A bare file name has no directory part, so nothing is created and the path resolves
            // against the current directory.
            if (!string.IsNullOrWhiteSpace(folder))
                Directory.CreateDirectory(folder);

            var lastError = string.Empty;
            // lastError is overwritten on each attempt, so only the final candidate's failure text
            // is reported.
            foreach (var sourceUrl in urls)
            {
                if (TryDownloadOneUrl(sourceUrl, localFilePath, out lastError))
                {
                    message = "Đã tải file về máy.";
                    return true;
                }
            }

            message = string.IsNullOrWhiteSpace(lastError)
                ? "Không tải được file. Vui lòng kiểm tra quyền chia sẻ nguồn tải."
                : lastError;
            return false;
        }

        /// <summary>
        /// A usable DownloadUrl wins over DriveFileId. A DownloadUrl that is neither an http(s)
        /// link nor a Drive id normalizes to empty, and the Drive id is tried instead.
        /// </summary>
        public static string BuildDownloadUrl(CNCFileItem file)
        {
            if (file == null) return string.Empty;

            var directValue = NormalizeDriveUrl(file.DownloadUrl);
            if (!string.IsNullOrWhiteSpace(directValue)) return directValue;

            var driveValue = ExtractGoogleDriveFileId(file.DriveFileId);
            if (!string.IsNullOrWhiteSpace(driveValue)) return BuildGoogleDriveDirectUrl(driveValue);

            return string.Empty;
        }

        private static bool TryDownloadOneUrl(string sourceUrl, string localFilePath, out string message)
        {
            message = string.Empty;
            // Writing beside the target means a failed or partial attempt never leaves data at
            // localFilePath. The same temporary name is reused for every candidate, which is why
            // any leftover is deleted first.
            var tempPath = localFilePath + ".download";

            try
            {
                if (File.Exists(tempPath)) File.Delete(tempPath);

                var ok = DownloadByNetworkBridge(sourceUrl, tempPath, out message);
                if (!ok)
                {
                    // When the fallback runs, its message replaces the bridge's message.
                    ok = DownloadByWebClient(sourceUrl, tempPath, out message);
                }
                if (!ok) return false;

                if (!File.Exists(tempPath) || new FileInfo(tempPath).Length < MinDownloadedBytes)
                {
                    SafeDelete(tempPath);
                    message = "File tải về bị rỗng hoặc quá nhỏ. Vui lòng kiểm tra quyền chia sẻ nguồn tải.";
                    return false;
                }

                // The HTML test catches sharing and sign-in pages that are large enough to pass
                // the size check.
                if (LooksLikeHtmlFile(tempPath))
                {
                    SafeDelete(tempPath);
                    message = "Nguồn tải đang trả về trang HTML thay vì file thật. Hãy kiểm tra quyền chia sẻ file hoặc dùng link tải trực tiếp.";
                    return false;
                }

                // The old target is deleted first because File.Move does not overwrite an existing
                // file, and this happens only after the temporary file has passed both checks.
                if (File.Exists(localFilePath)) File.Delete(localFilePath);
                File.Move(tempPath, localFilePath);
                return true;
            }
            catch (Exception ex)
            {
                SafeDelete(tempPath);
                message = "Không tải được file: " + ex.Message;
                return false;
            }
        }


        private static bool DownloadByNetworkBridge(string sourceUrl, string tempPath, out string message)
        {
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["User-Agent"] = "FensaVia/2.0";
            headers["Cache-Control"] = "no-cache";

            // The timeout is 300000 ms, which is five minutes.
            return NetworkBridgeClient.DownloadFile(sourceUrl, tempPath, headers, 300000, out message);
        }

        private static bool DownloadByWebClient(string sourceUrl, string tempPath, out string message)
        {
            message = string.Empty;
            try
            {
                using (var client = new WebClient())
                {
                    client.Headers[HttpRequestHeader.UserAgent] = "FensaVia/1.2";
                    client.Headers[HttpRequestHeader.CacheControl] = "no-cache";
                    client.DownloadFile(sourceUrl, tempPath);
                }
                // Success here only means the file exists; the caller applies the size and HTML
                // checks.
                return File.Exists(tempPath);
            }
            catch (Exception ex)
            {
                message = "Không tải được file: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Drive variants come first, then the normalized link, then the raw http(s) text. A bare
        /// id of 25 characters yields only the three Drive URLs. A link on another host yields just
        /// itself, since normalizing leaves it unchanged and the duplicate is dropped.
        /// </summary>
        private static List<string> BuildDownloadCandidates(string sourceValue)
        {
            var urls = new List<string>();
            if (string.IsNullOrWhiteSpace(sourceValue)) return urls;

            var trimmed = sourceValue.Trim();
            var driveId = ExtractGoogleDriveFileId(trimmed);
            if (!string.IsNullOrWhiteSpace(driveId))
            {
                AddUnique(urls, BuildGoogleDriveDirectUrl(driveId));
                AddUnique(urls, BuildGoogleDriveUcUrl(driveId));
                AddUnique(urls, "https://drive.google.com/uc?export=download&confirm=t&id=" + Uri.EscapeDataString(driveId));
            }

            var normalized = NormalizeDriveUrl(trimmed);
            AddUnique(urls, normalized);

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                AddUnique(urls, trimmed);
            }

            return urls;
        }

        private static void AddUnique(List<string> urls, string url)
        {
            if (urls == null || string.IsNullOrWhiteSpace(url)) return;
            foreach (var existing in urls)
            {
                // The comparison ignores case, so URLs that differ only in letter case count as
                // one.
                if (string.Equals(existing, url, StringComparison.OrdinalIgnoreCase)) return;
            }
            urls.Add(url);
        }

        private static string NormalizeDriveUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var trimmed = value.Trim();

            var fileId = ExtractGoogleDriveFileId(trimmed);
            if (!string.IsNullOrWhiteSpace(fileId)) return BuildGoogleDriveDirectUrl(fileId);

            if (trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return trimmed;
            }

            return string.Empty;
        }

        private static string ExtractGoogleDriveFileId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var trimmed = value.Trim();
            // A bare token of at least 20 letters, digits, underscores or hyphens is taken as the
            // id exactly as written.
            if (Regex.IsMatch(trimmed, @"^[A-Za-z0-9_-]{20,}$")) return trimmed;

            // Chỉ đọc mã file từ link Google; link tải trực tiếp của máy chủ khác được giữ nguyên.
            Uri uri;
            if (Uri.TryCreate(trimmed, UriKind.Absolute, out uri) && uri.Scheme.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Host, "google.com", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.EndsWith(".google.com", StringComparison.OrdinalIgnoreCase))
                return string.Empty;

            // The /d/<id> path form is tried before the id= query form.
            var match = Regex.Match(trimmed, @"/d/([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;

            match = Regex.Match(trimmed, @"[?&]id=([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
            if (match.Success) return match.Groups[1].Value;

            return string.Empty;
        }

        private static string BuildGoogleDriveDirectUrl(string driveFileId)
        {
            return "https://drive.usercontent.google.com/download?id=" + Uri.EscapeDataString(driveFileId) + "&export=download&confirm=t";
        }

        private static string BuildGoogleDriveUcUrl(string driveFileId)
        {
            return "https://drive.google.com/uc?export=download&id=" + Uri.EscapeDataString(driveFileId);
        }

        private static bool LooksLikeHtmlFile(string path)
        {
            try
            {
                // Only the first 1024 bytes at most are read; that is enough to check how the file
                // begins.
                var bytes = new byte[Math.Min(1024, (int)new FileInfo(path).Length)];
                using (var stream = File.OpenRead(path))
                {
                    stream.Read(bytes, 0, bytes.Length);
                }
                // A BOM and leading whitespace are stripped before the tests. Any read error
                // returns false, so an unreadable file is not rejected as HTML.
                var text = Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
                return text.StartsWith("<!", StringComparison.OrdinalIgnoreCase)
                    || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                    || text.IndexOf("<title>Google Drive", StringComparison.OrdinalIgnoreCase) >= 0
                    || text.IndexOf("accounts.google.com", StringComparison.OrdinalIgnoreCase) >= 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Errors are swallowed so that cleanup cannot replace the message already set by the
        /// caller.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(path) && File.Exists(path)) File.Delete(path);
            }
            catch { }
        }
    }
}
