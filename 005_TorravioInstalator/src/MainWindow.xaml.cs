/*
 * Hosts the Blazor LauncherShell component inside the WPF window and keeps a tray icon that stands
 * in for the window while it is minimized. The constructor builds the DI container that the web
 * view uses, sets the WebView2 data folder and registers the root component. Minimizing hides the
 * window and removes it from the taskbar, and clicking the tray icon restores it. On close, the
 * tray icon, the web view and then the service provider are disposed.
 */
using Torravio.Auth.Components;
using Torravio.Instalator.Api;
using Torravio.Instalator.Components;
using Torravio.Instalator.Services;

using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.Extensions.DependencyInjection;

using System.Drawing;
using System.IO;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Forms;
using Icon = System.Drawing.Icon;

namespace Torravio.Instalator;

public partial class MainWindow : Window
{
    private readonly ServiceProvider _services;
    private readonly NotifyIcon _trayIcon;

    public MainWindow()
    {
        InitializeComponent();
        // Before layout, ActualWidth and ActualHeight are still 0, so this first call uses only
        // the screen size; Window_Loaded centers the window again once its real size is known.
        CenterWindowOnScreen();

        var services = new ServiceCollection();
        services.AddWpfBlazorWebView();
        services.AddTorravioAuthComponents(o => { o.BaseUrl = LauncherAuthClient.ResolveBaseUrl(); });
        services.AddLauncherServices(new LauncherHost(this));
        _services = services.BuildServiceProvider();

        // Keeps the WebView2 profile under the user's local application data folder rather than
        // next to the executable.
        blazorWebView.BlazorWebViewInitializing += (_, e) =>
            e.UserDataFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Torravio", "Launcher", "WebView2");
        blazorWebView.RootComponents.Add(new RootComponent
        {
            Selector = "#app",
            ComponentType = typeof(LauncherShell)
        });
        blazorWebView.Services = _services;

        // "A.ico" is a relative path, so it resolves against the current directory that App sets
        // to the executable's folder.
        _trayIcon = new NotifyIcon
        {
            Icon = new Icon("A.ico"),
            Visible = true
        };
        _trayIcon.MouseClick += OnTrayIconClick;
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        CenterWindowOnScreen();
    }

    private void CenterWindowOnScreen()
    {
        double screenWidth = System.Windows.SystemParameters.PrimaryScreenWidth;
        double screenHeight = System.Windows.SystemParameters.PrimaryScreenHeight;

        double windowWidth = this.ActualWidth;
        double windowHeight = this.ActualHeight;

        this.Left = (screenWidth - windowWidth) / 2;
        this.Top = (screenHeight - windowHeight) / 2;
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);

        if (WindowState == WindowState.Minimized)
        {
            Hide();
            ShowInTaskbar = false;
        }

        if (WindowState == WindowState.Normal)
        {
            Show();
            ShowInTaskbar = true;
        }
    }

    private void OnTrayIconClick(object? sender, EventArgs e)
    {
        Show();
        WindowState = WindowState.Normal;
        ShowInTaskbar = true;
    }

    /// <summary>
    /// The service provider is disposed last because the web view was built from it; a failure
    /// while disposing the web view is logged so that this disposal still runs.
    /// </summary>
    protected override async void OnClosed(EventArgs e)
    {
        base.OnClosed(e);
        _trayIcon.Dispose();
        try { await blazorWebView.DisposeAsync(); }
        catch (Exception ex) { Logger.LogException(ex); }
        _services.Dispose();
    }

}
