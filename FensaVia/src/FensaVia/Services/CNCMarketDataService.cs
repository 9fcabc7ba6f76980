/*
 * Holds the add-in's in-memory market state: catalogue collections, server settings, the purchase
 * list, and the signed-in user with a session token. Each UI action is routed through the API
 * client and local storage. The constructor restores a remembered session optimistically, marking
 * it authenticated but pending validation, until TryRestoreRememberedLogin confirms or clears it.
 * Catalogue data comes from LoadRawMarketData or the startup cache and is applied by
 * ApplyMarketData, which sets purchased and favourite flags on each file. Sign-in refreshes the
 * purchase list and re-marks those flags, so catalogue loading and sign-in can happen in either
 * order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FensaVia.Models;

namespace FensaVia.Services
{
    /// <summary>
    /// Dịch vụ dùng chung cho mọi cửa sổ: danh mục, tài khoản, mua/tải file, nạp credit.
    /// Nối các phần sẵn có (ApiMarketDataProvider, AppsScriptApiService, MarketStartupCache,
    /// LocalAccountStorage, CNCFileDownloadService); không tự gọi HTTP.
    /// </summary>
    public sealed class CNCMarketDataService
    {
        private readonly ApiMarketDataProvider _provider;
        private readonly AppsScriptApiService _api;
        /// <summary>
        /// Keys compare case-insensitively; ApplyMarketData clears and refills the whole map on
        /// each sync.
        /// </summary>
        private readonly Dictionary<string, string> _settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Source of every file's IsPurchased flag. Refresh and sign-out replace the list object,
        /// while PurchaseFile appends to it.
        /// </summary>
        private List<CNCPurchase> _purchases = new List<CNCPurchase>();
        /// <summary>
        /// Null when nothing is stored, or after a login without "remember".
        /// </summary>
        private RememberedLoginInfo _remembered;
        /// <summary>
        /// Empty while signed out; passed to every authenticated API call.
        /// </summary>
        private string _sessionToken = string.Empty;
        /// <summary>
        /// The user's own choice, which DownloadFolder prefers over the folder from market data
        /// (_marketDownloadFolder).
        /// </summary>
        private string _savedDownloadFolder;
        private string _marketDownloadFolder = string.Empty;

        public CNCMarketDataService()
        {
            _provider = new ApiMarketDataProvider(CNCMarketConfig.ApiUrl, CNCMarketConfig.ApiVirtualHost);
            _api = new AppsScriptApiService(CNCMarketConfig.AppsScriptWebAppUrl, CNCMarketConfig.AppsScriptSecret);
            Categories = new ObservableCollection<CNCCategory>();
            Files = new ObservableCollection<CNCFileItem>();
            CreditPackages = new ObservableCollection<CNCCreditPackage>();
            LastSyncMessage = "Đang kết nối dữ liệu";
            // The saved folder is read first, so DownloadFolder is correct even before any sync or
            // sign-in.
            _savedDownloadFolder = LocalAccountStorage.LoadDownloadFolder();

            _remembered = LocalAccountStorage.Load();
            // Only a stored, non-blank token restores a session; a stored identifier alone just
            // pre-fills the login form.
            if (HasRememberedSession)
            {
                // Built from cached values, which may be out of date until the server confirms the
                // session.
                CurrentUser = new CNCUser
                {
                    UserId = _remembered.UserId,
                    Username = _remembered.Identifier,
                    DisplayName = _remembered.DisplayName,
                    Role = _remembered.Role,
                    CreditBalance = _remembered.CreditBalance,
                    EarningPending = _remembered.EarningPending,
                    EarningAvailable = _remembered.EarningAvailable
                };
                _sessionToken = _remembered.SessionToken;
                IsAuthenticated = true;
                // Tells the UI the token has not been checked yet. SignIn and SignOutLocally both
                // clear this flag.
                IsPendingSessionValidation = true;
            }
        }

        public static string DefaultDownloadFolder
        {
            // Fallback folder, e.g. Documents\FensaVia\Downloads under the user's Documents
            // folder.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "FensaVia", "Downloads"); }
        }

        public CNCUser CurrentUser { get; private set; }
        public bool IsAuthenticated { get; private set; }
        public bool IsPendingSessionValidation { get; private set; }

        public bool HasRememberedSession
        {
            get { return _remembered != null && !string.IsNullOrWhiteSpace(_remembered.SessionToken); }
        }

        public bool HasRememberedAccount
        {
            get { return _remembered != null && !string.IsNullOrWhiteSpace(_remembered.Identifier); }
        }

        public string RememberedIdentifier
        {
            get { return _remembered != null ? _remembered.Identifier ?? string.Empty : string.Empty; }
        }

        public string DeviceId
        {
            // Read from local storage on each access and sent with login, registration, restore
            // and download logging.
            get { return LocalAccountStorage.GetDeviceId(); }
        }

        public ObservableCollection<CNCCategory> Categories { get; private set; }
        public ObservableCollection<CNCFileItem> Files { get; private set; }
        public ObservableCollection<CNCCreditPackage> CreditPackages { get; private set; }

        public IEnumerable<CNCPurchase> Purchases
        {
            // Returns the current list object. Refresh and sign-out assign a new list, so a held
            // reference stops seeing later changes.
            get { return _purchases; }
        }

        public string LastSyncMessage { get; private set; }

        public bool HasUsableMarketData
        {
            // Market data counts as usable once at least one file is loaded, whatever the settings
            // or categories hold.
            get { return Files.Count > 0; }
        }

        public string DownloadFolder
        {
            get
            {
                // Precedence: the user's saved folder, then the folder from market data, then the
                // default. A blank saved value falls through to the next.
                if (!string.IsNullOrWhiteSpace(_savedDownloadFolder)) return _savedDownloadFolder;
                if (!string.IsNullOrWhiteSpace(_marketDownloadFolder)) return _marketDownloadFolder;
                return DefaultDownloadFolder;
            }
        }

        /// <summary>
        /// These reset fields are overwritten by each RequestPasswordReset call.
        /// </summary>
        public int LastPasswordResetExpireSeconds { get; private set; }
        public DateTime? LastPasswordResetExpireAt { get; private set; }
        public string LastPasswordResetEmail { get; private set; }
        public string LastPasswordResetDelivery { get; private set; }
        public string LastPasswordResetEmailStatus { get; private set; }

        public string GetSetting(string key, string defaultValue)
        {
            string value;
            // Blank stored values count as missing, so the default is returned for them as well as
            // for null or absent keys.
            if (key != null && _settings.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value)) return value;
            return defaultValue;
        }

        internal GoogleSheetMarketData LoadRawMarketData()
        {
            // Only fetches; nothing changes until ApplyMarketData is called with the result.
            return _provider.Load();
        }

        internal bool ApplyMarketData(GoogleSheetMarketData data, out string message)
        {
            if (data == null)
            {
                message = "Không có dữ liệu kho CNC.";
                return false;
            }

            // Clearing before copying means keys dropped from the new data do not survive from the
            // previous sync.
            _settings.Clear();
            foreach (KeyValuePair<string, string> kv in data.Settings) _settings[kv.Key] = kv.Value;

            Categories.Clear();
            foreach (CNCCategory category in data.Categories) Categories.Add(category);

            // The incoming file objects are changed in place: each gets flags from the local
            // favourite set and the current purchase list.
            HashSet<string> favorites = LocalAccountStorage.LoadFavoriteFileIds();
            HashSet<string> purchased = GetPurchasedFileIds();
            Files.Clear();
            foreach (CNCFileItem file in data.Files)
            {
                file.IsPurchased = purchased.Contains(file.Id);
                file.IsFavorite = favorites.Contains(file.Id);
                Files.Add(file);
            }

            CreditPackages.Clear();
            // Inactive packages are skipped and the rest added in SortOrder; equal SortOrder
            // values keep their incoming order.
            foreach (CNCCreditPackage package in data.CreditPackages.Where(x => x.IsActive).OrderBy(x => x.SortOrder)) CreditPackages.Add(package);

            // A blank folder in new data keeps the previous market folder instead of clearing it.
            if (!string.IsNullOrWhiteSpace(data.DownloadFolder)) _marketDownloadFolder = data.DownloadFolder.Trim();

            // The message gives the file count and the local time as hours:minutes day/month/year,
            // and any data warnings are appended after " - ".
            LastSyncMessage = "Đã nạp " + Files.Count.ToString(CultureInfo.InvariantCulture) + " file lúc "
                + DateTime.Now.ToString("HH:mm dd/MM/yyyy", CultureInfo.InvariantCulture);
            if (data.Warnings.Count > 0) LastSyncMessage += " - " + string.Join(" ", data.Warnings.ToArray());
            message = LastSyncMessage;
            return true;
        }

        public bool TryApplyCachedMarketData(out string message)
        {
            GoogleSheetMarketData data;
            // On a cache miss the cache's own message is returned with false, and the collections
            // stay untouched.
            if (!MarketStartupCache.TryLoad(out data, out message)) return false;
            return ApplyMarketData(data, out message);
        }

        internal void SaveRawMarketDataToCache(GoogleSheetMarketData data)
        {
            MarketStartupCache.Save(data);
        }

        public int PreparePreviewImageCache(int maxImages, int timeoutMilliseconds)
        {
            // ToList takes a snapshot so the cache routine does not enumerate the live collection.
            return MarketStartupCache.CachePreviewImages(Files.ToList(), maxImages, timeoutMilliseconds);
        }

        public int PreparePreviewImageCacheForFiles(IEnumerable<CNCFileItem> files, int maxImages, int timeoutMilliseconds)
        {
            // A null list caches nothing and reports 0.
            return files == null ? 0 : MarketStartupCache.CachePreviewImages(files.ToList(), maxImages, timeoutMilliseconds);
        }

        public List<CNCFileItem> SearchAndFilterFiles(string parentId, string subId, string searchText, string filter, string sort)
        {
            // Null and inactive entries are dropped before any other filter.
            IEnumerable<CNCFileItem> query = Files.Where(x => x != null && x.IsActive);
            if (!string.IsNullOrWhiteSpace(parentId))
                query = query.Where(x => string.Equals(x.CategoryId, parentId, StringComparison.OrdinalIgnoreCase));
            if (!string.IsNullOrWhiteSpace(subId))
                query = query.Where(x => string.Equals(x.SubcategoryId, subId, StringComparison.OrdinalIgnoreCase));
            query = query.Where(x => x.MatchesKeyword(searchText));

            // Filter values other than BEST, CDR, DXF, SVG and PDF (including empty) leave the
            // list unfiltered.
            string format = (filter ?? string.Empty).Trim().ToUpperInvariant();
            if (format == "BEST")
                query = query.Where(x => x.IsBestSeller);
            else if (format == "CDR" || format == "DXF" || format == "SVG" || format == "PDF")
                query = query.Where(x => HasFormat(x, format));

            switch ((sort ?? string.Empty).Trim().ToUpperInvariant())
            {
                // NEWEST reverses the order of Files. Any other or empty sort value keeps
                // catalogue order, and the price sorts are stable, so equal prices keep catalogue
                // order.
                case "NEWEST": query = query.Reverse(); break;
                case "PRICE_ASC": query = query.OrderBy(x => x.PriceCredit); break;
                case "PRICE_DESC": query = query.OrderByDescending(x => x.PriceCredit); break;
            }

            // The result is materialised, so later changes to Files do not affect it.
            return query.ToList();
        }

        public bool Login(string identifier, string password, bool remember, out string message)
        {
            identifier = (identifier ?? string.Empty).Trim();
            // The identifier is trimmed but the password is not, so only an empty password is
            // rejected.
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrEmpty(password))
            {
                message = "Vui lòng nhập tài khoản và mật khẩu.";
                return false;
            }

            // The server's message is returned to the caller whether the login succeeds or fails.
            AppsScriptApiResponse response = _api.Login(identifier, password, DeviceId);
            message = response.Message;
            if (!response.Success) return false;

            // SignIn also fetches the purchase history before the remember choice is applied.
            SignIn(response, response.SessionToken);
            // Without "remember", all stored login data is wiped, including the identifier used to
            // pre-fill the form.
            if (remember) Remember(identifier);
            else
            {
                LocalAccountStorage.Clear();
                _remembered = null;
            }
            return true;
        }

        public bool RegisterUser(string displayName, string phone, string email, string password, string confirm, out string message)
        {
            displayName = (displayName ?? string.Empty).Trim();
            phone = (phone ?? string.Empty).Trim();
            email = (email ?? string.Empty).Trim();

            if (string.IsNullOrWhiteSpace(displayName)) message = "Vui lòng nhập tên hiển thị.";
            else if (string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(email)) message = "Vui lòng nhập số điện thoại hoặc email.";
            else if (!string.IsNullOrWhiteSpace(email) && !Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$")) message = "Địa chỉ email không hợp lệ.";
            else if (string.IsNullOrEmpty(password)) message = "Vui lòng nhập mật khẩu.";
            else if (password != confirm) message = "Mật khẩu nhập lại không khớp.";
            else message = null;
            if (message != null) return false;

            // The username is the email when given, otherwise the phone. The password is sent as a
            // SHA-256 hash computed here, with a starting balance of 0 and a device limit of 2.
            CNCUser user = new CNCUser
            {
                Username = string.IsNullOrWhiteSpace(email) ? phone : email,
                DisplayName = displayName,
                Phone = phone,
                Email = email,
                PasswordHash = LocalAccountStorage.Sha256(password),
                CreditBalance = 0,
                DeviceLimit = 2,
                DownloadFolder = DownloadFolder
            };

            AppsScriptApiResponse response = _api.RegisterUser(user, DeviceId);
            message = response.Message;
            if (!response.Success) return false;

            // Registration signs the user in but does not call Remember, so nothing is stored
            // locally.
            SignIn(response, response.SessionToken);
            return true;
        }

        public bool TryRestoreRememberedLogin(out string message)
        {
            if (!HasRememberedSession)
            {
                message = "Không có phiên đăng nhập đã ghi nhớ.";
                return false;
            }

            RememberedLoginInfo remembered = _remembered;
            // The stored token is checked by the server together with this device's ID.
            AppsScriptApiResponse response = _api.RestoreSession(remembered.SessionToken, DeviceId);
            message = response.Message;
            if (!response.Success)
            {
                // When the server rejects the token, local state is cleared and only the
                // identifier is kept for the login form.
                SignOutLocally();
                return false;
            }

            // If the server sends no new token, the stored one stays in use.
            SignIn(response, string.IsNullOrWhiteSpace(response.SessionToken) ? remembered.SessionToken : response.SessionToken);
            // Saves the refreshed user details, such as balance and role, back to local storage.
            Remember(remembered.Identifier);
            return true;
        }

        public bool Logout(out string message)
        {
            // The local sign-out runs whatever the server answers; the return value reports only
            // the server's result.
            AppsScriptApiResponse response = _api.LogoutSession(_sessionToken);
            SignOutLocally();
            message = response.Message;
            return response.Success;
        }

        public bool ResetAllAppDevices(out string message)
        {
            if (!IsAuthenticated)
            {
                message = "Vui lòng đăng nhập trước.";
                return false;
            }

            AppsScriptApiResponse response = _api.ResetAppDevices(_sessionToken);
            message = response.Message;
            // On success the local session is also ended; on failure the user stays signed in.
            if (response.Success) SignOutLocally();
            return response.Success;
        }

        public bool RequestPasswordReset(string identifier, out string message)
        {
            // Works without a signed-in user, since it is used to recover access.
            identifier = (identifier ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(identifier))
            {
                message = "Vui lòng nhập tài khoản, số điện thoại hoặc email đã đăng ký.";
                return false;
            }

            AppsScriptApiResponse response = _api.RequestPasswordReset(identifier);
            // A missing expiry becomes 0 seconds.
            LastPasswordResetExpireSeconds = response.ResetExpireSeconds ?? 0;
            DateTime expireAt;
            // The timestamp is parsed with invariant culture; a missing or unparsable value
            // becomes null.
            LastPasswordResetExpireAt = DateTime.TryParse(response.ResetExpireAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out expireAt)
                ? (DateTime?)expireAt
                : null;
            LastPasswordResetEmail = response.ResetEmail;
            LastPasswordResetDelivery = response.ResetDelivery;
            LastPasswordResetEmailStatus = response.ResetEmailStatus;
            message = response.Message;
            return response.Success;
        }

        public bool ResetPassword(string identifier, string code, string newPassword, string confirmPassword, out string message)
        {
            identifier = (identifier ?? string.Empty).Trim();
            code = (code ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(identifier) || string.IsNullOrWhiteSpace(code) || string.IsNullOrEmpty(newPassword))
            {
                message = "Vui lòng nhập đủ tài khoản, mã xác nhận và mật khẩu mới.";
                return false;
            }

            if (newPassword != confirmPassword)
            {
                message = "Mật khẩu nhập lại không khớp.";
                return false;
            }

            // The new password is hashed with SHA-256 the same way registration hashes it.
            AppsScriptApiResponse response = _api.ResetPassword(identifier, code, LocalAccountStorage.Sha256(newPassword));
            message = response.Message;
            return response.Success;
        }

        public bool PurchaseFile(string fileId, out string message)
        {
            if (!IsAuthenticated || CurrentUser == null)
            {
                message = "Vui lòng đăng nhập trước khi mua file.";
                return false;
            }

            AppsScriptApiResponse response = _api.PurchaseFile(_sessionToken, fileId);
            message = response.Message;
            if (!response.Success) return false;

            // The new balance comes from CreditBalance, else from AfterCredit. If neither is sent,
            // the local balance is left as is.
            int? credit = response.CreditBalance ?? response.AfterCredit;
            if (credit.HasValue) CurrentUser.CreditBalance = credit.Value;

            CNCFileItem file = FindFile(fileId);
            if (file != null) file.IsPurchased = true;
            // Skipped when a purchase for this file already exists, so buying twice never
            // duplicates the entry.
            if (FindPurchase(fileId) == null)
            {
                // Falls back to 10 downloads when the file is not in the loaded catalogue. E.g. a
                // file with MaxDownloads 5 and no RemainingDownloads from the server starts with 5
                // remaining.
                int maxDownloads = file != null ? file.MaxDownloads : 10;
                _purchases.Add(new CNCPurchase
                {
                    PurchaseId = response.PurchaseId,
                    UserId = CurrentUser.UserId,
                    FileId = fileId,
                    PriceCredit = file != null ? file.PriceCredit : 0,
                    BeforeCredit = response.BeforeCredit ?? 0,
                    AfterCredit = response.AfterCredit ?? CurrentUser.CreditBalance,
                    MaxDownloads = maxDownloads,
                    RemainingDownloads = response.RemainingDownloads ?? maxDownloads
                });
            }
            return true;
        }

        public bool EnsureFileDownloaded(CNCFileItem file, out string localFile, out string message)
        {
            localFile = string.Empty;
            if (file == null)
            {
                message = "Không có thông tin file cần tải.";
                return false;
            }

            // The checks run in order: file given, then signed in, then purchased. Each failure
            // returns before any disk or network access.
            if (!IsAuthenticated)
            {
                message = "Vui lòng đăng nhập để tải file.";
                return false;
            }

            if (!file.IsPurchased)
            {
                message = "Bạn chưa mua file này.";
                return false;
            }

            localFile = BuildLocalFilePath(file);
            // An existing non-empty file skips the server call; a zero-length file is treated as
            // missing and downloaded again.
            if (File.Exists(localFile) && new FileInfo(localFile).Length > 0)
            {
                file.LocalPath = localFile;
                message = "File đã có sẵn trên máy.";
                return true;
            }

            AppsScriptApiResponse response = _api.GetDownloadInfo(_sessionToken, file.Id);
            message = response.Message;
            // On failure the file's download fields are left unchanged.
            if (!response.Success) return false;

            file.DownloadUrl = response.DownloadUrl;
            file.DriveFileId = response.DriveFileId;
            if (!string.IsNullOrWhiteSpace(response.FileName)) file.FileName = response.FileName;
            if (!string.IsNullOrWhiteSpace(response.FileExtension)) file.FileExtension = response.FileExtension;
            // Rebuilt because the server may supply a different name or extension, so the final
            // path can differ from the one checked above.
            localFile = BuildLocalFilePath(file);

            // The folder is created first so the download has somewhere to write.
            if (!EnsureDownloadFolder(out message)) return false;
            if (!CNCFileDownloadService.DownloadFile(file, localFile, out message)) return false;

            file.LocalPath = localFile;
            return true;
        }

        public void MarkDownload(CNCFileItem file, string localFile)
        {
            if (file == null) return;
            // The local path is recorded even when signed out; only the server log requires a
            // session.
            file.LocalPath = localFile;
            if (!IsAuthenticated) return;

            AppsScriptApiResponse response = _api.LogDownload(_sessionToken, file.Id, Path.GetFileName(localFile ?? string.Empty), localFile, DeviceId);
            CNCPurchase purchase = FindPurchase(file.Id);
            // The local record is updated only when the server accepted the log and a matching
            // purchase is held locally.
            if (!response.Success || purchase == null) return;

            if (response.Counted) purchase.DownloadCount++;
            purchase.LastDownloadAt = DateTime.Now;
            // The server's remaining count replaces the local one when sent.
            if (response.RemainingDownloads.HasValue) purchase.RemainingDownloads = response.RemainingDownloads.Value;
        }

        public void SetFileFavorite(string fileId, bool value)
        {
            if (string.IsNullOrWhiteSpace(fileId)) return;
            CNCFileItem file = FindFile(fileId);
            if (file != null) file.IsFavorite = value;

            // Favourites live in local storage, not per account. The set is re-read each time so
            // the read-modify-write uses the latest saved state.
            HashSet<string> favorites = LocalAccountStorage.LoadFavoriteFileIds();
            if (value) favorites.Add(fileId);
            else favorites.Remove(fileId);
            LocalAccountStorage.SaveFavoriteFileIds(favorites);
        }

        public bool RefreshCurrentUserPurchases(out string message)
        {
            if (!IsAuthenticated)
            {
                message = "Vui lòng đăng nhập trước.";
                return false;
            }

            AppsScriptApiResponse response = _api.GetPurchaseHistory(_sessionToken);
            message = response.Message;
            if (!response.Success) return false;

            // The list is copied so later changes to the response do not reach the service state,
            // then every file's purchased flag is recomputed.
            _purchases = new List<CNCPurchase>(response.Purchases);
            MarkPurchasedFiles();
            if (response.CreditBalance.HasValue && CurrentUser != null) CurrentUser.CreditBalance = response.CreditBalance.Value;
            return true;
        }

        public void SetDownloadFolder(string path)
        {
            path = (path ?? string.Empty).Trim();
            // A blank path is ignored and the current folder is kept.
            if (string.IsNullOrWhiteSpace(path)) return;

            _savedDownloadFolder = path;
            // Saved locally first; the server update follows only for a signed-in user, and its
            // result is ignored.
            LocalAccountStorage.SaveDownloadFolder(path);
            if (!IsAuthenticated) return;

            _api.UpdateDownloadFolder(_sessionToken, path);
            if (CurrentUser != null) CurrentUser.DownloadFolder = path;
        }

        public bool EnsureDownloadFolder(out string message)
        {
            message = string.Empty;
            try
            {
                // CreateDirectory does nothing when the folder already exists. Any failure, such
                // as a bad path or denied access, becomes the returned message.
                Directory.CreateDirectory(DownloadFolder);
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        public bool CreateTopupOrder(CNCCreditPackage package, out AppsScriptApiResponse response, out string message)
        {
            // When signed out, CallTopup returns before running the lambda, so package.PackageId
            // is never read on a null package.
            if (package == null && IsAuthenticated)
            {
                response = null;
                message = "Vui lòng chọn gói credit.";
                return false;
            }

            return CallTopup(() => _api.CreateTopupOrder(_sessionToken, package.PackageId), out response, out message);
        }

        public bool GetTopupStatus(string topupId, out AppsScriptApiResponse response, out string message)
        {
            return CallTopup(() => _api.GetTopupStatus(_sessionToken, topupId), out response, out message);
        }

        public bool CancelTopupOrder(string topupId, out AppsScriptApiResponse response, out string message)
        {
            return CallTopup(() => _api.CancelTopupOrder(_sessionToken, topupId), out response, out message);
        }

        private bool CallTopup(Func<AppsScriptApiResponse> call, out AppsScriptApiResponse response, out string message)
        {
            response = null;
            if (!IsAuthenticated)
            {
                message = "Vui lòng đăng nhập trước khi nạp credit.";
                return false;
            }

            // The delegate runs only after the sign-in check, so every top-up call shares that
            // guard.
            response = call();
            message = response.Message;
            // The balance is updated whenever the server sends one, even if the call itself
            // failed.
            if (response.CreditBalance.HasValue && CurrentUser != null) CurrentUser.CreditBalance = response.CreditBalance.Value;
            return response.Success;
        }

        private void SignIn(AppsScriptApiResponse response, string sessionToken)
        {
            // A fresh user object replaces the old one. Missing numbers default to 0, the device
            // limit to 2, and active devices to 1.
            CurrentUser = new CNCUser
            {
                UserId = response.UserId,
                Username = response.Username,
                DisplayName = response.DisplayName,
                Phone = response.Phone,
                Email = response.Email,
                Status = response.Status,
                Role = response.Role,
                CreditBalance = response.CreditBalance ?? 0,
                EarningPending = response.EarningPending ?? 0,
                EarningAvailable = response.EarningAvailable ?? 0,
                DeviceLimit = response.DeviceLimit ?? 2,
                DeviceActive = response.DeviceActive ?? 1,
                DownloadFolder = response.DownloadFolder
            };
            _sessionToken = sessionToken ?? string.Empty;
            IsAuthenticated = true;
            IsPendingSessionValidation = false;

            string ignored;
            // The purchase history is fetched right away so purchased flags match the new user.
            // Its result is discarded, so sign-in succeeds even if this fetch fails.
            RefreshCurrentUserPurchases(out ignored);
        }

        private void Remember(string identifier)
        {
            // Requires CurrentUser, so it is called only after SignIn. It stores a snapshot, and
            // later balance changes are not saved until the next call.
            _remembered = new RememberedLoginInfo
            {
                UserId = CurrentUser.UserId,
                Identifier = identifier,
                DisplayName = CurrentUser.DisplayName,
                SessionToken = _sessionToken,
                Role = CurrentUser.Role,
                CreditBalance = CurrentUser.CreditBalance,
                EarningPending = CurrentUser.EarningPending,
                EarningAvailable = CurrentUser.EarningAvailable
            };
            LocalAccountStorage.Save(_remembered);
        }

        private void SignOutLocally()
        {
            CurrentUser = null;
            _sessionToken = string.Empty;
            IsAuthenticated = false;
            IsPendingSessionValidation = false;
            // A new empty list clears every file's purchased flag in the next step.
            _purchases = new List<CNCPurchase>();
            MarkPurchasedFiles();

            // Forgets the token in memory and on disk but keeps the identifier and display name
            // for the login form.
            if (_remembered == null) return;
            _remembered.SessionToken = string.Empty;
            LocalAccountStorage.SaveIdentifierOnly(_remembered.Identifier, _remembered.DisplayName);
        }

        private void MarkPurchasedFiles()
        {
            HashSet<string> purchased = GetPurchasedFileIds();
            // ToArray iterates a snapshot of the collection.
            foreach (CNCFileItem file in Files.ToArray()) file.IsPurchased = purchased.Contains(file.Id);
        }

        private HashSet<string> GetPurchasedFileIds()
        {
            // Case-insensitive, matching how FindFile and FindPurchase compare file IDs.
            return new HashSet<string>(_purchases.Select(x => x.FileId), StringComparer.OrdinalIgnoreCase);
        }

        private CNCFileItem FindFile(string fileId)
        {
            // Returns the first match, ignoring case, or null.
            return Files.ToArray().FirstOrDefault(x => string.Equals(x.Id, fileId, StringComparison.OrdinalIgnoreCase));
        }

        private CNCPurchase FindPurchase(string fileId)
        {
            return _purchases.FirstOrDefault(x => string.Equals(x.FileId, fileId, StringComparison.OrdinalIgnoreCase));
        }

        private string BuildLocalFilePath(CNCFileItem file)
        {
            // Uses the file's ID when it has no name. The main extension is added only if missing,
            // then invalid characters are removed: "Logo: A" with ".cdr" becomes "Logo A.cdr".
            string name = string.IsNullOrWhiteSpace(file.FileName) ? file.Id : file.FileName.Trim();
            if (!name.EndsWith(file.MainExtension, StringComparison.OrdinalIgnoreCase)) name += file.MainExtension;
            foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c.ToString(), string.Empty);
            return Path.Combine(DownloadFolder, name);
        }

        private static bool HasFormat(CNCFileItem file, string format)
        {
            // A chip matches after trimming spaces and a leading dot, so " .cdr" matches CDR;
            // otherwise the main extension must equal "." plus the format.
            return file.FormatChips.Any(x => string.Equals(x.Trim().TrimStart('.'), format, StringComparison.OrdinalIgnoreCase))
                || string.Equals(file.MainExtension, "." + format, StringComparison.OrdinalIgnoreCase);
        }
    }
}
