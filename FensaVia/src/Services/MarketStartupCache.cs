/*
 * Keeps a JSON snapshot of the last loaded market data under the user's local application data
 * folder, and copies preview images into a folder beside it. Save turns GoogleSheetMarketData into
 * the private Cached* classes through CachedMarketDataSnapshot.FromMarketData and writes them with
 * JavaScriptSerializer. TryLoad reads the file back, rejects a snapshot that has no files,
 * rebuilds the data through ToMarketData and adds a warning that shows when the data was cached.
 * CachePreviewImages walks the active items and passes each thumbnail and preview URL to
 * CacheOneImage. CacheOneImage names the local copy after the SHA-1 of the URL, downloads it
 * through NetworkBridgeClient.DownloadFile and returns the local path, which replaces the URL on
 * the item.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using FensaVia.Models;

namespace FensaVia.Services
{
    /// <summary>
    /// Cache nhỏ để cửa hàng mở lên đã có dữ liệu ngay.
    /// - Lưu danh sách file/danh mục/gói credit đã nạp thành công trước đó.
    /// - Tải ảnh preview về máy, có giới hạn số ảnh và timeout.
    /// </summary>
    internal static class MarketStartupCache
    {
        /// <summary>
        /// Used for each image download when the caller passes zero or a negative timeout.
        /// </summary>
        private const int DefaultDownloadTimeoutMilliseconds = 8000;

        /// <summary>
        /// Fixed per user. The data file and the image folder both sit under this root, so deleting
        /// the root clears both.
        /// </summary>
        private static readonly string CacheRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FensaVia", "Cache");
        private static readonly string DataCacheFile = Path.Combine(CacheRoot, "market-data-cache.json");
        private static readonly string PreviewCacheFolder = Path.Combine(CacheRoot, "PreviewImages");

        /// <summary>
        /// Returns true only when the file exists, is not blank, deserializes and holds at least
        /// one file. On every false path data is null and message says why. IO and JSON errors are
        /// caught here, never thrown to the caller.
        /// </summary>
        public static bool TryLoad(out GoogleSheetMarketData data, out string message)
        {
            data = null;
            message = string.Empty;

            try
            {
                if (!File.Exists(DataCacheFile))
                {
                    message = "Chưa có dữ liệu cache.";
                    return false;
                }

                string raw = File.ReadAllText(DataCacheFile, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(raw))
                {
                    message = "File cache rỗng.";
                    return false;
                }

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // The serializer's default length limit is small enough to reject a large
                // snapshot, so both reading and writing raise it to int.MaxValue.
                serializer.MaxJsonLength = int.MaxValue;

                CachedMarketDataSnapshot snapshot = serializer.Deserialize<CachedMarketDataSnapshot>(raw);
                // A snapshot with categories or credit packages but zero files still counts as
                // invalid, so the caller gets false and must load the data another way.
                if (snapshot == null || snapshot.Files == null || snapshot.Files.Count == 0)
                {
                    message = "Dữ liệu cache không hợp lệ.";
                    return false;
                }

                data = snapshot.ToMarketData();
                // JavaScriptSerializer stores a DateTime as epoch milliseconds and reads it back
                // as UTC, so ToLocalTime restores the local clock time of the save for the warning
                // text.
                data.Warnings.Add("Đang dùng dữ liệu cache lưu lúc " + snapshot.CachedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm") + ".");
                message = "Đã nạp dữ liệu cache.";
                return true;
            }
            catch (Exception ex)
            {
                message = "Không đọc được dữ liệu cache: " + ex.Message;
                data = null;
                return false;
            }
        }

        /// <summary>
        /// Replaces the whole previous snapshot in one write. A null argument leaves the existing
        /// file untouched.
        /// </summary>
        public static void Save(GoogleSheetMarketData data)
        {
            if (data == null)
                return;

            try
            {
                // Creates the whole folder chain when it is missing, and does nothing when it
                // already exists.
                Directory.CreateDirectory(CacheRoot);

                CachedMarketDataSnapshot snapshot = CachedMarketDataSnapshot.FromMarketData(data);

                JavaScriptSerializer serializer = new JavaScriptSerializer();
                serializer.MaxJsonLength = int.MaxValue;

                string raw = serializer.Serialize(snapshot);
                File.WriteAllText(DataCacheFile, raw, Encoding.UTF8);
            }
            catch
            {
                // Cache lỗi không được làm chết UI.
            }
        }

        /// <summary>
        /// Rewrites ThumbnailUrl and PreviewUrl on the items in place and returns how many images
        /// now point to local files. The count includes images already on disk and paths that were
        /// local to begin with, not just new downloads. A maxImages of zero or less becomes 80, and
        /// a timeout of zero or less becomes 8000 ms.
        /// </summary>
        public static int CachePreviewImages(IEnumerable<CNCFileItem> files, int maxImages, int timeoutMilliseconds)
        {
            if (files == null)
                return 0;

            if (maxImages <= 0)
                maxImages = 80;

            if (timeoutMilliseconds <= 0)
                timeoutMilliseconds = DefaultDownloadTimeoutMilliseconds;

            int cached = 0;
            // Shared across every item in this call, so a URL used by several items (compared
            // case-insensitively) is requested at most once; later uses can only reuse the file
            // already on disk.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            Directory.CreateDirectory(PreviewCacheFolder);

            // Null and inactive items are skipped and add nothing to the count.
            foreach (CNCFileItem file in files.Where(x => x != null && x.IsActive))
            {
                bool changed = false;

                string thumbLocal = CacheOneImage(file.ThumbnailUrl, seen, timeoutMilliseconds);
                if (!string.IsNullOrWhiteSpace(thumbLocal))
                {
                    file.ThumbnailUrl = thumbLocal;
                    cached++;
                    changed = true;
                }

                // The limit is checked between the thumbnail and the preview, so the count never
                // passes maxImages. For example, with maxImages 3 and every image resolving, the
                // first item adds 2, the second item's thumbnail makes 3, and the loop stops
                // before that item's preview.
                if (cached >= maxImages)
                    break;

                string previewLocal = CacheOneImage(file.PreviewUrl, seen, timeoutMilliseconds);
                if (!string.IsNullOrWhiteSpace(previewLocal))
                {
                    file.PreviewUrl = previewLocal;
                    cached++;
                    changed = true;
                }

                // Raises a single notification for the item even when both URLs changed.
                if (changed)
                    file.NotifyStateChanged();

                if (cached >= maxImages)
                    break;
            }

            return cached;
        }

        /// <summary>
        /// Returns a usable local path or an empty string. A source that is already an existing
        /// local file is returned unchanged, so items rewritten in an earlier run pass straight
        /// through. Anything that is neither a local file nor an http or https URL gives empty. A
        /// non-empty file already in the cache is reused without any network call.
        /// </summary>
        private static string CacheOneImage(string source, HashSet<string> seen, int timeoutMilliseconds)
        {
            if (string.IsNullOrWhiteSpace(source))
                return string.Empty;

            source = source.Trim();

            if (IsLocalExistingFile(source))
                return source;

            if (!IsHttpUrl(source))
                return string.Empty;

            // The URL is marked as seen before the disk check, so even a hit served from disk
            // counts as tried for later items in this call.
            bool alreadyTried = !seen.Add(source);

            string extension = GetSafeImageExtension(source);
            // The SHA-1 hex of the trimmed URL gives a stable 40-character name, so the same URL
            // maps to the same file across runs, for example 40 hex characters followed by ".jpg".
            string localPath = Path.Combine(PreviewCacheFolder, Sha1(source) + extension);

            // A zero-length file counts as missing, so an empty leftover from an earlier failed
            // write is downloaded again.
            if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
                return localPath;

            // A repeated URL whose first attempt left no usable file gives empty without a new
            // request.
            if (alreadyTried)
                return string.Empty;

            try
            {
                Dictionary<string, string> downloadHeaders = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                downloadHeaders["User-Agent"] = "FensaVia/2.0";
                if (IsAzdigiApiUrl(source))
                {
                    string hostHeader = string.Empty;
                    if (!string.IsNullOrWhiteSpace(hostHeader))
                        downloadHeaders["Host"] = hostHeader;
                }

                string bridgeMessage;
                // The bridge message is not used; only the returned flag and the file on disk
                // decide the result.
                bool downloaded = NetworkBridgeClient.DownloadFile(source, localPath, downloadHeaders, timeoutMilliseconds, out bridgeMessage);
                if (!downloaded)
                    return string.Empty;

                // Success reported by the download is still not trusted unless a non-empty file
                // exists at the target path.
                if (File.Exists(localPath) && new FileInfo(localPath).Length > 0)
                    return localPath;
            }
            catch
            {
                // Deletes whatever was partly written, because a non-empty partial file would
                // otherwise pass the length check on the next run and be reused as a valid image.
                try
                {
                    if (File.Exists(localPath))
                        File.Delete(localPath);
                }
                catch
                {
                }
            }

            return string.Empty;
        }

        private static bool IsAzdigiApiUrl(string url)
        {
            Uri uri;
            Uri azdigiApiUri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && Uri.TryCreate("https://market-api.example/api", UriKind.Absolute, out azdigiApiUri)
                && string.Equals(uri.Host, azdigiApiUri.Host, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any exception from the path check counts as "not a local file", so the caller falls
        /// through to the URL check.
        /// </summary>
        private static bool IsLocalExistingFile(string path)
        {
            try
            {
                return File.Exists(path);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Accepts only absolute http or https URIs; relative paths and other schemes such as file:
        /// are rejected.
        /// </summary>
        private static bool IsHttpUrl(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                   && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                       || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Reads the extension from the URL path and ignores the query string, so a path ending in
        /// "b.JPG" followed by "?x=1" gives ".jpg". Any other extension, no extension or a URI that
        /// fails to parse gives ".png", so the saved name does not have to match the real image
        /// format.
        /// </summary>
        private static string GetSafeImageExtension(string url)
        {
            try
            {
                string extension = Path.GetExtension(new Uri(url).AbsolutePath);
                if (string.Equals(extension, ".jpg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".jpeg", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".png", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".webp", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    return extension.ToLowerInvariant();
                }
            }
            catch
            {
            }

            return ".png";
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each of the 20 bytes as two lowercase hex digits,
        /// giving 40 characters. Null is hashed as an empty string.
        /// </summary>
        private static string Sha1(string text)
        {
            using (SHA1 sha1 = SHA1.Create())
            {
                byte[] bytes = sha1.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty));
                StringBuilder sb = new StringBuilder(bytes.Length * 2);
                foreach (byte b in bytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        private sealed class TimeoutWebClient : WebClient
        {
            private readonly int _timeoutMilliseconds;

            public TimeoutWebClient(int timeoutMilliseconds)
            {
                _timeoutMilliseconds = timeoutMilliseconds;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                WebRequest request = base.GetWebRequest(address);
                if (request != null)
                {
                    request.Timeout = _timeoutMilliseconds;

                    HttpWebRequest httpRequest = request as HttpWebRequest;
                    if (httpRequest != null)
                        httpRequest.ReadWriteTimeout = _timeoutMilliseconds;
                }

                return request;
            }
        }

        /// <summary>
        /// Needs public get/set properties and a parameterless constructor so that
        /// JavaScriptSerializer can create and fill it. The property names become the JSON keys in
        /// the cache file.
        /// </summary>
        private sealed class CachedMarketDataSnapshot
        {
            public CachedMarketDataSnapshot()
            {
                // Every collection starts out non-null, so a JSON document that leaves out a key
                // still deserializes to an empty list or map. CachedAt is replaced by
                // FromMarketData, or by the stored value when reading.
                CachedAt = DateTime.Now;
                Settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                Categories = new List<CachedCategory>();
                Files = new List<CachedFile>();
                CreditPackages = new List<CachedCreditPackage>();
                DownloadFolder = string.Empty;
            }

            public DateTime CachedAt { get; set; }
            public Dictionary<string, string> Settings { get; set; }
            public List<CachedCategory> Categories { get; set; }
            public List<CachedFile> Files { get; set; }
            public List<CachedCreditPackage> CreditPackages { get; set; }
            public string DownloadFolder { get; set; }

            /// <summary>
            /// Expects non-null data, which Save checks. Null entries are skipped and null setting
            /// values become empty strings. The settings map compares keys case-insensitively, so
            /// keys that differ only in case collapse into the last one copied.
            /// </summary>
            public static CachedMarketDataSnapshot FromMarketData(GoogleSheetMarketData data)
            {
                CachedMarketDataSnapshot snapshot = new CachedMarketDataSnapshot();
                snapshot.CachedAt = DateTime.Now;
                snapshot.DownloadFolder = data.DownloadFolder ?? string.Empty;

                if (data.Settings != null)
                {
                    foreach (KeyValuePair<string, string> kv in data.Settings)
                    {
                        snapshot.Settings[kv.Key] = kv.Value ?? string.Empty;
                    }
                }

                if (data.Categories != null)
                {
                    foreach (CNCCategory category in data.Categories)
                    {
                        if (category == null)
                            continue;

                        snapshot.Categories.Add(CachedCategory.FromCategory(category));
                    }
                }

                if (data.Files != null)
                {
                    foreach (CNCFileItem file in data.Files)
                    {
                        if (file == null)
                            continue;

                        // Copies field by field, so a CNCFileItem property missing from this list,
                        // from CachedFile and from ToMarketData is lost on a cache round trip. If
                        // CachePreviewImages rewrote the URLs before Save, the local paths are
                        // what get stored.
                        snapshot.Files.Add(new CachedFile
                        {
                            Id = file.Id,
                            CategoryId = file.CategoryId,
                            SubcategoryId = file.SubcategoryId,
                            SubcategoryName = file.SubcategoryName,
                            Title = file.Title,
                            Description = file.Description,
                            ThumbnailUrl = file.ThumbnailUrl,
                            PreviewUrl = file.PreviewUrl,
                            FileName = file.FileName,
                            FileExtension = file.FileExtension,
                            Status = file.Status,
                            Formats = file.Formats,
                            CorelVersion = file.CorelVersion,
                            PriceCredit = file.PriceCredit,
                            IsBestSeller = file.IsBestSeller,
                            AllowRedownload = file.AllowRedownload,
                            PreviewText = file.PreviewText,
                            SearchKeywords = file.SearchKeywords
                        });
                    }
                }

                if (data.CreditPackages != null)
                {
                    foreach (CNCCreditPackage package in data.CreditPackages)
                    {
                        if (package == null)
                            continue;

                        snapshot.CreditPackages.Add(new CachedCreditPackage
                        {
                            PackageId = package.PackageId,
                            PackageName = package.PackageName,
                            CreditAmount = package.CreditAmount,
                            AmountVnd = package.AmountVnd,
                            SortOrder = package.SortOrder,
                            Status = package.Status,
                            Note = package.Note
                        });
                    }
                }

                return snapshot;
            }

            /// <summary>
            /// Expects a freshly built GoogleSheetMarketData to expose non-null Settings,
            /// Categories, Files, CreditPackages and Warnings, because values are added straight
            /// into them here and in TryLoad.
            /// </summary>
            public GoogleSheetMarketData ToMarketData()
            {
                GoogleSheetMarketData data = new GoogleSheetMarketData();
                data.DownloadFolder = DownloadFolder ?? string.Empty;

                if (Settings != null)
                {
                    foreach (KeyValuePair<string, string> kv in Settings)
                    {
                        data.Settings[kv.Key] = kv.Value ?? string.Empty;
                    }
                }

                if (Categories != null)
                {
                    foreach (CachedCategory category in Categories)
                    {
                        if (category == null)
                            continue;

                        data.Categories.Add(category.ToCategory());
                    }
                }

                if (Files != null)
                {
                    foreach (CachedFile file in Files)
                    {
                        if (file == null)
                            continue;

                        CNCFileItem item = new CNCFileItem
                        {
                            Id = file.Id,
                            CategoryId = file.CategoryId,
                            SubcategoryId = file.SubcategoryId,
                            SubcategoryName = file.SubcategoryName,
                            Title = file.Title,
                            Description = file.Description,
                            ThumbnailUrl = file.ThumbnailUrl,
                            PreviewUrl = file.PreviewUrl,
                            FileName = file.FileName,
                            FileExtension = file.FileExtension,
                            Status = file.Status,
                            Formats = file.Formats,
                            CorelVersion = file.CorelVersion,
                            PriceCredit = file.PriceCredit,
                            IsBestSeller = file.IsBestSeller,
                            AllowRedownload = file.AllowRedownload,
                            PreviewText = file.PreviewText,
                            SearchKeywords = file.SearchKeywords
                        };

                        data.Files.Add(item);
                    }
                }

                if (CreditPackages != null)
                {
                    foreach (CachedCreditPackage package in CreditPackages)
                    {
                        if (package == null)
                            continue;

                        data.CreditPackages.Add(new CNCCreditPackage
                        {
                            PackageId = package.PackageId,
                            PackageName = package.PackageName,
                            CreditAmount = package.CreditAmount,
                            AmountVnd = package.AmountVnd,
                            SortOrder = package.SortOrder,
                            Status = package.Status,
                            Note = package.Note
                        });
                    }
                }

                return data;
            }
        }

        /// <summary>
        /// A recursive mirror of CNCCategory, where Children nests further CachedCategory objects,
        /// so the JSON keeps the category tree shape.
        /// </summary>
        private sealed class CachedCategory
        {
            public CachedCategory()
            {
                Children = new List<CachedCategory>();
            }

            public string Id { get; set; }
            public string Name { get; set; }
            public string Icon { get; set; }
            public int Count { get; set; }
            public string AccentColor { get; set; }
            public string ParentCategoryId { get; set; }
            public bool IsSubcategory { get; set; }
            public List<CachedCategory> Children { get; set; }

            /// <summary>
            /// Recurses once per tree level and skips null children.
            /// </summary>
            public static CachedCategory FromCategory(CNCCategory category)
            {
                CachedCategory cached = new CachedCategory
                {
                    Id = category.Id,
                    Name = category.Name,
                    Icon = category.Icon,
                    Count = category.Count,
                    AccentColor = category.AccentColor,
                    ParentCategoryId = category.ParentCategoryId,
                    IsSubcategory = category.IsSubcategory
                };

                if (category.Children != null)
                {
                    foreach (CNCCategory child in category.Children)
                    {
                        if (child != null)
                            cached.Children.Add(CachedCategory.FromCategory(child));
                    }
                }

                return cached;
            }

            public CNCCategory ToCategory()
            {
                // Goes through the CNCCategory setters, so null strings become empty and a blank
                // AccentColor gets the default colour. IsSelected is not stored, so restored
                // categories start unselected.
                CNCCategory category = new CNCCategory
                {
                    Id = Id,
                    Name = Name,
                    Icon = Icon,
                    Count = Count,
                    AccentColor = AccentColor,
                    ParentCategoryId = ParentCategoryId,
                    IsSubcategory = IsSubcategory
                };

                if (Children != null)
                {
                    foreach (CachedCategory child in Children)
                    {
                        if (child != null)
                            category.Children.Add(child.ToCategory());
                    }
                }

                return category;
            }
        }

        /// <summary>
        /// Property names are the JSON keys in the cache file. Renaming one changes which stored
        /// value is read back into it.
        /// </summary>
        private sealed class CachedFile
        {
            public string Id { get; set; }
            public string CategoryId { get; set; }
            public string SubcategoryId { get; set; }
            public string SubcategoryName { get; set; }
            public string Title { get; set; }
            public string Description { get; set; }
            public string ThumbnailUrl { get; set; }
            public string PreviewUrl { get; set; }
            public string FileName { get; set; }
            public string FileExtension { get; set; }
            public string Status { get; set; }
            public string Formats { get; set; }
            public string CorelVersion { get; set; }
            public int PriceCredit { get; set; }
            public bool IsBestSeller { get; set; }
            public bool AllowRedownload { get; set; }
            public string PreviewText { get; set; }
            public string SearchKeywords { get; set; }
        }

        /// <summary>
        /// A flat copy of the credit package values saved with the snapshot, keyed by property name
        /// in the JSON.
        /// </summary>
        private sealed class CachedCreditPackage
        {
            public string PackageId { get; set; }
            public string PackageName { get; set; }
            public int CreditAmount { get; set; }
            public int AmountVnd { get; set; }
            public int SortOrder { get; set; }
            public string Status { get; set; }
            public string Note { get; set; }
        }
    }
}
