/*
 * Fetches the marketplace catalogue from a remote JSON API in a single POST and turns the reply
 * into a GoogleSheetMarketData object. Load builds a bootstrap request and sends it through
 * NetworkBridgeClient. It throws InvalidOperationException when the reply is blank, is not a JSON
 * object, or lacks a true success flag; otherwise it hands the root object to the Read* helpers.
 * The helpers share the lenient accessors GetRows, GetString, GetInt and GetBool, so missing keys,
 * nulls and oddly typed values fall back to defaults. ReadSettings must run before the final
 * download-folder lookup, because that lookup reads the settings it fills.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web.Script.Serialization;
using FensaVia.Models;

namespace FensaVia.Services
{
    internal sealed class ApiMarketDataProvider
    {
        /// <summary>
        /// Passed to UploadString as the timeout: 20000 ms is 20 seconds.
        /// </summary>
        private const int RequestTimeoutMilliseconds = 20000;

        private readonly string _apiUrl;
        private readonly string _virtualHost;
        private readonly JavaScriptSerializer _json;

        public ApiMarketDataProvider(string apiUrl, string virtualHost)
        {
            // Null arguments become empty strings so later checks never see null. An empty URL
            // then fails the Uri.TryCreate check in Load.
            _apiUrl = apiUrl ?? string.Empty;
            _virtualHost = virtualHost ?? string.Empty;
            // MaxJsonLength is raised to int.MaxValue so that a large catalogue reply is not
            // rejected by the serializer's default length cap.
            _json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        }

        public GoogleSheetMarketData Load()
        {
            Uri apiUri;
            // The URL must be absolute. Empty or relative values throw here, before any request is
            // sent.
            if (!Uri.TryCreate(_apiUrl, UriKind.Absolute, out apiUri))
                throw new InvalidOperationException("API URL chưa hợp lệ.");

            var body = new Dictionary<string, object>();
            body["action"] = "bootstrap";
            body["client"] = "FensaVia-CorelAddon";
            // The invariant culture keeps the digits and separators in this timestamp the same
            // whatever culture the machine uses; the time itself is local, not UTC.
            body["client_time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);

            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            headers["Content-Type"] = "application/json; charset=utf-8";
            headers["User-Agent"] = "FensaVia/2.0";
            headers["Cache-Control"] = "no-cache, no-store, must-revalidate";
            // Host is overridden only when a non-blank virtual host was given. This lets the
            // request carry a Host header that differs from the URL's host.
            if (!string.IsNullOrWhiteSpace(_virtualHost)) headers["Host"] = _virtualHost;

            var responseText = NetworkBridgeClient.UploadString(
                _apiUrl,
                "POST",
                _json.Serialize(body),
                headers,
                RequestTimeoutMilliseconds);

            if (string.IsNullOrWhiteSpace(responseText))
                throw new InvalidOperationException("API trả về dữ liệu rỗng.");

            // JavaScriptSerializer gives a Dictionary<string, object> for a JSON object. A
            // top-level array or scalar fails the cast, becomes null and throws below.
            var root = _json.DeserializeObject(responseText) as Dictionary<string, object>;
            if (root == null)
                throw new InvalidOperationException("API trả về JSON không hợp lệ.");

            // A missing success key counts as false, so such a reply is an error. The text comes
            // from the reply's message field when present, else the built-in fallback.
            if (!GetBool(root, "success", false))
                throw new InvalidOperationException(GetString(root, "message", "API báo lỗi."));

            // The readers fill independent collections; only ReadCategories depends on order,
            // internally, since subcategories need the category map it builds first.
            var data = new GoogleSheetMarketData();
            ReadSettings(root, data);
            ReadCategories(root, data);
            ReadFiles(root, data);
            ReadCreditPackages(root, data);

            string dlFolder;
            // If the settings contain no default_download_path key, DownloadFolder keeps whatever
            // value the model gave it.
            if (data.Settings.TryGetValue("default_download_path", out dlFolder))
                data.DownloadFolder = dlFolder ?? string.Empty;

            return data;
        }

        /// <summary>
        /// Copies every settings entry as invariant-culture text, so a number 1.5 is stored as
        /// "1.5". A missing or non-object settings value leaves Settings unchanged, and a repeated
        /// key overwrites the earlier value.
        /// </summary>
        private static void ReadSettings(Dictionary<string, object> root, GoogleSheetMarketData data)
        {
            object settingsObj;
            if (!root.TryGetValue("settings", out settingsObj) || settingsObj == null) return;
            var settings = settingsObj as Dictionary<string, object>;
            if (settings == null) return;

            foreach (var kv in settings)
                data.Settings[kv.Key] = Convert.ToString(kv.Value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Works in two passes. The first adds top-level categories and indexes them in a
        /// case-insensitive map; the second attaches subcategories to their parents, so a
        /// category_id of "abc" finds a category "ABC". With duplicate category ids, both rows are
        /// added to the list but the map keeps the later one.
        /// </summary>
        private static void ReadCategories(Dictionary<string, object> root, GoogleSheetMarketData data)
        {
            var categoryMap = new Dictionary<string, CNCCategory>(StringComparer.OrdinalIgnoreCase);
            foreach (var categoryRow in GetRows(root, "categories"))
            {
                var categoryId = GetString(categoryRow, "category_id", string.Empty);
                var categoryName = GetString(categoryRow, "category_name", string.Empty);
                // Rows without a non-blank id and name are dropped, and their subcategories are
                // dropped with them later.
                if (string.IsNullOrWhiteSpace(categoryId) || string.IsNullOrWhiteSpace(categoryName)) continue;

                var category = new CNCCategory
                {
                    Id = categoryId,
                    Name = categoryName,
                    Icon = GetString(categoryRow, "icon", string.Empty),
                    AccentColor = GetString(categoryRow, "accent_color", "#0F8F3A"),
                    Count = 0
                };
                data.Categories.Add(category);
                categoryMap[categoryId] = category;
            }

            foreach (var sub in GetRows(root, "subcategories"))
            {
                var subId = GetString(sub, "subcategory_id", string.Empty);
                var categoryId = GetString(sub, "category_id", string.Empty);
                var subName = GetString(sub, "subcategory_name", string.Empty);
                if (string.IsNullOrWhiteSpace(subId) || string.IsNullOrWhiteSpace(subName)) continue;

                CNCCategory parent;
                // Orphan subcategories are skipped. This includes rows with an empty category_id,
                // since every map key is non-blank.
                if (!categoryMap.TryGetValue(categoryId, out parent)) continue;

                // A subcategory without its own accent_color inherits the parent's colour, which
                // may itself be the default.
                parent.Children.Add(new CNCCategory
                {
                    Id = subId,
                    ParentCategoryId = categoryId,
                    IsSubcategory = true,
                    Name = subName,
                    Icon = GetString(sub, "icon", string.Empty),
                    AccentColor = GetString(sub, "accent_color", parent.AccentColor),
                    Count = 0
                });
            }
        }

        /// <summary>
        /// Adds one CNCFileItem per row that has a non-blank file_id and title. Category ids are
        /// copied as given and are not checked against the categories read earlier.
        /// </summary>
        private static void ReadFiles(Dictionary<string, object> root, GoogleSheetMarketData data)
        {
            foreach (var row in GetRows(root, "files"))
            {
                var fileId = GetString(row, "file_id", string.Empty);
                var title = GetString(row, "title", string.Empty);
                if (string.IsNullOrWhiteSpace(fileId) || string.IsNullOrWhiteSpace(title)) continue;

                var status = GetString(row, "status", "approved");
                // A missing status defaults to "approved", and "approved" in any case is renamed
                // "active"; every other status text is kept unchanged.
                if (string.Equals(status, "approved", StringComparison.OrdinalIgnoreCase))
                    status = "active";

                var thumb = GetString(row, "thumbnail_url", string.Empty);
                // preview_url defaults to the thumbnail when absent; the PreviewUrl assignment
                // below also falls back to the thumbnail when the key is present but blank.
                var preview = GetString(row, "preview_url", thumb);
                // DriveFileId and DownloadUrl start empty, and purchase and favourite flags start
                // false. Missing numbers default to 0% contributor, 100% admin and 10 maximum
                // downloads.
                data.Files.Add(new CNCFileItem
                {
                    Id = fileId,
                    CategoryId = GetString(row, "category_id", string.Empty),
                    SubcategoryId = GetString(row, "subcategory_id", string.Empty),
                    SubcategoryName = GetString(row, "subcategory_name", string.Empty),
                    Title = title,
                    Description = GetString(row, "description", string.Empty),
                    ThumbnailUrl = thumb,
                    PreviewUrl = string.IsNullOrWhiteSpace(preview) ? thumb : preview,
                    DriveFileId = string.Empty,
                    DownloadUrl = string.Empty,
                    FileName = GetString(row, "file_name", string.Empty),
                    FileExtension = NormalizeExtension(GetString(row, "file_extension", string.Empty)),
                    Formats = GetString(row, "file_format", string.Empty),
                    CorelVersion = GetString(row, "corel_version", string.Empty),
                    PriceCredit = GetInt(row, "price_credit", 0),
                    OwnerUserId = GetString(row, "owner_user_id", string.Empty),
                    OwnerRole = GetString(row, "owner_role", string.Empty),
                    ContributorPercent = GetInt(row, "contributor_percent", 0),
                    AdminPercent = GetInt(row, "admin_percent", 100),
                    MaxDownloads = GetInt(row, "max_downloads", 10),
                    SearchKeywords = GetString(row, "search_keywords", string.Empty),
                    Status = status,
                    IsBestSeller = GetBool(row, "is_best_seller", false),
                    IsPurchased = false,
                    IsFavorite = false,
                    AllowRedownload = GetBool(row, "allow_redownload", true),
                    PreviewText = title,
                    LocalPath = string.Empty
                });
            }
        }


        /// <summary>
        /// A row is skipped only when all three fields are empty or non-positive. For example, a
        /// row with no package_id, credit 0 and amount_vnd 50000 is kept.
        /// </summary>
        private static void ReadCreditPackages(Dictionary<string, object> root, GoogleSheetMarketData data)
        {
            foreach (var row in GetRows(root, "credit_packages"))
            {
                var packageId = GetString(row, "package_id", string.Empty);
                var credit = GetInt(row, "credit_amount", 0);
                var amount = GetInt(row, "amount_vnd", 0);
                if (string.IsNullOrWhiteSpace(packageId) && credit <= 0 && amount <= 0) continue;

                // Status goes through GetBool, so a missing value, true, 1, "active" or "approved"
                // gives "active". Any other text, such as "disabled", gives "disabled".
                data.CreditPackages.Add(new CNCCreditPackage
                {
                    PackageId = packageId,
                    PackageName = GetString(row, "package_name", string.Empty),
                    CreditAmount = credit,
                    AmountVnd = amount,
                    SortOrder = GetInt(row, "sort_order", 0),
                    Status = GetBool(row, "status", true) ? "active" : "disabled",
                    Note = GetString(row, "note", string.Empty)
                });
            }
        }

        /// <summary>
        /// A lazy iterator over the object elements of the array at key. A missing key, a null or a
        /// non-array value yields nothing, and non-object elements are skipped without error.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> GetRows(Dictionary<string, object> root, string key)
        {
            object value;
            if (!root.TryGetValue(key, out value) || value == null) yield break;
            var rows = value as object[];
            if (rows == null) yield break;
            foreach (var rowValue in rows)
            {
                var row = rowValue as Dictionary<string, object>;
                if (row != null) yield return row;
            }
        }

        /// <summary>
        /// Returns the default for a null map, a missing key or a null value. Other values become
        /// invariant-culture text, so 2.5 gives "2.5" and true gives "True".
        /// </summary>
        private static string GetString(Dictionary<string, object> map, string key, string defaultValue)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return defaultValue;
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? defaultValue;
        }

        private static int GetInt(Dictionary<string, object> map, string key, int defaultValue)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return defaultValue;
            if (value is int) return (int)value;
            // A checked cast means a long outside the int range throws OverflowException, and that
            // exception escapes Load.
            if (value is long) return checked((int)(long)value);
            // decimal.ToInt32 truncates toward zero, so 12.9 gives 12. An out-of-range decimal
            // throws OverflowException.
            if (value is decimal) return decimal.ToInt32((decimal)value);
            // Convert.ToInt32 on a double rounds to the nearest integer, with ties going to even,
            // so 2.5 gives 2 and 3.5 gives 4.
            if (value is double) return Convert.ToInt32((double)value, CultureInfo.InvariantCulture);

            int parsed;
            // Any other value is parsed as integer text: "12" gives 12, while "12.5" or "abc"
            // gives the default.
            return int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                ? parsed : defaultValue;
        }

        private static bool GetBool(Dictionary<string, object> map, string key, bool defaultValue = false)
        {
            object value;
            if (map == null || !map.TryGetValue(key, out value) || value == null) return defaultValue;
            if (value is bool) return (bool)value;
            if (value is int) return (int)value != 0;
            if (value is long) return (long)value != 0;

            // Text matches case-insensitively against the listed words only. "false", "0", "no"
            // and any other text give false, and so does a decimal such as 1.0, whose text is
            // "1.0".
            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return string.Equals(text, "true", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "active", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "approved", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "yes", StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeExtension(string extension)
        {
            // Trims spaces, strips every leading dot and lowercases, so " ..DXF " becomes "dxf".
            return (extension ?? string.Empty).Trim().TrimStart('.').ToLowerInvariant();
        }
    }
}
