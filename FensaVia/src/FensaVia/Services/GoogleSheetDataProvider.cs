/*
 * Builds one in-memory catalogue from named sheets that it fetches as CSV text through an HTTP
 * POST, then parses and maps into model objects. Load runs the settings and credit-package sheets
 * first; if either fails, the error becomes a line in Warnings. It then runs categories and files,
 * where an error reaches the caller. Each loader goes through ReadRecords, which downloads the
 * CSV, finds the header row by scoring, and turns each non-blank row into a case-insensitive
 * dictionary keyed by normalized header. The static helpers read cells leniently: they try several
 * column names, strip units and separators from numbers, and treat a blank status as active.
 */
using FensaVia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;


namespace FensaVia.Services
{
    /// <summary>
    /// Each call to Load creates a new result object and refetches every sheet, so no row data
    /// carries over between calls; only the sheet ID is stored.
    /// </summary>
    internal sealed class GoogleSheetDataProvider
    {
        /// <summary>
        /// Set once in the constructor, where null becomes an empty string, so Load can check it
        /// with a single blank test.
        /// </summary>
        private readonly string _spreadsheetId;

        public GoogleSheetDataProvider(string spreadsheetId)
        {
            _spreadsheetId = spreadsheetId ?? string.Empty;
        }

        /// <summary>
        /// Returns a filled GoogleSheetMarketData or throws. The only errors it absorbs are those
        /// from the settings and credit-package sheets.
        /// </summary>
        public GoogleSheetMarketData Load()
        {
            // A blank ID stops the load here, before any request is made.
            if (string.IsNullOrWhiteSpace(_spreadsheetId))
                throw new InvalidOperationException("Chưa cấu hình Google Sheet ID.");

            var data = new GoogleSheetMarketData();

            // Settings go first so that DownloadFolder and the rest of the Settings dictionary are
            // filled before the later loaders run.
            TryLoadOptional("07_SETTINGS", () => LoadSettings(data), data);
            TryLoadOptional("08_CREDIT_PACKAGES", () => LoadCreditPackages(data), data);

            // Categories and files are not wrapped in TryLoadOptional. A missing header or a
            // failed download here throws out of Load, and the partial data object is discarded.
            LoadCategories(data);
            LoadFiles(data);

            return data;
        }

        /// <summary>
        /// Catches any exception thrown by the action and records it as "sheetName: message" in
        /// data.Warnings. Rows the action added before the failure stay in data.
        /// </summary>
        private void TryLoadOptional(string sheetName, Action action, GoogleSheetMarketData data)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                data.Warnings.Add(sheetName + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Fills data.Settings with one entry per row, keyed by setting_key. A row with a blank key
        /// is skipped.
        /// </summary>
        private void LoadSettings(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("07_SETTINGS", "setting_key");
            foreach (var row in rows)
            {
                var key = Get(row, "setting_key");
                var value = Get(row, "setting_value");
                if (string.IsNullOrWhiteSpace(key))
                    continue;
                // Uses the indexer, not Add, so a repeated key does not throw and the last row
                // with that key wins.
                data.Settings[key] = value;
            }

            string path;
            // DownloadFolder changes only when the setting is present and not blank; otherwise it
            // keeps its default from GoogleSheetMarketData.
            if (data.Settings.TryGetValue("default_download_path", out path) && !string.IsNullOrWhiteSpace(path))
                data.DownloadFolder = path;
        }

        private void LoadUsers(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("01_USERS", "user_id");
            Dictionary<string, string> selected = null;
            string defaultUserId;
            if (data.Settings.TryGetValue("default_user_id", out defaultUserId) && !string.IsNullOrWhiteSpace(defaultUserId))
            {
                selected = rows.FirstOrDefault(r => string.Equals(Get(r, "user_id"), defaultUserId, StringComparison.OrdinalIgnoreCase));
            }

            foreach (var row in rows)
            {
                var userId = Get(row, "user_id");
                var phone = Get(row, "phone");
                var email = Get(row, "email");
                var username = Get(row, "username");
                if (string.IsNullOrWhiteSpace(userId) && string.IsNullOrWhiteSpace(phone) && string.IsNullOrWhiteSpace(email) && string.IsNullOrWhiteSpace(username))
                    continue;

                var user = new CNCUser
                {
                    UserId = userId,
                    Username = username,
                    DisplayName = Get(row, "display_name"),
                    Phone = phone,
                    Email = email,
                    PasswordHash = Get(row, "password_hash"),
                    CreditBalance = ParseInt(Get(row, "credit_balance"), 0),
                    Status = Get(row, "status"),
                    DeviceLimit = ParseInt(Get(row, "device_limit"), 2),
                    DeviceActive = ParseInt(Get(row, "device_active"), 1),
                    DownloadFolder = Get(row, "download_folder")
                };
                if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = user.Username;
                if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = user.Phone;
                if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = user.Email;
                if (string.IsNullOrWhiteSpace(user.DisplayName)) user.DisplayName = user.UserId;
                if (string.IsNullOrWhiteSpace(user.Status)) user.Status = "active";
                data.Users.Add(user);
            }

            data.User = selected == null
                ? (data.Users.FirstOrDefault(u => u.IsActive) ?? data.Users.FirstOrDefault())
                : (data.Users.FirstOrDefault(u => string.Equals(u.UserId, Get(selected, "user_id"), StringComparison.OrdinalIgnoreCase)) ?? data.Users.FirstOrDefault(u => u.IsActive) ?? data.Users.FirstOrDefault());
        }

        private void LoadPurchases(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("04_PURCHASES", "purchase_id");
            foreach (var row in rows)
            {
                var userId = Get(row, "user_id");
                var fileId = Get(row, "file_id");
                if (string.IsNullOrWhiteSpace(userId) || string.IsNullOrWhiteSpace(fileId))
                    continue;

                var purchaseStatus = Get(row, "purchase_status");
                if (string.IsNullOrWhiteSpace(purchaseStatus))
                    purchaseStatus = Get(row, "status");
                if (string.IsNullOrWhiteSpace(purchaseStatus))
                    purchaseStatus = "success";

                var purchase = new CNCPurchase
                {
                    PurchaseId = Get(row, "purchase_id"),
                    UserId = userId,
                    FileId = fileId,
                    PriceCredit = ParseInt(Get(row, "price_credit"), 0),
                    BeforeCredit = ParseInt(Get(row, "before_credit"), 0),
                    AfterCredit = ParseInt(Get(row, "after_credit"), 0),
                    Status = purchaseStatus,
                    CreatedAt = ParseDate(Get(row, "created_at"), DateTime.Now),
                    DownloadCount = ParseInt(Get(row, "download_count"), 0),
                    LastDownloadAt = ParseNullableDate(Get(row, "last_download_at"))
                };
                data.Purchases.Add(purchase);
            }
        }

        /// <summary>
        /// Reads packages under several possible column names, drops blank and inactive rows, fills
        /// in missing IDs and sort orders, and sorts the list at the end.
        /// </summary>
        private void LoadCreditPackages(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("08_CREDIT_PACKAGES", "package_id");
            foreach (var row in rows)
            {
                // Chịu được nhiều tên cột nếu lần sau đổi header trên Sheet.
                var id = GetAny(row, "package_id", "credit_package_id", "id");
                var name = GetAny(row, "package_name", "name", "title");
                var credit = ParseInt(GetAny(row, "credit_amount", "credit_add", "credit", "credit_value", "points"), 0);
                // ParseInt strips unit words and thousands separators, so "50.000đ" or "2,000" in
                // a price column becomes 50000 or 2000, and a blank or unreadable cell becomes 0.
                var amount = ParseInt(GetAny(row, "amount_vnd", "price_vnd", "price", "amount", "money"), 0);

                // Gói rỗng ở cuối sheet thì bỏ qua, nhưng gói có credit hoặc giá là tính.
                if (string.IsNullOrWhiteSpace(id) && credit <= 0 && amount <= 0)
                    continue;

                // IsActive treats a blank status as active, so only a non-blank value other than
                // "active" hides a package.
                var status = GetAny(row, "status", "package_status");
                if (!IsActive(status))
                    continue;

                // The generated ID and the default sort order both use Count + 1 taken before the
                // Add. Example: with two packages already kept, an ID-less row gets "PKG3" and
                // sort order 3. Skipped rows do not use up a number.
                data.CreditPackages.Add(new CNCCreditPackage
                {
                    PackageId = string.IsNullOrWhiteSpace(id) ? ("PKG" + (data.CreditPackages.Count + 1).ToString(CultureInfo.InvariantCulture)) : id,
                    PackageName = name,
                    CreditAmount = credit,
                    AmountVnd = amount,
                    SortOrder = ParseInt(GetAny(row, "sort_order", "order", "display_order"), data.CreditPackages.Count + 1),
                    Status = string.IsNullOrWhiteSpace(status) ? "active" : status,
                    Note = GetAny(row, "note", "description")
                });
            }

            // Sorts by SortOrder, then by AmountVnd, so two packages with sort order 1 come out
            // cheapest first. List.Sort is not stable, so rows equal on both keys can change
            // places.
            data.CreditPackages.Sort((a, b) =>
            {
                var so = a.SortOrder.CompareTo(b.SortOrder);
                if (so != 0) return so;
                return a.AmountVnd.CompareTo(b.AmountVnd);
            });
        }

        /// <summary>
        /// Keeps only rows that have both an ID and a name and whose status is blank or "active".
        /// Unlike the files loader, it reads only the exact column names given here.
        /// </summary>
        private void LoadCategories(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("02_CATEGORIES", "category_id");
            foreach (var row in rows)
            {
                var id = Get(row, "category_id");
                var name = Get(row, "category_name");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(name))
                    continue;
                // A row with any non-blank status other than "active" is dropped entirely, not
                // stored with that status.
                if (!IsActive(Get(row, "status")))
                    continue;

                data.Categories.Add(new CNCCategory
                {
                    Id = id,
                    Name = name,
                    Icon = Get(row, "icon"),
                    Count = ParseInt(Get(row, "file_count"), 0),
                    AccentColor = Get(row, "accent_color")
                });
            }
        }

        /// <summary>
        /// Builds one CNCFileItem per usable row. It needs an ID and a title under any of several
        /// column names, and a blank or "active" status.
        /// </summary>
        private void LoadFiles(GoogleSheetMarketData data)
        {
            var rows = ReadRecords("03_FILES", "file_id");
            foreach (var row in rows)
            {
                // GetAny returns the first of these columns that has a non-blank value. If
                // "file_id" is present but empty, "_id", "id" and "ma_file" are tried next.
                var id = GetAny(row, "file_id", "_id", "id", "ma_file");
                var title = GetAny(row, "title", "file_title", "ten_file", "name");
                if (string.IsNullOrWhiteSpace(id) || string.IsNullOrWhiteSpace(title))
                    continue;
                var fileStatus = GetAny(row, "status", "file_status", "trang_thai");
                if (!IsActive(fileStatus))
                    continue;

                // Drive links and bare Drive IDs are rewritten to a thumbnail URL. Any other value
                // is kept as given after trimming.
                var thumb = NormalizeDriveImageUrl(GetAny(row, "thumbnail_url", "thumbnail", "image_url", "thumb_url", "hinh_anh"));
                var preview = NormalizeDriveImageUrl(GetAny(row, "preview_url", "preview", "preview_image_url", "anh_preview"));
                // Uses the wider price search in GetFilePriceCredit. If no price column holds a
                // number of zero or more, the price is 0.
                var priceCredit = GetFilePriceCredit(row);

                var file = new CNCFileItem
                {
                    Id = id,
                    CategoryId = GetAny(row, "category_id", "category", "cat_id", "danh_muc"),
                    Title = title,
                    Description = GetAny(row, "description", "desc", "mo_ta"),
                    ThumbnailUrl = thumb,
                    PreviewUrl = string.IsNullOrWhiteSpace(preview) ? thumb : preview,
                    // Không dùng ID trực tiếp từ thumbnail/preview để tránh tải nhầm file.
                    DriveFileId = string.Empty,
                    DownloadUrl = string.Empty,
                    FileName = GetAny(row, "file_name", "filename", "download_file_name"),
                    FileExtension = NormalizeFileExtension(GetAny(row, "file_extension", "extension", "download_extension")),
                    Formats = GetAny(row, "file_format", "format", "formats", "type"),
                    CorelVersion = GetAny(row, "corel_version", "corel", "version"),
                    PriceCredit = priceCredit,
                    SearchKeywords = BuildSearchKeywords(row),
                    Status = string.IsNullOrWhiteSpace(fileStatus) ? "active" : fileStatus,
                    IsBestSeller = ParseBool(Get(row, "is_best_seller")),
                    IsPurchased = ParseBool(Get(row, "is_purchased")),
                    IsFavorite = ParseBool(Get(row, "is_favorite")),
                    AllowRedownload = !IsExplicitNo(Get(row, "allow_redownload")),
                    PreviewText = Get(row, "preview_text"),
                    LocalPath = Get(row, "local_path")
                };
                // A blank preview text falls back to the title, so the field is never left empty
                // for a row that passed the title check above.
                if (string.IsNullOrWhiteSpace(file.PreviewText))
                    file.PreviewText = file.Title;
                // Runs after CategoryId is set, because the colours are chosen from that value.
                ApplyDefaultThumbnailColor(file);
                data.Files.Add(file);
            }
        }

        /// <summary>
        /// Returns one dictionary per non-blank data row below the detected header row. Keys are
        /// normalized headers and values are trimmed cell text. Any row above the header row, such
        /// as a title or a note, is ignored.
        /// </summary>
        private List<Dictionary<string, string>> ReadRecords(string sheetName, string requiredHeader)
        {
            // DownloadSheetCsv has already checked for a header row, so that CSV is parsed once
            // there and again here.
            var csv = DownloadSheetCsv(sheetName, requiredHeader);
            var rowsCsv = ParseCsv(csv);
            // FindHeaderRowIndex also runs inside DownloadSheetCsv, so this -1 branch is a second
            // guard in case the two results ever differ.
            var headerIndex = FindHeaderRowIndex(rowsCsv, sheetName, requiredHeader);
            if (headerIndex < 0)
                throw new InvalidOperationException(BuildHeaderError(sheetName, requiredHeader, rowsCsv));

            // Headers go through the same NormalizeHeader as the lookups in Get, so "Price Credit"
            // and "price-credit" both become the key "price_credit".
            var headers = rowsCsv[headerIndex].Select(NormalizeHeader).ToList();
            var result = new List<Dictionary<string, string>>();
            for (var i = headerIndex + 1; i < rowsCsv.Count; i++)
            {
                var csvRow = rowsCsv[i];
                // Skips rows where every cell is blank, such as the single empty cell ParseCsv
                // produces after a trailing newline.
                if (!csvRow.Any(c => !string.IsNullOrWhiteSpace(c)))
                    continue;

                // Case-insensitive keys let Get find a value whichever letter case the caller
                // uses.
                var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var c = 0; c < headers.Count; c++)
                {
                    var header = headers[c];
                    if (string.IsNullOrWhiteSpace(header))
                        continue;
                    // Columns that are missing from a short row become empty strings. Cells past
                    // the last header are never read.
                    var value = c < csvRow.Count ? csvRow[c] : string.Empty;
                    // Columns with a blank header are skipped above. If two headers normalize to
                    // the same key, the later column overwrites the earlier one.
                    dict[header] = value?.Trim() ?? string.Empty;
                }
                result.Add(dict);
            }
            return result;
        }

        /// <summary>
        /// Accepts the downloaded text only if it is non-blank and contains a recognizable header
        /// row for this sheet. Otherwise it throws a message that ends with the reason reported by
        /// the download step.
        /// </summary>
        private string DownloadSheetCsv(string sheetName, string requiredHeader)
        {
            string appsScriptError;
            var first = TryDownloadSheetCsvFromAppsScript(sheetName, out appsScriptError);
            // Checking for the header here means an HTML page or a text message returned in place
            // of CSV causes an error, not an empty sheet.
            if (!string.IsNullOrWhiteSpace(first) && CsvContainsHeader(first, sheetName, requiredHeader))
                return first;

            // The detail is added only when the download step reported a reason. A blank reason
            // leaves the message as the fixed text.
            var suffix = string.IsNullOrWhiteSpace(appsScriptError) ? string.Empty : " Chi tiết: " + appsScriptError;
            throw new InvalidOperationException("Không tải được dữ liệu " + sheetName + ". Tool chỉ đọc dữ liệu qua Apps Script để khách không phải đăng nhập Google. Hãy kiểm tra AppsScriptWebAppUrl phải là link /exec, Deploy Web App phải để Execute as: Me và Who has access: Anyone/Anyone with the link." + suffix);
        }

        /// <summary>
        /// Never throws. Every failure returns an empty string and leaves its reason in
        /// errorMessage, so DownloadSheetCsv can report it.
        /// </summary>
        private string TryDownloadSheetCsvFromAppsScript(string sheetName, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // Apps Script Web App là nguồn chính để tránh bắt buộc tải Credential.json trên máy khách.
                var endpoint = "https://market-api.example/api/index.php";
                if (string.IsNullOrWhiteSpace(endpoint) || endpoint.IndexOf("script.google.com", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    errorMessage = "Chưa cấu hình AppsScriptWebAppUrl hợp lệ.";
                    return string.Empty;
                }

                // The same serializer writes the request body and reads the JSON reply.
                var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                var req = new Dictionary<string, object>();
                req["action"] = "get_public_sheet_csv";
                req["secret"] = "";
                req["sheet_name"] = sheetName ?? string.Empty;
                // A value that changes on every call, in UTC ticks, so two requests for the same
                // sheet never have the same body. Together with the no-cache headers below, this
                // keeps a cached reply from being reused.
                req["cache_bust"] = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture);

                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                headers["Content-Type"] = "application/json; charset=utf-8";
                headers["User-Agent"] = "FensaVia/1.2";
                headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
                headers["Pragma"] = "no-cache";

                // The reply is checked in order: blank, then HTML, then JSON object, then success
                // flag, then csv field. The first check that fails sets the error text.
                var raw = NetworkBridgeClient.UploadString(endpoint, "POST", serializer.Serialize(req), headers, 20000);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    errorMessage = "Apps Script trả về dữ liệu rỗng.";
                    return string.Empty;
                }
                // A reply that starts with an HTML tag is caught before deserializing, so the user
                // sees a clear message and not a JSON parse error.
                if (LooksLikeHtml(raw))
                {
                    errorMessage = "Apps Script trả về HTML/trang đăng nhập. Kiểm tra Deploy Web App và dùng URL /exec, không dùng /dev.";
                    return string.Empty;
                }

                // The cast gives null when the JSON root is not an object, for example an array or
                // a bare string, and that case is handled as invalid JSON.
                var obj = serializer.DeserializeObject(raw) as Dictionary<string, object>;
                if (obj == null)
                {
                    errorMessage = "Apps Script trả về JSON không hợp lệ.";
                    return string.Empty;
                }

                object successObj;
                bool success = false;
                // Accepts a JSON boolean or a string equal to "true" in any letter case. A missing
                // or null "success" field counts as failure.
                if (obj.TryGetValue("success", out successObj) && successObj != null)
                {
                    if (successObj is bool) success = (bool)successObj;
                    else success = string.Equals(Convert.ToString(successObj, CultureInfo.InvariantCulture), "true", StringComparison.OrdinalIgnoreCase);
                }

                // On failure, the reply's own "message" field is used when it exists; otherwise a
                // fixed text is used.
                if (!success)
                {
                    object messageObj;
                    errorMessage = obj.TryGetValue("message", out messageObj) && messageObj != null ? Convert.ToString(messageObj, CultureInfo.InvariantCulture) : "Apps Script báo success=false.";
                    return string.Empty;
                }

                object csvObj;
                // A null or missing csv field is an error. An empty csv string is returned as is,
                // and DownloadSheetCsv then rejects it because it is blank.
                if (!obj.TryGetValue("csv", out csvObj) || csvObj == null)
                {
                    errorMessage = "Apps Script không trả về trường csv.";
                    return string.Empty;
                }

                var csv = Convert.ToString(csvObj, CultureInfo.InvariantCulture);
                return csv ?? string.Empty;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs the same parse and header search that ReadRecords uses, so both agree on whether a
        /// header row exists.
        /// </summary>
        private static bool CsvContainsHeader(string csv, string sheetName, string requiredHeader)
        {
            var rows = ParseCsv(csv);
            return FindHeaderRowIndex(rows, sheetName, requiredHeader) >= 0;
        }

        /// <summary>
        /// Scores each row: one point for each expected header it contains, plus 5 if it contains
        /// the required header. It returns the index of the row with the highest score, or -1 if
        /// the best score is below 2. Example for 07_SETTINGS: a row "setting_key, setting_value"
        /// scores 2 + 5 = 7. Because the comparison is strict, the earlier row wins a tie.
        /// </summary>
        private static int FindHeaderRowIndex(List<List<string>> rows, string sheetName, string requiredHeader)
        {
            if (rows == null || rows.Count == 0)
                return -1;

            // The expected list for a known sheet already includes the required header, so a
            // matching row gets one point for the list and 5 more from the check below.
            var expectedHeaders = GetExpectedHeaders(sheetName, requiredHeader);
            var bestIndex = -1;
            var bestScore = 0;

            for (var i = 0; i < rows.Count; i++)
            {
                // A blank CSV line parses to one empty cell, so the row still has a count of 1 and
                // is scored, usually at 0.
                var normalizedRow = rows[i].Select(NormalizeHeader).ToList();
                if (normalizedRow.Count == 0)
                    continue;

                // Both sides are normalized, so cell spacing, letter case and hyphens in the sheet
                // do not change the count.
                var score = expectedHeaders.Count(h => normalizedRow.Contains(NormalizeHeader(h)));
                if (normalizedRow.Contains(NormalizeHeader(requiredHeader)))
                    score += 5;

                // Only a score above zero can set bestIndex, so if no row matches any header, -1
                // is kept.
                if (score > bestScore)
                {
                    bestScore = score;
                    bestIndex = i;
                }
            }

            // Với header ít cột như 07_SETTINGS, score nhỏ vẫn hợp lệ nếu đúng setting_key/setting_value.
            if (bestScore >= 5)
                return bestIndex;
            // A row without the required header can still be chosen when it matches two expected
            // headers. Example: a 03_FILES row with only "title" and "status" scores 2 and is
            // accepted.
            if (bestScore >= 2)
                return bestIndex;
            return -1;
        }

        /// <summary>
        /// Gives the column names used to score header rows for each known sheet. The sheet name is
        /// compared after trimming and in upper case.
        /// </summary>
        private static List<string> GetExpectedHeaders(string sheetName, string requiredHeader)
        {
            var sheet = (sheetName ?? string.Empty).Trim().ToUpperInvariant();
            if (sheet == "01_USERS")
                return new List<string>(new[] { "user_id", "username", "display_name", "phone", "email", "password_hash", "credit_balance", "status", "device_limit", "device_active", "download_folder" });
            if (sheet == "02_CATEGORIES")
                return new List<string>(new[] { "category_id", "category_name", "icon", "sort_order", "status", "file_count", "accent_color" });
            if (sheet == "03_FILES")
                return new List<string>(new[] { "file_id", "category_id", "title", "description", "thumbnail_url", "preview_url", "file_name", "file_extension", "file_format", "corel_version", "price_credit", "tags", "status" });
            if (sheet == "04_PURCHASES")
                return new List<string>(new[] { "purchase_id", "user_id", "file_id", "price_credit", "before_credit", "after_credit", "purchase_status", "created_at", "download_count", "last_download_at" });
            if (sheet == "07_SETTINGS")
                return new List<string>(new[] { "setting_key", "setting_value", "note" });
            if (sheet == "08_CREDIT_PACKAGES")
                return new List<string>(new[] { "package_id", "package_name", "credit_amount", "amount_vnd", "sort_order", "status", "note" });
            // An unknown sheet name is scored only on its required header, which then gives 1 + 5
            // = 6.
            return new List<string>(new[] { requiredHeader });
        }

        /// <summary>
        /// Builds the error message for a sheet with no header row and includes a short sample of
        /// what was received.
        /// </summary>
        private static string BuildHeaderError(string sheetName, string requiredHeader, List<List<string>> rows)
        {
            var preview = string.Empty;
            if (rows != null && rows.Count > 0)
            {
                var sample = new List<string>();
                // Shows at most the first five rows and eight cells of each. Rows that join to
                // blank text are left out, but the numbering still follows the real row index,
                // starting at 1.
                for (var i = 0; i < Math.Min(rows.Count, 5); i++)
                {
                    // Cells are joined with " | ", so the structure stays visible on one line.
                    var line = string.Join(" | ", rows[i].Take(8).Select(x => x ?? string.Empty));
                    if (!string.IsNullOrWhiteSpace(line))
                        sample.Add("Dòng " + (i + 1).ToString(CultureInfo.InvariantCulture) + ": " + line);
                }
                preview = string.Join("\n", sample.ToArray());
            }

            var message = "Không tìm thấy dòng tiêu đề trong sheet " + sheetName + ". Cần có cột " + requiredHeader + ".";
            if (!string.IsNullOrWhiteSpace(preview))
                message += "\nDữ liệu Google trả về đang bắt đầu như sau:\n" + preview;
            return message;
        }

        /// <summary>
        /// A light check: the text, after leading whitespace, must start with "&lt;!" (as in a
        /// doctype) or "&lt;html". It does not parse the markup.
        /// </summary>
        private static bool LooksLikeHtml(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
                return false;
            var trimmed = content.TrimStart();
            return trimmed.StartsWith("<!", StringComparison.OrdinalIgnoreCase) || trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Splits CSV text into rows and cells. A comma separates cells, a double quote switches
        /// quoted mode, and in quoted mode two double quotes stand for one quote character. Commas
        /// and newlines inside quotes stay part of the cell.
        /// </summary>
        private static List<List<string>> ParseCsv(string csv)
        {
            var rows = new List<List<string>>();
            var row = new List<string>();
            var cell = new StringBuilder();
            bool inQuotes = false;

            // Iterates over csv directly, so a null argument throws here. All callers in this
            // class pass a string.
            for (int i = 0; i < csv.Length; i++)
            {
                var ch = csv[i];
                if (inQuotes)
                {
                    if (ch == '"')
                    {
                        // Reads one character ahead for the escaped-quote case. The i++ skips the
                        // second quote, so "a""b" becomes a"b.
                        if (i + 1 < csv.Length && csv[i + 1] == '"')
                        {
                            cell.Append('"');
                            i++;
                        }
                        else
                        {
                            inQuotes = false;
                        }
                    }
                    else
                    {
                        cell.Append(ch);
                    }
                }
                else
                {
                    // A quote also switches quoted mode when it appears in the middle of a cell,
                    // and the quote itself is not added to the cell.
                    if (ch == '"')
                    {
                        inQuotes = true;
                    }
                    else if (ch == ',')
                    {
                        row.Add(cell.ToString());
                        cell.Length = 0;
                    }
                    else if (ch == '\r')
                    {
                        // dùng LF là chính; bỏ qua CR
                    }
                    else if (ch == '\n')
                    {
                        // Only a newline outside quotes ends a row. Carriage returns are dropped
                        // above, so both LF and CRLF line endings give the same rows.
                        row.Add(cell.ToString());
                        cell.Length = 0;
                        rows.Add(row);
                        row = new List<string>();
                    }
                    else
                    {
                        cell.Append(ch);
                    }
                }
            }

            // The last cell and row are always added, even after a trailing newline. In that case
            // the final row is one empty cell, which ReadRecords skips. Empty input gives one row
            // with one empty cell.
            row.Add(cell.ToString());
            rows.Add(row);
            return rows;
        }

        /// <summary>
        /// Finds a cell by column name and returns an empty string when the column is missing, so
        /// callers never get null.
        /// </summary>
        private static string Get(Dictionary<string, string> row, string key)
        {
            if (row == null || string.IsNullOrWhiteSpace(key)) return string.Empty;
            // Stored keys are normalized headers, so the requested name is normalized the same way
            // before the lookup; for example "Setting Key" becomes "setting_key".
            var normalized = NormalizeHeader(key);
            string value;
            if (row.TryGetValue(normalized, out value)) return value ?? string.Empty;

            // Backup: nếu truyền tên hơi khác, duyệt thủ công.
            foreach (var pair in row)
            {
                // A linear scan that normalizes each stored key too, for keys that were not
                // normalized when stored.
                if (NormalizeHeader(pair.Key) == normalized)
                    return pair.Value ?? string.Empty;
            }
            return string.Empty;
        }

        /// <summary>
        /// Tries each name in order and returns the first non-blank value, so whitespace-only cells
        /// are passed over like missing columns.
        /// </summary>
        private static string GetAny(Dictionary<string, string> row, params string[] keys)
        {
            if (keys == null) return string.Empty;
            foreach (var key in keys)
            {
                var value = Get(row, key);
                if (!string.IsNullOrWhiteSpace(value)) return value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Finds a file's price in three steps: named columns first, then any column whose name
        /// looks like a price, then 0.
        /// </summary>
        private static int GetFilePriceCredit(Dictionary<string, string> row)
        {
            // Ưu tiên nhiều tên cột vì file Excel cũ có thể đổi thiết kế/header.
            var raw = GetAny(row, "price_credit", "credit_price", "credit", "price", "gia_credit", "gia", "cost_credit", "credits", "point", "points");
            // The default of -1 separates "no number found" from a real price of 0, so a 0 in the
            // first found column is accepted and the fallback search is not run.
            var value = ParseInt(raw, -1);
            if (value >= 0) return value;

            // Backup: quét tên cột có chứa price/credit/gia.
            if (row != null)
            {
                // The scan also goes through columns already checked above, so a column whose
                // first text did not parse is tried again here. A negative number is skipped and
                // the scan continues.
                foreach (var pair in row)
                {
                    var k = NormalizeHeader(pair.Key);
                    // Matches names that contain both price and credit, or both "gia" and credit,
                    // and also the exact names "pricecredit", "credit" and "price". For example
                    // "unit_price_credit" matches, but "price_vnd" does not.
                    var looksLikePriceHeader =
                        k == "pricecredit" ||
                        k.Contains("price_credit") ||
                        k.Contains("credit_price") ||
                        (k.Contains("price") && k.Contains("credit")) ||
                        (k.Contains("gia") && k.Contains("credit")) ||
                        k == "credit" ||
                        k == "price";
                    if (!looksLikePriceHeader)
                        continue;

                    value = ParseInt(pair.Value, -1);
                    if (value >= 0) return value;
                }
            }
            // No column with a number of zero or more means the file is priced at 0.
            return 0;
        }

        /// <summary>
        /// Turns any value that ExtractGoogleDriveFileId recognizes into a Drive thumbnail URL with
        /// the ID escaped. Blank gives an empty string, and any other value is returned trimmed.
        /// </summary>
        private static string NormalizeDriveImageUrl(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var v = value.Trim();
            // Runs on the trimmed value, so spaces around a bare ID do not stop the match.
            var id = ExtractGoogleDriveFileId(v);
            if (!string.IsNullOrWhiteSpace(id))
                return "https://drive.google.com/thumbnail?id=" + Uri.EscapeDataString(id) + "&sz=w1200";
            return v;
        }

        /// <summary>
        /// Recognizes a Drive file ID in three ways, tried in order, and returns an empty string if
        /// none matches.
        /// </summary>
        private static string ExtractGoogleDriveFileId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            var v = value.Trim();
            // Any value of 20 or more letters, digits, underscores or hyphens, with nothing else,
            // counts as a bare ID and is returned unchanged.
            if (Regex.IsMatch(v, "^[A-Za-z0-9_-]{20,}$")) return v;
            // Matches the "/d/ID" path form and stops at the first character that cannot be in an
            // ID, such as the slash before "/view".
            var m = Regex.Match(v, @"/d/([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            // Matches an "id=" query parameter that follows either "?" or "&".
            m = Regex.Match(v, @"[?&]id=([A-Za-z0-9_-]+)", RegexOptions.IgnoreCase);
            if (m.Success) return m.Groups[1].Value;
            return string.Empty;
        }

        /// <summary>
        /// Reduces a cell to one extension in lower case, without dots. For example ".CDR" gives
        /// "cdr", "cdr, ai" gives "cdr", and "cdr/pdf" gives "cdr".
        /// </summary>
        private static string NormalizeFileExtension(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return string.Empty;
            // Dots are trimmed first, and trimmed again after each split, so ".cdr,.ai" still
            // gives "cdr".
            var v = value.Trim().Trim('.').ToLowerInvariant();
            if (v.Contains(","))
                v = v.Split(',')[0].Trim().Trim('.');
            if (v.Contains("/"))
                v = v.Split('/')[0].Trim().Trim('.');
            if (v.Contains(" "))
                v = v.Split(' ')[0].Trim().Trim('.');
            return v;
        }

        /// <summary>
        /// Turns a header or a lookup name into a key. It removes invisible and zero-width marks,
        /// trims spaces and quotes, and lowercases the text.
        /// </summary>
        private static string NormalizeHeader(string value)
        {
            var s = value ?? string.Empty;
            // Google Sheet đôi lúc trả header có BOM/khoảng trắng lạ hoặc NBSP.
            s = s.Replace("\uFEFF", string.Empty)
                 .Replace("\u200B", string.Empty)
                 .Replace("\u200C", string.Empty)
                 .Replace("\u200D", string.Empty)
                 .Replace("\u200E", string.Empty)
                 .Replace("\u200F", string.Empty)
                 .Replace("\u2060", string.Empty)
                 .Replace("\u00A0", " ")
                 .Trim()
                 .Trim('"', '\'')
                 .ToLowerInvariant();
            // Spaces and hyphens become one underscore, so " Price - Credit " ends as
            // "price_credit" after the remaining steps.
            s = Regex.Replace(s, @"[\s\-]+", "_");
            // Drops every character outside a-z, 0-9 and underscore, accented letters included.
            // For example "Giá (VND)" becomes "gi_vnd". Underscores are then merged and trimmed
            // from the ends.
            s = Regex.Replace(s, @"[^a-z0-9_]+", string.Empty);
            while (s.Contains("__")) s = s.Replace("__", "_");
            return s.Trim('_');
        }

        /// <summary>
        /// A blank status counts as active, so rows without a status column are kept. Otherwise
        /// only "active", in any letter case after trimming, passes.
        /// </summary>
        private static bool IsActive(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
                return true;
            return string.Equals(status.Trim(), "active", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Blank or any unlisted text is false. True values are the listed English and Vietnamese
        /// words, "1", and "x", compared in lower case after trimming.
        /// </summary>
        private static bool ParseBool(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var v = value.Trim().ToLowerInvariant();
            return v == "true" || v == "yes" || v == "y" || v == "1" || v == "x" || v == "có" || v == "co" || v == "đúng" || v == "dung";
        }

        /// <summary>
        /// Only a clear negative word returns true, so a blank or unknown value leaves
        /// AllowRedownload at true.
        /// </summary>
        private static bool IsExplicitNo(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            var v = value.Trim().ToLowerInvariant();
            return v == "false" || v == "no" || v == "n" || v == "0" || v == "không" || v == "khong";
        }

        /// <summary>
        /// Parses loose number text. It first strips invisible characters, the currency letter and
        /// credit or point words, then drops spaces, dots and commas, and finally falls back to
        /// keeping only digits and minus signs. If neither parse works, it returns defaultValue.
        /// </summary>
        private static int ParseInt(string value, int defaultValue)
        {
            if (string.IsNullOrWhiteSpace(value)) return defaultValue;
            var v = value.Trim()
                .Replace("\uFEFF", string.Empty)
                .Replace("\u200B", string.Empty)
                .Replace("\u00A0", " ")
                .Replace("đ", string.Empty)
                .Replace("Đ", string.Empty);
            // Bỏ các hậu tố phổ biến trước khi tìm số: "6 credit", "1,200 point", v.v.
            v = Regex.Replace(v, @"credit|credits|point|points", string.Empty, RegexOptions.IgnoreCase);

            int number;
            // Giữ cả trường hợp số thuần 2000 và số có dấu phẩy/chấm: 2,000 / 2.000
            var digitsOnly = v.Replace(" ", string.Empty).Replace(".", string.Empty).Replace(",", string.Empty);
            // "1,200 point" becomes "1,200 " after the word is removed, then "1200" here. Dots are
            // removed as well, so "2.5" becomes 25.
            if (int.TryParse(digitsOnly, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number;

            // Backup: lấy ký tự số trước/sau dấu trong chuỗi lẫn chữ, ví dụ "6cr".
            var extracted = Regex.Replace(v, @"[^0-9\-]", string.Empty);
            // The fallback is used when letters are left over. For example "6 credits" loses
            // "credit" and leaves "6 s", which fails above, and this step turns it into 6. A value
            // that overflows int fails both parses and gives the default.
            if (int.TryParse(extracted, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return number;

            return defaultValue;
        }

        /// <summary>
        /// Tries the machine's current culture first, then the invariant culture. If both fail,
        /// defaultValue is returned.
        /// </summary>
        private static DateTime ParseDate(string value, DateTime defaultValue)
        {
            DateTime d;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return defaultValue;
        }

        /// <summary>
        /// Same two parse attempts as ParseDate. It returns null for blank text or for text that
        /// neither culture can parse.
        /// </summary>
        private static DateTime? ParseNullableDate(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return null;
            DateTime d;
            if (DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)) return d;
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d;
            return null;
        }

        /// <summary>
        /// Joins title, description, tags, search keywords, format and Corel version into one
        /// search string. They use the same alternative column names as LoadFiles.
        /// </summary>
        private static string BuildSearchKeywords(Dictionary<string, string> row)
        {
            var parts = new[]
            {
                GetAny(row, "title", "file_title", "ten_file", "name"),
                GetAny(row, "description", "desc", "mo_ta"),
                Get(row, "tags"),
                Get(row, "search_keywords"),
                GetAny(row, "file_format", "format", "formats", "type"),
                GetAny(row, "corel_version", "corel", "version")
            };
            // Blank parts still add their separating space, so the string can contain double
            // spaces inside. Only the two ends are trimmed.
            return string.Join(" ", parts).Trim();
        }

        /// <summary>
        /// Chooses a colour pair from the upper-cased CategoryId with a substring test. The first
        /// match wins, so "CAT0010" takes the "CAT001" colours. An ID that matches none of them
        /// gets the last pair.
        /// </summary>
        private static void ApplyDefaultThumbnailColor(CNCFileItem file)
        {
            if (file == null) return;
            var catId = (file.CategoryId ?? string.Empty).ToUpperInvariant();
            if (catId.Contains("CAT001")) file.SetThumbnailColors("#E5C99E", "#FFF7E8");
            else if (catId.Contains("CAT002")) file.SetThumbnailColors("#D6C0A2", "#F5EEE6");
            else if (catId.Contains("CAT003")) file.SetThumbnailColors("#242424", "#5C4B2E");
            else if (catId.Contains("CAT004")) file.SetThumbnailColors("#F6C9AD", "#FFF3E9");
            else if (catId.Contains("CAT005")) file.SetThumbnailColors("#FFE0E0", "#FFF8F8");
            else if (catId.Contains("CAT006")) file.SetThumbnailColors("#D8E6F2", "#F9FBFE");
            else file.SetThumbnailColors("#EEF2F7", "#FFFFFF");
        }
    }
}
