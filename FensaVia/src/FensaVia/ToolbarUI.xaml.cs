/*
 * A WPF toolbar control for the host application that shows a logo and opens one shared
 * CNCMarketUI window. The constructor keeps the host app object and passes it to CorelApp; if none
 * was given, the Loaded handler and the button click each try to borrow one from CorelApp. The
 * market window lives in a static field, so every toolbar instance reuses it until it closes. The
 * docker helpers use late-bound dynamic calls, swallow errors and return a success flag.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace FensaVia
{
    public partial class ToolbarUI : UserControl
    {
        // Đối tượng Application mà CorelDRAW truyền vào constructor
        private dynamic _cdrApp;

        /// <summary>
        /// The same fixed ID is passed to both HideDocker and ShowDocker, so both calls act on one
        /// docker.
        /// </summary>
        private const string DockerGuid = "28217FDF-D697-4C06-81EA-044C0049C066";

        /// <summary>
        /// Static, so all ToolbarUI instances share one window; the Closed handler resets it to
        /// null so the next click builds a new one.
        /// </summary>
        private static CNCMarketUI _marketWindow;

        /// <summary>
        /// Chains to the main constructor with null, which leaves _cdrApp to be filled in by the
        /// Loaded handler or by the button click.
        /// </summary>
        public ToolbarUI() : this(null)
        {
        }

        public ToolbarUI(object app)
        {
            CorelSafeGuard.Install();
            InitializeComponent();
            if (app != null)
            {
                _cdrApp = app;
                // If registering the app with CorelApp throws, the error is ignored and _cdrApp
                // still holds the object for this control.
                try
                {
                    CorelApp.SetApp(_cdrApp);
                }
                catch
                {
                }
            }
            this.Loaded += ToolbarUI_Loaded;
        }

        private void ToolbarUI_Loaded(object sender, RoutedEventArgs e)
        {
            LoadLogo();

            // Nếu app chưa được truyền vào constructor, thử mượn từ CorelApp helper.
            // KHÔNG tự tạo instance mới ở đây - dùng chung app của Toolbar.
            if (_cdrApp == null)
            {
                try
                {
                    _cdrApp = CorelApp.GetApp();
                    if (_cdrApp != null)
                    {
                        try { CorelApp.SetApp(_cdrApp); } catch { }
                    }
                }
                catch
                {
                    _cdrApp = null;
                }
            }
        }

        private void LoadLogo()
        {
            try
            {
                // If the assembly location has no directory, this falls back to an empty string,
                // so both candidate paths become relative.
                string dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? string.Empty;
                string logoBesideDll = Path.Combine(dir, "Logo.png");
                string logoInResourceFolder = Path.Combine(dir, "Resource", "Logo.png");

                Uri logoUri;
                // Lookup order is Logo.png beside the DLL, then Resource\Logo.png, then the
                // resource embedded in the assembly.
                if (File.Exists(logoBesideDll))
                {
                    logoUri = new Uri(logoBesideDll, UriKind.Absolute);
                }
                else if (File.Exists(logoInResourceFolder))
                {
                    logoUri = new Uri(logoInResourceFolder, UriKind.Absolute);
                }
                else
                {
                    logoUri = new Uri("pack://application:,,,/FensaVia;component/Resource/Logo.png", UriKind.Absolute);
                }

                var bmp = new BitmapImage();
                bmp.BeginInit();
                // OnLoad reads the whole image during EndInit, so no file stays open; Freeze then
                // makes the bitmap read-only.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.UriSource = logoUri;
                bmp.EndInit();
                bmp.Freeze();
                ImgLogo.Source = bmp;
            }
            catch
            {
                // Keep toolbar usable even if logo file cannot be resolved.
            }
        }

        /// <summary>
        /// Returns true whenever AppWindow can be read, even when it is null; returns false only
        /// for a null app or when a call throws.
        /// </summary>
        private bool TryActivateAppWindow()
        {
            if (_cdrApp == null) return false;

            try
            {
                if (_cdrApp.AppWindow != null)
                {
                    try
                    {
                        // If reading Active throws, the catch calls Activate anyway; a second
                        // failure there reaches the outer catch and yields false.
                        if (!_cdrApp.AppWindow.Active)
                        {
                            _cdrApp.AppWindow.Activate();
                        }
                    }
                    catch
                    {
                        _cdrApp.AppWindow.Activate();
                    }
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryHideDocker()
        {
            if (_cdrApp == null) return false;

            // Dynamic binding throws when a member is missing, so the FrameWork spelling is tried
            // first and Framework second; the first call that succeeds returns true.
            try
            {
                _cdrApp.FrameWork.HideDocker(DockerGuid);
                return true;
            }
            catch
            {
            }

            try
            {
                _cdrApp.Framework.HideDocker(DockerGuid);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private bool TryRefreshDocker()
        {
            if (_cdrApp == null) return false;

            // The results of activating and hiding are ignored; only whether ShowDocker succeeds
            // decides the return value.
            TryActivateAppWindow();

            // Refresh hard: hide rồi show lại để ép Corel reconstruct UI sau thao tác nhập trong dialog.
            TryHideDocker();
            try
            {
                _cdrApp.FrameWork.ShowDocker(DockerGuid);
                return true;
            }
            catch
            {
            }
            try
            {
                _cdrApp.Framework.ShowDocker(DockerGuid);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private void BtnMain_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Đảm bảo app luôn còn hợp lệ
                if (_cdrApp == null)
                {
                    try
                    {
                        _cdrApp = CorelApp.GetApp();
                        if (_cdrApp != null)
                        {
                            try { CorelApp.SetApp(_cdrApp); } catch { }
                        }
                    }
                    catch
                    {
                        _cdrApp = null;
                    }
                }

                if (_cdrApp == null)
                {
                    MessageBox.Show("Không lấy được Corel app.", "CNCMarket");
                    return;
                }

                // A visible window is reused: it is restored from minimized, then Topmost is set
                // and cleared to bring it to the front without pinning it there.
                if (_marketWindow != null && _marketWindow.IsVisible)
                {
                    if (_marketWindow.WindowState == WindowState.Minimized)
                        _marketWindow.WindowState = WindowState.Normal;
                    _marketWindow.Activate();
                    _marketWindow.Topmost = true;
                    _marketWindow.Topmost = false;
                    _marketWindow.Focus();
                    return;
                }

                _marketWindow = new CNCMarketUI(_cdrApp);
                _marketWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _marketWindow.ShowInTaskbar = true;
                // Clearing the static field on close lets the IsVisible check above fall through
                // to creating a fresh window.
                _marketWindow.Closed += (s, args) =>
                {
                    _marketWindow = null;
                };
                _marketWindow.Show();
                _marketWindow.Activate();
            }
            catch (Exception ex)
            {
                // Any failure while opening the window is shown as a message box instead of
                // propagating into the host.
                MessageBox.Show(ex.Message, "CNCMarket");
            }
        }
    }
}
