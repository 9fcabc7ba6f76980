/*
 * Code-behind for a WPF market window that runs inside a Corel host and shows CNC files from
 * CNCMarketDataService, which owns the categories, files, user session and download folder.
 * Startup first tries cached market data, or else loads online data while a loading overlay shows.
 * It then restores a remembered login and refreshes data and preview images in the background, and
 * a five-minute timer keeps reloading. Search text, category, filter chip and sort all go through
 * ApplyFilters into FilteredFiles. Purchase, import, top-up, history and settings actions are
 * gated on the market being ready and the user being signed in. Imports go into the active Corel
 * document through several fallback calling paths.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using FensaVia.Models;
using FensaVia.Services;

namespace FensaVia
{
    public partial class CNCMarketUI : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// The single data service for the window's lifetime; the bound collections and every auth
        /// and folder property read through it.
        /// </summary>
        private readonly CNCMarketDataService _dataService;
        /// <summary>
        /// Late-bound Corel application object; it comes from the constructor or is fetched lazily
        /// when an import first needs it.
        /// </summary>
        private dynamic _cdrApp;
        private CNCCategory _selectedCategory;
        private string _searchText = string.Empty;
        /// <summary>
        /// Tag of the active filter chip; it must match one of the tags IsFilterTag accepts, or no
        /// chip shows as active.
        /// </summary>
        private string _activeFilter = "NEWEST";
        /// <summary>
        /// Sort tag passed to the search; the sort combo resets it to DEFAULT when an item has no
        /// tag.
        /// </summary>
        private string _activeSort = "DEFAULT";
        private DispatcherTimer _autoSyncTimer;
        /// <summary>
        /// Re-entrancy guard: while a load is running, further calls to LoadOnlineMarketDataAsync
        /// return false at once instead of overlapping.
        /// </summary>
        private bool _isSyncing;
        private bool _startupSyncQueued;
        /// <summary>
        /// Set once a remembered-session restore has actually been tried, so the silent restore
        /// runs at most once per window.
        /// </summary>
        private bool _autoLoginAttempted;
        /// <summary>
        /// Set on Closed so awaited background work stops touching the UI after the window is gone.
        /// </summary>
        private bool _isClosed;
        private bool _isStartupLoading;
        private string _loadingText;
        /// <summary>
        /// True only after cached or online data has been applied at startup;
        /// EnsureMarketReadyForAction reads it.
        /// </summary>
        private bool _isMarketReady;

        public event PropertyChangedEventHandler PropertyChanged;

        public ObservableCollection<CNCCategory> Categories { get; private set; }
        public ObservableCollection<CNCFileItem> AllFiles { get; private set; }
        public ObservableCollection<CNCFileItem> FilteredFiles { get; private set; }

        /// <summary>
        /// Falls back to the guest label when there is no service or no user; CurrentUserInitials
        /// derives from this value.
        /// </summary>
        public string CurrentUserName
        {
            get
            {
                if (_dataService == null || _dataService.CurrentUser == null) return "Khách";
                return _dataService.CurrentUser.DisplayLabel;
            }
        }

        /// <summary>
        /// Two-letter badge text. For "alpha beta gamma" the first and last words give "AG"; a
        /// single word "bob" gives its first two letters, "BO".
        /// </summary>
        public string CurrentUserInitials
        {
            get
            {
                string name = CurrentUserName;
                if (string.IsNullOrWhiteSpace(name)) return "U";

                // Splitting on spaces with empty entries removed means runs of spaces never yield
                // empty parts, so Substring(0, 1) always has a character.
                string[] parts = name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                    return (parts[0].Substring(0, 1) + parts[parts.Length - 1].Substring(0, 1)).ToUpperInvariant();

                return name.Substring(0, Math.Min(2, name.Length)).ToUpperInvariant();
            }
        }

        public bool IsAuthenticated
        {
            get { return _dataService != null && _dataService.IsAuthenticated; }
        }

        public string LoginStatusText
        {
            get
            {
                if (!IsAuthenticated || _dataService.CurrentUser == null) return "Chưa đăng nhập";
                return _dataService.CurrentUser.RoleDisplay;
            }
        }

        /// <summary>
        /// Both earning values read as zero unless a user is signed in, so the bound labels never
        /// show a stale session's numbers.
        /// </summary>
        public int EarningPending
        {
            get { return IsAuthenticated && _dataService.CurrentUser != null ? _dataService.CurrentUser.EarningPending : 0; }
        }

        public int EarningAvailable
        {
            get { return IsAuthenticated && _dataService.CurrentUser != null ? _dataService.CurrentUser.EarningAvailable : 0; }
        }

        /// <summary>
        /// A new brush is built on each read; RefreshAuthBindings raises this property so the
        /// colour follows sign-in changes.
        /// </summary>
        public Brush LoginStatusBrush
        {
            get { return IsAuthenticated ? BrushFromHex("#0F8F3A") : BrushFromHex("#F97316"); }
        }

        public string DataSourceStatus
        {
            get
            {
                if (_dataService == null) return "Đang kết nối dữ liệu";
                return _dataService.LastSyncMessage;
            }
        }

        public bool IsStartupLoading
        {
            get { return _isStartupLoading; }
        }

        public string LoadingText
        {
            get { return string.IsNullOrWhiteSpace(_loadingText) ? "Đang tải dữ liệu..." : _loadingText; }
        }

        /// <summary>
        /// The getter and setter require an authenticated user; the setter is ignored otherwise and
        /// raises change only when the value differs.
        /// </summary>
        public int CreditBalance
        {
            get
            {
                return _dataService != null && _dataService.CurrentUser != null && _dataService.IsAuthenticated
                    ? _dataService.CurrentUser.CreditBalance
                    : 0;
            }
            set
            {
                if (_dataService == null || _dataService.CurrentUser == null || !_dataService.IsAuthenticated) return;
                if (_dataService.CurrentUser.CreditBalance == value) return;
                _dataService.CurrentUser.CreditBalance = value;
                OnPropertyChanged("CreditBalance");
            }
        }

        /// <summary>
        /// The setter lets the service apply the new path and raises change only when the stored
        /// folder actually differs afterwards, so a rejected or identical path triggers no binding
        /// update.
        /// </summary>
        public string DownloadFolder
        {
            get { return _dataService != null ? _dataService.DownloadFolder : CNCMarketDataService.DefaultDownloadFolder; }
            set
            {
                if (_dataService == null) return;
                string previous = _dataService.DownloadFolder;
                _dataService.SetDownloadFolder(value);
                if (previous == _dataService.DownloadFolder) return;
                OnPropertyChanged("DownloadFolder");
            }
        }

        /// <summary>
        /// Moves IsSelected from the old category to the new one so the tree highlight follows,
        /// then re-runs the file filter for the new category.
        /// </summary>
        public CNCCategory SelectedCategory
        {
            get { return _selectedCategory; }
            set
            {
                if (ReferenceEquals(_selectedCategory, value)) return;
                if (_selectedCategory != null) _selectedCategory.IsSelected = false;
                _selectedCategory = value;
                if (_selectedCategory != null) _selectedCategory.IsSelected = true;
                OnPropertyChanged("SelectedCategory");
                ApplyFilters();
            }
        }

        public bool IsSearchEmpty
        {
            get { return string.IsNullOrWhiteSpace(_searchText); }
        }

        public CNCMarketUI() : this(null)
        {
        }

        /// <summary>
        /// CorelSafeGuard.Install runs before InitializeComponent so it is in place while the XAML
        /// loads; the bare constructor passes a null app.
        /// </summary>
        public CNCMarketUI(dynamic app)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            CorelWindowHelper.PrepareForCorel(this, null);

            // With no app passed in, _cdrApp stays null and an import later asks CorelApp for one.
            if (app != null)
            {
                _cdrApp = app;
                try
                {
                    CorelApp.SetApp(_cdrApp);
                }
                catch
                {
                    // Keep plugin open even if explicit binding is unavailable.
                }
            }

            _dataService = new CNCMarketDataService();
            // In the designer the overlay stays off; at runtime it starts on until
            // InitializeMarketStartupAsync clears it.
            _isStartupLoading = !DesignerProperties.GetIsInDesignMode(this);
            _loadingText = "Đang khởi động kho CNC...";
            _isMarketReady = false;

            // Categories and AllFiles are the service's own collection instances, so when the
            // service reloads data these bound lists change in place.
            Categories = _dataService.Categories;
            AllFiles = _dataService.Files;
            FilteredFiles = new ObservableCollection<CNCFileItem>();

            DataContext = this;
            // Paints the chips for the default filter; later chip clicks call it again.
            RefreshFilterButtons();
            Loaded += CNCMarketUI_Loaded;
            Closed += CNCMarketUI_Closed;
            // The auto-sync timer starts here, before the window is shown;
            // LoadOnlineMarketDataAsync's _isSyncing check keeps a tick from overlapping the
            // startup load.
            StartAutoSync();
        }

        /// <summary>
        /// Loaded can be raised more than once for a window, so the flag limits startup to a single
        /// run.
        /// </summary>
        private async void CNCMarketUI_Loaded(object sender, RoutedEventArgs e)
        {
            if (_startupSyncQueued) return;
            _startupSyncQueued = true;
            await InitializeMarketStartupAsync();
        }

        /// <summary>
        /// Startup has two paths. With usable cache, the window is marked ready and the overlay
        /// cleared at once, and login restore plus an online refresh continue in the background.
        /// Without cache, the overlay stays up for a blocking online load. If that fails,
        /// _isMarketReady stays false and nothing else runs.
        /// </summary>
        private async Task InitializeMarketStartupAsync()
        {
            bool cacheReady = false;

            try
            {
                SetLoading(true, "Đang nạp danh sách file...");

                string cacheMessage;
                cacheReady = _dataService.TryApplyCachedMarketData(out cacheMessage);
                if (cacheReady)
                {
                    RefreshAuthBindings();
                    OnPropertyChanged("DownloadFolder");
                    OnPropertyChanged("DataSourceStatus");
                    // Keeps the current selection only if it still exists in the reloaded
                    // categories; otherwise the first category (or null when empty) is chosen,
                    // which itself re-filters.
                    if (SelectedCategory == null || !Categories.Contains(SelectedCategory))
                        SelectedCategory = Categories.FirstOrDefault();
                    ApplyFilters();
                    _isMarketReady = true;
                    SetLoading(false, string.Empty);

                    // Fire-and-forget: the task is not awaited so the overlay is already gone. Its
                    // exceptions are logged inside CompleteStartupBackgroundAsync.
                    Task ignored = CompleteStartupBackgroundAsync(true);
                }
                else
                {
                    SetLoading(true, "Lần đầu mở, đang tải dữ liệu từ máy chủ...");
                    bool onlineReady = await LoadOnlineMarketDataAsync(true, true);
                    if (onlineReady) _isMarketReady = true;
                    SetLoading(false, string.Empty);

                    if (onlineReady)
                    {
                        // After a fresh online load there is no need to reload again, so only
                        // login restore and preview caching follow.
                        Task ignored = CompleteStartupBackgroundAsync(false);
                    }
                }
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("InitializeMarketStartupAsync", ex);
                SetLoading(false, string.Empty);
                MessageBox.Show("Không thể khởi động dữ liệu kho CNC: " + ex.Message,
                    "CNCMarket", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Login restore runs before the data refresh, so the refreshed data is applied after any
        /// remembered session is back.
        /// </summary>
        private async Task CompleteStartupBackgroundAsync(bool refreshOnline)
        {
            try
            {
                await TryRestoreRememberedLoginAsync();

                if (refreshOnline)
                    await RefreshOnlineAfterStartupAsync();
                else
                    await PreparePreviewImagesAsync(string.Empty);
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("CompleteStartupBackgroundAsync", ex);
            }
        }

        private async Task RefreshOnlineAfterStartupAsync()
        {
            try
            {
                bool ok = await LoadOnlineMarketDataAsync(false, true);
                if (!ok) return;
                await PreparePreviewImagesAsync(string.Empty);
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("RefreshOnlineAfterStartupAsync", ex);
            }
        }

        /// <summary>
        /// Setting _isClosed first makes any load still in flight skip its UI updates when it
        /// resumes; the timer is stopped and unhooked so ticks stop.
        /// </summary>
        private void CNCMarketUI_Closed(object sender, EventArgs e)
        {
            _isClosed = true;
            try
            {
                if (_autoSyncTimer != null)
                {
                    _autoSyncTimer.Stop();
                    _autoSyncTimer.Tick -= AutoSyncTimer_Tick;
                    _autoSyncTimer = null;
                }
            }
            catch
            {
            }
        }

        private void StartAutoSync()
        {
            if (_autoSyncTimer != null) return;
            _autoSyncTimer = new DispatcherTimer();
            _autoSyncTimer.Interval = TimeSpan.FromMinutes(5);
            _autoSyncTimer.Tick += AutoSyncTimer_Tick;
            _autoSyncTimer.Start();
        }

        /// <summary>
        /// Ticks never show error dialogs; failures only show up through DataSourceStatus.
        /// </summary>
        private void AutoSyncTimer_Tick(object sender, EventArgs e)
        {
            SyncDataSilently(false);
        }

        /// <summary>
        /// async void wrapper so timer ticks and dialogs can start a load without awaiting it.
        /// </summary>
        private async void SyncDataSilently(bool showError)
        {
            await LoadOnlineMarketDataAsync(showError, true);
        }

        /// <summary>
        /// Returns true only when the service accepted the new data. The raw load runs as a
        /// separate task, and the rest resumes on the UI thread through the awaited context. The
        /// cache is written only on success. Bindings, category selection and filters are refreshed
        /// even when applying fails, so status text stays current.
        /// </summary>
        private async Task<bool> LoadOnlineMarketDataAsync(bool showError, bool saveCache)
        {
            if (_isClosed || _isSyncing) return false;

            _isSyncing = true;
            bool ok = false;
            string message = string.Empty;
            try
            {
                GoogleSheetMarketData data = await Task.Factory.StartNew(delegate
                {
                    return _dataService.LoadRawMarketData();
                });

                // The window may have closed during the load; returning here leaves the data
                // unapplied, and finally still clears _isSyncing.
                if (_isClosed) return false;

                ok = _dataService.ApplyMarketData(data, out message);
                if (ok && saveCache)
                {
                    _dataService.SaveRawMarketDataToCache(data);
                }

                if (_isClosed) return false;

                RefreshAuthBindings();
                OnPropertyChanged("DownloadFolder");
                OnPropertyChanged("DataSourceStatus");

                if (SelectedCategory == null || !Categories.Contains(SelectedCategory))
                    SelectedCategory = Categories.FirstOrDefault();

                ApplyFilters();

                // A data load can finish before any restore was tried, so it starts the one-time
                // silent restore itself.
                if (!_autoLoginAttempted)
                {
                    TryRestoreRememberedLoginSilently();
                }

                if (!ok && showError)
                {
                    MessageBox.Show("Không thể kết nối dữ liệu. Vui lòng kiểm tra mạng hoặc liên hệ quản trị.", "Kết nối dữ liệu",
                        MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                ok = false;
                message = "Không thể kết nối dữ liệu.";
                CorelSafeGuard.Log("LoadOnlineMarketDataAsync", ex);
                try
                {
                    OnPropertyChanged("DataSourceStatus");
                    if (showError)
                    {
                        MessageBox.Show("Không thể kết nối dữ liệu. Vui lòng kiểm tra mạng hoặc liên hệ quản trị.", "Kết nối dữ liệu",
                            MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
                catch
                {
                }
            }
            finally
            {
                // In finally so a thrown exception or early return never leaves the guard stuck
                // on, which would block every later sync.
                _isSyncing = false;
            }

            return ok;
        }
        /// <summary>
        /// Cache limits come from service settings: "preview_cache_limit" caps the image count
        /// (default 80) and "preview_cache_timeout_ms" sets the timeout (default 8000). Filters
        /// re-run afterwards so items pick up their cached previews.
        /// </summary>
        private async Task PreparePreviewImagesAsync(string loadingText)
        {
            // Skips preview work when no market data has been applied yet.
            if (_dataService == null || !_dataService.HasUsableMarketData) return;
            if (!string.IsNullOrWhiteSpace(loadingText)) SetLoading(true, loadingText);
            int maxImages = ParsePositiveInt(_dataService.GetSetting("preview_cache_limit", "80"), 80);
            int timeout = ParsePositiveInt(_dataService.GetSetting("preview_cache_timeout_ms", "8000"), 8000);

            await Task.Factory.StartNew(delegate
            {
                return _dataService.PreparePreviewImageCache(maxImages, timeout);
            });

            ApplyFilters();
        }

        /// <summary>
        /// Single-file or small-batch variant with a fixed limit of 4 images; the file action calls
        /// it before opening the detail dialog.
        /// </summary>
        private async Task PreparePreviewImagesForFilesAsync(System.Collections.Generic.IEnumerable<CNCFileItem> files, string loadingText)
        {
            if (files == null) return;
            if (!string.IsNullOrWhiteSpace(loadingText)) SetLoading(true, loadingText);
            int timeout = ParsePositiveInt(_dataService.GetSetting("preview_cache_timeout_ms", "8000"), 8000);

            await Task.Factory.StartNew(delegate
            {
                return _dataService.PreparePreviewImageCacheForFiles(files, 4, timeout);
            });

            ApplyFilters();
        }

        /// <summary>
        /// Accepts only integers above zero: "120" gives 120, while "0", "-5", "abc" or null return
        /// the fallback.
        /// </summary>
        private static int ParsePositiveInt(string value, int fallback)
        {
            int parsed;
            if (int.TryParse(value, out parsed) && parsed > 0) return parsed;
            return fallback;
        }

        /// <summary>
        /// Shows a message and returns false while the overlay is up, or when startup never
        /// succeeded and the service has no usable data. Usable data from a later sync is enough
        /// even if startup failed.
        /// </summary>
        private bool EnsureMarketReadyForAction(string actionName)
        {
            if (_isStartupLoading)
            {
                MessageBox.Show("Dữ liệu đang tải, vui lòng chờ hoàn tất rồi thực hiện: " + actionName,
                    "CNCMarket", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            if (!_isMarketReady && (_dataService == null || !_dataService.HasUsableMarketData))
            {
                MessageBox.Show("Dữ liệu kho CNC chưa sẵn sàng. Vui lòng kiểm tra mạng rồi mở lại cửa sổ.",
                    "CNCMarket", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }

            return true;
        }

        private void SetLoading(bool isLoading, string text)
        {
            _isStartupLoading = isLoading;
            _loadingText = text ?? string.Empty;
            OnPropertyChanged("IsStartupLoading");
            OnPropertyChanged("LoadingText");
        }

        /// <summary>
        /// Fire-and-forget form used from LoadOnlineMarketDataAsync; the awaited version returns
        /// whether the session was restored.
        /// </summary>
        private async void TryRestoreRememberedLoginSilently()
        {
            await TryRestoreRememberedLoginAsync();
        }

        /// <summary>
        /// Skips when already signed in with a validated session, or when nothing is remembered. In
        /// those cases _autoLoginAttempted stays false, so a later call can still try. Once it
        /// proceeds, the flag is set before the slow call so concurrent callers do not start a
        /// second restore.
        /// </summary>
        private async Task<bool> TryRestoreRememberedLoginAsync()
        {
            if (_isClosed || _autoLoginAttempted || _dataService == null) return false;
            if (_dataService.IsAuthenticated && !_dataService.IsPendingSessionValidation) return false;
            if (!_dataService.HasRememberedSession) return false;

            _autoLoginAttempted = true;
            bool ok = false;
            string restoreMessage = string.Empty;

            try
            {
                ok = await Task.Factory.StartNew(delegate
                {
                    return _dataService.TryRestoreRememberedLogin(out restoreMessage);
                });
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("TryRestoreRememberedLoginAsync", ex);
                ok = false;
            }

            // Bindings are refreshed whether the restore succeeded or not, since a failed restore
            // can still change the session state.
            if (_isClosed) return false;

            RefreshAuthBindings();
            ApplyFilters();
            return ok;
        }
        /// <summary>
        /// A selected subcategory searches as its parent id plus its own id, and a top-level
        /// category as its id with an empty sub id. No selection sends two empty ids. Only the
        /// first 60 results are shown; the list is cleared and refilled, not diffed.
        /// </summary>
        private void ApplyFilters()
        {
            if (FilteredFiles == null || _dataService == null) return;

            string parentId = SelectedCategory != null && SelectedCategory.IsSubcategory ? SelectedCategory.ParentCategoryId : (SelectedCategory != null ? SelectedCategory.Id : string.Empty);
            string subId = SelectedCategory != null && SelectedCategory.IsSubcategory ? SelectedCategory.Id : string.Empty;

            var filtered = _dataService.SearchAndFilterFiles(parentId, subId, _searchText, _activeFilter, _activeSort);

            FilteredFiles.Clear();
            int position = 1;
            foreach (CNCFileItem item in filtered.Take(60))
            {
                // Three-digit running number: the 7th item shows "007", the 60th "060".
                item.DisplayOrderText = position.ToString("D3", CultureInfo.InvariantCulture);
                FilteredFiles.Add(item);
                position++;
            }
        }

        /// <summary>
        /// Search text is re-read from the sending box on every keystroke and filtering runs
        /// immediately, with no debounce.
        /// </summary>
        private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            _searchText = textBox != null ? textBox.Text : string.Empty;
            OnPropertyChanged("IsSearchEmpty");
            ApplyFilters();
        }

        private void CategoryTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // Selecting a non-category tree node, or clearing the selection, sets SelectedCategory
            // to null, which shows the unfiltered-by-category list.
            SelectedCategory = e.NewValue as CNCCategory;
        }

        private void FilterChip_Click(object sender, RoutedEventArgs e)
        {
            Button button = sender as Button;
            if (button == null) return;

            // The chip's Tag becomes the filter; a missing or blank tag is ignored so the current
            // filter stays.
            string tag = Convert.ToString(button.Tag);
            if (string.IsNullOrWhiteSpace(tag)) return;

            _activeFilter = tag;
            RefreshFilterButtons();
            ApplyFilters();
        }

        private void SortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ComboBox combo = sender as ComboBox;
            if (combo == null) return;

            ComboBoxItem item = combo.SelectedItem as ComboBoxItem;
            if (item == null) return;

            string tag = Convert.ToString(item.Tag);
            if (string.IsNullOrWhiteSpace(tag)) tag = "DEFAULT";
            _activeSort = tag;
            ApplyFilters();
        }

        /// <summary>
        /// Restyles every button in the visual tree whose Tag is a filter tag, with a
        /// case-insensitive match against _activeFilter. Buttons with other tags are left alone.
        /// </summary>
        private void RefreshFilterButtons()
        {
            foreach (Button button in FindVisualChildren<Button>(this))
            {
                string tag = Convert.ToString(button.Tag);
                if (!IsFilterTag(tag)) continue;

                bool active = string.Equals(tag, _activeFilter, StringComparison.OrdinalIgnoreCase);
                button.Background = active ? BrushFromHex("#E9F7EE") : Brushes.White;
                button.BorderBrush = active ? BrushFromHex("#0F8F3A") : BrushFromHex("#DDE4EE");
                button.Foreground = active ? BrushFromHex("#0F8F3A") : BrushFromHex("#172033");
                button.FontWeight = active ? FontWeights.SemiBold : FontWeights.Normal;
            }
        }

        private static bool IsFilterTag(string tag)
        {
            return tag == "NEWEST" || tag == "BEST" || tag == "CDR" || tag == "DXF" || tag == "SVG" || tag == "PDF";
        }

        /// <summary>
        /// Recursive depth-first walk of the visual tree, yielding each matching element before its
        /// descendants; it sees only elements already in the visual tree.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;

            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T) yield return (T)child;

                foreach (T descendant in FindVisualChildren<T>(child))
                    yield return descendant;
            }
        }

        private void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLoginDialog();
        }

        private void RegisterButton_Click(object sender, RoutedEventArgs e)
        {
            ShowRegisterDialog();
        }

        /// <summary>
        /// Bindings and filters are refreshed after logout even when it fails, and the service's
        /// message is shown only on failure.
        /// </summary>
        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBoxResult confirm = MessageBox.Show(
                "Bạn muốn đăng xuất khỏi tài khoản hiện tại?",
                "Đăng xuất",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);

            if (confirm != MessageBoxResult.Yes) return;

            string message;
            bool ok = _dataService.Logout(out message);
            RefreshAuthBindings();
            ApplyFilters();

            if (!ok)
            {
                MessageBox.Show(message, "Đăng xuất", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Login and register dialogs can open each other when the user asks to switch. Each switch
        /// nests a new modal call inside the current one.
        /// </summary>
        private void ShowLoginDialog()
        {
            LoginWindow dialog = new LoginWindow(_dataService);
            dialog.Owner = this;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;

            // After a successful login the list is refreshed right away and a background reload is
            // started without waiting, before the success message shows.
            if (dialog.ShowDialog() == true && dialog.LoginSucceeded)
            {
                RefreshAuthBindings();
                ApplyFilters();
                SyncDataSilently(false);
                MessageBox.Show("Đăng nhập thành công.", "Đăng nhập", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (dialog.OpenRegisterRequested)
            {
                ShowRegisterDialog();
            }
        }

        private void ShowRegisterDialog()
        {
            RegisterWindow dialog = new RegisterWindow(_dataService);
            dialog.Owner = this;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;

            if (dialog.ShowDialog() == true && dialog.RegisterSucceeded)
            {
                RefreshAuthBindings();
                ApplyFilters();
                SyncDataSilently(false);
                MessageBox.Show("Đăng ký thành công.", "Đăng ký", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else if (dialog.OpenLoginRequested)
            {
                ShowLoginDialog();
            }
        }

        /// <summary>
        /// Raises change for every property that depends on the signed-in user or service state;
        /// call it after any session or data change.
        /// </summary>
        private void RefreshAuthBindings()
        {
            OnPropertyChanged("CurrentUserName");
            OnPropertyChanged("CurrentUserInitials");
            OnPropertyChanged("IsAuthenticated");
            OnPropertyChanged("LoginStatusText");
            OnPropertyChanged("LoginStatusBrush");
            OnPropertyChanged("CreditBalance");
            OnPropertyChanged("EarningPending");
            OnPropertyChanged("EarningAvailable");
            OnPropertyChanged("DownloadFolder");
            OnPropertyChanged("DataSourceStatus");
        }

        /// <summary>
        /// Flow: readiness and sign-in checks, then caching the file's preview and opening the
        /// detail dialog. The dialog result picks either an import of the already purchased file or
        /// a purchase. After a successful purchase the file is also downloaded, and the download
        /// outcome is appended to the service message.
        /// </summary>
        private async void FileActionButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMarketReadyForAction("mua hoặc nạp file")) return;

            FrameworkElement element = sender as FrameworkElement;
            // The button's DataContext is the list item it was templated for; anything else leaves
            // the method silently.
            CNCFileItem file = element != null ? element.DataContext as CNCFileItem : null;
            if (file == null) return;

            if (!IsAuthenticated)
            {
                MessageBox.Show("Vui lòng đăng nhập trước khi mua hoặc nạp file.", "Cần đăng nhập",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                ShowLoginDialog();
                return;
            }

            await PreparePreviewImagesForFilesAsync(new[] { file }, string.Empty);

            FileDetailWindow dialog = new FileDetailWindow(file, _dataService);
            dialog.Owner = this;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;

            bool? result = dialog.ShowDialog();
            if (result != true) return;

            if (dialog.ImportRequested)
            {
                ImportPurchasedFile(file);
                return;
            }

            if (!dialog.ConfirmPurchaseRequested) return;

            // The purchase and follow-up download run synchronously on the UI thread after this
            // short await.
            await Task.Delay(40);
            string message;
            bool ok = _dataService.PurchaseFile(file.Id, out message);
            if (ok)
            {
                string localFile;
                string downloadMessage;
                bool downloaded = _dataService.EnsureFileDownloaded(file, out localFile, out downloadMessage);
                if (downloaded)
                    message += "\nĐã tải sẵn về máy: " + localFile;
                else if (!string.IsNullOrWhiteSpace(downloadMessage))
                    message += "\nĐã mua, nhưng chưa tải sẵn được: " + downloadMessage;
            }

            RefreshAuthBindings();
            ApplyFilters();
            MessageBox.Show(message, ok ? "Thành công" : "Không thể mua file",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Only asks the service to flip the favourite flag; any change in the card comes from the
        /// item itself, since no filter refresh runs here.
        /// </summary>
        private void FavoriteButton_Click(object sender, RoutedEventArgs e)
        {
            FrameworkElement element = sender as FrameworkElement;
            CNCFileItem file = element != null ? element.DataContext as CNCFileItem : null;
            if (file == null) return;

            bool next = !file.IsFavorite;
            _dataService.SetFileFavorite(file.Id, next);
        }

        /// <summary>
        /// The file is downloaded or located first; MarkDownload is recorded only after a
        /// successful import into the open document.
        /// </summary>
        private void ImportPurchasedFile(CNCFileItem file)
        {
            if (file == null) return;

            string localFile;
            string message;
            bool downloaded = _dataService.EnsureFileDownloaded(file, out localFile, out message);
            if (!downloaded)
            {
                MessageBox.Show(message, "Không thể tải file", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                string importError;
                if (TryImportFileIntoActiveCorelDocument(localFile, out importError))
                {
                    _dataService.MarkDownload(file, localFile);
                    MessageBox.Show("Đã import file vào tài liệu CorelDRAW đang mở:\n" + localFile,
                        "Nạp vào Corel", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show(importError, "Không thể nạp vào Corel", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("ImportPurchasedFile", ex);
                MessageBox.Show("Không thể import file vào tài liệu CorelDRAW đang mở:\n" + ex.Message,
                    "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns true once any import path succeeds. Otherwise errorMessage collects up to five
        /// distinct failure messages from the attempts list plus the file path. A temporary
        /// ASCII-safe copy, if one was made, is deleted in finally whatever the outcome.
        /// </summary>
        private bool TryImportFileIntoActiveCorelDocument(string localFile, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(localFile) || !File.Exists(localFile))
            {
                errorMessage = "Không tìm thấy file đã tải:\n" + localFile;
                return false;
            }

            string fullPath;
            try
            {
                // Surrounding whitespace and quotes are removed before the path is made absolute;
                // a malformed path fails here with its own message.
                fullPath = Path.GetFullPath(localFile.Trim().Trim('"'));
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("NormalizeImportPath", ex);
                errorMessage = "Đường dẫn file không hợp lệ:\n" + localFile + "\nChi tiết: " + ex.Message;
                return false;
            }

            string tempCopy = null;
            System.Collections.Generic.List<Exception> attempts = new System.Collections.Generic.List<Exception>();

            try
            {
                if (_cdrApp == null)
                {
                    try
                    {
                        // Lazily binds to the host app; the result is kept in _cdrApp so later
                        // imports reuse it.
                        _cdrApp = CorelApp.GetApp();
                    }
                    catch (Exception ex)
                    {
                        CorelSafeGuard.Log("GetCorelAppForImport", ex);
                        _cdrApp = null;
                    }
                }

                if (_cdrApp == null)
                {
                    errorMessage = "Không kết nối được với CorelDRAW. Vui lòng mở CorelDRAW và thử lại.";
                    return false;
                }

                dynamic activeDocument = null;
                try
                {
                    activeDocument = _cdrApp.ActiveDocument;
                }
                catch (Exception ex)
                {
                    CorelSafeGuard.Log("GetActiveDocumentForImport", ex);
                    attempts.Add(ex);
                }

                if (activeDocument == null)
                {
                    errorMessage = "Chưa có tài liệu CorelDRAW nào đang mở. Vui lòng mở hoặc tạo một tài liệu rồi nạp lại file.";
                    return false;
                }

                // Activation failure is logged but not fatal; the import proceeds against the
                // document already fetched.
                try
                {
                    activeDocument.Activate();
                }
                catch (Exception ex)
                {
                    CorelSafeGuard.Log("ActivateDocumentForImport", ex);
                }

                dynamic targetLayer = null;
                try
                {
                    targetLayer = activeDocument.ActiveLayer;
                }
                catch (Exception ex)
                {
                    CorelSafeGuard.Log("GetActiveLayerForImport", ex);
                    attempts.Add(ex);
                }

                // Falls back to the application-level active layer when the document does not give
                // one.
                if (targetLayer == null)
                {
                    try
                    {
                        targetLayer = _cdrApp.ActiveLayer;
                    }
                    catch (Exception ex)
                    {
                        CorelSafeGuard.Log("GetApplicationActiveLayerForImport", ex);
                        attempts.Add(ex);
                    }
                }

                if (targetLayer == null)
                {
                    errorMessage = "Không xác định được layer đang hoạt động trong tài liệu CorelDRAW.";
                    return false;
                }

                try
                {
                    targetLayer.Activate();
                }
                catch (Exception ex)
                {
                    CorelSafeGuard.Log("ActivateLayerForImport", ex);
                }

                string safeFile = fullPath;
                try
                {
                    // Returns null when the original path is fine to use, so safeFile stays the
                    // real path; a failure to copy is recorded and the original is tried.
                    tempCopy = CreateCorelSafeImportCopy(fullPath);
                    if (!string.IsNullOrWhiteSpace(tempCopy)) safeFile = tempCopy;
                }
                catch (Exception ex)
                {
                    CorelSafeGuard.Log("CreateCorelSafeImportCopy", ex);
                    attempts.Add(ex);
                }

                // May be null when the options struct cannot be created; the import calls still
                // run with a null options argument.
                object importOptions = CreateCorelImportOptions(attempts);

                try
                {
                    InvokeCorelImportMethod(targetLayer, "Import", safeFile, importOptions);
                    return true;
                }
                catch (Exception ex)
                {
                    ex = UnwrapInvocationException(ex);
                    attempts.Add(ex);
                    CorelSafeGuard.Log("ActiveLayer.Import.ExplicitArguments", ex);
                }

                // Dự phòng cho phiên bản CorelDRAW có ImportEx.
                try
                {
                    // Second path, reached only if Import threw. ImportEx returns an object that
                    // must be finished for the import to complete, so Finish is called on any
                    // non-null result.
                    object imported = InvokeCorelImportMethod(targetLayer, "ImportEx", safeFile, importOptions);
                    if (imported != null)
                        InvokeCorelNoArgumentMethod(imported, "Finish");
                    return true;
                }
                catch (Exception ex)
                {
                    ex = UnwrapInvocationException(ex);
                    attempts.Add(ex);
                    CorelSafeGuard.Log("ActiveLayer.ImportEx.ExplicitArguments", ex);
                }

                errorMessage = "CorelDRAW không thể import file vào tài liệu đang mở.";
                string details = BuildCorelImportErrorDetails(attempts);
                if (!string.IsNullOrWhiteSpace(details))
                    errorMessage += "\n\nChi tiết kỹ thuật:\n" + details;
                errorMessage += "\n\nFile: " + fullPath;

                return false;
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("TryImportFileIntoActiveCorelDocument", ex);
                errorMessage = "Không thể import file vào tài liệu CorelDRAW đang mở.\nChi tiết: " + ex.Message;
                return false;
            }
            finally
            {
                if (!string.IsNullOrWhiteSpace(tempCopy))
                {
                    try { File.Delete(tempCopy); }
                    catch (Exception ex) { CorelSafeGuard.Log("DeleteCorelImportTempFile", ex); }
                }
            }
        }

        /// <summary>
        /// Builds the host's import-options struct and sets two properties on it. Any failure adds
        /// the unwrapped exception to the shared error list and returns null.
        /// </summary>
        private object CreateCorelImportOptions(System.Collections.Generic.List<Exception> errors)
        {
            try
            {
                object options = _cdrApp.CreateStructImportOptions();
                if (options == null) return null;

                // An toàn hơn khi CDR nạp file ngoài/file tạm:
                // - LinkBitmapExternally=False: import bitmap nhúng, không giữ link tới file tải trước.
                // - MaintainLayers=True: giữ layer của file CDR nếu phiên bản CorelDRAW hỗ trợ.
                TrySetCorelProperty(options, "LinkBitmapExternally", false);
                TrySetCorelProperty(options, "MaintainLayers", true);
                return options;
            }
            catch (Exception ex)
            {
                ex = UnwrapInvocationException(ex);
                if (errors != null) errors.Add(ex);
                CorelSafeGuard.Log("CreateStructImportOptions", ex);
                return null;
            }
        }

        /// <summary>
        /// Late-bound property set through reflection; an unknown property or a failing setter is
        /// swallowed so options stay usable.
        /// </summary>
        private static void TrySetCorelProperty(object target, string propertyName, object value)
        {
            if (target == null || string.IsNullOrWhiteSpace(propertyName)) return;

            try
            {
                target.GetType().InvokeMember(
                    propertyName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.SetProperty,
                    null,
                    target,
                    new object[] { value },
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                // Thuộc tính này có thể không có ở một số phiên bản CorelDRAW; bỏ qua có kiểm soát.
            }
        }

        /// <summary>
        /// Tries four ways in order and returns on the first that does not throw. First a dynamic
        /// call with (file, 0, options), then each public overload with one to three parameters,
        /// most parameters first. Then InvokeMember with three arguments, and finally with only the
        /// file name. Import's dynamic path returns null; ImportEx returns its result. If all fail,
        /// InvalidOperationException carries the last error.
        /// </summary>
        private static object InvokeCorelImportMethod(object layer, string methodName, string fileName, object importOptions)
        {
            if (layer == null) throw new ArgumentNullException("layer");
            if (string.IsNullOrWhiteSpace(fileName)) throw new ArgumentException("Thiếu đường dẫn file import.", "fileName");

            Type layerType = layer.GetType();
            Exception lastError = null;

            // 1) Gọi động Import/ImportEx(FileName, Filter, ImportOptions) trên layer.
            try
            {
                dynamic dynamicLayer = layer;
                dynamic dynamicOptions = importOptions;
                object result;
                if (string.Equals(methodName, "ImportEx", StringComparison.OrdinalIgnoreCase))
                    result = dynamicLayer.ImportEx(fileName, 0, dynamicOptions);
                else
                {
                    dynamicLayer.Import(fileName, 0, dynamicOptions);
                    result = null;
                }
                return result;
            }
            catch (Exception ex)
            {
                lastError = UnwrapInvocationException(ex);
            }

            // 2) Fallback dự phòng: dò method theo số tham số, phòng Corel bản cũ/khác build.
            try
            {
                MethodInfo[] methods = layerType
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => string.Equals(m.Name, methodName, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(m => m.GetParameters().Length)
                    .ToArray();

                foreach (MethodInfo method in methods)
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    // Only overloads taking one to three parameters are tried, because
                    // BuildCorelImportArguments can fill at most file, filter and options.
                    if (parameters.Length < 1 || parameters.Length > 3) continue;

                    try
                    {
                        object[] args = BuildCorelImportArguments(parameters, fileName, importOptions);
                        return method.Invoke(layer, args);
                    }
                    catch (Exception ex)
                    {
                        lastError = UnwrapInvocationException(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                lastError = UnwrapInvocationException(ex);
            }

            // 3) Fallback cuối: InvokeMember qua reflection.
            try
            {
                return layerType.InvokeMember(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding,
                    null,
                    layer,
                    new object[] { fileName, 0, importOptions },
                    CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                lastError = UnwrapInvocationException(ex);
            }

            try
            {
                return layerType.InvokeMember(
                    methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod | BindingFlags.OptionalParamBinding,
                    null,
                    layer,
                    new object[] { fileName },
                    CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                lastError = UnwrapInvocationException(ex);
            }

            string message = "Không gọi được CorelDRAW Layer." + methodName + " cho file: " + fileName;
            if (lastError != null && !string.IsNullOrWhiteSpace(lastError.Message))
                message += "\n" + lastError.Message;

            throw new InvalidOperationException(message, lastError);
        }

        /// <summary>
        /// The first argument is always the file name. A second parameter gets zero in its own
        /// type, as the zero enum member for enums or zero converted otherwise, and a by-ref type
        /// is unwrapped to its element type first. A third receives the options object.
        /// </summary>
        private static object[] BuildCorelImportArguments(ParameterInfo[] parameters, string fileName, object importOptions)
        {
            object[] args = new object[parameters.Length];
            args[0] = fileName;

            if (parameters.Length >= 2)
            {
                Type type = parameters[1].ParameterType;
                if (type.IsByRef) type = type.GetElementType();

                if (type != null && type.IsEnum)
                    args[1] = Enum.ToObject(type, 0);
                else
                    args[1] = Convert.ChangeType(0, type ?? typeof(int), CultureInfo.InvariantCulture);
            }

            if (parameters.Length >= 3)
            {
                args[2] = importOptions;
            }

            return args;
        }

        private static object InvokeCorelNoArgumentMethod(object target, string methodName)
        {
            if (target == null) return null;

            return target.GetType().InvokeMember(
                methodName,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod,
                null,
                target,
                new object[0],
                CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reflection wraps the callee's exception in TargetInvocationException; this returns the
        /// inner one so logs and messages show the real cause.
        /// </summary>
        private static Exception UnwrapInvocationException(Exception exception)
        {
            TargetInvocationException tie = exception as TargetInvocationException;
            return tie != null && tie.InnerException != null ? tie.InnerException : exception;
        }

        /// <summary>
        /// Unwraps each exception, drops blank messages and case-insensitive duplicates, keeps at
        /// most five and numbers them, for example "1. first\n2. second". A null list gives an
        /// empty string.
        /// </summary>
        private static string BuildCorelImportErrorDetails(System.Collections.Generic.IEnumerable<Exception> errors)
        {
            if (errors == null) return string.Empty;

            string[] messages = errors
                .Where(ex => ex != null)
                .Select(ex => UnwrapInvocationException(ex))
                .Select(ex => ex.Message)
                .Where(message => !string.IsNullOrWhiteSpace(message))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToArray();

            return string.Join("\n", messages.Select((message, index) => (index + 1).ToString() + ". " + message));
        }


        /// <summary>
        /// Copies the file only when its path has a character above 127 or is 220 or more
        /// characters long; a 219-character ASCII path is used as is. The copy gets a unique name
        /// in a temp subfolder with a lower-cased extension, or ".cdr" when there is none. A
        /// missing source returns null.
        /// </summary>
        private static string CreateCorelSafeImportCopy(string sourceFile)
        {
            if (string.IsNullOrWhiteSpace(sourceFile) || !File.Exists(sourceFile))
                return null;

            bool nonAscii = sourceFile.Any(ch => ch > 127);
            bool tooLong = sourceFile.Length >= 220;
            if (!nonAscii && !tooLong)
                return null;

            string tempDir = Path.Combine(Path.GetTempPath(), "FensaVia", "CorelImport");
            Directory.CreateDirectory(tempDir);

            string ext = Path.GetExtension(sourceFile);
            if (string.IsNullOrWhiteSpace(ext)) ext = ".cdr";

            string safeName = "cnc_import_" + Guid.NewGuid().ToString("N") + ext.ToLowerInvariant();
            string safePath = Path.Combine(tempDir, safeName);
            // Overwrite is allowed, though the GUID-based name keeps copies from colliding.
            File.Copy(sourceFile, safePath, true);
            return safePath;
        }

        /// <summary>
        /// Starts the picker at the current folder. If that folder does not exist, it falls back to
        /// the folder's drive root when present, otherwise to My Documents. Any path error also
        /// falls back to My Documents. Cancel or an empty choice leaves the setting unchanged.
        /// </summary>
        private void ChangeFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string initialPath = DownloadFolder;
            if (string.IsNullOrWhiteSpace(initialPath)) initialPath = CNCMarketDataService.DefaultDownloadFolder;

            try
            {
                if (!Directory.Exists(initialPath))
                {
                    string root = Path.GetPathRoot(initialPath);
                    initialPath = (!string.IsNullOrWhiteSpace(root) && Directory.Exists(root))
                        ? root
                        : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                }
            }
            catch
            {
                initialPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            }

            using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = "Chọn thư mục lưu file CNC đã tải";
                dialog.SelectedPath = initialPath;
                dialog.ShowNewFolderButton = true;

                var result = dialog.ShowDialog();
                if (result != System.Windows.Forms.DialogResult.OK || string.IsNullOrWhiteSpace(dialog.SelectedPath))
                    return;

                DownloadFolder = dialog.SelectedPath;
            }

            string ensureMessage;
            // The folder is only created after it has been stored, so the warning path means the
            // setting was kept even though the directory could not be made.
            bool folderReady = _dataService.EnsureDownloadFolder(out ensureMessage);
            if (folderReady)
            {
                MessageBox.Show("Đã lưu thư mục tải file. Lần sau mở UI sẽ tự dùng lại:\n" + DownloadFolder,
                    "Thư mục lưu file", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            else
            {
                MessageBox.Show("Đã đặt đường dẫn mặc định nhưng chưa tạo được thư mục:\n" + DownloadFolder + "\n\nLỗi: " + ensureMessage,
                    "Thư mục lưu file", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void OpenDownloadFolderButton_Click(object sender, RoutedEventArgs e)
        {
            string folder = DownloadFolder;
            if (string.IsNullOrWhiteSpace(folder)) folder = CNCMarketDataService.DefaultDownloadFolder;

            try
            {
                string folderError;
                bool folderReady = _dataService.EnsureDownloadFolder(out folderError);
                // An error is shown only when the folder could not be ensured and also does not
                // exist already. The path is quoted for Explorer so spaces in it work.
                if (!folderReady && !Directory.Exists(folder))
                {
                    MessageBox.Show("Không thể tạo hoặc mở thư mục tải:\n" + folder + "\n\nLỗi: " + folderError,
                        "Mở thư mục tải", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                Process.Start("explorer.exe", "\"" + folder + "\"");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Không thể mở thư mục tải:\n" + folder + "\n\nLỗi: " + ex.Message,
                    "Mở thư mục tải", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// A successful top-up request triggers a full reload so the new balance and related data
        /// come from the server before the bindings refresh.
        /// </summary>
        private async void TopupButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMarketReadyForAction("nạp credit")) return;

            if (!IsAuthenticated)
            {
                MessageBox.Show("Vui lòng đăng nhập trước khi nạp credit.", "Nạp credit",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                ShowLoginDialog();
                return;
            }

            TopupCreditWindow dialog = new TopupCreditWindow(_dataService);
            dialog.Owner = this;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;

            if (dialog.ShowDialog() == true && dialog.TopupRequestCreated)
            {
                await LoadOnlineMarketDataAsync(false, true);
                RefreshAuthBindings();
            }
        }

        private async void HistoryButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMarketReadyForAction("xem lịch sử mua")) return;

            if (!IsAuthenticated)
            {
                MessageBox.Show("Vui lòng đăng nhập để xem lịch sử mua.", "Lịch sử mua",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                ShowLoginDialog();
                return;
            }

            // The purchase list is refreshed as a separate task before the history dialog opens;
            // its result message is not shown.
            await Task.Factory.StartNew(delegate
            {
                string message;
                _dataService.RefreshCurrentUserPurchases(out message);
            });

            RefreshAuthBindings();
            ApplyFilters();

            HistoryWindow dialog = new HistoryWindow(_dataService);

            dialog.Owner = this;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.ShowInTaskbar = false;
            dialog.ShowDialog();
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            if (!EnsureMarketReadyForAction("mở cài đặt")) return;

            // Shows active/limit device counts for a signed-in user, and "0/2" when there is no
            // user.
            string deviceStatus = _dataService.CurrentUser != null
                ? _dataService.CurrentUser.DeviceActive.ToString() + "/" + _dataService.CurrentUser.DeviceLimit.ToString()
                : "0/2";

            string autoLogin = _dataService.HasRememberedAccount ? "Có" : "Không";
            string info = "Cài đặt hiện tại:\n"
                + "- Tài khoản: " + CurrentUserName + "\n"
                + "- Trạng thái: " + LoginStatusText + "\n"
                + "- Thư mục lưu: " + DownloadFolder + "\n"
                + "- Thiết bị CorelDRAW: " + deviceStatus + "\n"
                + "- Website: không tính giới hạn thiết bị\n"
                + "- ID máy: " + _dataService.DeviceId + "\n"
                + "- Ghi nhớ tài khoản: " + autoLogin + "\n"
                + "- Kết nối CorelDRAW: Sẵn sàng";

            // Signed-out users only see the information; signed-in users may confirm a reset of
            // all app devices, after which the session state is refreshed.
            if (!IsAuthenticated)
            {
                MessageBox.Show(info, "Cài đặt", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            MessageBoxResult result = MessageBox.Show(info + "\n\nNhấn CÓ để đăng xuất toàn bộ thiết bị CorelDRAW đã đăng nhập.\nPhiên website vẫn được giữ nguyên. App hiện tại cũng sẽ tự đăng xuất.",
                "Cài đặt thiết bị",
                MessageBoxButton.YesNo,
                MessageBoxImage.Question);
            if (result != MessageBoxResult.Yes) return;

            string message;
            bool ok = _dataService.ResetAllAppDevices(out message);
            RefreshAuthBindings();
            ApplyFilters();
            MessageBox.Show(message, "Đặt lại thiết bị CorelDRAW", MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }

        /// <summary>
        /// Parses a colour string into a frozen brush, which can be shared across threads. A null
        /// result or a parse failure gives Brushes.Green.
        /// </summary>
        private static Brush BrushFromHex(string hex)
        {
            try
            {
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
            // Copying the handler to a local first means a subscriber removed between the null
            // check and the call cannot cause a null invocation.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
