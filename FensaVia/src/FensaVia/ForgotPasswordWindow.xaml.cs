/*
 * Runs the password-reset flow: the user asks for a one-time code for an identifier, then sends
 * that code with a new password. Both service calls run on a thread-pool task while SetBusy locks
 * the inputs, and the handlers resume on the UI thread to update it. After a code request,
 * StartOtpCountdown reads the service's last-reset properties to set two nullable deadlines, the
 * code expiry and the resend cooldown. A one-second DispatcherTimer refreshes the countdown text
 * from those deadlines, and ApplyEnabledState turns them into the request button's enabled state
 * and label.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using FensaVia.Services;

namespace FensaVia
{
    public partial class ForgotPasswordWindow : Window
    {
        /// <summary>
        /// Passed in by the caller (LoginWindow hands over its own instance); every use in this
        /// class checks it for null first.
        /// </summary>
        private readonly CNCMarketDataService _dataService;
        /// <summary>
        /// DispatcherTimer ticks on the UI thread, so the tick handler can touch controls directly;
        /// it is stopped on close so no tick fires afterwards.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _countdownTimer;
        /// <summary>
        /// True while a service call is in flight; the async void click handlers return early on
        /// it, because awaiting gives the UI a chance to raise another click.
        /// </summary>
        private bool _isBusy;
        /// <summary>
        /// Local deadline for the current code; null means no active code, and UpdateCountdownUi
        /// then collapses the countdown panel.
        /// </summary>
        private DateTime? _codeExpireAt;
        /// <summary>
        /// Time until which the request button stays disabled; set 60 seconds after each countdown
        /// start and cleared whenever the code stops or expires.
        /// </summary>
        private DateTime? _resendEnableAt;

        public ForgotPasswordWindow(CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            _dataService = dataService;
            _countdownTimer = new System.Windows.Threading.DispatcherTimer();
            _countdownTimer.Interval = TimeSpan.FromSeconds(1);
            _countdownTimer.Tick += CountdownTimer_Tick;
            CorelWindowHelper.PrepareForCorel(this, Owner);
            Loaded += ForgotPasswordWindow_Loaded;
            Closed += ForgotPasswordWindow_Closed;
        }

        private void ForgotPasswordWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            IdentifierTextBox.Focus();
            Keyboard.Focus(IdentifierTextBox);
            // Sets the first request-button label; with both deadlines null this is the initial
            // "send code" text.
            ApplyEnabledState();
        }

        private void ForgotPasswordWindow_Closed(object sender, EventArgs e)
        {
            _countdownTimer.Stop();
            // Mouse.OverrideCursor is application-wide, so a wait cursor set by SetBusy would
            // outlive the window if it closed during a request.
            Mouse.OverrideCursor = null;
        }

        private async void RequestCodeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            string identifier = (IdentifierTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(identifier))
            {
                SetStatus("Vui lòng nhập tài khoản, số điện thoại hoặc email đã đăng ký.", true);
                IdentifierTextBox.Focus();
                return;
            }

            SetBusy(true, "Đang gửi mã xác nhận...");
            string message = string.Empty;
            // The out parameter is captured by the closure and read only after the await, once the
            // task has finished.
            bool ok = await Task.Run(delegate
            {
                return _dataService != null && _dataService.RequestPasswordReset(identifier, out message);
            });

            SetBusy(false, message);
            // A failed request that still reports an expiry starts the countdown too; in that case
            // focus goes back to the identifier box instead of the code box.
            bool hasServerCountdown = _dataService != null && (_dataService.LastPasswordResetExpireSeconds > 0 || _dataService.LastPasswordResetExpireAt.HasValue);
            if (ok || hasServerCountdown)
            {
                StartOtpCountdown();
                string delivery = BuildDeliveryMessage();
                // An unrecognised delivery value yields an empty string, which leaves the previous
                // delivery hint unchanged.
                if (!string.IsNullOrWhiteSpace(delivery)) DeliveryTextBlock.Text = delivery;

                if (ok)
                {
                    CodeTextBox.Focus();
                    Keyboard.Focus(CodeTextBox);
                }
                else
                {
                    IdentifierTextBox.Focus();
                    Keyboard.Focus(IdentifierTextBox);
                }
            }
            else
            {
                // Passing false clears the deadlines but keeps the countdown panel and its last
                // text visible.
                StopOtpCountdown(false);
                IdentifierTextBox.Focus();
                Keyboard.Focus(IdentifierTextBox);
            }
        }

        private async void ResetPasswordButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // No checks are made here; the service validates the code and both passwords and
            // explains any rejection in message.
            string identifier = (IdentifierTextBox.Text ?? string.Empty).Trim();
            string code = (CodeTextBox.Text ?? string.Empty).Trim();
            string newPassword = NewPasswordInput.Password ?? string.Empty;
            string confirmPassword = ConfirmPasswordInput.Password ?? string.Empty;

            SetBusy(true, "Đang đặt lại mật khẩu...");
            string message = string.Empty;
            bool ok = await Task.Run(delegate
            {
                return _dataService != null && _dataService.ResetPassword(identifier, code, newPassword, confirmPassword, out message);
            });

            SetBusy(false, message);
            if (ok)
            {
                // Hides the countdown before closing; DialogResult true becomes the return value
                // of ShowDialog for the opener.
                StopOtpCountdown(true);
                MessageBox.Show(this, message, "Quên mật khẩu", MessageBoxButton.OK, MessageBoxImage.Information);
                DialogResult = true;
                Close();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Enabling the buttons is left to ApplyEnabledState so the resend cooldown is respected;
        /// the status always uses the muted colour, even for a failure message.
        /// </summary>
        private void SetBusy(bool busy, string status)
        {
            _isBusy = busy;
            IdentifierTextBox.IsEnabled = !busy;
            CodeTextBox.IsEnabled = !busy;
            NewPasswordInput.IsEnabled = !busy;
            ConfirmPasswordInput.IsEnabled = !busy;
            Mouse.OverrideCursor = busy ? Cursors.Wait : null;
            SetStatus(status, false);
            ApplyEnabledState();
        }

        private void ApplyEnabledState()
        {
            bool notBusy = !_isBusy;
            // Example: with _resendEnableAt 45.2 s ahead, Ceiling gives 46 and the label reads
            // "...46s"; Max keeps it from ever showing 0.
            bool sendingDisabled = _resendEnableAt.HasValue && DateTime.Now < _resendEnableAt.Value;
            RequestCodeButton.IsEnabled = notBusy && !sendingDisabled;
            ResetPasswordButton.IsEnabled = notBusy;

            if (sendingDisabled)
            {
                int seconds = Math.Max(1, (int)Math.Ceiling((_resendEnableAt.Value - DateTime.Now).TotalSeconds));
                RequestCodeButton.Content = "Gửi lại sau " + seconds.ToString(CultureInfo.InvariantCulture) + "s";
            }
            else if (_codeExpireAt.HasValue && DateTime.Now < _codeExpireAt.Value)
            {
                RequestCodeButton.Content = "Gửi lại mã OTP";
            }
            else
            {
                RequestCodeButton.Content = "Gửi mã xác nhận";
            }
        }

        private void SetStatus(string message, bool isWarning)
        {
            StatusTextBlock.Text = message ?? string.Empty;
            // FindResource throws if no MutedBrush resource can be found from this window.
            StatusTextBlock.Foreground = isWarning ? System.Windows.Media.Brushes.Firebrick : (System.Windows.Media.Brush)FindResource("MutedBrush");
        }

        private void StartOtpCountdown()
        {
            // The default is 10 minutes; a relative server lifetime wins over an absolute one, so
            // LastPasswordResetExpireSeconds = 300 gives 5 minutes.
            DateTime expireAt = DateTime.Now.AddMinutes(10);
            if (_dataService != null)
            {
                if (_dataService.LastPasswordResetExpireSeconds > 0)
                {
                    expireAt = DateTime.Now.AddSeconds(_dataService.LastPasswordResetExpireSeconds);
                }
                else if (_dataService.LastPasswordResetExpireAt.HasValue)
                {
                    expireAt = _dataService.LastPasswordResetExpireAt.Value;
                }
            }

            // A deadline less than 10 s away, already past, or more than an hour ahead is replaced
            // by the 10-minute default.
            if (expireAt <= DateTime.Now.AddSeconds(10) || expireAt > DateTime.Now.AddHours(1))
            {
                expireAt = DateTime.Now.AddMinutes(10);
            }

            _codeExpireAt = expireAt;
            // The cooldown is a fixed 60 s, independent of the code's lifetime.
            _resendEnableAt = DateTime.Now.AddSeconds(60);
            CountdownBorder.Visibility = Visibility.Visible;
            // Stop then Start restarts the interval from now; the direct UpdateCountdownUi call
            // paints at once instead of waiting a second.
            _countdownTimer.Stop();
            _countdownTimer.Start();
            UpdateCountdownUi();
        }

        /// <summary>
        /// Pass true to also clear the countdown and delivery texts and collapse the panel.
        /// </summary>
        private void StopOtpCountdown(bool hide)
        {
            _countdownTimer.Stop();
            _codeExpireAt = null;
            _resendEnableAt = null;
            if (hide)
            {
                CountdownTextBlock.Text = string.Empty;
                DeliveryTextBlock.Text = string.Empty;
                CountdownBorder.Visibility = Visibility.Collapsed;
            }
            ApplyEnabledState();
        }

        private void CountdownTimer_Tick(object sender, EventArgs e)
        {
            UpdateCountdownUi();
        }

        private void UpdateCountdownUi()
        {
            if (!_codeExpireAt.HasValue)
            {
                CountdownBorder.Visibility = Visibility.Collapsed;
                ApplyEnabledState();
                return;
            }

            TimeSpan remaining = _codeExpireAt.Value - DateTime.Now;
            // On expiry the panel stays visible with an expired notice, and clearing both
            // deadlines re-enables the request button with its initial label.
            if (remaining.TotalSeconds <= 0)
            {
                _countdownTimer.Stop();
                _codeExpireAt = null;
                _resendEnableAt = null;
                CountdownBorder.Visibility = Visibility.Visible;
                CountdownTextBlock.Text = "Mã OTP đã hết hạn. Bấm Gửi lại mã để lấy mã mới.";
                DeliveryTextBlock.Text = string.Empty;
                ApplyEnabledState();
                return;
            }

            // Example: 125.3 s left → Ceiling 126 → 2 minutes, 6 seconds → "02:06".
            int totalSeconds = Math.Max(0, (int)Math.Ceiling(remaining.TotalSeconds));
            int minutes = totalSeconds / 60;
            int seconds = totalSeconds % 60;
            CountdownTextBlock.Text = "Mã OTP còn hiệu lực: " + minutes.ToString("00", CultureInfo.InvariantCulture) + ":" + seconds.ToString("00", CultureInfo.InvariantCulture);
            ApplyEnabledState();
        }

        /// <summary>
        /// Turns the service's delivery field from the last reset request into a hint; the
        /// comparisons ignore case, and null or unknown values return an empty string.
        /// </summary>
        private string BuildDeliveryMessage()
        {
            if (_dataService == null) return string.Empty;

            string email = _dataService.LastPasswordResetEmail;
            string delivery = _dataService.LastPasswordResetDelivery;
            string emailStatus = _dataService.LastPasswordResetEmailStatus;

            if (string.Equals(delivery, "email", StringComparison.OrdinalIgnoreCase))
            {
                // A blank email address falls back to generic wording.
                string target = string.IsNullOrWhiteSpace(email) ? "email đăng ký" : email;
                return "OTP đã gửi đến " + target + ". Kiểm tra cả Hộp thư đến, Spam/Quảng cáo.";
            }
            if (string.Equals(delivery, "manual", StringComparison.OrdinalIgnoreCase))
                return "Email đang tắt trong 07_SETTINGS. Chỉ dùng chế độ này để test nội bộ.";
            if (string.Equals(delivery, "rate_limited", StringComparison.OrdinalIgnoreCase))
                return "Mã OTP trước đó vẫn còn hiệu lực. Chờ hết 60 giây để gửi lại mã mới.";
            if (string.Equals(delivery, "email_failed", StringComparison.OrdinalIgnoreCase))
                return "OTP chưa gửi được. Kiểm tra cấu hình SMTP trên AZDIGI rồi bấm gửi lại mã.";

            return string.Empty;
        }
    }
}
