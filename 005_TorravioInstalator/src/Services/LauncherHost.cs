/*
 * Adapts a WPF Window to ILauncherHost, running each resize and close through the window's
 * Dispatcher, so callers off the UI thread can use it.
 */
using System.Windows;

namespace Torravio.Instalator.Services;

/// <summary>ILauncherHost over the WPF MainWindow.</summary>
public sealed class LauncherHost : ILauncherHost
{
    private readonly Window _window;

    public LauncherHost(Window window) => _window = window;

    public void ResizeWindow(double width, double height) => _window.Dispatcher.Invoke(() =>
    {
        _window.Width = width;
        _window.Height = height;
    });

    public void Close() => _window.Dispatcher.Invoke(_window.Close);
}
