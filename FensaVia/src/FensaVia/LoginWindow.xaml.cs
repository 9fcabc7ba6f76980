/*
 * Sign-in dialog that checks credentials through the service and reports the result with flags, so
 * after ShowDialog the caller can tell a login, a switch to registration and a plain close apart.
 * A remembered account fills in the identifier on load, and the forgot-password dialog opens as a
 * nested modal that uses the same service instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FensaVia.Services;

namespace FensaVia
{
    public partial class LoginWindow : Window
    {
        private readonly CNCMarketDataService _dataService;

        public LoginWindow(CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            _dataService = dataService;
            CorelWindowHelper.PrepareForCorel(this, Owner);

            Loaded += LoginWindow_Loaded;
        }

        /// <summary>
        /// Set only together with DialogResult true after a successful Login call.
        /// </summary>
        public bool LoginSucceeded { get; private set; }

        /// <summary>
        /// Set along with DialogResult false, so this flag is what separates the switch to
        /// registration from a plain close.
        /// </summary>
        public bool OpenRegisterRequested { get; private set; }

        private void LoginWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            // With a remembered account, focus skips to the password box since the identifier is
            // already filled in.
            if (_dataService != null && _dataService.HasRememberedAccount)
            {
                IdentifierTextBox.Text = _dataService.RememberedIdentifier;
                RememberAccountCheckBox.IsChecked = true;
                PasswordInput.Focus();
                Keyboard.Focus(PasswordInput);
            }
            else
            {
                IdentifierTextBox.Focus();
                Keyboard.Focus(IdentifierTextBox);
            }
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string identifier = IdentifierTextBox.Text;
            string password = PasswordInput.Password;
            string message;
            // IsChecked is nullable; an indeterminate state counts as false.
            bool remember = RememberAccountCheckBox.IsChecked.GetValueOrDefault();

            // Runs synchronously on the UI thread; on failure the service's message is shown and
            // the dialog stays open.
            bool ok = _dataService.Login(identifier, password, remember, out message);
            if (!ok)
            {
                MessageBox.Show(this, message, "Đăng nhập", MessageBoxButton.OK, MessageBoxImage.Warning);
                IdentifierTextBox.Focus();
                Keyboard.Focus(IdentifierTextBox);
                return;
            }

            LoginSucceeded = true;
            DialogResult = true;
            Close();
        }

        private void RegisterLinkButton_Click(object sender, RoutedEventArgs e)
        {
            OpenRegisterRequested = true;
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Handles a mouse event rather than a button click; setting Owner keeps the reset dialog
        /// modal over this window, and its result is ignored.
        /// </summary>
        private void ForgotPassword_Click(object sender, MouseButtonEventArgs e)
        {
            ForgotPasswordWindow window = new ForgotPasswordWindow(_dataService);
            window.Owner = this;
            window.ShowDialog();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Moves the caret to the end so that focusing a prefilled box appends instead of inserting
        /// at the start; other senders, such as a PasswordBox, are ignored.
        /// </summary>
        private void Input_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null && !string.IsNullOrEmpty(tb.Text))
                tb.CaretIndex = tb.Text.Length;
        }
    }
}
