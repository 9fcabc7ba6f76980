// STAND-IN: a plain stand-in for CorelDRAW, the host program, which is not rebuilt here. It does
// the host's part for the FensaVia add-in and no more: it creates the add-in's WPF controls with an
// Application stand-in, as CorelDRAW does from AppUI.xslt, and shows them in one window: the toolbar
// button (ToolbarUI) at the top and the CNC Market docker (CNCMarketDockerLauncherUI) on the right.
// The Application stand-in has only what the add-in calls on it through `dynamic`; Import lists the
// imported file in the window instead of drawing it. Windows only (WPF).
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using FensaVia;

namespace CorelDrawStandIn
{
    public static class Program
    {
        public const string MarketDockerGuid = "28217FDF-D697-4C06-81EA-044C0049C066";

        [STAThread]
        public static void Main()
        {
            new System.Windows.Application().Run(new HostWindow());
        }
    }

    public sealed class HostWindow : Window
    {
        public HostWindow()
        {
            Title = "CorelDRAW (stand-in) - Untitled-1";
            Width = 1000;
            Height = 640;

            var imported = new ObservableCollection<string>();
            var docker = new Border { Width = 240, BorderThickness = new Thickness(1, 0, 0, 0), BorderBrush = System.Windows.Media.Brushes.LightGray };
            var app = new Application(this, docker, imported);

            var dockerToggle = new ToggleButton { Content = "CNC Market", IsChecked = true, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(8, 2, 8, 2) };
            dockerToggle.Checked += delegate { app.FrameWork.ShowDocker(Program.MarketDockerGuid); };
            dockerToggle.Unchecked += delegate { app.FrameWork.HideDocker(Program.MarketDockerGuid); };

            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(4) };
            toolbar.Children.Add(new ToolbarUI(app) { Width = 32, Height = 32 });
            toolbar.Children.Add(dockerToggle);
            docker.Child = new CNCMarketDockerLauncherUI(app);

            var page = new DockPanel { Margin = new Thickness(12) };
            var caption = new TextBlock { Text = "Các file đã import vào tài liệu đang mở:", Margin = new Thickness(0, 0, 0, 6) };
            DockPanel.SetDock(caption, Dock.Top);
            page.Children.Add(caption);
            page.Children.Add(new ListBox { ItemsSource = imported });

            var root = new DockPanel();
            DockPanel.SetDock(toolbar, Dock.Top);
            DockPanel.SetDock(docker, Dock.Right);
            root.Children.Add(toolbar);
            root.Children.Add(docker);
            root.Children.Add(page);
            Content = root;
        }
    }

    public sealed class Application
    {
        public Application(Window window, UIElement docker, ObservableCollection<string> imported)
        {
            ActiveDocument = new Document(new Layer(imported));
            AppWindow = new AppWindow(window);
            FrameWork = new FrameWork(docker);
        }

        public Document ActiveDocument { get; private set; }
        public AppWindow AppWindow { get; private set; }
        public FrameWork FrameWork { get; private set; }

        public Layer ActiveLayer
        {
            get { return ActiveDocument.ActiveLayer; }
        }

        public StructImportOptions CreateStructImportOptions()
        {
            return new StructImportOptions();
        }
    }

    public sealed class Document
    {
        public Document(Layer layer)
        {
            ActiveLayer = layer;
        }

        public Layer ActiveLayer { get; private set; }

        /// <summary>
        /// Empty in this stub, so calling it changes nothing; in CorelDRAW, Document.Activate makes
        /// this document the active one.
        /// </summary>
        public void Activate()
        {
        }
    }

    public sealed class Layer
    {
        private readonly ObservableCollection<string> _imported;

        public Layer(ObservableCollection<string> imported)
        {
            _imported = imported;
        }

        /// <summary>
        /// Empty here, whereas CorelDRAW's Layer.Activate makes this layer the active layer of its
        /// document.
        /// </summary>
        public void Activate()
        {
        }

        /// <summary>
        /// The filter and options arguments are ignored and the file is never opened, so the
        /// add-in's choices of filter, linking or layer handling have no effect here.
        /// </summary>
        public void Import(string fileName, int filter, StructImportOptions options)
        {
            _imported.Add(DateTime.Now.ToString("HH:mm:ss") + "  " + fileName);
        }
    }

    public sealed class StructImportOptions
    {
        public bool LinkBitmapExternally { get; set; }
        public bool MaintainLayers { get; set; }
    }

    public sealed class AppWindow
    {
        private readonly Window _window;

        public AppWindow(Window window)
        {
            _window = window;
        }

        public bool Active
        {
            get { return _window.IsActive; }
        }

        public void Activate()
        {
            _window.Activate();
        }
    }

    public sealed class FrameWork
    {
        private readonly UIElement _marketDocker;

        public FrameWork(UIElement marketDocker)
        {
            _marketDocker = marketDocker;
        }

        /// <summary>
        /// Any GUID other than the market docker's is silently ignored, while CorelDRAW shows
        /// whichever docker the GUID names.
        /// </summary>
        public void ShowDocker(string guid)
        {
            if (string.Equals(guid, Program.MarketDockerGuid, StringComparison.OrdinalIgnoreCase)) _marketDocker.Visibility = Visibility.Visible;
        }

        public void HideDocker(string guid)
        {
            if (string.Equals(guid, Program.MarketDockerGuid, StringComparison.OrdinalIgnoreCase)) _marketDocker.Visibility = Visibility.Collapsed;
        }
    }
}
