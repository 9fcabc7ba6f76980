/*
 * Defines four bindable WPF model classes for a credit-based file shop: catalog items, user
 * accounts, purchase records and credit packages. Each class implements INotifyPropertyChanged
 * through its own private OnPropertyChanged. Most setters return early when the value is
 * unchanged, store null strings as empty ones, and then raise the property's own notification.
 * They also raise notifications for every computed property that reads it, so bindings to derived
 * values such as visibilities, icons, brushes and display labels refresh. CNCFileItem also keeps
 * FormatChips in step with its comma-separated Formats string, and builds frozen brushes for its
 * visual state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace FensaVia.Models
{
    /// <summary>
    /// Mẫu file CNC / CDR / CNCEX dùng để bán.
    /// </summary>
    public class CNCFileItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties. The parameterless constructor gives every
        /// string field a non-null value, and the string setters keep them non-null by turning null
        /// into empty (or into "active" for Status).
        /// </summary>
        private string _id;
        private string _categoryId;
        private string _subcategoryId;
        private string _subcategoryName;
        private string _title;
        private string _description;
        private string _thumbnailUrl;
        private string _previewUrl;
        private string _driveFileId;
        private string _downloadUrl;
        private string _fileName;
        private string _fileExtension;
        private string _status;
        private string _formats;
        private string _corelVersion;
        private int _priceCredit;
        private bool _isPurchased;
        private bool _isBestSeller;
        private bool _isFavorite;
        private bool _allowRedownload;
        private string _previewText;
        private string _searchKeywords;
        private string _localPath;
        private string _ownerUserId;
        private string _ownerRole;
        /// <summary>
        /// The two percentages are each clamped to 0..100 by their setters, independently of each
        /// other. Nothing in this class relates one to the other.
        /// </summary>
        private int _contributorPercent;
        private int _adminPercent;
        /// <summary>
        /// Defaults to 10. The setter also maps zero or negative input back to 10, so this field is
        /// always at least 1.
        /// </summary>
        private int _maxDownloads;
        private Brush _thumbnailBrush;

        private string _displayOrderText;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Fields are assigned directly rather than through the setters, so no events fire and
        /// RebuildFormatChips is not run. FormatChips therefore starts empty. Defaults: Status
        /// "active", AdminPercent 100, ContributorPercent 0, MaxDownloads 10 and AllowRedownload
        /// true.
        /// </summary>
        public CNCFileItem()
        {
            _id = string.Empty;
            _categoryId = string.Empty;
            _subcategoryId = string.Empty;
            _subcategoryName = string.Empty;
            _title = string.Empty;
            _description = string.Empty;
            _thumbnailUrl = string.Empty;
            _previewUrl = string.Empty;
            _driveFileId = string.Empty;
            _downloadUrl = string.Empty;
            _fileName = string.Empty;
            _fileExtension = string.Empty;
            _status = "active";
            _formats = string.Empty;
            _corelVersion = string.Empty;
            _previewText = string.Empty;
            _searchKeywords = string.Empty;
            _localPath = string.Empty;
            _ownerUserId = string.Empty;
            _ownerRole = string.Empty;
            _contributorPercent = 0;
            _adminPercent = 100;
            _maxDownloads = 10;
            _allowRedownload = true;
            _displayOrderText = string.Empty;
            // FormatChips must exist before any Formats assignment, because the Formats setter
            // calls RebuildFormatChips, which clears this collection.
            FormatChips = new System.Collections.ObjectModel.ObservableCollection<string>();
            // Uses the same two default colors that the ThumbnailBrush setter falls back to when
            // given null.
            _thumbnailBrush = CreateThumbnailBrush("#EEF2F7", "#FFFFFF");
        }

        /// <summary>
        /// Chains to this() first, so FormatChips is created before the Formats setter rebuilds it.
        /// Values go through the setters, so null arguments become empty strings. For example,
        /// formats "cdr, dxf" yields the chips "cdr" and "dxf".
        /// </summary>
        public CNCFileItem(string id, string categoryId, string title, string formats, string corelVersion, int priceCredit)
            : this()
        {
            Id = id;
            CategoryId = categoryId;
            Title = title;
            Formats = formats;
            CorelVersion = corelVersion;
            PriceCredit = priceCredit;
        }

        public string Id
        {
            get { return _id; }
            set
            {
                // The equality check runs before null is normalized. Assigning null to an
                // already-empty Id therefore still stores empty and raises the notification. The
                // other string setters of this class follow the same pattern.
                if (_id == value) return;
                _id = value ?? string.Empty;
                OnPropertyChanged("Id");
            }
        }

        public string CategoryId
        {
            get { return _categoryId; }
            set
            {
                if (_categoryId == value) return;
                _categoryId = value ?? string.Empty;
                OnPropertyChanged("CategoryId");
            }
        }

        public string SubcategoryId
        {
            get { return _subcategoryId; }
            set
            {
                if (_subcategoryId == value) return;
                _subcategoryId = value ?? string.Empty;
                OnPropertyChanged("SubcategoryId");
            }
        }

        public string SubcategoryName
        {
            get { return _subcategoryName; }
            set
            {
                if (_subcategoryName == value) return;
                _subcategoryName = value ?? string.Empty;
                OnPropertyChanged("SubcategoryName");
            }
        }

        public string DisplayOrderText
        {
            get { return _displayOrderText; }
            set
            {
                if (_displayOrderText == value) return;
                _displayOrderText = value ?? string.Empty;
                OnPropertyChanged("DisplayOrderText");
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (_title == value) return;
                _title = value ?? string.Empty;
                OnPropertyChanged("Title");
            }
        }

        public string Description
        {
            get { return _description; }
            set
            {
                if (_description == value) return;
                _description = value ?? string.Empty;
                OnPropertyChanged("Description");
            }
        }

        public string ThumbnailUrl
        {
            get { return _thumbnailUrl; }
            set
            {
                if (_thumbnailUrl == value) return;
                _thumbnailUrl = value ?? string.Empty;
                OnPropertyChanged("ThumbnailUrl");
                // HasThumbnail and both visibility properties are computed from ThumbnailUrl, so
                // they are re-announced whenever it changes.
                OnPropertyChanged("HasThumbnail");
                OnPropertyChanged("ThumbnailImageVisibility");
                OnPropertyChanged("PreviewTextVisibility");
            }
        }

        public bool HasThumbnail
        {
            // A whitespace-only URL counts as no thumbnail.
            get { return !string.IsNullOrWhiteSpace(ThumbnailUrl); }
        }

        public Visibility ThumbnailImageVisibility
        {
            get { return HasThumbnail ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility PreviewTextVisibility
        {
            // This is always the opposite of ThumbnailImageVisibility, so exactly one of the image
            // and the preview text is shown.
            get { return HasThumbnail ? Visibility.Collapsed : Visibility.Visible; }
        }

        public string PreviewUrl
        {
            get { return _previewUrl; }
            set
            {
                if (_previewUrl == value) return;
                _previewUrl = value ?? string.Empty;
                OnPropertyChanged("PreviewUrl");
            }
        }

        public string DriveFileId
        {
            get { return _driveFileId; }
            set
            {
                if (_driveFileId == value) return;
                _driveFileId = value ?? string.Empty;
                OnPropertyChanged("DriveFileId");
            }
        }

        public string DownloadUrl
        {
            get { return _downloadUrl; }
            set
            {
                if (_downloadUrl == value) return;
                _downloadUrl = value ?? string.Empty;
                OnPropertyChanged("DownloadUrl");
            }
        }

        public string FileName
        {
            get { return _fileName; }
            set
            {
                if (_fileName == value) return;
                _fileName = value ?? string.Empty;
                OnPropertyChanged("FileName");
            }
        }

        public string FileExtension
        {
            get { return _fileExtension; }
            set
            {
                if (_fileExtension == value) return;
                _fileExtension = value ?? string.Empty;
                OnPropertyChanged("FileExtension");
                // MainExtension prefers FileExtension, so it must be re-announced here.
                OnPropertyChanged("MainExtension");
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                if (_status == value) return;
                // A blank or null status is stored as "active", so Status is never empty after a
                // set.
                _status = string.IsNullOrWhiteSpace(value) ? "active" : value;
                OnPropertyChanged("Status");
                OnPropertyChanged("IsActive");
            }
        }

        public bool IsActive
        {
            // The comparison ignores case, so "Active" or "ACTIVE" also count as active.
            get { return string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase); }
        }

        public string Formats
        {
            get { return _formats; }
            set
            {
                if (_formats == value) return;
                _formats = value ?? string.Empty;
                // The chips are rebuilt before Formats and MainExtension are announced. Handlers
                // of either notification therefore already see the new FormatChips, which
                // MainExtension reads when FileExtension is blank.
                RebuildFormatChips();
                OnPropertyChanged("Formats");
                OnPropertyChanged("MainExtension");
            }
        }

        public string CorelVersion
        {
            get { return _corelVersion; }
            set
            {
                if (_corelVersion == value) return;
                _corelVersion = value ?? string.Empty;
                OnPropertyChanged("CorelVersion");
            }
        }

        public int PriceCredit
        {
            get { return _priceCredit; }
            set
            {
                if (_priceCredit == value) return;
                _priceCredit = value;
                OnPropertyChanged("PriceCredit");
            }
        }

        public bool IsPurchased
        {
            get { return _isPurchased; }
            set
            {
                if (_isPurchased == value) return;
                _isPurchased = value;
                // Raises IsPurchased and the four Action* properties, then all favorite-dependent
                // properties, through NotifyStateChanged.
                NotifyStateChanged();
            }
        }

        public bool IsBestSeller
        {
            get { return _isBestSeller; }
            set
            {
                if (_isBestSeller == value) return;
                _isBestSeller = value;
                OnPropertyChanged("IsBestSeller");
            }
        }

        /// <summary>
        /// Trạng thái ghi nhớ mẫu CNC.
        /// </summary>
        public bool IsFavorite
        {
            get { return _isFavorite; }
            set
            {
                if (_isFavorite == value) return;
                _isFavorite = value;
                // Raises IsFavorite together with the icon, tooltip and three brush properties
                // that are computed from it.
                NotifyFavoriteStateChanged();
            }
        }

        public string FavoriteIcon
        {
            get { return IsFavorite ? "★" : "☆"; }
        }

        public string FavoriteToolTip
        {
            get { return IsFavorite ? "Bỏ ghi nhớ mẫu này" : "Ghi nhớ mẫu này"; }
        }

        public Brush FavoriteForeground
        {
            // BrushFromHex builds and freezes a new brush on every read. These getters therefore
            // return a fresh instance each time rather than a cached one.
            get { return IsFavorite ? BrushFromHex("#F59E0B") : BrushFromHex("#697386"); }
        }

        public Brush FavoriteBackground
        {
            get { return IsFavorite ? BrushFromHex("#FFF7E6") : Brushes.White; }
        }

        public Brush FavoriteBorder
        {
            get { return IsFavorite ? BrushFromHex("#F59E0B") : BrushFromHex("#DDE4EE"); }
        }

        public bool AllowRedownload
        {
            get { return _allowRedownload; }
            set
            {
                if (_allowRedownload == value) return;
                _allowRedownload = value;
                OnPropertyChanged("AllowRedownload");
            }
        }

        public string PreviewText
        {
            get { return _previewText; }
            set
            {
                if (_previewText == value) return;
                _previewText = value ?? string.Empty;
                OnPropertyChanged("PreviewText");
            }
        }

        public string SearchKeywords
        {
            get { return _searchKeywords; }
            set
            {
                if (_searchKeywords == value) return;
                _searchKeywords = value ?? string.Empty;
                OnPropertyChanged("SearchKeywords");
            }
        }

        public string LocalPath
        {
            get { return _localPath; }
            set
            {
                if (_localPath == value) return;
                _localPath = value ?? string.Empty;
                OnPropertyChanged("LocalPath");
            }
        }

        public string OwnerUserId
        {
            get { return _ownerUserId; }
            set
            {
                if (_ownerUserId == value) return;
                _ownerUserId = value ?? string.Empty;
                OnPropertyChanged("OwnerUserId");
            }
        }

        public string OwnerRole
        {
            get { return _ownerRole; }
            set
            {
                if (_ownerRole == value) return;
                _ownerRole = value ?? string.Empty;
                OnPropertyChanged("OwnerRole");
            }
        }

        public int ContributorPercent
        {
            get { return _contributorPercent; }
            set
            {
                // The value is clamped before the equality check. For example, 150 becomes 100 and
                // -5 becomes 0, and setting 150 when the field already holds 100 raises nothing.
                int normalized = Math.Max(0, Math.Min(100, value));
                if (_contributorPercent == normalized) return;
                _contributorPercent = normalized;
                OnPropertyChanged("ContributorPercent");
            }
        }

        public int AdminPercent
        {
            get { return _adminPercent; }
            set
            {
                int normalized = Math.Max(0, Math.Min(100, value));
                if (_adminPercent == normalized) return;
                _adminPercent = normalized;
                OnPropertyChanged("AdminPercent");
            }
        }

        public int MaxDownloads
        {
            get { return _maxDownloads; }
            set
            {
                // Zero or negative input becomes 10. For example, both 0 and -3 store 10, while 25
                // stores 25.
                int normalized = value <= 0 ? 10 : value;
                if (_maxDownloads == normalized) return;
                _maxDownloads = normalized;
                OnPropertyChanged("MaxDownloads");
            }
        }

        /// <summary>
        /// The same collection instance is kept for the object's lifetime. RebuildFormatChips
        /// clears and refills it, so bound item controls receive collection-change notifications
        /// rather than a new reference.
        /// </summary>
        public System.Collections.ObjectModel.ObservableCollection<string> FormatChips
        {
            get;
            private set;
        }

        public Brush ThumbnailBrush
        {
            get { return _thumbnailBrush; }
            set
            {
                // This setter has no equality check, so every assignment raises ThumbnailBrush.
                // Null restores the default gradient instead of being stored.
                _thumbnailBrush = value ?? CreateThumbnailBrush("#EEF2F7", "#FFFFFF");
                OnPropertyChanged("ThumbnailBrush");
            }
        }

        /// <summary>
        /// FileExtension wins over Formats, and the result is always lowercase with a single
        /// leading dot. Tracing the getter: " .DXF " gives ".dxf"; "." trims to empty and gives
        /// ".cdr"; a blank FileExtension with Formats "PDF, cdr" gives ".pdf" from the first chip;
        /// no extension and no chips gives ".cdr".
        /// </summary>
        public string MainExtension
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(FileExtension))
                {
                    // Whitespace is trimmed before dots, so " ..cdr " reduces to "cdr". Dots
                    // inside the text are kept.
                    string ext = FileExtension.Trim().Trim('.').ToLowerInvariant();
                    return string.IsNullOrWhiteSpace(ext) ? ".cdr" : "." + ext;
                }

                string first = FormatChips.FirstOrDefault();
                if (string.IsNullOrWhiteSpace(first)) return ".cdr";
                return "." + first.Trim().Trim('.').ToLowerInvariant();
            }
        }

        public string ActionText
        {
            // All four Action* properties depend only on IsPurchased. NotifyStateChanged is what
            // re-announces them.
            get { return IsPurchased ? " Nạp vào Corel " : " 🛒  Mua "; }
        }

        public Brush ActionBackground
        {
            get { return IsPurchased ? BrushFromHex("#1769E0") : Brushes.White; }
        }

        public Brush ActionBorder
        {
            get { return IsPurchased ? BrushFromHex("#1769E0") : BrushFromHex("#0F8F3A"); }
        }

        public Brush ActionForeground
        {
            get { return IsPurchased ? Brushes.White : BrushFromHex("#0F8F3A"); }
        }

        /// <summary>
        /// A blank keyword matches every item. Otherwise the keyword is trimmed and lowercased
        /// once, then tested as a substring of six text fields; any single hit is a match. For
        /// example, "Dxf" matches an item whose Formats is "cdr,dxf".
        /// </summary>
        public bool MatchesKeyword(string keyword)
        {
            if (string.IsNullOrWhiteSpace(keyword)) return true;
            string k = keyword.Trim().ToLowerInvariant();
            return Contains(Title, k) || Contains(Description, k) || Contains(SubcategoryName, k)
                || Contains(SearchKeywords, k) || Contains(Formats, k) || Contains(CorelVersion, k);
        }

        public void SetThumbnailColors(string color1, string color2)
        {
            // Blank or unparsable colors do not throw. CreateThumbnailBrush substitutes defaults
            // or a fallback gradient.
            ThumbnailBrush = CreateThumbnailBrush(color1, color2);
        }

        /// <summary>
        /// Public, and also called by the IsPurchased setter. It raises every purchase-dependent
        /// property and then, through NotifyFavoriteStateChanged, every favorite-dependent one.
        /// </summary>
        public void NotifyStateChanged()
        {
            OnPropertyChanged("IsPurchased");
            OnPropertyChanged("ActionText");
            OnPropertyChanged("ActionBackground");
            OnPropertyChanged("ActionBorder");
            OnPropertyChanged("ActionForeground");
            NotifyFavoriteStateChanged();
        }

        private void NotifyFavoriteStateChanged()
        {
            OnPropertyChanged("IsFavorite");
            OnPropertyChanged("FavoriteIcon");
            OnPropertyChanged("FavoriteToolTip");
            OnPropertyChanged("FavoriteForeground");
            OnPropertyChanged("FavoriteBackground");
            OnPropertyChanged("FavoriteBorder");
        }

        private void RebuildFormatChips()
        {
            // The collection is cleared in place rather than replaced, matching the private setter
            // of FormatChips.
            FormatChips.Clear();
            // Splits only on commas and drops empty segments. Whitespace-only segments are dropped
            // in the loop below. For example, "cdr, ,dxf," becomes "cdr" and "dxf". Order and
            // duplicates are kept, so "cdr,cdr" yields two chips.
            string[] parts = (_formats ?? string.Empty).Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string value = part.Trim();
                if (!string.IsNullOrWhiteSpace(value)) FormatChips.Add(value);
            }
            OnPropertyChanged("FormatChips");
        }

        private static bool Contains(string source, string keyword)
        {
            // A null source is treated as empty. The keyword is expected to be lowercased already,
            // as MatchesKeyword does, because only the source is lowercased here.
            return (source ?? string.Empty).ToLowerInvariant().Contains(keyword);
        }

        private static Brush CreateThumbnailBrush(string color1, string color2)
        {
            try
            {
                // Blank colors are replaced by defaults before parsing. The gradient runs at an
                // angle of 35 degrees.
                Brush brush = new LinearGradientBrush(
                    (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(color1) ? "#EEF2F7" : color1),
                    (Color)ColorConverter.ConvertFromString(string.IsNullOrWhiteSpace(color2) ? "#FFFFFF" : color2),
                    35);
                // A frozen brush cannot be modified and can be used from threads other than the
                // one that created it.
                if (brush.CanFreeze) brush.Freeze();
                return brush;
            }
            catch
            {
                // Reached when ConvertFromString cannot parse a color string. The caller still
                // gets a usable, frozen gradient instead of an exception.
                Brush fallback = new LinearGradientBrush(Colors.WhiteSmoke, Colors.White, 35);
                if (fallback.CanFreeze) fallback.Freeze();
                return fallback;
            }
        }

        private static Brush BrushFromHex(string hex)
        {
            try
            {
                // Parses a color string through WPF's BrushConverter. On a null result or any
                // exception, it falls back to the stock Green brush rather than throwing.
                Brush brush = (Brush)new BrushConverter().ConvertFromString(hex);
                if (brush != null && brush.CanFreeze) brush.Freeze();
                return brush ?? Brushes.Green;
            }
            catch
            {
                return Brushes.Green;
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            // The handler is copied to a local, so an unsubscribe between the null check and the
            // call cannot cause a NullReferenceException.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Tài khoản người dùng.
    /// </summary>
    public class CNCUser : INotifyPropertyChanged
    {
        private string _userId;
        private string _username;
        private string _displayName;
        private string _phone;
        private string _email;
        private string _passwordHash;
        private int _creditBalance;
        private int _earningPending;
        private int _earningAvailable;
        private string _role;
        private string _status;
        private int _deviceLimit;
        private int _deviceActive;
        private string _downloadFolder;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// New accounts start with role "buyer", status "active", a device limit of 2 and one
        /// active device. The numeric balances start at zero.
        /// </summary>
        public CNCUser()
        {
            _userId = string.Empty;
            _username = string.Empty;
            _displayName = string.Empty;
            _phone = string.Empty;
            _email = string.Empty;
            _passwordHash = string.Empty;
            _role = "buyer";
            _status = "active";
            _deviceLimit = 2;
            _deviceActive = 1;
            _downloadFolder = string.Empty;
        }

        public string UserId
        {
            get { return _userId; }
            // Every string property of this class goes through SetString, which also raises the
            // derived properties that depend on the field.
            set { SetString(ref _userId, value, "UserId"); }
        }

        public string Username
        {
            get { return _username; }
            set { SetString(ref _username, value, "Username"); }
        }

        public string DisplayName
        {
            get { return _displayName; }
            set { SetString(ref _displayName, value, "DisplayName"); }
        }

        public string Phone
        {
            get { return _phone; }
            set { SetString(ref _phone, value, "Phone"); }
        }

        public string Email
        {
            get { return _email; }
            set { SetString(ref _email, value, "Email"); }
        }

        public string PasswordHash
        {
            get { return _passwordHash; }
            set { SetString(ref _passwordHash, value, "PasswordHash"); }
        }

        /// <summary>
        /// The balance and both earnings are stored as given, with no range check.
        /// </summary>
        public int CreditBalance
        {
            get { return _creditBalance; }
            set
            {
                if (_creditBalance == value) return;
                _creditBalance = value;
                OnPropertyChanged("CreditBalance");
            }
        }

        public int EarningPending
        {
            get { return _earningPending; }
            set
            {
                if (_earningPending == value) return;
                _earningPending = value;
                OnPropertyChanged("EarningPending");
            }
        }

        public int EarningAvailable
        {
            get { return _earningAvailable; }
            set
            {
                if (_earningAvailable == value) return;
                _earningAvailable = value;
                OnPropertyChanged("EarningAvailable");
            }
        }

        public string Role
        {
            get { return _role; }
            set
            {
                // The three role-derived properties are raised after SetString even when it
                // returned early because the role did not change.
                SetString(ref _role, value, "Role");
                OnPropertyChanged("IsContributor");
                OnPropertyChanged("IsAdmin");
                OnPropertyChanged("RoleDisplay");
            }
        }

        public bool IsContributor
        {
            // Only "seller" (in any case) is a contributor and only "admin" is an admin. "buyer"
            // or any other role is neither, and shows the last RoleDisplay text.
            get { return string.Equals(Role, "seller", StringComparison.OrdinalIgnoreCase); }
        }

        public bool IsAdmin
        {
            get { return string.Equals(Role, "admin", StringComparison.OrdinalIgnoreCase); }
        }

        public string RoleDisplay
        {
            get
            {
                // Admin is checked before contributor, but the two cannot both be true because
                // each compares Role to a different word.
                if (IsAdmin) return "Quản trị viên";
                if (IsContributor) return "Cộng tác viên";
                return "Khách hàng";
            }
        }

        public string Status
        {
            get { return _status; }
            set { SetString(ref _status, value, "Status"); }
        }

        public int DeviceLimit
        {
            get { return _deviceLimit; }
            set
            {
                if (_deviceLimit == value) return;
                _deviceLimit = value;
                OnPropertyChanged("DeviceLimit");
            }
        }

        public int DeviceActive
        {
            get { return _deviceActive; }
            set
            {
                if (_deviceActive == value) return;
                _deviceActive = value;
                OnPropertyChanged("DeviceActive");
            }
        }

        public string DownloadFolder
        {
            get { return _downloadFolder; }
            set { SetString(ref _downloadFolder, value, "DownloadFolder"); }
        }

        public bool IsActive
        {
            get { return string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase); }
        }

        public string DisplayLabel
        {
            get
            {
                // Returns the first non-blank of DisplayName, Username, Phone, Email and UserId,
                // otherwise "User". For example, blank name and username with phone "0901" returns
                // the phone.
                if (!string.IsNullOrWhiteSpace(DisplayName)) return DisplayName;
                if (!string.IsNullOrWhiteSpace(Username)) return Username;
                if (!string.IsNullOrWhiteSpace(Phone)) return Phone;
                if (!string.IsNullOrWhiteSpace(Email)) return Email;
                return string.IsNullOrWhiteSpace(UserId) ? "User" : UserId;
            }
        }

        /// <summary>
        /// Copies all fourteen stored fields through the setters into a new instance. Event
        /// subscribers are not copied, so the clone raises notifications only to handlers added to
        /// it later.
        /// </summary>
        public CNCUser Clone()
        {
            return new CNCUser
            {
                UserId = UserId,
                Username = Username,
                DisplayName = DisplayName,
                Phone = Phone,
                Email = Email,
                PasswordHash = PasswordHash,
                CreditBalance = CreditBalance,
                EarningPending = EarningPending,
                EarningAvailable = EarningAvailable,
                Role = Role,
                Status = Status,
                DeviceLimit = DeviceLimit,
                DeviceActive = DeviceActive,
                DownloadFolder = DownloadFolder
            };
        }

        private void SetString(ref string field, string value, string propertyName)
        {
            // Null is normalized before the comparison, so assigning null to an empty field raises
            // nothing. This differs from the setters of CNCFileItem.
            string normalized = value ?? string.Empty;
            if (field == normalized) return;
            field = normalized;
            OnPropertyChanged(propertyName);
            // Dependent notifications are keyed on the property-name strings passed in. Renaming a
            // property means updating these checks as well.
            if (propertyName == "Status") OnPropertyChanged("IsActive");
            if (propertyName == "DisplayName" || propertyName == "Username" || propertyName == "Phone" || propertyName == "Email" || propertyName == "UserId") OnPropertyChanged("DisplayLabel");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }


    /// <summary>
    /// A single purchase record. It starts with status "success" and CreatedAt set from the local
    /// clock at construction; every other number starts at zero.
    /// </summary>
    public class CNCPurchase : INotifyPropertyChanged
    {
        private string _purchaseId;
        private string _userId;
        private string _fileId;
        private int _priceCredit;
        private int _beforeCredit;
        private int _afterCredit;
        private string _status;
        private DateTime _createdAt;
        private int _downloadCount;
        private int _maxDownloads;
        /// <summary>
        /// RemainingDownloads is stored independently. Nothing in this class recomputes it from
        /// DownloadCount and MaxDownloads, so keeping the three consistent is left to the code that
        /// sets them.
        /// </summary>
        private int _remainingDownloads;
        private DateTime? _lastDownloadAt;

        public event PropertyChangedEventHandler PropertyChanged;

        public CNCPurchase()
        {
            _purchaseId = string.Empty;
            _userId = string.Empty;
            _fileId = string.Empty;
            _status = "success";
            // DateTime.Now gives local time, not UTC.
            _createdAt = DateTime.Now;
        }

        public string PurchaseId
        {
            get { return _purchaseId; }
            set { SetString(ref _purchaseId, value, "PurchaseId"); }
        }

        public string UserId
        {
            get { return _userId; }
            set { SetString(ref _userId, value, "UserId"); }
        }

        public string FileId
        {
            get { return _fileId; }
            set { SetString(ref _fileId, value, "FileId"); }
        }

        public int PriceCredit
        {
            get { return _priceCredit; }
            set
            {
                if (_priceCredit == value) return;
                _priceCredit = value;
                OnPropertyChanged("PriceCredit");
            }
        }

        public int BeforeCredit
        {
            get { return _beforeCredit; }
            set
            {
                if (_beforeCredit == value) return;
                _beforeCredit = value;
                OnPropertyChanged("BeforeCredit");
            }
        }

        public int AfterCredit
        {
            get { return _afterCredit; }
            set
            {
                if (_afterCredit == value) return;
                _afterCredit = value;
                OnPropertyChanged("AfterCredit");
            }
        }

        public string Status
        {
            get { return _status; }
            set { SetString(ref _status, value, "Status"); }
        }

        public DateTime CreatedAt
        {
            get { return _createdAt; }
            set
            {
                if (_createdAt == value) return;
                _createdAt = value;
                OnPropertyChanged("CreatedAt");
            }
        }

        public int DownloadCount
        {
            get { return _downloadCount; }
            set
            {
                if (_downloadCount == value) return;
                _downloadCount = value;
                OnPropertyChanged("DownloadCount");
            }
        }

        public int MaxDownloads
        {
            get { return _maxDownloads; }
            set
            {
                if (_maxDownloads == value) return;
                // Unlike CNCFileItem.MaxDownloads, this value is not normalized, so 0 or a
                // negative number is stored as given.
                _maxDownloads = value;
                OnPropertyChanged("MaxDownloads");
            }
        }

        public int RemainingDownloads
        {
            get { return _remainingDownloads; }
            set
            {
                if (_remainingDownloads == value) return;
                _remainingDownloads = value;
                OnPropertyChanged("RemainingDownloads");
            }
        }

        public DateTime? LastDownloadAt
        {
            get { return _lastDownloadAt; }
            set
            {
                // Nullable equality treats two nulls as equal, so clearing an already-null value
                // raises nothing.
                if (_lastDownloadAt == value) return;
                _lastDownloadAt = value;
                OnPropertyChanged("LastDownloadAt");
            }
        }

        private void SetString(ref string field, string value, string propertyName)
        {
            string normalized = value ?? string.Empty;
            if (field == normalized) return;
            field = normalized;
            OnPropertyChanged(propertyName);
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Gói credit. CreditAmount là credit khách nhận,
    /// AmountVnd là số tiền chuyển khoản.
    /// </summary>
    public class CNCCreditPackage : INotifyPropertyChanged
    {
        private string _packageId;
        private string _packageName;
        private int _creditAmount;
        private int _amountVnd;
        private int _sortOrder;
        private string _status;
        private string _note;

        /// <summary>
        /// Packages start with status "active", empty text fields, and zero credit, amount and sort
        /// order.
        /// </summary>
        public CNCCreditPackage()
        {
            _packageId = string.Empty;
            _packageName = string.Empty;
            _status = "active";
            _note = string.Empty;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public string PackageId
        {
            get { return _packageId; }
            set { SetString(ref _packageId, value, "PackageId"); }
        }

        public string PackageName
        {
            get { return _packageName; }
            set { SetString(ref _packageName, value, "PackageName"); }
        }

        public int CreditAmount
        {
            get { return _creditAmount; }
            set
            {
                if (_creditAmount == value) return;
                _creditAmount = value;
                OnPropertyChanged("CreditAmount");
                OnPropertyChanged("CreditDisplay");
                // DisplayName falls back to the credit amount when PackageName is blank, so it is
                // re-announced along with CreditDisplay.
                OnPropertyChanged("DisplayName");
            }
        }

        public int AmountVnd
        {
            get { return _amountVnd; }
            set
            {
                if (_amountVnd == value) return;
                _amountVnd = value;
                OnPropertyChanged("AmountVnd");
                OnPropertyChanged("AmountDisplay");
            }
        }

        public int SortOrder
        {
            get { return _sortOrder; }
            set
            {
                if (_sortOrder == value) return;
                _sortOrder = value;
                OnPropertyChanged("SortOrder");
            }
        }

        public string Status
        {
            get { return _status; }
            set
            {
                // A blank status is stored as "active". IsActive is raised afterwards even if the
                // status did not change.
                SetString(ref _status, string.IsNullOrWhiteSpace(value) ? "active" : value, "Status");
                OnPropertyChanged("IsActive");
            }
        }

        public string Note
        {
            get { return _note; }
            set { SetString(ref _note, value, "Note"); }
        }

        public bool IsActive
        {
            get { return string.Equals(Status, "active", StringComparison.OrdinalIgnoreCase); }
        }

        public string DisplayName
        {
            get
            {
                // Tracing the fallbacks: name "" with 500 credit gives "500 credit", using
                // invariant digits with no separators. A zero credit amount with a blank PackageId
                // gives the fixed default label; otherwise it gives the id.
                if (!string.IsNullOrWhiteSpace(PackageName)) return PackageName;
                if (CreditAmount > 0) return CreditAmount.ToString(System.Globalization.CultureInfo.InvariantCulture) + " credit";
                return string.IsNullOrWhiteSpace(PackageId) ? "Gói credit" : PackageId;
            }
        }

        public string CreditDisplay
        {
            // "N0" uses the current culture's group separator and no decimals. For example, 10000
            // shows as "10,000 credit" under en-US and "10.000 credit" under vi-VN.
            get { return CreditAmount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + " credit"; }
        }

        public string AmountDisplay
        {
            // Formatted the same way as CreditDisplay, with the đ sign appended directly after the
            // number.
            get { return AmountVnd.ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + "đ"; }
        }

        private void SetString(ref string field, string value, string propertyName)
        {
            string normalized = value ?? string.Empty;
            if (field == normalized) return;
            field = normalized;
            OnPropertyChanged(propertyName);
            // Raises DisplayName when PackageName or PackageId changes, because both feed its
            // fallback chain.
            if (propertyName == "PackageName" || propertyName == "PackageId" || propertyName == "CreditAmount") OnPropertyChanged("DisplayName");
        }

        private void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
