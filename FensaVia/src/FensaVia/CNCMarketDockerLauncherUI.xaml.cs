/*
 * A docker control that opens one shared market window and passes it the host application object,
 * which comes from the constructor or, failing that, from CorelApp.GetApp on load or on click.
 * Each time an object is obtained it is also handed to CorelApp.SetApp, and failures there are
 * ignored. Because the window field is static, a click on any instance brings back the open window
 * instead of creating a second one. The Closed handler clears the field, so the next click builds
 * a new window, and errors while opening are logged and shown to the user.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace FensaVia
{
    public partial class CNCMarketDockerLauncherUI : UserControl
    {
        private dynamic _cdrApp;
        /// <summary>
        /// Static, so every launcher instance shares this one window; null means no window is open.
        /// </summary>
        private static CNCMarketUI _marketWindow;

        public CNCMarketDockerLauncherUI()
            : this(null)
        {
        }

        public CNCMarketDockerLauncherUI(dynamic app)
        {
            // Install acts only on its first call, so every instance can call it without attaching
            // the handlers twice.
            CorelSafeGuard.Install();
            InitializeComponent();

            if (app != null)
            {
                _cdrApp = app;
                try { CorelApp.SetApp(_cdrApp); } catch { }
            }

            Loaded += CNCMarketDockerLauncherUI_Loaded;
        }

        private void CNCMarketDockerLauncherUI_Loaded(object sender, RoutedEventArgs e)
        {
            // Skipped when the constructor already received an app object.
            if (_cdrApp != null) return;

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

        private void OpenMarketButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_cdrApp == null)
                {
                    try
                    {
                        _cdrApp = CorelApp.GetApp();
                    }
                    catch
                    {
                        _cdrApp = null;
                    }

                    if (_cdrApp != null)
                    {
                        try { CorelApp.SetApp(_cdrApp); } catch { }
                    }
                }

                // A window that is still referenced but hidden fails this check and gets replaced
                // by a new window rather than reused.
                if (_marketWindow != null && _marketWindow.IsVisible)
                {
                    if (_marketWindow.WindowState == WindowState.Minimized)
                    {
                        _marketWindow.WindowState = WindowState.Normal;
                    }

                    _marketWindow.Activate();
                    return;
                }

                _marketWindow = new CNCMarketUI(_cdrApp);
                _marketWindow.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                _marketWindow.ShowInTaskbar = true;
                // Clearing the field on close keeps the check above from reaching a closed window,
                // which cannot be shown again.
                _marketWindow.Closed += delegate { _marketWindow = null; };
                _marketWindow.Show();
                _marketWindow.Activate();
            }
            catch (Exception ex)
            {
                CorelSafeGuard.Log("OpenMarketButton_Click", ex);
                MessageBox.Show("Không mở được UI CNC Market. Xem log tại Documents\\FensaVia\\Logs\\crash.log\n\n" + ex.Message, "CNC Market", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
