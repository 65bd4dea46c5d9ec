/*
 * Enforces a single running instance and hands control to an already open window when one exists.
 * OnStartup first claims a named mutex, then moves the working directory to the executable's
 * folder, adopts a stray properties file from the starting directory and loads the properties into
 * Installer. If RunAsSkype is set and a window titled "TORRAVIO ERP" is open, that window is
 * brought forward and this process exits. Otherwise a second instance brings the launcher window
 * forward and exits before any window of its own is created. Activation looks the window up by
 * exact title and then shows, focuses and repaints it.
 */
using Torravio.Auth.Components;

using Torravio.Instalator.Api;
using Torravio.Instalator.Helpers;

using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;


using System.Web;
using System.Windows;

namespace Torravio.Instalator;

/// <summary>
/// Interakční logika pro App.xaml
/// </summary>
public partial class App
{
    private static Mutex Mutex;

    const String MutexName = "TorravioInstaller666";

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hwnd, int nCmdShow);


    [DllImport("user32.dll")]
    private static extern IntPtr FindWindow(String lpClassName, String lpWindowName);

    [DllImport("user32.dll")]
    public static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wparam, IntPtr lparam);


    [DllImport("user32.dll")]
    public static extern int RegisterWindowMessage(String message);

    [DllImport("User32.dll", EntryPoint = "UpdateWindow", CharSet = CharSet.Auto)]
    static extern bool UpdateWindow(IntPtr hWnd);

    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = CharSet.Auto)]
    static extern bool IsIconic(IntPtr hWnd);

    protected override void OnStartup(StartupEventArgs e)
    {
        // Passing true requests ownership of the named mutex. createdNew is false when another
        // process already holds that name. The static field keeps the mutex alive for the life of
        // the process.
        Mutex = new Mutex(true, MutexName, out Boolean createdNew);

        // The starting directory is captured before the switch so AdoptStrayFile can still look
        // there; after the switch, relative paths such as Logger's "Logs" folder resolve under the
        // executable's folder.
        var appStartDirectory = Environment.CurrentDirectory;
        Environment.CurrentDirectory = AppContext.BaseDirectory;

        Helpers.Properties.AdoptStrayFile(appStartDirectory);

        var props = Helpers.Properties.Load();
        Installer.Properties = props;

        // This check runs before the mutex check, so even the first instance exits when the ERP
        // window is already open; a failure while activating is ignored and startup continues.
        if (props.RunAsSkype)
        {
            try
            {
                if (ActivateExistingWindow("TORRAVIO ERP", 3))
                {
                    Current.Shutdown();
                    return;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Fallback: Zamykání překrytí (Zabrání dvojitému spuštění .exe)
        if (!createdNew)
        {
            // Returning before base.OnStartup means the second process never opens its own window.
            ActivateExistingWindow("TORRAVIO ERP Launcher",1);
            Current.Shutdown();
            return;
        }

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _ = Mutex; // udržíme mutex naživu dokud neskončí OnExit
        base.OnExit(e);
    }


    /// <summary>
    /// A null class name matches any window class, so only the exact title decides the result.
    /// </summary>
    public Boolean ExistWindow(String windowName)
    {
        return FindWindow(null, windowName) != IntPtr.Zero;
    }
    /// <summary>
    /// Returns true when a window with that title was found, and false otherwise; nCmdShow is
    /// passed unchanged to ShowWindow.
    /// </summary>
    public Boolean ActivateExistingWindow(String windowName,int nCmdShow)
    {
        var hWndMain = FindWindow(null, windowName);

        if (hWndMain != IntPtr.Zero)
        {
            ShowWindow(hWndMain, nCmdShow);
            SetForegroundWindow(hWndMain);
            UpdateWindow(hWndMain);
            return true;
        }

        return false;
    }
}
