/*
 * Sign-up dialog that sends the entered fields to the service's RegisterUser and reports the
 * outcome with flags. All validation, including the password confirmation, is left to the service,
 * which returns a message on failure. On success the dialog closes with RegisterSucceeded set, and
 * the login link closes it with OpenLoginRequested set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FensaVia.Services;

namespace FensaVia
{
    public partial class RegisterWindow : Window
    {
        private readonly CNCMarketDataService _dataService;

        public RegisterWindow(CNCMarketDataService dataService)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            _dataService = dataService;
            CorelWindowHelper.PrepareForCorel(this, Owner);

            Loaded += RegisterWindow_Loaded;
        }

        /// <summary>
        /// Set only together with DialogResult true after RegisterUser succeeds.
        /// </summary>
        public bool RegisterSucceeded { get; private set; }

        /// <summary>
        /// Set along with DialogResult false, so the caller must check it to tell a switch to login
        /// from a plain close.
        /// </summary>
        public bool OpenLoginRequested { get; private set; }

        private void RegisterWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Activate();
            DisplayNameTextBox.Focus();
            Keyboard.Focus(DisplayNameTextBox);
        }

        private void SubmitButton_Click(object sender, RoutedEventArgs e)
        {
            string displayName = DisplayNameTextBox.Text;
            string phone = PhoneTextBox.Text;
            string email = EmailTextBox.Text;
            string password = PasswordInput.Password;
            string confirm = ConfirmPasswordInput.Password;
            string message;

            // The raw fields go to the service unchanged; it decides validity and explains any
            // rejection in message.
            bool ok = _dataService.RegisterUser(displayName, phone, email, password, confirm, out message);
            if (!ok)
            {
                MessageBox.Show(this, message, "Đăng ký", MessageBoxButton.OK, MessageBoxImage.Warning);
                // If the failure message mentions "email", the email box gets focus with its text
                // selected for retyping; other failures leave focus where it was.
                if (!string.IsNullOrWhiteSpace(message) && message.IndexOf("email", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    EmailTextBox.Focus();
                    EmailTextBox.SelectAll();
                }
                return;
            }

            RegisterSucceeded = true;
            DialogResult = true;
            Close();
        }

        private void LoginLinkButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLoginRequested = true;
            DialogResult = false;
            Close();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// Moves the caret to the end of a prefilled TextBox when it gains focus; PasswordBox
        /// senders cast to null and are skipped.
        /// </summary>
        private void Input_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            TextBox tb = sender as TextBox;
            if (tb != null && !string.IsNullOrEmpty(tb.Text))
                tb.CaretIndex = tb.Text.Length;
        }
    }
}
