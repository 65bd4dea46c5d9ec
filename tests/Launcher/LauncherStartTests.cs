/*
 * Checks what the launcher does at start and in its profile, language and settings screens,
 * judging by the rendered markup, the window size the test host records, and the properties file
 * as saved. Start loads the saved properties before rendering the shell, so any file set-up in a
 * test has to come before it.
 */
using Bunit;
using Torravio.Instalator.Helpers;
using Xunit;

namespace Torravio.Tests.Launcher;

public class LauncherStartTests : LauncherTestContext
{
    [Fact]
    public void StartMergesTheStrayFileRemovesUnusedBuildsAndOpensTheDefaultProfile()
    {
        var workingDirectory = Directory.CreateTempSubdirectory().FullName;
        var stray = new Properties { Users = { Profile("firma", "jana@torravio.test") } };
        stray.DefaultUserGuid = stray.Users[0].Guid;
        // The old-style file sits in a separate working directory, with its only profile as the
        // default.
        File.WriteAllText(Path.Combine(workingDirectory, "properties.json"), Newtonsoft.Json.JsonConvert.SerializeObject(stray));
        // No saved profile uses this build, so start is expected to delete it.
        Directory.CreateDirectory(Path.Combine(Installer.CurrentDirectory, "1.0.0.0"));

        // This has to run before Start, which loads the properties this call merges into.
        Properties.AdoptStrayFile(workingDirectory);
        var cut = Start();

        cut.WaitForAssertion(() => cut.Find("#lx-login"));
        Assert.Equal("jana@torravio.test", cut.Find("#lx-login").GetAttribute("value"));
        // The merged file is kept, renamed with a .migrated suffix.
        Assert.True(File.Exists(Path.Combine(workingDirectory, "properties.json.migrated")));
        Assert.False(Directory.Exists(Path.Combine(Installer.CurrentDirectory, "1.0.0.0")));
        // With a default profile the sign-in view opens at 560 wide; the empty profile list uses
        // 920.
        cut.WaitForAssertion(() => Assert.Equal((560d, 620d), Host.Size));
    }

    [Fact]
    public void StartWithoutProfilesShowsTheEmptyProfileList()
    {
        var cut = Start();

        cut.WaitForAssertion(() => Assert.Contains("Zatím nemáte žádný profil.", cut.Find(".lx-empty").TextContent));
        cut.WaitForAssertion(() => Assert.Equal((920d, 620d), Host.Size));
    }

    [Fact]
    public void ProfilesAreAddedSearchedEditedMadeDefaultAndDeleted()
    {
        var cut = Start();
        foreach (var (database, login) in new[] { ("firma", "jana"), ("sklad", "petr") })
        {
            cut.WaitForElement(".lx-add-profile").Click();
            cut.WaitForElement("#lx-profile-database").Change(database);
            cut.Find("#lx-profile-login").Change(login);
            cut.Find("form.lx-pane-form").Submit();
        }
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".lx-profile-item").Count));

        cut.WaitForElement("#lx-profile-search").Input("skl");
        // The search narrows the list to one entry, whose label reads "database - login".
        cut.WaitForAssertion(() => Assert.Equal("sklad - petr", Assert.Single(cut.FindAll(".lx-profile-label")).TextContent));
        cut.Find(".lx-edit").Click();
        cut.WaitForElement("#lx-profile-name").Change("Sklad");
        cut.Find("form.lx-pane-form").Submit();
        // Because of the rename, the default profile is saved under its new name.
        cut.WaitForElement(".lx-make-default").Click();
        cut.WaitForAssertion(() => Assert.Equal("Sklad", Saved().DefaultUser.Name));

        cut.Find("#lx-profile-search").Input("");
        cut.WaitForAssertion(() => Assert.Equal(2, cut.FindAll(".lx-edit").Count));
        // After the search is cleared, the first listed entry is deleted; the assertion below
        // shows it was the other profile.
        cut.FindAll(".lx-edit")[0].Click();
        // Deletion takes two clicks, the second one confirming.
        cut.WaitForElement(".lx-btn--danger-hover").Click();
        cut.WaitForElement(".lx-btn--danger").Click();
        cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".lx-profile-item")));
        Assert.Equal(["Sklad"], Saved().Users.Select(u => u.Label));
    }

    [Fact]
    public void LanguageAndSettingsAreSaved()
    {
        var cut = Start();
        cut.WaitForElement(".lx-lang-btn").Click();
        cut.WaitForAssertion(() => Assert.Equal(5, cut.FindAll(".lx-lang-item").Count));
        // The third of the five languages switches the text to English and is saved as "en".
        cut.FindAll(".lx-lang-item")[2].Click();
        cut.WaitForAssertion(() => Assert.Equal("Add profile", cut.Find(".lx-add-profile").TextContent));
        cut.Find("#lx-close-window").Change(false);

        cut.WaitForAssertion(() => Assert.Equal(("en", false), (Saved().LanguageCode, Saved().CloseWindow)));
    }

    [Fact]
    public void UnavailableAuthServiceOffersRetry()
    {
        // This auth address points at loopback port 1 instead of the stub server, so connecting
        // fails.
        SaveProfiles(new UserProperties { Database = "firma", Login = "jana", AuthUrl = "http://127.0.0.1:1" });
        var cut = Start();

        cut.WaitForAssertion(() => Assert.Equal("Nelze se připojit k TORRAVIO Auth.", cut.Find(".lx-error").TextContent));
        // The retry button reveals the address the launcher tried.
        cut.Find(".lx-message .lx-btn").Click();
        cut.WaitForAssertion(() => Assert.Equal("http://127.0.0.1:1", cut.Find(".lx-message span").TextContent));
    }
}
