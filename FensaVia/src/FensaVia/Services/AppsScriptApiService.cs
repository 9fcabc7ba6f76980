/*
 * Wraps each client call to one JSON web endpoint. Each public method builds a dictionary payload,
 * adds its own fields and hands it to Post. The payload always holds an action name, the shared
 * secret, a client tag and the local time. Post serializes the payload, sends it through
 * NetworkBridgeClient with a 20-second timeout, and maps the reply's keys onto an
 * AppsScriptApiResponse, trying alternate key spellings for some fields. Post does not let sending
 * or parsing exceptions escape. An unset URL, an HTML page, non-object JSON, an HTTP error body or
 * any other exception all become a response carrying a readable message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using FensaVia.Models;

namespace FensaVia.Services
{
    /// <summary>
    /// Stateless apart from its construction-time settings. The same URL, secret and serializer
    /// serve every call, so one instance can be reused for all requests.
    /// </summary>
    internal sealed class AppsScriptApiService
    {
        /// <summary>
        /// Twenty seconds, passed to NetworkBridgeClient on every POST.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 20000;
        private readonly string _apiUrl;
        private readonly string _secret;
        /// <summary>
        /// One serializer both writes request bodies and reads replies. JSON objects come back as
        /// Dictionary&lt;string, object&gt; and arrays as object[], which is what Post and
        /// PopulatePurchases cast to.
        /// </summary>
        private readonly JavaScriptSerializer _json;

        /// <summary>
        /// Null arguments become empty strings, so later code never null-checks them. A null URL
        /// simply makes IsConfigured false.
        /// </summary>
        public AppsScriptApiService(string apiUrl, string secret)
        {
            // Runs before any request can be sent, so the first POST already has TLS 1.2
            // available.
            TryEnableTls12();
            _apiUrl = apiUrl ?? string.Empty;
            _secret = secret ?? string.Empty;
            _json = new JavaScriptSerializer();
        }

        public bool IsConfigured
        {
            get
            {
                Uri uri;
                return Uri.TryCreate(_apiUrl, UriKind.Absolute, out uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
            }
        }

        /// <summary>
        /// Sends the password exactly as given, with no hashing here. Unlike RegisterUser and
        /// ResetPassword, which send a caller-supplied hash.
        /// </summary>
        public AppsScriptApiResponse Login(string identifier, string password, string deviceId)
        {
            var payload = CreateBasePayload("login");
            payload["identifier"] = identifier ?? string.Empty;
            payload["password"] = password ?? string.Empty;
            payload["device_id"] = deviceId ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Sends the stored token together with the device id. The server's answer decides whether
        /// the session is still valid for this device.
        /// </summary>
        public AppsScriptApiResponse RestoreSession(string sessionToken, string deviceId)
        {
            var payload = CreateAuthenticatedPayload("restore_session", sessionToken);
            payload["device_id"] = deviceId ?? string.Empty;
            return Post(payload);
        }

        public AppsScriptApiResponse LogoutSession(string sessionToken)
        {
            var payload = CreateAuthenticatedPayload("logout", sessionToken);
            return Post(payload);
        }

        public AppsScriptApiResponse ResetAppDevices(string sessionToken)
        {
            var payload = CreateAuthenticatedPayload("reset_app_devices", sessionToken);
            return Post(payload);
        }

        /// <summary>
        /// A null user still produces a full payload with defaults: status "active", device limit
        /// 2, device active 1 and zero credit. For a non-null user, each property is sent as the
        /// object holds it, with no empty-string substitution.
        /// </summary>
        public AppsScriptApiResponse RegisterUser(CNCUser user, string deviceId)
        {
            var payload = CreateBasePayload("register_user");
            payload["user_id"] = user != null ? user.UserId : string.Empty;
            payload["username"] = user != null ? user.Username : string.Empty;
            payload["display_name"] = user != null ? user.DisplayName : string.Empty;
            payload["phone"] = user != null ? user.Phone : string.Empty;
            payload["email"] = user != null ? user.Email : string.Empty;
            payload["password_hash"] = user != null ? user.PasswordHash : string.Empty;
            payload["credit_balance"] = user != null ? user.CreditBalance : 0;
            payload["status"] = user != null ? user.Status : "active";
            payload["device_limit"] = user != null ? user.DeviceLimit : 2;
            payload["device_active"] = user != null ? user.DeviceActive : 1;
            payload["download_folder"] = user != null ? user.DownloadFolder : string.Empty;
            payload["device_id"] = deviceId ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Uses the base payload, because the user has no session when asking for a reset.
        /// </summary>
        public AppsScriptApiResponse RequestPasswordReset(string identifier)
        {
            var payload = CreateBasePayload("request_password_reset");
            payload["identifier"] = identifier ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// The caller supplies the new password already hashed, together with the code the server
        /// delivered for the reset.
        /// </summary>
        public AppsScriptApiResponse ResetPassword(string identifier, string resetCode, string passwordHash)
        {
            var payload = CreateBasePayload("reset_password");
            payload["identifier"] = identifier ?? string.Empty;
            payload["reset_code"] = resetCode ?? string.Empty;
            payload["password_hash"] = passwordHash ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// All session-bound calls from here on go through CreateAuthenticatedPayload, so every one
        /// of them carries session_token.
        /// </summary>
        public AppsScriptApiResponse PurchaseFile(string sessionToken, string fileId)
        {
            var payload = CreateAuthenticatedPayload("purchase_file", sessionToken);
            payload["file_id"] = fileId ?? string.Empty;
            return Post(payload);
        }

        public AppsScriptApiResponse GetPurchaseHistory(string sessionToken)
        {
            var payload = CreateAuthenticatedPayload("get_purchase_history", sessionToken);
            return Post(payload);
        }

        public AppsScriptApiResponse GetDownloadInfo(string sessionToken, string fileId)
        {
            var payload = CreateAuthenticatedPayload("get_download_info", sessionToken);
            payload["file_id"] = fileId ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Records a finished download, including the local path and device id, under the action
        /// name download_log.
        /// </summary>
        public AppsScriptApiResponse LogDownload(string sessionToken, string fileId, string fileName, string downloadPath, string deviceId)
        {
            var payload = CreateAuthenticatedPayload("download_log", sessionToken);
            payload["file_id"] = fileId ?? string.Empty;
            payload["file_name"] = fileName ?? string.Empty;
            payload["download_path"] = downloadPath ?? string.Empty;
            payload["device_id"] = deviceId ?? string.Empty;
            return Post(payload);
        }

        public AppsScriptApiResponse UpdateDownloadFolder(string sessionToken, string downloadFolder)
        {
            var payload = CreateAuthenticatedPayload("update_download_folder", sessionToken);
            payload["download_folder"] = downloadFolder ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Sends the action topup_credit with a transfer code the user entered. CreateTopupOrder
        /// instead asks the server to create an order and returns its payment details.
        /// </summary>
        public AppsScriptApiResponse CreateTopupRequest(string sessionToken, string packageId, string transferCode)
        {
            var payload = CreateAuthenticatedPayload("topup_credit", sessionToken);
            payload["package_id"] = packageId ?? string.Empty;
            payload["transfer_code"] = transferCode ?? string.Empty;
            return Post(payload);
        }


        public AppsScriptApiResponse CreateTopupOrder(string sessionToken, string packageId)
        {
            var payload = CreateAuthenticatedPayload("create_topup_order", sessionToken);
            payload["package_id"] = packageId ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Polls one top-up by id. Post reads the state from topup_status, or from status when
        /// topup_status is missing.
        /// </summary>
        public AppsScriptApiResponse GetTopupStatus(string sessionToken, string topupId)
        {
            var payload = CreateAuthenticatedPayload("get_topup_status", sessionToken);
            payload["topup_id"] = topupId ?? string.Empty;
            return Post(payload);
        }

        public AppsScriptApiResponse CancelTopupOrder(string sessionToken, string topupId)
        {
            var payload = CreateAuthenticatedPayload("cancel_topup_order", sessionToken);
            payload["topup_id"] = topupId ?? string.Empty;
            return Post(payload);
        }

        /// <summary>
        /// Every request starts here. Callers add their own keys afterwards, so a caller key with
        /// the same name would replace one of these.
        /// </summary>
        private Dictionary<string, object> CreateBasePayload(string action)
        {
            var payload = new Dictionary<string, object>();
            payload["action"] = action ?? string.Empty;
            payload["secret"] = _secret;
            payload["client"] = "FensaVia-CorelAddon";
            // Local time with no offset, written in invariant format, for example 2 PM becomes
            // "14:00:00" whatever the machine's culture.
            payload["client_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return payload;
        }

        /// <summary>
        /// Adds the session token on top of the base payload. A null token is sent as an empty
        /// string rather than being omitted.
        /// </summary>
        private Dictionary<string, object> CreateAuthenticatedPayload(string action, string sessionToken)
        {
            var payload = CreateBasePayload(action);
            payload["session_token"] = sessionToken ?? string.Empty;
            return payload;
        }

        /// <summary>
        /// Central send-and-parse path for every public method. It returns a response object in all
        /// cases and sets Message on every path.
        /// </summary>
        private AppsScriptApiResponse Post(Dictionary<string, object> payload)
        {
            var result = new AppsScriptApiResponse();
            // Returns before the try block. Success is not assigned on this path, and no request
            // is made.
            if (!IsConfigured)
            {
                result.Message = "Dịch vụ chưa được cấu hình. Vui lòng liên hệ quản trị.";
                return result;
            }

            try
            {
                var body = _json.Serialize(payload);
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                headers["Content-Type"] = "application/json; charset=utf-8";
                headers["User-Agent"] = "FensaVia/1.1";

                // Request body, headers, method and timeout are passed straight to
                // NetworkBridgeClient. Its HTTP errors arrive in the WebException catch below.
                string response = NetworkBridgeClient.UploadString(_apiUrl, "POST", body, headers, RequestTimeoutMilliseconds);

                result.RawResponse = response ?? string.Empty;

                // Checked before deserializing, because an HTML page would otherwise fail JSON
                // parsing and be reported only as a generic connection error.
                if (LooksLikeHtml(response))
                {
                    result.Message = BuildHtmlEndpointMessage(response);
                    return result;
                }

                // A JSON array or a bare value deserializes to something other than a dictionary.
                // The cast then yields null and the invalid-data message is used. Text that is not
                // JSON at all throws instead and lands in the general catch.
                var map = _json.DeserializeObject(response) as Dictionary<string, object>;
                if (map == null)
                {
                    result.Message = "Máy chủ trả về dữ liệu không hợp lệ.";
                    return result;
                }

                // Missing keys leave strings empty, numbers null and flags false, so one flat
                // response type can serve every action.
                result.Success = GetBool(map, "success");
                result.Message = GetString(map, "message");
                result.UserId = GetString(map, "user_id");
                result.Username = GetString(map, "username");
                result.DisplayName = GetString(map, "display_name");
                result.Phone = GetString(map, "phone");
                result.Email = GetString(map, "email");
                result.Status = GetString(map, "status");
                result.Role = GetString(map, "role");
                result.EarningPending = GetNullableInt(map, "earning_pending");
                result.EarningAvailable = GetNullableInt(map, "earning_available");
                result.DeviceLimit = GetNullableInt(map, "device_limit");
                result.DeviceActive = GetNullableInt(map, "device_active");
                result.DownloadFolder = GetString(map, "download_folder");
                result.SessionToken = GetString(map, "session_token");
                result.PurchaseId = GetString(map, "purchase_id");
                result.TopupId = GetString(map, "topup_id");
                result.OrderCode = GetString(map, "order_code");
                result.Provider = GetString(map, "provider");
                result.CreditAmount = GetNullableInt(map, "credit_amount");
                result.AmountVnd = GetNullableInt(map, "amount_vnd");
                result.PayAmount = GetNullableInt(map, "pay_amount");
                result.TransferContent = GetString(map, "transfer_content");
                result.QrUrl = GetString(map, "qr_url");
                // Tries qr_url, then qrUrl, then qr, stopping at the first one that is not blank.
                if (string.IsNullOrWhiteSpace(result.QrUrl)) result.QrUrl = GetString(map, "qrUrl");
                if (string.IsNullOrWhiteSpace(result.QrUrl)) result.QrUrl = GetString(map, "qr");
                result.TopupStatus = GetString(map, "topup_status");
                // Without topup_status, the account's status value fills both Status and
                // TopupStatus.
                if (string.IsNullOrWhiteSpace(result.TopupStatus)) result.TopupStatus = GetString(map, "status");
                result.BankName = GetString(map, "bank_name");
                result.BankCode = GetString(map, "bank_code");
                if (string.IsNullOrWhiteSpace(result.BankCode)) result.BankCode = GetString(map, "bankCode");
                result.BankAccountNumber = GetString(map, "bank_account_number");
                // Account number fallback order: bank_account_number, then account_number, then
                // accountNumber. The account name below follows the same pattern.
                if (string.IsNullOrWhiteSpace(result.BankAccountNumber)) result.BankAccountNumber = GetString(map, "account_number");
                if (string.IsNullOrWhiteSpace(result.BankAccountNumber)) result.BankAccountNumber = GetString(map, "accountNumber");
                result.BankAccountName = GetString(map, "bank_account_name");
                if (string.IsNullOrWhiteSpace(result.BankAccountName)) result.BankAccountName = GetString(map, "account_name");
                if (string.IsNullOrWhiteSpace(result.BankAccountName)) result.BankAccountName = GetString(map, "accountName");
                result.ExpiredAt = GetString(map, "expired_at");
                result.CreditBalance = GetNullableInt(map, "credit_balance");
                result.BeforeCredit = GetNullableInt(map, "before_credit");
                result.AfterCredit = GetNullableInt(map, "after_credit");
                result.AlreadyPurchased = GetBool(map, "already_purchased");
                result.DownloadType = GetString(map, "download_type");
                result.Counted = GetBool(map, "counted");
                result.RemainingDownloads = GetNullableInt(map, "remaining_downloads");
                result.DownloadUrl = GetString(map, "download_url");
                result.DriveFileId = GetString(map, "drive_file_id");
                result.FileName = GetString(map, "file_name");
                result.FileExtension = GetString(map, "file_extension");
                result.FileId = GetString(map, "file_id");
                result.ResetDelivery = GetString(map, "reset_delivery");
                result.ResetExpireAt = GetString(map, "reset_expire_at");
                result.ResetExpireSeconds = GetNullableInt(map, "reset_expire_seconds");
                result.ResetEmail = GetString(map, "reset_email");
                result.ResetEmailStatus = GetString(map, "reset_email_status");
                result.MailQuotaRemaining = GetNullableInt(map, "mail_quota_remaining");
                result.ResetDebugCode = GetString(map, "reset_debug_code");
                // Appends to the response's existing Purchases list and does not replace it.
                PopulatePurchases(map, result.Purchases);

                // Supplies a message that matches Success when the server sends none or only
                // whitespace.
                if (string.IsNullOrWhiteSpace(result.Message))
                {
                    result.Message = result.Success ? "Thao tác thành công." : "Không thể xử lý yêu cầu.";
                }
                // Sanitizing runs after the default is chosen, so fallback and server text both
                // pass through the same replacements.
                result.Message = SanitizeServerMessage(result.Message);

                return result;
            }
            catch (WebException webEx)
            {
                result.Success = false;
                // An HTTP error status can still carry a body. When the server returns one, that
                // body becomes RawResponse.
                var errorBody = ReadWebExceptionBody(webEx);
                result.RawResponse = errorBody ?? string.Empty;
                if (!string.IsNullOrWhiteSpace(errorBody))
                {
                    // A JSON body with a non-blank message wins. A parse failure is swallowed
                    // here, so the HTML and raw-text checks still get a chance.
                    try
                    {
                        var map = _json.DeserializeObject(errorBody) as Dictionary<string, object>;
                        var msg = GetString(map, "message");
                        if (!string.IsNullOrWhiteSpace(msg))
                        {
                            result.Message = SanitizeServerMessage(msg);
                            return result;
                        }
                    }
                    catch { }

                    if (LooksLikeHtml(errorBody))
                    {
                        result.Message = BuildHtmlEndpointMessage(errorBody);
                        return result;
                    }

                    // Neither JSON nor HTML: the first 300 characters of the body are shown, with
                    // line breaks flattened.
                    result.Message = "Máy chủ trả về lỗi: " + TrimForDisplay(errorBody, 300);
                    return result;
                }
                // No readable body, as with a timeout or DNS failure, so only the exception text
                // is available.
                result.Message = "Không thể kết nối máy chủ: " + webEx.Message;
                return result;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.Message = "Không thể kết nối máy chủ: " + ex.Message;
                return result;
            }
        }

        /// <summary>
        /// ORs Tls12 into the process-wide protocol set, keeping whatever was already enabled. Any
        /// failure to set it is ignored, so construction does not fail.
        /// </summary>
        private static void TryEnableTls12()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch { }
        }

        /// <summary>
        /// Reads the error response as UTF-8. A missing response, a null stream or a read failure
        /// all give an empty string, which Post treats as "no body".
        /// </summary>
        private static string ReadWebExceptionBody(WebException ex)
        {
            try
            {
                if (ex == null || ex.Response == null) return string.Empty;
                using (var stream = ex.Response.GetResponseStream())
                {
                    if (stream == null) return string.Empty;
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


        /// <summary>
        /// The first two tests only match at the start, after leading whitespace. "&lt;head" and
        /// "docs.google.com" match anywhere, so any reply containing that domain, even inside a
        /// JSON string value, is classed as HTML.
        /// </summary>
        private static bool LooksLikeHtml(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var text = value.TrimStart();
            return text.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith("<html", StringComparison.OrdinalIgnoreCase)
                || text.IndexOf("<head", StringComparison.OrdinalIgnoreCase) >= 0
                || text.IndexOf("docs.google.com", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Combines a fixed troubleshooting hint with up to 180 characters of the received page, so
        /// the user sees what came back.
        /// </summary>
        private static string BuildHtmlEndpointMessage(string html)
        {
            var hint = "Máy chủ đang trả về trang HTML của Google, không phải JSON từ Apps Script. "
                + "Nguyên nhân thường gặp: đang chạy bản build cũ, URL đăng nhập bị trỏ nhầm sang Google Sheet, "
                + "hoặc Apps Script Web App chưa Deploy/New version/chưa mở quyền Anyone. "
                + "Hãy mở AppsScriptWebAppUrl trên trình duyệt; nếu đúng phải thấy JSON có success/message, không phải trang Google Sheet.";
            return hint + " Dữ liệu nhận được: " + TrimForDisplay(html, 180);
        }

        /// <summary>
        /// Replaces CR and LF with spaces and trims before measuring. For example, 400 characters
        /// with maxLength 300 become 300 characters plus "...", 303 in total. Blank input returns
        /// an empty string.
        /// </summary>
        private static string TrimForDisplay(string value, int maxLength)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var text = value.Replace("\r", " ").Replace("\n", " ").Trim();
            if (text.Length <= maxLength) return text;
            return text.Substring(0, maxLength) + "...";
        }

        /// <summary>
        /// Quietly ignores a missing or non-array "purchases" key and any element that is not an
        /// object.
        /// </summary>
        private static void PopulatePurchases(Dictionary<string, object> map, List<CNCPurchase> purchases)
        {
            if (map == null || purchases == null) return;
            object value;
            if (!map.TryGetValue("purchases", out value) || value == null) return;
            var items = value as object[];
            if (items == null) return;

            foreach (var item in items)
            {
                var purchaseMap = item as Dictionary<string, object>;
                if (purchaseMap == null) { continue; }
                var userId = GetString(purchaseMap, "user_id");
                var fileId = GetString(purchaseMap, "file_id");
                // Entries without both user_id and file_id are dropped instead of being added
                // half-filled.
                if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(fileId)) { continue; }
                // Defaults for missing or unparsable fields: counts and credits 0, status
                // "success", max downloads 10, and creation time now. A missing last-download time
                // stays null.
                purchases.Add(new CNCPurchase
                {
                    PurchaseId = GetString(purchaseMap, "purchase_id"),
                    UserId = userId,
                    FileId = fileId,
                    PriceCredit = GetNullableInt(purchaseMap, "price_credit") ?? 0,
                    BeforeCredit = GetNullableInt(purchaseMap, "before_credit") ?? 0,
                    AfterCredit = GetNullableInt(purchaseMap, "after_credit") ?? 0,
                    Status = string.IsNullOrWhiteSpace(GetString(purchaseMap, "status")) ? "success" : GetString(purchaseMap, "status"),
                    CreatedAt = ParseDate(GetString(purchaseMap, "created_at"), DateTime.Now),
                    DownloadCount = GetNullableInt(purchaseMap, "download_count") ?? 0,
                    MaxDownloads = GetNullableInt(purchaseMap, "max_downloads") ?? 10,
                    RemainingDownloads = GetNullableInt(purchaseMap, "remaining_downloads") ?? 0,
                    LastDownloadAt = ParseNullableDate(GetString(purchaseMap, "last_download_at"))
                });
            }
        }

        /// <summary>
        /// Ordinal, case-sensitive replacements applied in order. "Apps Script" is handled before
        /// the bare "API" rule, and "API" is replaced even inside longer words.
        /// </summary>
        private static string SanitizeServerMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message)) return string.Empty;
            var text = message;
            text = text.Replace("Google Sheet", "hệ thống");
            text = text.Replace("Apps Script", "máy chủ");
            text = text.Replace("API", "máy chủ");
            text = text.Replace("01_USERS", "tài khoản");
            text = text.Replace("04_PURCHASES", "lịch sử mua");
            text = text.Replace("06_DOWNLOAD_LOG", "nhật ký tải");
            text = text.Replace("05_CREDIT_TOPUP", "yêu cầu nạp credit");
            return text;
        }


        /// <summary>
        /// Any non-null value is turned into text with the invariant culture, so a JSON true reads
        /// as "True" and 12 reads as "12". A missing key or a null map gives an empty string.
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// A real bool is returned as is. Otherwise the invariant text must be "true" or "yes" (any
        /// case) or exactly "1". So the number 1 counts as true, while "0", "no" and other numbers
        /// give false.
        /// </summary>
        private static bool GetBool(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return false;
            if (value is bool) return (bool)value;

            var text = Convert.ToString(value, CultureInfo.InvariantCulture);
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || text == "1"
                || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null means the key was absent, null or not convertible. It never means zero, so callers
        /// can tell "not sent" apart from 0.
        /// </summary>
        private static int? GetNullableInt(Dictionary<string, object> map, string key)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return null;
            try
            {
                if (value is int) return (int)value;
                if (value is long) return Convert.ToInt32((long)value, CultureInfo.InvariantCulture);
                // Convert.ToInt32 rounds to the nearest even number at midpoints, so 2.5 gives 2
                // and 3.5 gives 4. Values outside the int range throw OverflowException, and the
                // catch turns that into null.
                if (value is double) return Convert.ToInt32((double)value, CultureInfo.InvariantCulture);
                int parsed;
                var text = Convert.ToString(value, CultureInfo.InvariantCulture);
                // Other types go through text. Strings such as "42" or " 42 " parse, but "2.5" is
                // rejected by NumberStyles.Integer and yields null.
                return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                    ? (int?)parsed
                    : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The current culture is tried first, so forms where day and month order is ambiguous
        /// follow the machine's settings. Only if that fails is invariant parsing tried, and then
        /// the given default is returned.
        /// </summary>
        private static DateTime ParseDate(string value, DateTime defaultValue)
        {
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)) return parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            return defaultValue;
        }

        /// <summary>
        /// Same two-culture order as ParseDate, but a blank or unparsable value gives null instead
        /// of a default.
        /// </summary>
        private static DateTime? ParseNullableDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            DateTime parsed;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out parsed)) return parsed;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out parsed)) return parsed;
            return null;
        }

        /// <summary>
        /// WebClient subclass that applies one timeout to every request it creates.
        /// </summary>
        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMilliseconds;
            public TimeoutWebClient(int timeoutMilliseconds)
            {
                _timeoutMilliseconds = timeoutMilliseconds;
            }

            /// <summary>
            /// Sets both the overall request timeout and, for HTTP requests, the read/write timeout
            /// to the same value. This bounds both waiting for a connection and stalled reads of
            /// the stream.
            /// </summary>
            protected override WebRequest GetWebRequest(Uri address)
            {
                var request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = _timeoutMilliseconds;
                    var http = request as HttpWebRequest;
                    if (http != null) http.ReadWriteTimeout = _timeoutMilliseconds;
                }
                return request;
            }
        }
    }
}
