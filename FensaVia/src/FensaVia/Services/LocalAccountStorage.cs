/*
 * Stores per-user settings for the app as small files under the roaming and local application-data
 * folders: a remembered login, a device ID, a download folder and a set of favorite file IDs. Most
 * writes go to both the roaming and the local copy, and reads try the roaming path first, so
 * either copy can restore the value. The remembered login is serialized to JSON and encrypted with
 * Windows DPAPI for the current user. It is bound to the value from GetDeviceId, which is cached
 * in memory and persisted in its own file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace FensaVia.Services
{
    internal static class LocalAccountStorage
    {
        private const string AppFolderName = "FensaVia";
        private const string RememberFileName = "remembered_login.dat";
        private const string DeviceFileName = "device_id.dat";
        private const string DownloadFolderFileName = "download_folder.txt";
        private const string FavoriteFilesFileName = "favorite_files.txt";
        /// <summary>
        /// Extra entropy passed to DPAPI for remembered-login files; a file protected with
        /// different entropy cannot be unprotected with this value.
        /// </summary>
        private const string EntropyV2 = "FensaVia.RememberLogin.v2";
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer Json = new System.Web.Script.Serialization.JavaScriptSerializer();
        /// <summary>
        /// Filled on the first GetDeviceId call and reused for the life of the process, so later
        /// changes to the device file are not seen.
        /// </summary>
        private static string _cachedDeviceId;

        /// <summary>
        /// Roaming AppData is preferred here, and LocalAppData is used only if that folder path
        /// comes back blank; the Local* properties below prefer the opposite order.
        /// </summary>
        public static string RememberFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrWhiteSpace(appData)) appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, AppFolderName, RememberFileName);
            }
        }

        private static string LocalRememberFilePath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(localAppData, AppFolderName, RememberFileName);
            }
        }

        /// <summary>
        /// The device ID lives only under local AppData, unlike the other settings, which are
        /// mirrored to both folders.
        /// </summary>
        private static string DeviceFilePath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(localAppData, AppFolderName, DeviceFileName);
            }
        }

        private static string DownloadFolderFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrWhiteSpace(appData)) appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, AppFolderName, DownloadFolderFileName);
            }
        }

        private static string FavoriteFilesFilePath
        {
            get
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                if (string.IsNullOrWhiteSpace(appData)) appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                return Path.Combine(appData, AppFolderName, FavoriteFilesFileName);
            }
        }

        private static string LocalFavoriteFilesFilePath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(localAppData, AppFolderName, FavoriteFilesFileName);
            }
        }

        private static string LocalDownloadFolderFilePath
        {
            get
            {
                string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrWhiteSpace(localAppData)) localAppData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(localAppData, AppFolderName, DownloadFolderFileName);
            }
        }

        /// <summary>
        /// Resolves the ID in a fixed order: the in-memory cache, then the saved file, then an ID
        /// derived from the machine and user, then a random one. Whatever is chosen is written
        /// back, so the derived value stays fixed even if the machine name or user changes later.
        /// </summary>
        public static string GetDeviceId()
        {
            if (!string.IsNullOrWhiteSpace(_cachedDeviceId)) return _cachedDeviceId;

            string savedDeviceId = ReadSavedDeviceId();
            if (IsValidDeviceId(savedDeviceId))
            {
                _cachedDeviceId = savedDeviceId;
                return _cachedDeviceId;
            }

            string legacyDeviceId = BuildLegacyDeviceId();
            // A GUID in "N" format is 32 hex characters; keeping 24 after the prefix yields a
            // value that IsValidDeviceId accepts.
            if (!IsValidDeviceId(legacyDeviceId)) legacyDeviceId = "CNC-" + Guid.NewGuid().ToString("N").Substring(0, 24).ToUpperInvariant();
            SaveDeviceId(legacyDeviceId);
            _cachedDeviceId = legacyDeviceId;
            return _cachedDeviceId;
        }

        /// <summary>
        /// Returns the first path that both decrypts and matches the current device; a copy that is
        /// unreadable or belongs to another device is skipped rather than reported.
        /// </summary>
        public static RememberedLoginInfo Load()
        {
            foreach (string path in GetRememberFilePaths())
            {
                RememberedLoginInfo item = LoadFromPath(path);
                if (item != null) return item;
            }
            return null;
        }

        /// <summary>
        /// A saved folder file wins; the DownloadFolder field of the remembered login is only a
        /// fallback when both folder files are missing or blank.
        /// </summary>
        public static string LoadDownloadFolder()
        {
            foreach (string path in GetDownloadFolderFilePaths())
            {
                string text = ReadTextSafe(path);
                if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
            }

            RememberedLoginInfo item = Load();
            return item == null ? string.Empty : (item.DownloadFolder ?? string.Empty).Trim();
        }

        public static void SaveDownloadFolder(string folderPath)
        {
            folderPath = (folderPath ?? string.Empty).Trim();
            // A blank path is ignored rather than written, so an existing saved folder cannot be
            // cleared through this method.
            if (string.IsNullOrWhiteSpace(folderPath)) return;
            foreach (string path in GetDownloadFolderFilePaths()) WriteText(path, folderPath);
        }

        /// <summary>
        /// Merges IDs from both copies, ignoring case, so an ID found in either file counts as a
        /// favorite.
        /// </summary>
        public static HashSet<string> LoadFavoriteFileIds()
        {
            HashSet<string> result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string path in GetFavoriteFilesFilePaths())
            {
                string text = ReadTextSafe(path);
                if (string.IsNullOrWhiteSpace(text)) continue;
                // Separators are CR, LF, comma and semicolon. For example, "a,B;\r\nb" gives {"a",
                // "B"}, because "b" matches "B" ignoring case and the set keeps the first
                // spelling.
                string[] parts = text.Split(new[] { '\r', '\n', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string part in parts)
                {
                    string fileId = (part ?? string.Empty).Trim();
                    if (!string.IsNullOrWhiteSpace(fileId)) result.Add(fileId);
                }
            }
            return result;
        }

        /// <summary>
        /// Null or empty input still writes an empty file to both paths, which is how every
        /// favorite gets removed.
        /// </summary>
        public static void SaveFavoriteFileIds(IEnumerable<string> fileIds)
        {
            List<string> values = new List<string>();
            if (fileIds != null)
            {
                HashSet<string> unique = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string fileId in fileIds)
                {
                    string clean = (fileId ?? string.Empty).Trim();
                    if (string.IsNullOrWhiteSpace(clean)) continue;
                    // Duplicates are dropped ignoring case, and the first spelling seen is the one
                    // stored.
                    if (unique.Add(clean)) values.Add(clean);
                }
            }

            // Sorting makes the file contents independent of input order.
            values.Sort(StringComparer.OrdinalIgnoreCase);
            string normalized = string.Join(Environment.NewLine, values.ToArray());
            foreach (string path in GetFavoriteFilesFilePaths()) WriteText(path, normalized);
        }

        /// <summary>
        /// Unlike the text settings, this has no try/catch: DPAPI or file-write failures reach the
        /// caller.
        /// </summary>
        public static void Save(RememberedLoginInfo info)
        {
            if (info == null) return;
            // Stamping the current device ID is what lets LoadFromPath reject files copied from
            // another device or user.
            info.DeviceId = GetDeviceId();
            // An existing timestamp is kept, so re-saving a loaded login does not change its saved
            // time.
            if (string.IsNullOrWhiteSpace(info.SavedAtUtc)) info.SavedAtUtc = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss");
            string json = Json.Serialize(info);
            byte[] plainBytes = Encoding.UTF8.GetBytes(json);
            byte[] protectedBytes = ProtectedData.Protect(plainBytes, GetEntropy(), DataProtectionScope.CurrentUser);

            WriteBytes(RememberFilePath, protectedBytes);
            // Both copies get identical encrypted bytes; the second write is skipped when the two
            // paths resolve to the same file.
            if (!string.Equals(RememberFilePath, LocalRememberFilePath, StringComparison.OrdinalIgnoreCase))
                WriteBytes(LocalRememberFilePath, protectedBytes);
        }

        /// <summary>
        /// A blank identifier deletes the remembered login instead of saving an empty one.
        /// Otherwise the session token and user ID are blanked, so only the name is remembered.
        /// </summary>
        public static void SaveIdentifierOnly(string identifier, string displayName)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                Clear();
                return;
            }

            Save(new RememberedLoginInfo
            {
                Identifier = identifier.Trim(),
                DisplayName = displayName ?? string.Empty,
                SessionToken = string.Empty,
                UserId = string.Empty
            });
        }

        /// <summary>
        /// Deletes only the remembered-login copies; the device ID, download folder and favorites
        /// remain. Delete errors are ignored, so a locked copy may survive.
        /// </summary>
        public static void Clear()
        {
            foreach (string path in GetRememberFilePaths())
            {
                try { if (File.Exists(path)) File.Delete(path); } catch { }
            }
        }

        /// <summary>
        /// Any read, decrypt or deserialize error ends as null, so a corrupt file behaves like a
        /// missing one.
        /// </summary>
        private static RememberedLoginInfo LoadFromPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            try
            {
                byte[] protectedBytes = File.ReadAllBytes(path);
                bool savedWithLegacyEntropy;
                string json = UnprotectToString(protectedBytes, out savedWithLegacyEntropy);
                if (string.IsNullOrWhiteSpace(json)) return null;
                RememberedLoginInfo info = Json.Deserialize<RememberedLoginInfo>(json);
                if (info == null) return null;

                string currentDeviceId = GetDeviceId();
                // A file with no DeviceId is accepted, while one with a different ID is rejected.
                if (!string.IsNullOrWhiteSpace(info.DeviceId) &&
                    !string.Equals(info.DeviceId, currentDeviceId, StringComparison.OrdinalIgnoreCase))
                    return null;

                // File lưu bằng entropy v1 cũ được lưu lại bằng entropy v2 sau khi đọc.
                if (savedWithLegacyEntropy) { try { Save(info); } catch { } }
                return info;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first entropy that decrypts wins. The flag becomes true after the first failure, so
        /// it reports whether the data needed a candidate after EntropyV2.
        /// </summary>
        private static string UnprotectToString(byte[] protectedBytes, out bool usedLegacyEntropy)
        {
            usedLegacyEntropy = false;
            foreach (byte[] entropy in GetEntropyCandidates())
            {
                try
                {
                    byte[] plainBytes = ProtectedData.Unprotect(protectedBytes, entropy, DataProtectionScope.CurrentUser);
                    return Encoding.UTF8.GetString(plainBytes);
                }
                catch { }
                // Entropy v2 được thử đầu tiên; mọi entropy sau đó là entropy cũ.
                usedLegacyEntropy = true;
            }
            return string.Empty;
        }

        /// <summary>
        /// Yields the current entropy first, then the older scheme that appended the device ID to a
        /// fixed prefix.
        /// </summary>
        private static IEnumerable<byte[]> GetEntropyCandidates()
        {
            yield return GetEntropy();

            string legacy = "FensaVia.RememberLogin." + GetDeviceId();
            // The legacy candidate is skipped only if it would equal EntropyV2, which avoids
            // trying the same bytes twice.
            if (!string.Equals(legacy, EntropyV2, StringComparison.Ordinal))
                yield return Encoding.UTF8.GetBytes(legacy);
        }

        private static byte[] GetEntropy()
        {
            return Encoding.UTF8.GetBytes(EntropyV2);
        }

        /// <summary>
        /// Order matters: Load returns the first good copy, so the roaming file shadows the local
        /// one.
        /// </summary>
        private static IEnumerable<string> GetRememberFilePaths()
        {
            yield return RememberFilePath;
            if (!string.Equals(RememberFilePath, LocalRememberFilePath, StringComparison.OrdinalIgnoreCase))
                yield return LocalRememberFilePath;
        }

        private static IEnumerable<string> GetDownloadFolderFilePaths()
        {
            yield return DownloadFolderFilePath;
            if (!string.Equals(DownloadFolderFilePath, LocalDownloadFolderFilePath, StringComparison.OrdinalIgnoreCase))
                yield return LocalDownloadFolderFilePath;
        }

        private static IEnumerable<string> GetFavoriteFilesFilePaths()
        {
            yield return FavoriteFilesFilePath;
            if (!string.Equals(FavoriteFilesFilePath, LocalFavoriteFilesFilePath, StringComparison.OrdinalIgnoreCase))
                yield return LocalFavoriteFilesFilePath;
        }

        /// <summary>
        /// Creates the folder on demand and lets I/O exceptions propagate to Save's caller.
        /// </summary>
        private static void WriteBytes(string path, byte[] bytes)
        {
            if (string.IsNullOrWhiteSpace(path) || bytes == null) return;
            string directory = Path.GetDirectoryName(path);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// Missing, blank or unreadable paths all give an empty string, which callers treat as "not
        /// set".
        /// </summary>
        private static string ReadTextSafe(string path)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return string.Empty;
                return File.ReadAllText(path, Encoding.UTF8) ?? string.Empty;
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Errors are swallowed, so one mirrored copy can be written while the other silently
        /// fails.
        /// </summary>
        private static void WriteText(string path, string value)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(path)) return;
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(path, value ?? string.Empty, Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// The content is trimmed so trailing newlines do not fail the format check.
        /// </summary>
        private static string ReadSavedDeviceId()
        {
            try
            {
                string path = DeviceFilePath;
                if (!File.Exists(path)) return string.Empty;
                return (File.ReadAllText(path, Encoding.UTF8) ?? string.Empty).Trim();
            }
            catch { return string.Empty; }
        }

        private static void SaveDeviceId(string deviceId)
        {
            try
            {
                string path = DeviceFilePath;
                string directory = Path.GetDirectoryName(path);
                if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
                File.WriteAllText(path, (deviceId ?? string.Empty).Trim(), Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>
        /// Accepts "CNC-" followed by 16 to 40 letters or digits, ignoring case. The 24-character
        /// IDs built here fall inside that range.
        /// </summary>
        private static bool IsValidDeviceId(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            return Regex.IsMatch(value.Trim(), @"^CNC-[A-Z0-9]{16,40}$", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The result depends on MachineGuid, or the machine name if that is unavailable, plus the
        /// domain and user name, so each user on a machine gets a different ID.
        /// </summary>
        private static string BuildLegacyDeviceId()
        {
            // Giữ tương thích với phiên bản cũ. ID đã lưu được giữ nguyên, không phụ thuộc đường dẫn chạy.
            string machineGuid = string.Empty;
            try
            {
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    object v = key == null ? null : key.GetValue("MachineGuid");
                    if (v != null) machineGuid = Convert.ToString(v);
                }
            }
            catch { machineGuid = string.Empty; }
            if (string.IsNullOrWhiteSpace(machineGuid)) machineGuid = Environment.MachineName;

            string userScope = string.Empty;
            try { userScope = Environment.UserDomainName + "\\" + Environment.UserName; } catch { }
            // Trimming '|' drops the separator when one side is empty, so "x|" becomes "x".
            string raw = (machineGuid + "|" + userScope).Trim('|');
            // The hash is 64 hex characters; the first 24 are uppercased after the prefix.
            return "CNC-" + Sha256(raw).Substring(0, 24).ToUpperInvariant();
        }

        /// <summary>
        /// Hashes the UTF-8 bytes and treats null as an empty string.
        /// </summary>
        internal static string Sha256(string value)
        {
            using (SHA256 sha = SHA256.Create())
            {
                byte[] bytes = sha.ComputeHash(Encoding.UTF8.GetBytes(value ?? string.Empty));
                StringBuilder sb = new StringBuilder();
                // Each byte gives two lowercase hex digits, for example 0x0A becomes "0a", so the
                // result is always 64 characters.
                foreach (byte b in bytes) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
