using Bunit;
using Microsoft.Extensions.DependencyInjection;
using Torravio.Auth.Components;
using Torravio.Instalator.Components;
using Torravio.Instalator.Helpers;
using Torravio.Instalator.Services;
using Xunit;

namespace Torravio.Tests.Launcher;

/// <summary>The window around the launcher: records what the launcher asks of it.</summary>
public sealed class TestLauncherHost : ILauncherHost
{
    public (double Width, double Height)? Size { get; private set; }
    public bool Closed { get; private set; }
    public void ResizeWindow(double width, double height) => Size = (width, height);
    public void Close() => Closed = true;
}

[CollectionDefinition("Launcher", DisableParallelization = true)]
public sealed class LauncherCollection;

/// <summary>
/// The launcher as MainWindow joins it (AddTorravioAuthComponents, AddLauncherServices) with a fresh
/// properties.json and no installed builds; Installer.Client points at the stand-in update service.
/// </summary>
[Collection("Launcher")]
public abstract class LauncherTestContext : BunitContext
{
    protected readonly TestLauncherHost Host = new();
    protected static string AuthUrl => StubServer.Url.TrimEnd('/');

    protected LauncherTestContext()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Installer.Properties = null!;
        File.Delete(Properties.FilePath);
        foreach (var directory in Directory.GetDirectories(Installer.CurrentDirectory))
            if (Version.TryParse(Path.GetFileName(directory), out _))
                Directory.Delete(directory, recursive: true);
        Installer.Client = new HttpClient { BaseAddress = new Uri(StubServer.Url) };
        Services.AddTorravioAuthComponents();
        Services.AddLauncherServices(Host);
    }

    protected ILauncherProfileStore Store => Services.GetRequiredService<ILauncherProfileStore>();

    /// <summary>Saves these profiles (the first one the default) as the launcher finds them at start.</summary>
    protected static void SaveProfiles(params UserProperties[] profiles)
    {
        var properties = new Properties { Users = profiles.ToList(), DefaultUserGuid = profiles.FirstOrDefault()?.Guid };
        properties.SaveAsync().GetAwaiter().GetResult();
    }

    protected static UserProperties Profile(string database, string login, bool legacyApi = false) =>
        new() { Database = database, Login = login, UseLegacyApi = legacyApi, AuthUrl = AuthUrl };

    /// <summary>properties.json as saved; read without Properties' lock, which the renderer's thread must not wait for.</summary>
    protected static Properties Saved() =>
        Newtonsoft.Json.JsonConvert.DeserializeObject<Properties>(File.ReadAllText(Properties.FilePath))!;

    /// <summary>Starts the launcher as App.OnStartup and MainWindow do.</summary>
    protected IRenderedComponent<LauncherShell> Start()
    {
        Installer.Properties = Properties.Load();
        return Render<LauncherShell>();
    }

    /// <summary>What the stand-in Torravio.exe of the installed build reports about its start.</summary>
    protected static string ErpReport()
    {
        var report = Path.Combine(Installer.CurrentDirectory, "2.1.0.0", "started.txt");
        // The stand-in writes its report after the launcher's last render: poll the file.
        Ui.WaitUntil(() => File.Exists(report) && File.ReadAllText(report).Contains("TORRAVIO_DATABASE"), "the ERP's report");
        return File.ReadAllText(report);
    }

    /// <summary>
    /// Types into the input until the rendered form shows the value: an event sent while the shell
    /// re-renders the panel reaches a handler that is gone, as a keystroke would during a reload.
    /// </summary>
    protected static void Type(IRenderedComponent<LauncherShell> cut, string selector, string value)
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                var input = cut.WaitForElement(selector);
                if (input.GetAttribute("value") == value && !input.HasAttribute("disabled")) return;
                input.Input(value);
            }
            catch (Bunit.Rendering.UnknownEventHandlerIdException) { }
            Thread.Sleep(50);
        }
        Assert.Fail($"{selector} did not take {value}");
    }

    protected static void SignIn(IRenderedComponent<LauncherShell> cut, string password)
    {
        Type(cut, "#lx-password", password);
        cut.Find("form.lx-form").Submit();
    }
}
