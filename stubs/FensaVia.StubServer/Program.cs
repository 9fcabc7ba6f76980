// STAND-IN: this program stands in for the CNC Market API server, which is not part of this
// repository. It is not the real server. It keeps everything in memory, reads its catalogue from
// catalog.json beside it, sends no mail and takes no payment: a top-up order stays unpaid until a
// test sends confirm_topup_payment, which stands for the bank's notification.
// Usage: mono FensaVia.StubServer.exe [http://127.0.0.1:8766/]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace FensaVia.StubServer
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8766/";
            if (!prefix.EndsWith("/", StringComparison.Ordinal)) prefix += "/";

            var server = new MarketServer(prefix, AppDomain.CurrentDomain.BaseDirectory);
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(prefix);
                listener.Start();
                Console.WriteLine("FensaVia stand-in API server listening on " + prefix + "api/index.php");
                Console.Out.Flush();
                while (true)
                {
                    HttpListenerContext context = listener.GetContext();
                    try { server.Handle(context); }
                    catch (Exception ex) { Console.Error.WriteLine(ex); }
                    finally { context.Response.Close(); }
                }
            }
        }
    }

    internal sealed class MarketServer
    {
        private const int ResetCodeMinutes = 10;
        private const int TopupOrderMinutes = 15;

        private readonly JavaScriptSerializer _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Random _random = new Random();
        private readonly string _prefix;
        private readonly string _filesFolder;
        private readonly Dictionary<string, object> _catalog;
        private readonly List<User> _users = new List<User>();
        private readonly List<Session> _sessions = new List<Session>();
        private readonly List<Purchase> _purchases = new List<Purchase>();
        private readonly List<Topup> _topups = new List<Topup>();

        public MarketServer(string prefix, string folder)
        {
            _prefix = prefix;
            _filesFolder = Path.Combine(folder, "files");
            _catalog = (Dictionary<string, object>)_json.DeserializeObject(File.ReadAllText(Path.Combine(folder, "catalog.json"), Encoding.UTF8));
            foreach (Dictionary<string, object> file in Rows("files"))
            {
                file["thumbnail_url"] = FileUrl(Str(file, "thumbnail_url"));
                file["preview_url"] = file["thumbnail_url"];
            }
        }

        public void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            if (context.Request.HttpMethod == "GET" && path.StartsWith("/files/", StringComparison.Ordinal))
            {
                ServeFile(context.Response, Uri.UnescapeDataString(path.Substring("/files/".Length)));
                return;
            }

            if (context.Request.HttpMethod != "POST" || path != "/api/index.php")
            {
                Write(context.Response, 404, "application/json", Encoding.UTF8.GetBytes(_json.Serialize(Fail("Không tìm thấy: " + path))));
                return;
            }

            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            Dictionary<string, object> answer;
            try
            {
                var request = _json.DeserializeObject(body) as Dictionary<string, object>;
                answer = request == null ? Fail("Yêu cầu không hợp lệ.") : Dispatch(request);
            }
            catch (ArgumentException)
            {
                answer = Fail("Yêu cầu không phải JSON.");
            }
            Write(context.Response, 200, "application/json; charset=utf-8", Encoding.UTF8.GetBytes(_json.Serialize(answer)));
        }

        private Dictionary<string, object> Dispatch(Dictionary<string, object> request)
        {
            string action = Str(request, "action");
            switch (action)
            {
                case "bootstrap": return Bootstrap();
                case "register_user": return RegisterUser(request);
                case "login": return Login(request);
                case "request_password_reset": return RequestPasswordReset(request);
                case "reset_password": return ResetPassword(request);
                case "confirm_topup_payment": return ConfirmTopupPayment(request);
            }

            Session session = _sessions.FirstOrDefault(x => x.Active && x.Token == Str(request, "session_token"));
            if (session == null) return Fail("Phiên đăng nhập đã hết hạn. Vui lòng đăng nhập lại.");
            User user = _users.First(x => x.UserId == session.UserId);

            switch (action)
            {
                case "restore_session": return RestoreSession(request, session, user);
                case "logout":
                    session.Active = false;
                    return Ok("Đã đăng xuất.");
                case "reset_app_devices":
                    EndSessions(user);
                    return Ok("Đã đăng xuất toàn bộ thiết bị CorelDRAW.");
                case "purchase_file": return PurchaseFile(request, user);
                case "get_purchase_history": return PurchaseHistory(user);
                case "get_download_info": return DownloadInfo(request, user);
                case "download_log": return DownloadLog(request, user);
                case "update_download_folder":
                    user.DownloadFolder = Str(request, "download_folder");
                    return Ok("Đã lưu thư mục tải.");
                case "create_topup_order": return CreateTopupOrder(request, user);
                case "get_topup_status": return TopupStatus(request, user, false);
                case "cancel_topup_order": return TopupStatus(request, user, true);
            }
            return Fail("Action không được hỗ trợ: " + action);
        }

        private Dictionary<string, object> Bootstrap()
        {
            var answer = Ok("Đã tải dữ liệu kho CNC.");
            foreach (string key in new[] { "settings", "categories", "subcategories", "files", "credit_packages" }) answer[key] = _catalog[key];
            return answer;
        }

        private Dictionary<string, object> RegisterUser(Dictionary<string, object> request)
        {
            string username = Str(request, "username"), phone = Str(request, "phone"), email = Str(request, "email");
            if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(email)) return Fail("Cần số điện thoại hoặc email.");
            if (string.IsNullOrWhiteSpace(Str(request, "password_hash"))) return Fail("Thiếu mật khẩu.");
            if (FindUser(phone) != null || FindUser(email) != null || FindUser(username) != null)
                return Fail("Số điện thoại, email hoặc tên tài khoản đã được đăng ký.");

            int deviceLimit = Int(request, "device_limit");
            var user = new User
            {
                UserId = "U" + (_users.Count + 1).ToString("0000", CultureInfo.InvariantCulture),
                Username = string.IsNullOrWhiteSpace(username) ? (string.IsNullOrWhiteSpace(email) ? phone : email) : username,
                DisplayName = Str(request, "display_name"),
                Phone = phone,
                Email = email,
                PasswordHash = Str(request, "password_hash").ToLowerInvariant(),
                DeviceLimit = deviceLimit > 0 ? deviceLimit : 2,
                DownloadFolder = Str(request, "download_folder")
            };
            _users.Add(user);
            return SignIn(user, Str(request, "device_id"), "Đăng ký thành công.");
        }

        private Dictionary<string, object> Login(Dictionary<string, object> request)
        {
            User user = FindUser(Str(request, "identifier"));
            if (user == null || user.PasswordHash != Sha256(Str(request, "password"))) return Fail("Sai tài khoản hoặc mật khẩu.");
            if (user.Status != "active") return Fail("Tài khoản đang bị khoá.");

            string deviceId = Str(request, "device_id");
            List<string> devices = ActiveDevices(user);
            if (!devices.Contains(deviceId) && devices.Count >= user.DeviceLimit)
                return Fail("Tài khoản đã đăng nhập trên " + user.DeviceLimit + " thiết bị CorelDRAW. Hãy đăng xuất toàn bộ thiết bị rồi thử lại.");
            return SignIn(user, deviceId, "Đăng nhập thành công.");
        }

        private Dictionary<string, object> RestoreSession(Dictionary<string, object> request, Session session, User user)
        {
            if (session.DeviceId != Str(request, "device_id")) return Fail("Phiên đăng nhập không thuộc thiết bị này.");
            var answer = UserAnswer(user, "Đã khôi phục đăng nhập.");
            answer["session_token"] = session.Token;
            return answer;
        }

        private Dictionary<string, object> SignIn(User user, string deviceId, string message)
        {
            var session = new Session { Token = NewToken(), UserId = user.UserId, DeviceId = deviceId, Active = true };
            _sessions.Add(session);
            var answer = UserAnswer(user, message);
            answer["session_token"] = session.Token;
            return answer;
        }

        private Dictionary<string, object> RequestPasswordReset(Dictionary<string, object> request)
        {
            User user = FindUser(Str(request, "identifier"));
            if (user == null) return Fail("Không tìm thấy tài khoản.");

            user.ResetCode = _random.Next(0, 1000000).ToString("000000", CultureInfo.InvariantCulture);
            user.ResetExpiresAt = DateTime.Now.AddMinutes(ResetCodeMinutes);
            var answer = Ok("Mã xác nhận: " + user.ResetCode + " (máy chủ thử không gửi email).");
            answer["reset_delivery"] = "manual";
            answer["reset_debug_code"] = user.ResetCode;
            answer["reset_expire_seconds"] = ResetCodeMinutes * 60;
            answer["reset_expire_at"] = Date(user.ResetExpiresAt);
            return answer;
        }

        private Dictionary<string, object> ResetPassword(Dictionary<string, object> request)
        {
            User user = FindUser(Str(request, "identifier"));
            if (user == null || string.IsNullOrEmpty(user.ResetCode) || user.ResetCode != Str(request, "reset_code"))
                return Fail("Mã xác nhận không đúng.");
            if (DateTime.Now > user.ResetExpiresAt) return Fail("Mã xác nhận đã hết hạn.");
            if (string.IsNullOrWhiteSpace(Str(request, "password_hash"))) return Fail("Thiếu mật khẩu mới.");

            user.PasswordHash = Str(request, "password_hash").ToLowerInvariant();
            user.ResetCode = null;
            EndSessions(user);
            return Ok("Đã đặt lại mật khẩu. Vui lòng đăng nhập bằng mật khẩu mới.");
        }

        private Dictionary<string, object> PurchaseFile(Dictionary<string, object> request, User user)
        {
            string fileId = Str(request, "file_id");
            Dictionary<string, object> file = FindFile(fileId);
            if (file == null) return Fail("Không tìm thấy file.");

            Purchase purchase = FindPurchase(user, fileId);
            if (purchase != null)
            {
                var owned = PurchaseAnswer(purchase, user, "Bạn đã mua file này trước đó.");
                owned["already_purchased"] = true;
                return owned;
            }

            int price = Int(file, "price_credit");
            if (user.Credit < price) return Fail("Không đủ credit. Cần " + price + " credit, hiện có " + user.Credit + ".");

            purchase = new Purchase
            {
                PurchaseId = "P" + (_purchases.Count + 1).ToString("0000", CultureInfo.InvariantCulture),
                UserId = user.UserId,
                FileId = fileId,
                Price = price,
                BeforeCredit = user.Credit,
                AfterCredit = user.Credit - price,
                CreatedAt = DateTime.Now,
                MaxDownloads = Int(file, "max_downloads") > 0 ? Int(file, "max_downloads") : 10
            };
            user.Credit -= price;
            _purchases.Add(purchase);
            return PurchaseAnswer(purchase, user, "Mua file thành công.");
        }

        private Dictionary<string, object> PurchaseHistory(User user)
        {
            var answer = Ok("Đã tải lịch sử mua.");
            answer["purchases"] = _purchases.Where(x => x.UserId == user.UserId).Select(PurchaseRow).ToArray();
            answer["credit_balance"] = user.Credit;
            return answer;
        }

        private Dictionary<string, object> DownloadInfo(Dictionary<string, object> request, User user)
        {
            Purchase purchase = FindPurchase(user, Str(request, "file_id"));
            if (purchase == null) return Fail("Bạn chưa mua file này.");
            if (purchase.Remaining <= 0) return Fail("File đã hết lượt tải.");

            Dictionary<string, object> file = FindFile(purchase.FileId);
            var answer = Ok("Link tải đã sẵn sàng.");
            answer["file_id"] = purchase.FileId;
            answer["download_type"] = "direct";
            answer["download_url"] = FileUrl(Str(file, "file_name"));
            answer["file_name"] = Str(file, "file_name");
            answer["file_extension"] = Str(file, "file_extension");
            answer["remaining_downloads"] = purchase.Remaining;
            return answer;
        }

        private Dictionary<string, object> DownloadLog(Dictionary<string, object> request, User user)
        {
            Purchase purchase = FindPurchase(user, Str(request, "file_id"));
            if (purchase == null) return Fail("Bạn chưa mua file này.");
            if (purchase.Remaining <= 0) return Fail("File đã hết lượt tải.");

            purchase.DownloadCount++;
            purchase.LastDownloadAt = DateTime.Now;
            var answer = Ok("Đã ghi nhận lượt tải.");
            answer["counted"] = true;
            answer["remaining_downloads"] = purchase.Remaining;
            return answer;
        }

        private Dictionary<string, object> CreateTopupOrder(Dictionary<string, object> request, User user)
        {
            Dictionary<string, object> package = Rows("credit_packages").FirstOrDefault(x => Str(x, "package_id") == Str(request, "package_id"));
            if (package == null) return Fail("Không tìm thấy gói credit.");

            var topup = new Topup
            {
                TopupId = "T" + (_topups.Count + 1).ToString("0000", CultureInfo.InvariantCulture),
                OrderCode = "FV" + NewToken().Substring(0, 8).ToUpperInvariant(),
                UserId = user.UserId,
                CreditAmount = Int(package, "credit_amount"),
                AmountVnd = Int(package, "amount_vnd"),
                Status = "pending",
                ExpiredAt = DateTime.Now.AddMinutes(TopupOrderMinutes)
            };
            _topups.Add(topup);

            var settings = (Dictionary<string, object>)_catalog["settings"];
            var answer = TopupAnswer(topup, user, "Đã tạo đơn nạp. Vui lòng chuyển khoản đúng số tiền và nội dung.");
            answer["provider"] = "bank_transfer";
            answer["credit_amount"] = topup.CreditAmount;
            answer["amount_vnd"] = topup.AmountVnd;
            answer["pay_amount"] = topup.AmountVnd;
            answer["transfer_content"] = topup.OrderCode;
            answer["expired_at"] = Date(topup.ExpiredAt);
            foreach (string key in new[] { "bank_name", "bank_code", "bank_account_number", "bank_account_name" }) answer[key] = Str(settings, key);
            return answer;
        }

        private Dictionary<string, object> TopupStatus(Dictionary<string, object> request, User user, bool cancel)
        {
            Topup topup = _topups.FirstOrDefault(x => x.UserId == user.UserId && x.TopupId == Str(request, "topup_id"));
            if (topup == null) return Fail("Không tìm thấy đơn nạp.");
            if (topup.Status == "pending" && DateTime.Now > topup.ExpiredAt) topup.Status = "expired";

            if (!cancel)
                return TopupAnswer(topup, user, topup.Status == "paid" ? "Đã nhận thanh toán." : "Đơn nạp: " + topup.Status + ".");
            if (topup.Status != "pending")
            {
                var refused = TopupAnswer(topup, user, "Đơn nạp không còn chờ thanh toán.");
                refused["success"] = false;
                return refused;
            }
            topup.Status = "cancelled";
            return TopupAnswer(topup, user, "Đã huỷ đơn nạp.");
        }

        // Chỉ dành cho test: đứng thay thông báo chuyển khoản của ngân hàng.
        private Dictionary<string, object> ConfirmTopupPayment(Dictionary<string, object> request)
        {
            Topup topup = _topups.FirstOrDefault(x => x.TopupId == Str(request, "topup_id"));
            if (topup == null || topup.Status != "pending") return Fail("Không có đơn nạp đang chờ thanh toán.");

            User user = _users.First(x => x.UserId == topup.UserId);
            topup.Status = "paid";
            user.Credit += topup.CreditAmount;
            return TopupAnswer(topup, user, "Đã nhận thanh toán.");
        }

        private Dictionary<string, object> UserAnswer(User user, string message)
        {
            var answer = Ok(message);
            answer["user_id"] = user.UserId;
            answer["username"] = user.Username;
            answer["display_name"] = user.DisplayName;
            answer["phone"] = user.Phone;
            answer["email"] = user.Email;
            answer["status"] = user.Status;
            answer["role"] = user.Role;
            answer["credit_balance"] = user.Credit;
            answer["earning_pending"] = 0;
            answer["earning_available"] = 0;
            answer["device_limit"] = user.DeviceLimit;
            answer["device_active"] = ActiveDevices(user).Count;
            answer["download_folder"] = user.DownloadFolder;
            return answer;
        }

        private Dictionary<string, object> PurchaseAnswer(Purchase purchase, User user, string message)
        {
            var answer = PurchaseRow(purchase);
            answer["success"] = true;
            answer["message"] = message;
            answer["credit_balance"] = user.Credit;
            return answer;
        }

        private static Dictionary<string, object> PurchaseRow(Purchase purchase)
        {
            var answer = new Dictionary<string, object>();
            answer["purchase_id"] = purchase.PurchaseId;
            answer["user_id"] = purchase.UserId;
            answer["file_id"] = purchase.FileId;
            answer["price_credit"] = purchase.Price;
            answer["before_credit"] = purchase.BeforeCredit;
            answer["after_credit"] = purchase.AfterCredit;
            answer["status"] = "success";
            answer["created_at"] = Date(purchase.CreatedAt);
            answer["download_count"] = purchase.DownloadCount;
            answer["max_downloads"] = purchase.MaxDownloads;
            answer["remaining_downloads"] = purchase.Remaining;
            answer["last_download_at"] = purchase.LastDownloadAt.HasValue ? Date(purchase.LastDownloadAt.Value) : string.Empty;
            return answer;
        }

        private Dictionary<string, object> TopupAnswer(Topup topup, User user, string message)
        {
            var answer = Ok(message);
            answer["topup_id"] = topup.TopupId;
            answer["order_code"] = topup.OrderCode;
            answer["topup_status"] = topup.Status;
            if (topup.Status == "paid") answer["credit_balance"] = user.Credit;
            return answer;
        }

        private void ServeFile(HttpListenerResponse response, string name)
        {
            string path = Path.Combine(_filesFolder, Path.GetFileName(name));
            if (!File.Exists(path))
            {
                Write(response, 404, "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Không tìm thấy file: " + name));
                return;
            }

            string extension = Path.GetExtension(path).ToLowerInvariant();
            string type = extension == ".png" ? "image/png"
                : extension == ".svg" ? "image/svg+xml"
                : extension == ".pdf" ? "application/pdf"
                : extension == ".html" ? "text/html; charset=utf-8"
                : "application/octet-stream";
            Write(response, 200, type, File.ReadAllBytes(path));
        }

        private static void Write(HttpListenerResponse response, int status, string contentType, byte[] bytes)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        private IEnumerable<Dictionary<string, object>> Rows(string key)
        {
            return ((object[])_catalog[key]).Cast<Dictionary<string, object>>();
        }

        private Dictionary<string, object> FindFile(string fileId)
        {
            return Rows("files").FirstOrDefault(x => Str(x, "file_id") == fileId);
        }

        private User FindUser(string identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier)) return null;
            identifier = identifier.Trim();
            return _users.FirstOrDefault(x => Same(x.Username, identifier) || Same(x.Phone, identifier) || Same(x.Email, identifier));
        }

        private Purchase FindPurchase(User user, string fileId)
        {
            return _purchases.FirstOrDefault(x => x.UserId == user.UserId && x.FileId == fileId);
        }

        private List<string> ActiveDevices(User user)
        {
            return _sessions.Where(x => x.Active && x.UserId == user.UserId).Select(x => x.DeviceId).Distinct().ToList();
        }

        private void EndSessions(User user)
        {
            foreach (Session session in _sessions.Where(x => x.UserId == user.UserId)) session.Active = false;
        }

        private string FileUrl(string name)
        {
            return _prefix + "files/" + Uri.EscapeDataString(name);
        }

        private static bool Same(string value, string identifier)
        {
            return !string.IsNullOrWhiteSpace(value) && string.Equals(value.Trim(), identifier, StringComparison.OrdinalIgnoreCase);
        }

        private static string NewToken()
        {
            return Guid.NewGuid().ToString("N");
        }

        private static string Sha256(string text)
        {
            using (SHA256 sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)).Select(b => b.ToString("x2")));
        }

        private static string Date(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Ok(string message)
        {
            return new Dictionary<string, object> { { "success", true }, { "message", message } };
        }

        private static Dictionary<string, object> Fail(string message)
        {
            return new Dictionary<string, object> { { "success", false }, { "message", message } };
        }

        private static string Str(Dictionary<string, object> map, string key)
        {
            object value;
            return map != null && map.TryGetValue(key, out value) && value != null
                ? Convert.ToString(value, CultureInfo.InvariantCulture)
                : string.Empty;
        }

        private static int Int(Dictionary<string, object> map, string key)
        {
            int parsed;
            return int.TryParse(Str(map, key), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : 0;
        }

        private sealed class User
        {
            public string UserId, Username, DisplayName, Phone, Email, PasswordHash, DownloadFolder, ResetCode;
            public string Status = "active", Role = "buyer";
            public int Credit, DeviceLimit;
            public DateTime ResetExpiresAt;
        }

        private sealed class Session
        {
            public string Token, UserId, DeviceId;
            public bool Active;
        }

        private sealed class Purchase
        {
            public string PurchaseId, UserId, FileId;
            public int Price, BeforeCredit, AfterCredit, DownloadCount, MaxDownloads;
            public DateTime CreatedAt;
            public DateTime? LastDownloadAt;

            public int Remaining
            {
                get { return Math.Max(0, MaxDownloads - DownloadCount); }
            }
        }

        private sealed class Topup
        {
            public string TopupId, OrderCode, UserId, Status;
            public int CreditAmount, AmountVnd;
            public DateTime ExpiredAt;
        }
    }
}
