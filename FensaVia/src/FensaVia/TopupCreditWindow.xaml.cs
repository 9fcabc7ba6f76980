/*
 * Runs a credit top-up dialog: the user picks a credit package, the window asks the data service
 * to create a top-up order, shows the bank transfer details and a payment QR, then polls the order
 * status until it is paid, fails or times out. Packages and bank settings are read from the data
 * service when the window loads, with GetSettingAny trying several setting key names in order.
 * Order state lives in private fields that SelectedPackage, ApplyTopupResponse and
 * AutoCancelPendingTopupAsync overwrite, and bound properties are refreshed through
 * OnPropertyChanged. Service calls run on worker threads via Task.Run and their results are
 * applied back on the UI thread, while _isBusy and _isCheckingStatus keep the button, the timer
 * and status checks from overlapping.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FensaVia.Models;
using FensaVia.Services;

namespace FensaVia
{
    public partial class TopupCreditWindow : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Used for both the connect timeout and the read/write timeout of the fallback QR
        /// download, so one slow step can take up to 15 seconds.
        /// </summary>
        private const int QrDownloadTimeoutMilliseconds = 15000;

        /// <summary>
        /// May be null; every service call and setting lookup checks for null and falls back to
        /// defaults or a "service not ready" result.
        /// </summary>
        private readonly CNCMarketDataService _dataService;
        /// <summary>
        /// Fires every 5 seconds while an order is pending, and drives the automatic status checks
        /// and the auto-cancel count.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        private CNCCreditPackage _selectedPackage;
        private string _topupId;
        private string _orderCode;
        private string _transferContent;
        private string _qrUrl;
        private string _topupStatus;
        private string _bankName;
        private string _bankCode;
        private string _bankAccountNumber;
        private string _bankAccountName;
        private string _statusText;
        /// <summary>
        /// Amount reported by the server for the current order; 0 means none yet, and the display
        /// and QR code then fall back to the selected package's AmountVnd.
        /// </summary>
        private int _payAmount;
        /// <summary>
        /// True between a successful order creation and a package change or auto-cancel; it
        /// switches the submit button from creating an order to checking payment.
        /// </summary>
        private bool _isOrderCreated;
        private bool _isBusy;
        /// <summary>
        /// Reentrancy guard for CheckTopupStatusAsync, because a timer tick and a button click can
        /// both arrive while an earlier check is still awaiting its worker.
        /// </summary>
        private bool _isCheckingStatus;
        /// <summary>
        /// Set only by LoadTopupStartupDataAsync, and true only when the service exists, is
        /// authenticated and has at least one package; it gates package selection and order
        /// creation.
        /// </summary>
        private bool _isTopupDataReady;
        /// <summary>
        /// While true, the three bank properties return loading text instead of the stored values.
        /// </summary>
        private bool _isTopupLoading;
        private string _topupLoadingText;
        /// <summary>
        /// Number of timer ticks that ran a status check; at 120 ticks of 5 seconds (600 seconds,
        /// 10 minutes) the order is auto-cancelled.
        /// </summary>
        private int _pollCount;

        /// <summary>
        /// Takes the package collection from the service itself, so packages added to it later by
        /// TryApplyCachedMarketData show up here; without a service an empty collection is used and
        /// the window never becomes ready.
        /// </summary>
        public TopupCreditWindow(CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();

            InitializeComponent();
            _dataService = dataService;
            // The same collection instance is shared with the service, not copied.
            CreditPackages = _dataService != null ? _dataService.CreditPackages : new ObservableCollection<CNCCreditPackage>();
            if (CreditPackages.Count > 0)
            {
                _selectedPackage = CreditPackages[0];
            }

            _topupId = string.Empty;
            _orderCode = string.Empty;
            _transferContent = "Bấm Tạo mã đơn để sinh nội dung chuyển khoản tự động.";
            _qrUrl = string.Empty;
            _topupStatus = string.Empty;
            _statusText = "Chưa tạo đơn nạp.";
            _isTopupDataReady = false;
            // Starts in the loading state so the bank fields show placeholders until Loaded runs
            // LoadTopupStartupDataAsync.
            _isTopupLoading = true;
            _topupLoadingText = "Đang tải gói credit và cấu hình ngân hàng...";
            _bankName = "Đang tải ngân hàng...";
            // The bank code gets a real default right away, unlike the other bank fields, because
            // the QR builders need it even if settings never load.
            _bankCode = GetSettingAny("ACB", "topup_bank_code", "bank_code");
            _bankAccountNumber = "Đang tải số tài khoản...";
            _bankAccountName = "Đang tải chủ tài khoản...";

            _statusTimer = new DispatcherTimer();
            _statusTimer.Interval = TimeSpan.FromSeconds(5);
            _statusTimer.Tick += StatusTimer_Tick;

            // Binding to the window itself makes the public properties below the binding source,
            // which is why every state change raises PropertyChanged by name.
            DataContext = this;

            CorelWindowHelper.PrepareForCorel(this, Owner);

            Loaded += TopupCreditWindow_Loaded;
            Closing += TopupCreditWindow_Closing;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Records whether an order was created in this session; CloseButton_Click returns it as
        /// the dialog result.
        /// </summary>
        public bool TopupRequestCreated { get; private set; }

        public ObservableCollection<CNCCreditPackage> CreditPackages { get; private set; }

        /// <summary>
        /// Any change of package discards the current order, so a QR code or transfer content made
        /// for one package amount can never be paid against another.
        /// </summary>
        public CNCCreditPackage SelectedPackage
        {
            get { return _selectedPackage; }
            set
            {
                // Selecting the same object again keeps the existing order and QR untouched.
                if (ReferenceEquals(_selectedPackage, value))
                {
                    return;
                }

                // Read before the reset below clears _isOrderCreated; it decides whether polling
                // must stop and which status message is shown.
                var changedAfterCreate = _isOrderCreated;
                _selectedPackage = value;

                // Đổi gói sau khi đã tạo đơn không đổi QR/nội dung.
                // Reset đơn cũ để tránh gói 7 ngày tiếp tục dùng QR/content của gói 3 ngày.
                if (changedAfterCreate)
                {
                    StopPolling();
                }

                // Clearing _topupId also makes any timer tick that is still queued return early,
                // because StatusTimer_Tick skips work when there is no id.
                _isOrderCreated = false;
                TopupRequestCreated = false;
                _payAmount = 0;
                _orderCode = string.Empty;
                _topupId = string.Empty;
                _transferContent = "Bấm Tạo mã đơn để sinh nội dung chuyển khoản tự động.";
                _qrUrl = string.Empty;
                _topupStatus = string.Empty;
                _pollCount = 0;
                _statusText = changedAfterCreate
                    ? "Đã đổi gói. Bấm Tạo mã đơn để thay đơn cũ bằng đơn mới."
                    : "Chưa tạo đơn nạp.";

                // The QR image is cleared directly because it is not bound; only the text
                // properties listed below are refreshed through bindings.
                ShowQrPlaceholder("Bấm Tạo mã đơn để sinh QR thanh toán");

                OnPropertyChanged("SelectedPackage");
                OnPropertyChanged("SelectedCreditText");
                OnPropertyChanged("SelectedAmountText");
                OnPropertyChanged("PayAmountText");
                OnPropertyChanged("TransferContent");
                OnPropertyChanged("OrderCode");
                OnPropertyChanged("StatusText");
                OnPropertyChanged("CanSelectPackage");
                OnPropertyChanged("SubmitButtonText");
            }
        }

        public string SelectedCreditText
        {
            get { return SelectedPackage != null ? SelectedPackage.CreditDisplay : "0 credit"; }
        }

        public string SelectedAmountText
        {
            get { return SelectedPackage != null ? SelectedPackage.AmountDisplay : "0đ"; }
        }

        /// <summary>
        /// Prefers the server amount once an order exists; for example with _payAmount 0 and a
        /// package of 50000 it shows 50000 formatted with the current culture's group separator
        /// plus "đ".
        /// </summary>
        public string PayAmountText
        {
            get { return FormatVnd(_payAmount > 0 ? _payAmount : (SelectedPackage != null ? SelectedPackage.AmountVnd : 0)); }
        }

        /// <summary>
        /// Masking while loading keeps half-refreshed values from flashing, since
        /// RefreshBankSettingsFromDataService writes the fields before loading ends.
        /// </summary>
        public string BankName
        {
            get { return _isTopupLoading ? "Đang tải ngân hàng..." : _bankName; }
        }

        public string BankAccountNumber
        {
            get { return _isTopupLoading ? "Đang tải số tài khoản..." : _bankAccountNumber; }
        }

        public string BankAccountName
        {
            get { return _isTopupLoading ? "Đang tải chủ tài khoản..." : _bankAccountName; }
        }

        public string TransferContent
        {
            get { return _transferContent; }
        }

        public string OrderCode
        {
            get { return _orderCode; }
        }

        public string StatusText
        {
            get { return _statusText; }
        }

        /// <summary>
        /// Package choice is locked while data is missing or any operation is in progress, so the
        /// order cannot be reset in the middle of a service call.
        /// </summary>
        public bool CanSelectPackage
        {
            get { return _isTopupDataReady && !_isBusy; }
        }

        /// <summary>
        /// Shows the action the next click will take, matching the branches in SubmitButton_Click.
        /// </summary>
        public string SubmitButtonText
        {
            get
            {
                if (!_isTopupDataReady)
                {
                    return "Đang tải...";
                }

                return _isOrderCreated ? "Kiểm tra thanh toán" : "Tạo mã đơn";
            }
        }

        public bool IsTopupLoading
        {
            get { return _isTopupLoading; }
        }

        public string TopupLoadingText
        {
            get { return string.IsNullOrWhiteSpace(_topupLoadingText) ? "Đang tải dữ liệu nạp credit..." : _topupLoadingText; }
        }

        /// <summary>
        /// The QR placeholder is set before loading, and focus moves to the package list only after
        /// startup data has been applied.
        /// </summary>
        private async void TopupCreditWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            ShowQrPlaceholder("Bấm Tạo mã đơn để sinh QR thanh toán");
            await LoadTopupStartupDataAsync();
            Keyboard.Focus(PackageComboBox);
        }

        /// <summary>
        /// Stops the timer so no tick runs a status check against a window that is closing.
        /// </summary>
        private void TopupCreditWindow_Closing(object sender, CancelEventArgs e)
        {
            StopPolling();
        }

        /// <summary>
        /// Timer handler; skips the tick when another operation or check is running, or when no
        /// order id exists, and those skipped ticks do not count toward the 10-minute limit.
        /// </summary>
        private async void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (_isBusy || _isCheckingStatus || string.IsNullOrWhiteSpace(_topupId))
            {
                return;
            }

            // Counted before the check, so the 120th completed tick triggers auto-cancel right
            // after its own status check.
            _pollCount++;
            await CheckTopupStatusAsync(false, false);

            // Reaching the limit asks the server to cancel; AutoCancelPendingTopupAsync still
            // treats a paid status in that reply as success.
            if (_pollCount >= 120)
            {
                await AutoCancelPendingTopupAsync("Đơn nạp đã tự huỷ sau 10 phút chưa nhận được thanh toán. Bấm Tạo mã đơn để tạo đơn mới.");
            }
        }

        /// <summary>
        /// Runs synchronously on the UI thread and returns an already completed task, so the await
        /// in the Loaded handler finishes without yielding.
        /// </summary>
        private Task LoadTopupStartupDataAsync()
        {
            SetTopupLoading(true, "Đang tải thông tin ngân hàng và gói credit...");
            SetBusy(true);

            try
            {
                // Cached market data is applied only when no packages are present yet; the message
                // it returns is not used here.
                if (_dataService != null && CreditPackages.Count == 0)
                {
                    string dataMessage;
                    _dataService.TryApplyCachedMarketData(out dataMessage);
                }

                if (CreditPackages.Count > 0 && _selectedPackage == null)
                {
                    _selectedPackage = CreditPackages[0];
                }

                RefreshBankSettingsFromDataService();

                // Readiness requires an authenticated service and at least one package; bank
                // settings are not required because the server can supply them when the order is
                // created.
                _isTopupDataReady = _dataService != null && _dataService.IsAuthenticated && CreditPackages.Count > 0;

                if (_isTopupDataReady)
                {
                    // Chooses between two ready messages depending on whether all three bank
                    // fields hold real values rather than placeholders.
                    _statusText = HasValidBankInfo()
                        ? "Dữ liệu nạp credit đã sẵn sàng. Chọn gói và bấm Tạo mã đơn."
                        : "Có thể tạo mã đơn. Thông tin ngân hàng và QR sẽ cập nhật theo dữ liệu server khi tạo đơn.";
                }
                else
                {
                    _statusText = "Chưa tải được gói credit hoặc tài khoản chưa đăng nhập.";
                }

                RaiseAllTopupProperties();
            }
            finally
            {
                // Runs even if loading throws, so the button is re-enabled according to
                // _isTopupDataReady and the loading placeholders are removed.
                SetBusy(false);
                SetTopupLoading(false, string.Empty);
            }

            return Task.FromResult(true);
        }

        /// <summary>
        /// Each field takes the first non-blank setting among its candidate keys; the bank name
        /// falls back to the bank code keys when no name key is set.
        /// </summary>
        private void RefreshBankSettingsFromDataService()
        {
            _bankName = GetSettingAny("Chưa cấu hình",
                "topup_bank_name", "bank_name", "bank", "bank_code");
            _bankCode = GetSettingAny("ACB", "topup_bank_code", "bank_code");
            _bankAccountNumber = GetSettingAny("Chưa cấu hình",
                "topup_bank_account", "bank_account_number", "account_number", "bank_stk", "stk");
            _bankAccountName = GetSettingAny("Chưa cấu hình",
                "topup_bank_account_name", "bank_account_name", "account_name", "bank_owner", "account_owner");
        }

        /// <summary>
        /// True only when name, account number and account name are all present and none is a
        /// default or loading placeholder.
        /// </summary>
        private bool HasValidBankInfo()
        {
            return !IsMissingBankValue(_bankName)
                && !IsMissingBankValue(_bankAccountNumber)
                && !IsMissingBankValue(_bankAccountName);
        }

        /// <summary>
        /// Treats blank text, the "not configured" default and any text starting with the loading
        /// prefix as missing; surrounding spaces are trimmed first.
        /// </summary>
        private static bool IsMissingBankValue(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return true;
            }

            value = value.Trim();
            return value == "Chưa cấu hình" || value.StartsWith("Đang tải", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Tries a QR generated locally first and downloads an image only if that yields nothing or
        /// throws; requires an order to exist, otherwise only the placeholder is shown.
        /// </summary>
        private async Task LoadQrImageAsync()
        {
            if (!_isOrderCreated || string.IsNullOrWhiteSpace(_orderCode))
            {
                ShowQrPlaceholder("Bấm Tạo mã đơn để sinh QR thanh toán");
                return;
            }

            // The old image is cleared first so a QR code from an earlier order is never visible
            // while the new one is built.
            QrImage.Source = null;
            QrFallbackText.Text = "Đang tạo QR thanh toán...";
            QrFallbackText.Visibility = Visibility.Visible;

            try
            {
                // Built on a worker thread; a null result means required data is missing and falls
                // through to the download path.
                var localQr = await Task.Run<BitmapSource>(() => CreateLocalVietQrImage());
                if (localQr != null)
                {
                    QrImage.Source = localQr;
                    QrFallbackText.Visibility = Visibility.Collapsed;
                    return;
                }
            }
            catch
            {
                // Nếu tạo QR offline lỗi, tiếp tục kéo ảnh VietQR làm fallback.
            }

            // An empty URL means the same required data is missing for the download path as well.
            var url = BuildQrImageUrl();
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowQrPlaceholder("Bấm Tạo mã đơn để sinh QR thanh toán");
                return;
            }

            try
            {
                // The download runs off the UI thread; DownloadBitmapImage freezes the image so it
                // can be assigned here on the UI thread.
                var image = await Task.Run<BitmapImage>(() => DownloadBitmapImage(url));
                QrImage.Source = image;
                QrFallbackText.Visibility = Visibility.Collapsed;
            }
            catch
            {
                // Any download or decode failure ends with a message naming the inputs to check,
                // and leaves no image displayed.
                QrImage.Source = null;
                QrFallbackText.Text = "Không tạo được QR. Kiểm tra bank_code phải là ACB hoặc BIN 970416, số tài khoản, số tiền và nội dung chuyển khoản.";
                QrFallbackText.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Collects the transfer data, preferring server-supplied field values over settings and
        /// skipping the "not configured" default; returns null when bank code, account number, a
        /// positive amount or content is missing. Account name may be empty.
        /// </summary>
        private BitmapSource CreateLocalVietQrImage()
        {
            var bankCode = !string.IsNullOrWhiteSpace(_bankCode) ? _bankCode : GetSettingAny("ACB", "topup_bank_code", "bank_code");
            var accountNumber = !string.IsNullOrWhiteSpace(_bankAccountNumber) && _bankAccountNumber != "Chưa cấu hình"
                ? _bankAccountNumber
                : GetSettingAny(string.Empty, "topup_bank_account", "bank_account_number", "account_number", "bank_stk", "stk");
            var accountName = !string.IsNullOrWhiteSpace(_bankAccountName) && _bankAccountName != "Chưa cấu hình"
                ? _bankAccountName
                : GetSettingAny(string.Empty, "topup_bank_account_name", "bank_account_name", "account_name", "bank_owner", "account_owner");
            // Same rule as PayAmountText: server amount first, package amount otherwise.
            var amount = _payAmount > 0 ? _payAmount : (SelectedPackage != null ? SelectedPackage.AmountVnd : 0);
            // The initial prompt text starts with "Bấm ", so it is never used as payment content;
            // the order code stands in until the server sends real transfer content.
            var content = !string.IsNullOrWhiteSpace(_transferContent) && !_transferContent.StartsWith("Bấm ", StringComparison.OrdinalIgnoreCase)
                ? _transferContent
                : _orderCode;

            if (string.IsNullOrWhiteSpace(bankCode) || string.IsNullOrWhiteSpace(accountNumber) || amount <= 0 || string.IsNullOrWhiteSpace(content))
            {
                return null;
            }

            return LocalVietQrGenerator.CreateBitmapSource(bankCode, accountNumber, accountName, amount, content);
        }

        /// <summary>
        /// Picks a QR image URL in priority order: an http(s) URL from the server or settings, then
        /// the configured template, then the public VietQR image service. Returns empty when the
        /// payment data is incomplete.
        /// </summary>
        private string BuildQrImageUrl()
        {
            // A server QR URL wins over the settings, but it is used only if it parses as an
            // absolute http or https URL.
            var directQr = !string.IsNullOrWhiteSpace(_qrUrl)
                ? _qrUrl
                : GetSettingAny(string.Empty, "bank_qr_url", "qr_url", "credit_qr_url", "topup_qr_url");

            if (IsHttpUrl(directQr))
            {
                return directQr;
            }

            var template = GetSettingAny(string.Empty, "topup_qr_template_url");
            var bankCode = !string.IsNullOrWhiteSpace(_bankCode) ? _bankCode : GetSettingAny("ACB", "topup_bank_code", "bank_code");
            var accountNumber = !string.IsNullOrWhiteSpace(_bankAccountNumber) && _bankAccountNumber != "Chưa cấu hình"
                ? _bankAccountNumber
                : GetSettingAny(string.Empty, "topup_bank_account", "bank_account_number", "account_number", "bank_stk", "stk");
            var accountName = !string.IsNullOrWhiteSpace(_bankAccountName) && _bankAccountName != "Chưa cấu hình"
                ? _bankAccountName
                : GetSettingAny(string.Empty, "topup_bank_account_name", "bank_account_name", "account_name", "bank_owner", "account_owner");
            var amount = _payAmount > 0 ? _payAmount : (SelectedPackage != null ? SelectedPackage.AmountVnd : 0);
            var content = !string.IsNullOrWhiteSpace(_transferContent) && !_transferContent.StartsWith("Bấm ", StringComparison.OrdinalIgnoreCase)
                ? _transferContent
                : _orderCode;

            if (string.IsNullOrWhiteSpace(bankCode) || string.IsNullOrWhiteSpace(accountNumber) || amount <= 0 || string.IsNullOrWhiteSpace(content))
            {
                return string.Empty;
            }

            // The template may use {bank_code}, {account_number}, {amount}, {content} and
            // {account_name}; each value is percent-encoded before substitution. A result that is
            // not an absolute http(s) URL falls through to the VietQR address.
            if (!string.IsNullOrWhiteSpace(template))
            {
                var generated = template
                    .Replace("{bank_code}", Uri.EscapeDataString(bankCode))
                    .Replace("{account_number}", Uri.EscapeDataString(accountNumber))
                    .Replace("{amount}", Uri.EscapeDataString(amount.ToString(CultureInfo.InvariantCulture)))
                    .Replace("{content}", Uri.EscapeDataString(content))
                    .Replace("{account_name}", Uri.EscapeDataString(accountName ?? string.Empty));

                if (IsHttpUrl(generated))
                {
                    return generated;
                }
            }

            // Builds the VietQR compact image address, with bank code and account number in the
            // path and amount, content and account name as query values; the amount is formatted
            // with the invariant culture, so 50000 is written without separators.
            return "https://img.vietqr.io/image/"
                + Uri.EscapeDataString(bankCode)
                + "-"
                + Uri.EscapeDataString(accountNumber)
                + "-compact2.png?amount="
                + Uri.EscapeDataString(amount.ToString(CultureInfo.InvariantCulture))
                + "&addInfo="
                + Uri.EscapeDataString(content)
                + "&accountName="
                + Uri.EscapeDataString(accountName ?? string.Empty);
        }

        /// <summary>
        /// Accepts only absolute URLs whose scheme is http or https, compared without regard to
        /// case; blank input is rejected before parsing.
        /// </summary>
        private static bool IsHttpUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Blocking download meant to run on a worker thread; it throws on network errors,
        /// timeouts, an error HTTP status or an undecodable image, and the caller catches these.
        /// </summary>
        private static BitmapImage DownloadBitmapImage(string url)
        {
            // Override máy có thể tắt TLS 1.2 mặc định.
            TryEnableTls12();

            // WebRequest.Create throws for URLs it cannot handle; the caller passes only URLs that
            // passed IsHttpUrl.
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "GET";
            request.Timeout = QrDownloadTimeoutMilliseconds;
            request.ReadWriteTimeout = QrDownloadTimeoutMilliseconds;
            request.UserAgent = "FensaVia/1.1";

            using (var response = (HttpWebResponse)request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    throw new InvalidOperationException("Không có dữ liệu QR.");
                }

                // The response is copied into memory so the image can be decoded after the network
                // stream is closed.
                using (var memory = new MemoryStream())
                {
                    stream.CopyTo(memory);
                    memory.Position = 0;

                    var image = new BitmapImage();
                    image.BeginInit();
                    // OnLoad decodes fully during EndInit, which is what lets the memory stream be
                    // disposed when this block ends.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    image.StreamSource = memory;
                    image.EndInit();
                    // A frozen bitmap can be used from threads other than the one that created it,
                    // which is needed because this runs inside Task.Run.
                    image.Freeze();
                    return image;
                }
            }
        }

        /// <summary>
        /// Adds TLS 1.2 to the process-wide protocol setting without removing protocols already
        /// enabled; any error is ignored so the download is still attempted.
        /// </summary>
        private static void TryEnableTls12()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Null checks allow calls before the named XAML elements exist.
        /// </summary>
        private void ShowQrPlaceholder(string text)
        {
            if (QrImage != null) QrImage.Source = null;
            if (QrFallbackText != null)
            {
                QrFallbackText.Text = text;
                QrFallbackText.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Returns the first setting among keys, in order, whose value is not blank; for example if
        /// "topup_bank_code" is empty and "bank_code" is "XYZ", the result is "XYZ". With no
        /// service or no keys it returns the default.
        /// </summary>
        private string GetSettingAny(string defaultValue, params string[] keys)
        {
            if (_dataService == null || keys == null)
            {
                return defaultValue;
            }

            foreach (var key in keys)
            {
                var value = _dataService.GetSetting(key, string.Empty);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return defaultValue;
        }

        /// <summary>
        /// One button with two roles: it creates an order when none exists, otherwise it runs a
        /// manual status check that shows a message even when payment is still pending.
        /// </summary>
        private async void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy)
            {
                return;
            }

            // Blocks clicks until startup data is ready and explains why.
            if (!_isTopupDataReady)
            {
                MessageBox.Show(this, "Dữ liệu nạp credit chưa tải xong, vui lòng chờ hoàn tất rồi tạo mã đơn.", "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_isOrderCreated)
            {
                await CreateTopupOrderAsync();
                return;
            }

            await CheckTopupStatusAsync(true);
        }

        /// <summary>
        /// Creates the order on a worker thread, applies the server reply, builds the QR code and
        /// only then starts polling; the busy state covers the whole sequence, so the button stays
        /// disabled until the QR attempt is done.
        /// </summary>
        private async Task CreateTopupOrderAsync()
        {
            if (!_isTopupDataReady)
            {
                MessageBox.Show(this, "Dữ liệu nạp credit chưa sẵn sàng.", "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            SetBusy(true);

            try
            {
                // Captured on the UI thread so the worker uses the package chosen at click time.
                var package = SelectedPackage;
                var result = await Task.Run<TopupCallResult>(() => CreateTopupOrderWorker(package));

                if (!result.Ok || result.Response == null)
                {
                    MessageBox.Show(this, result.Message, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // The reply is applied before _isOrderCreated is set so that LoadQrImageAsync sees
                // the server's order code, content and amount.
                ApplyTopupResponse(result.Response);
                _isOrderCreated = true;
                TopupRequestCreated = true;
                _statusText = "Đã tạo đơn. Đang tạo QR thanh toán, vui lòng chuyển đúng số tiền và giữ nguyên nội dung chuyển khoản.";
                _pollCount = 0;
                RaiseAllTopupProperties();

                // The status text is shown twice: once while the QR is being built and again with
                // payment instructions after the QR attempt.
                ShowQrPlaceholder("Đang tạo QR thanh toán...");
                await LoadQrImageAsync();

                _statusText = "Đã tạo đơn. Vui lòng quét QR, chuyển đúng số tiền hiển thị và giữ nguyên nội dung chuyển khoản. App sẽ tự kiểm tra sau vài giây.";
                RaiseAllTopupProperties();
                // Polling starts even if the QR could not be created, so a payment made from the
                // displayed details is still detected.
                StartPolling();
            }
            finally
            {
                // On any exit, including a failed creation, the busy state is released so the user
                // can retry.
                SetBusy(false);
            }
        }

        /// <summary>
        /// Manual-check overload; it also sets the busy state while the check runs.
        /// </summary>
        private async Task CheckTopupStatusAsync(bool showMessageWhenPending)
        {
            await CheckTopupStatusAsync(showMessageWhenPending, true);
        }

        /// <summary>
        /// Queries the server for the current order and reacts to its status: a paid status closes
        /// the dialog with success, a final error stops polling, and anything else is treated as
        /// still pending. Popups appear only when showMessageWhenPending is true; timer checks pass
        /// false for both flags.
        /// </summary>
        private async Task CheckTopupStatusAsync(bool showMessageWhenPending, bool updateBusyState)
        {
            if (string.IsNullOrWhiteSpace(_topupId))
            {
                if (showMessageWhenPending)
                {
                    MessageBox.Show(this, "Chưa có mã đơn nạp để kiểm tra.", "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                }

                return;
            }

            // A second caller returns at once without waiting for the running check.
            if (_isCheckingStatus)
            {
                return;
            }

            _isCheckingStatus = true;
            if (updateBusyState)
            {
                SetBusy(true);
            }
            try
            {
                // The id is copied so the worker is not affected if a package change clears
                // _topupId during the await.
                var topupId = _topupId;
                var result = await Task.Run<TopupCallResult>(() => GetTopupStatusWorker(topupId));

                if (!result.Ok || result.Response == null)
                {
                    if (showMessageWhenPending)
                    {
                        MessageBox.Show(this, result.Message, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return;
                }

                ApplyTopupResponse(result.Response);

                // Status is compared trimmed and lower-case, so "Paid" and " PAID " both count as
                // paid.
                var status = (result.Response.TopupStatus ?? string.Empty).Trim().ToLowerInvariant();
                if (IsPaidStatus(status))
                {
                    StopPolling();
                    _statusText = "Nạp credit thành công. Số dư hiện tại: " + FormatCredit(result.Response.CreditBalance);
                    RaiseAllTopupProperties();
                    MessageBox.Show(this, _statusText, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Setting DialogResult requires the window to have been opened with
                    // ShowDialog; setting it also closes the window.
                    DialogResult = true;
                    Close();
                    return;
                }

                _statusText = string.IsNullOrWhiteSpace(result.Message) ? "Đơn nạp đang chờ thanh toán." : result.Message;
                RaiseAllTopupProperties();

                // After a final error the order state is kept and the button still offers a
                // payment check, but the timer stops.
                if (IsFinalErrorStatus(status))
                {
                    StopPolling();
                    if (showMessageWhenPending)
                    {
                        MessageBox.Show(this, _statusText, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }

                    return;
                }

                if (showMessageWhenPending)
                {
                    MessageBox.Show(this, _statusText, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            finally
            {
                // The guard flag is cleared last, after the busy state, so no new check can start
                // before the busy state is restored.
                if (updateBusyState)
                {
                    SetBusy(false);
                }
                _isCheckingStatus = false;
            }
        }

        /// <summary>
        /// Stops polling and asks the server to cancel the current order. A paid status in the
        /// reply is reported as success; any other outcome, including a failed call, clears the
        /// local order so a new one can be created.
        /// </summary>
        private async Task AutoCancelPendingTopupAsync(string finalMessage)
        {
            if (string.IsNullOrWhiteSpace(_topupId))
            {
                return;
            }

            StopPolling();
            SetBusy(true);

            try
            {
                var topupId = _topupId;
                var result = await Task.Run<TopupCallResult>(() => CancelTopupOrderWorker(topupId));

                // Even a reply to a failed call is applied when it carries data, so the final
                // status shown reflects the server.
                if (result.Response != null)
                {
                    ApplyTopupResponse(result.Response);
                }

                var status = result.Response != null ? (result.Response.TopupStatus ?? string.Empty).Trim().ToLowerInvariant() : string.Empty;
                // Handles payment that arrived just before the cancel request: the dialog closes
                // with success instead of discarding the order.
                if (IsPaidStatus(status))
                {
                    _statusText = "Nạp credit thành công. Số dư hiện tại: " + FormatCredit(result.Response.CreditBalance);
                    RaiseAllTopupProperties();
                    MessageBox.Show(this, _statusText, "Nạp credit", MessageBoxButton.OK, MessageBoxImage.Information);
                    DialogResult = true;
                    Close();
                    return;
                }

                // Resets the same fields as a package change, so the next click creates a new
                // order and QR code.
                _isOrderCreated = false;
                _topupId = string.Empty;
                _orderCode = string.Empty;
                _transferContent = "Bấm Tạo mã đơn để sinh nội dung chuyển khoản tự động.";
                _qrUrl = string.Empty;
                _topupStatus = "cancelled";
                _payAmount = 0;
                _pollCount = 0;
                _statusText = !string.IsNullOrWhiteSpace(finalMessage)
                    ? finalMessage
                    : "Đơn nạp đã tự huỷ. Bấm Tạo mã đơn để tạo đơn mới.";

                ShowQrPlaceholder("Đơn đã tự huỷ. Bấm Tạo mã đơn để tạo QR mới.");
                RaiseAllTopupProperties();
            }
            finally
            {
                SetBusy(false);
            }
        }

        /// <summary>
        /// Success statuses; input is trimmed and lower-cased again here, so callers may pass raw
        /// server text.
        /// </summary>
        private static bool IsPaidStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            status = status.Trim().ToLowerInvariant();
            return status == "paid"
                || status == "credited"
                || status == "success"
                || status == "completed"
                || status == "complete";
        }

        /// <summary>
        /// Statuses after which polling stops; blank or unknown statuses are treated as still
        /// pending.
        /// </summary>
        private static bool IsFinalErrorStatus(string status)
        {
            if (string.IsNullOrWhiteSpace(status))
            {
                return false;
            }

            status = status.Trim().ToLowerInvariant();
            return status == "amount_mismatch"
                || status == "invalid_topup"
                || status == "user_not_found"
                || status == "expired"
                || status == "cancelled"
                || status == "canceled";
        }
        /// <summary>
        /// Carries a worker's result back to the UI thread; Message is never null, and Response may
        /// be null when the service is missing or the call failed.
        /// </summary>
        private sealed class TopupCallResult
        {
            public TopupCallResult(bool ok, AppsScriptApiResponse response, string message)
            {
                Ok = ok;
                Response = response;
                Message = message ?? string.Empty;
            }

            public bool Ok { get; private set; }
            public AppsScriptApiResponse Response { get; private set; }
            public string Message { get; private set; }
        }

        /// <summary>
        /// Runs on a worker thread and calls the service synchronously; a missing service gives a
        /// failed result with a fixed message instead of throwing.
        /// </summary>
        private TopupCallResult CreateTopupOrderWorker(CNCCreditPackage package)
        {
            if (_dataService == null)
            {
                return new TopupCallResult(false, null, "Dịch vụ nạp credit chưa sẵn sàng.");
            }

            AppsScriptApiResponse response;
            string message;
            var ok = _dataService.CreateTopupOrder(package, out response, out message);
            return new TopupCallResult(ok, response, message);
        }

        private TopupCallResult GetTopupStatusWorker(string topupId)
        {
            if (_dataService == null)
            {
                return new TopupCallResult(false, null, "Dịch vụ nạp credit chưa sẵn sàng.");
            }

            AppsScriptApiResponse response;
            string message;
            var ok = _dataService.GetTopupStatus(topupId, out response, out message);
            return new TopupCallResult(ok, response, message);
        }

        private TopupCallResult CancelTopupOrderWorker(string topupId)
        {
            if (_dataService == null)
            {
                return new TopupCallResult(false, null, "Dịch vụ nạp credit chưa sẵn sàng.");
            }

            AppsScriptApiResponse response;
            string message;
            var ok = _dataService.CancelTopupOrder(topupId, out response, out message);
            return new TopupCallResult(ok, response, message);
        }

        /// <summary>
        /// Merges a server reply into the order fields: only non-blank strings overwrite, so a
        /// partial reply keeps the values from earlier replies or settings.
        /// </summary>
        private void ApplyTopupResponse(AppsScriptApiResponse response)
        {
            if (response == null)
            {
                return;
            }

            // A non-blank id here is what lets timer ticks and manual checks query the order.
            if (!string.IsNullOrWhiteSpace(response.TopupId)) _topupId = response.TopupId;
            if (!string.IsNullOrWhiteSpace(response.OrderCode)) _orderCode = response.OrderCode;
            if (!string.IsNullOrWhiteSpace(response.TransferContent)) _transferContent = response.TransferContent;
            if (!string.IsNullOrWhiteSpace(response.QrUrl)) _qrUrl = response.QrUrl;
            if (!string.IsNullOrWhiteSpace(response.TopupStatus)) _topupStatus = response.TopupStatus;
            if (!string.IsNullOrWhiteSpace(response.BankName)) _bankName = response.BankName;
            if (!string.IsNullOrWhiteSpace(response.BankCode)) _bankCode = response.BankCode;
            if (!string.IsNullOrWhiteSpace(response.BankAccountNumber)) _bankAccountNumber = response.BankAccountNumber;
            if (!string.IsNullOrWhiteSpace(response.BankAccountName)) _bankAccountName = response.BankAccountName;
            // PayAmount is nullable; a reply without it leaves the previous amount, and an
            // explicit 0 makes the display fall back to the package amount.
            if (response.PayAmount.HasValue) _payAmount = response.PayAmount.Value;
        }

        /// <summary>
        /// Starting is skipped when already running, so repeated calls do not restart the 5-second
        /// interval.
        /// </summary>
        private void StartPolling()
        {
            if (!_statusTimer.IsEnabled)
            {
                _statusTimer.Start();
            }
        }

        /// <summary>
        /// The null check covers calls made while the timer is not yet assigned.
        /// </summary>
        private void StopPolling()
        {
            if (_statusTimer != null && _statusTimer.IsEnabled)
            {
                _statusTimer.Stop();
            }
        }

        /// <summary>
        /// The submit button is enabled only when idle and data is ready; its IsEnabled is set
        /// directly rather than bound.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _isBusy = busy;
            // Relies on _isTopupDataReady already being set, which is why
            // LoadTopupStartupDataAsync calls SetBusy(false) only after computing readiness.
            if (SubmitButton != null) SubmitButton.IsEnabled = !busy && _isTopupDataReady;
            OnPropertyChanged("CanSelectPackage");
            OnPropertyChanged("SubmitButtonText");
        }

        /// <summary>
        /// The bank properties are raised too because their getters depend on the loading flag.
        /// </summary>
        private void SetTopupLoading(bool loading, string text)
        {
            _isTopupLoading = loading;
            _topupLoadingText = text ?? string.Empty;
            OnPropertyChanged("IsTopupLoading");
            OnPropertyChanged("TopupLoadingText");
            OnPropertyChanged("BankName");
            OnPropertyChanged("BankAccountNumber");
            OnPropertyChanged("BankAccountName");
        }

        /// <summary>
        /// Returns true only if an order was created during this session, whether or not it was
        /// paid.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            StopPolling();
            DialogResult = TopupRequestCreated;
            Close();
        }

        /// <summary>
        /// Raises change notifications for every text and state property bound in the window; it
        /// does not touch the QR image or the loading properties.
        /// </summary>
        private void RaiseAllTopupProperties()
        {
            OnPropertyChanged("SelectedCreditText");
            OnPropertyChanged("SelectedAmountText");
            OnPropertyChanged("PayAmountText");
            OnPropertyChanged("BankName");
            OnPropertyChanged("BankAccountNumber");
            OnPropertyChanged("BankAccountName");
            OnPropertyChanged("TransferContent");
            OnPropertyChanged("OrderCode");
            OnPropertyChanged("StatusText");
            OnPropertyChanged("CanSelectPackage");
            OnPropertyChanged("SubmitButtonText");
        }

        /// <summary>
        /// Groups thousands with the current culture's separator and no decimals, then appends the
        /// dong sign; for example 50000 becomes 50,000đ under en-US.
        /// </summary>
        private static string FormatVnd(int amount)
        {
            return amount.ToString("N0", CultureInfo.CurrentCulture) + "đ";
        }

        /// <summary>
        /// A missing balance in the server reply shows a generic "updated" text instead of a
        /// number.
        /// </summary>
        private static string FormatCredit(int? value)
        {
            if (!value.HasValue)
            {
                return "đã cập nhật";
            }

            return value.Value.ToString("N0", CultureInfo.CurrentCulture) + " credit";
        }

        private void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first prevents a null call if the last handler is removed
            // between the check and the invocation.
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
