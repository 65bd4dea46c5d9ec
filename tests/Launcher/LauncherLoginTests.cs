/*
 * Drives sign-in through the rendered launcher shell and checks what reaches the started build,
 * which writes its environment into started.txt that ErpReport reads. Each test saves profiles
 * aimed at the stub server, calls Start, types a password through SignIn, and then waits on the
 * report, the window host or the error line, because the launcher keeps working after submit. The
 * base class deletes the properties file and every version-named build directory before each test,
 * so each one begins with nothing installed.
 */
using Bunit;
using Torravio.Instalator.Components;
using Torravio.Instalator.Helpers;
using Xunit;
using static Torravio.Tests.Ui;

namespace Torravio.Tests.Launcher;

public class LauncherLoginTests : LauncherTestContext
{
    [Fact]
    public void TorravioAuthSignInInstallsTheBuildAndStartsItWithTheToken()
    {
        SaveProfiles(Profile("firma", "jana@torravio.test"));
        var cut = Start();

        SignIn(cut, "Jana-123");

        var report = ErpReport();
        Assert.Contains("TORRAVIO_DATABASE=firma", report);
        // The token must be exactly 48 upper-case hex digits, which is 24 bytes.
        Assert.Matches("TORRAVIO_TOKEN=[0-9A-F]{48}", report);
        // The launcher closes its window once the build starts; the host only records the Close
        // call.
        cut.WaitForAssertion(() => Assert.True(Host.Closed));
        // The profile as saved records the version it installed.
        Assert.Equal("2.1.0.0", Saved().Users[0].Version);
    }

    [Fact]
    public void AuthLegacySignInStartsTheBuildWithTheCredentials()
    {
        SaveProfiles(Profile("stary", "karel"));
        var cut = Start();

        // A wrong password has to leave the panel usable, because the second attempt below runs on
        // the same rendered component.
        SignIn(cut, "spatne");
        cut.WaitForAssertion(() => Assert.Equal("Neplatné přihlašovací jméno nebo heslo.", cut.Find(".lx-error").TextContent));
        SignIn(cut, "Karel-123");

        var report = ErpReport();
        Assert.Contains("TORRAVIO_LOGIN=karel", report);
        Assert.Contains("TORRAVIO_PASSWORD=Karel-123", report);
    }

    [Fact]
    public void LegacyApiSignInInstallsTheUserLibrary()
    {
        SaveProfiles(Profile("klasik", "eva", legacyApi: true));
        var cut = Start();

        SignIn(cut, "Eva-123");

        Assert.Contains("TORRAVIO_LOGIN=eva", ErpReport());
        // The legacy path adds a library file to the installed version's directory next to the
        // build.
        Assert.True(File.Exists(Path.Combine(Installer.CurrentDirectory, "2.1.0.0", "Klasik.dll")));
    }

    /// <summary>
    /// Answers every request with status 500 without touching the network.
    /// </summary>
    private sealed class ServerError : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError) { Content = new StringContent("Chyba serveru") });
    }

    [Fact]
    public async Task ServerErrorOnAFileDownloadWritesNoFile()
    {
        // Replaces the client set by the base constructor but keeps its base address, so the
        // relative file path still resolves.
        Installer.Client = new HttpClient(new ServerError()) { BaseAddress = new Uri(StubServer.Url) };
        var path = Path.Combine(Installer.CurrentDirectory, "2.1.0.0", "Torravio.exe");

        // A failed download must throw and must not leave a partial file at the target path.
        await Assert.ThrowsAsync<HttpRequestException>(() => Installer.DownloadFileAsync("Torravio_2_1_0_0/Torravio.exe", path));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void AdminAccessWithMfaSignsInTheLegacyUser()
    {
        SaveProfiles(Profile("stary", "karel"));
        var cut = Start();
        // The panel has to be rendered before its admin toggle can be invoked.
        cut.WaitForElement("#lx-password");

        cut.InvokeAsync(() => cut.FindComponent<LoginPanel>().Instance.ToggleAdminAccessAsync());
        Type(cut, "#lx-admin-login", "spravce@torravio.test");
        // SignIn types the admin's password into the normal password field and submits it; the
        // code and a second submit follow.
        SignIn(cut, "Spravce-123");
        Type(cut, "#lx-mfa-code", "654321");
        cut.Find("form.lx-form").Submit();

        var report = ErpReport();
        // The build still receives the profile user's password, even though the admin signed in.
        Assert.Contains("TORRAVIO_PASSWORD=Karel-123", report);
        Assert.Null(Saved().Users[0].ProtectedPassword);
    }

    [Fact]
    public void SavedPasswordIsProtectedSignsInAtTheNextStartAndIsClearedWhenSavingIsTurnedOff()
    {
        SaveProfiles(Profile("stary", "karel"));
        var cut = Start();
        cut.WaitForElement(".lx-check input").Change(true);
        SignIn(cut, "Karel-123");
        // Waiting for the start also ensures that the password has been saved.
        ErpReport();

        var stored = Saved().Users[0].ProtectedPassword;
        Assert.False(string.IsNullOrEmpty(stored));
        Assert.DoesNotContain("Karel-123", File.ReadAllText(Torravio.Instalator.Helpers.Properties.FilePath));
        Assert.Equal("Karel-123", Store.GetPassword(Store.Current.Users[0]));

        // Without this delete, the next ErpReport would read the previous start's report right
        // away.
        File.Delete(Path.Combine(Installer.CurrentDirectory, "2.1.0.0", "started.txt"));
        // There is no SignIn here: the saved password alone has to start the build.
        cut = Start();
        Assert.Contains("TORRAVIO_PASSWORD=Karel-123", ErpReport());

        cut.InvokeAsync(() => cut.FindComponent<LauncherShell>().Render());
        cut.WaitForElement(".lx-check input").Change(false);
        // The save runs after the change event, so the test polls the file.
        cut.WaitForAssertion(() => Assert.Null(Saved().Users[0].ProtectedPassword));
    }

    [Fact]
    public void LocalBuildStartsWithoutInstallAndWithTheGrpcAddress()
    {
        var local = Path.Combine(Directory.CreateTempSubdirectory().FullName, "Torravio.exe");
        // The report lands beside the executable, so it is copied into an empty directory of its
        // own.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "builds", "2.1.0.0", "Torravio.exe"), local);
        var profile = Profile("firma", "jana@torravio.test");
        profile.LocalTorravioPath = local;
        profile.GrpcLocalhostUrl = "http://127.0.0.1:50051";
        SaveProfiles(profile);
        var cut = Start();

        SignIn(cut, "Jana-123");

        var report = Path.Combine(Path.GetDirectoryName(local)!, "started.txt");
        WaitUntil(() => File.Exists(report) && File.ReadAllText(report).Contains("TORRAVIO_GRPC_URL=http://127.0.0.1:50051"), "the local build's start");
        // A local build must not create the version's install directory.
        Assert.False(Directory.Exists(Path.Combine(Installer.CurrentDirectory, "2.1.0.0")));
    }

    [Fact]
    public void MissingLocalBuildEndsInAnError()
    {
        var profile = Profile("firma", "jana@torravio.test");
        profile.LocalTorravioPath = "/nikde/Torravio.exe";
        SaveProfiles(profile);
        var cut = Start();

        SignIn(cut, "Jana-123");

        cut.WaitForAssertion(() => Assert.Equal("Lokální Torravio.exe nebyl nalezen: /nikde/Torravio.exe", cut.Find(".lx-error").TextContent));
        // After the error, the window stays open.
        Assert.False(Host.Closed);
    }

    [Fact]
    public void DatabaseWithoutAKnownBuildEndsInDatabaseVersionMissing()
    {
        SaveProfiles(Profile("test", "petr@torravio.test"));
        var cut = Start();

        SignIn(cut, "Petr-123");

        cut.WaitForAssertion(() => Assert.Equal("Pro databázi test není nastavena verze aplikace", cut.Find(".lx-error").TextContent));
    }
}
