using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Torravio.Auth.Components;
using Xunit;

namespace Torravio.Tests.Auth;

public class TorravioLoginTests : BunitContext
{
    /// <summary>
    /// Tests use Assert.Single on this list, so a second OnLoggedIn callback for one sign-in would
    /// fail them.
    /// </summary>
    private readonly List<TorravioLoginResult> _loggedIn = new();

    private IRenderedComponent<TorravioLogin> RenderLogin()
    {
        // Loose mode answers JS interop calls that were not set up with default values instead of
        // throwing. The services are registered before Render, which resolves them for the
        // component.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddTorravioAuthComponents(o => o.BaseUrl = StubServer.Url);
        return Render<TorravioLogin>(p => p.Add(c => c.OnLoggedIn, r => _loggedIn.Add(r)));
    }

    /// <summary>
    /// Input events update the bound fields before Submit, so the form sends what was typed.
    /// </summary>
    private static void SignIn(IRenderedComponent<TorravioLogin> cut, string email, string password)
    {
        cut.Find("#ax-email").Input(email);
        cut.Find("#ax-password").Input(password);
        cut.Find("form").Submit();
    }

    /// <summary>Waits until the request has ended and the inputs are enabled again, as a user would.</summary>
    private static void WaitIdle(IRenderedComponent<TorravioLogin> cut, string shown) =>
        cut.WaitForAssertion(() =>
        {
            cut.Find(shown);
            // During a request, the inputs and the back button are disabled. Acting before they
            // are enabled again could hit a busy form, so the wait also requires that the expected
            // element is present.
            Assert.DoesNotContain(cut.FindAll("input, .ax-login-back"), e => e.HasAttribute("disabled"));
        });

    [Fact]
    public void OneOpenableDatabaseIsAuthorizedAutomatically()
    {
        var cut = RenderLogin();
        SignIn(cut, "jana@torravio.test", "Jana-123");

        cut.WaitForAssertion(() => Assert.Single(_loggedIn));
        Assert.Equal(("jana@torravio.test", "firma"), (_loggedIn[0].Email, _loggedIn[0].Database));
        Assert.False(string.IsNullOrEmpty(_loggedIn[0].AccessToken));
    }

    [Fact]
    public void SeveralDatabasesShowCompactListWithSearchAndTheChosenOneSignsIn()
    {
        var cut = RenderLogin();
        SignIn(cut, "petr@torravio.test", "Petr-123");

        WaitIdle(cut, ".ax-login-db-list");
        // Petr's five databases show as rows. The search "planeta 1" leaves only the row of
        // "sklad", and clicking that row signs in to it.
        Assert.Equal(5, cut.FindAll(".ax-login-db-row").Count);
        cut.Find("#ax-database-search").Input("planeta 1");
        cut.WaitForAssertion(() => Assert.Contains("sklad", Assert.Single(cut.FindAll(".ax-login-db-row")).TextContent));
        cut.Find(".ax-login-db-row").Click();

        cut.WaitForAssertion(() => Assert.Equal("sklad", Assert.Single(_loggedIn).Database));
    }

    [Fact]
    public void MfaStepThenTilesOfTheDatabases()
    {
        var cut = RenderLogin();
        SignIn(cut, "marie@torravio.test", "Marie-123");

        // A wrong code keeps the MFA step and shows the server's error; the right code then leads
        // on to the databases.
        WaitIdle(cut, "#ax-mfa-code");
        cut.Find("#ax-mfa-code").Input("000000");
        cut.Find("form").Submit();
        WaitIdle(cut, ".ax-login-error");
        Assert.Equal("Neplatný ověřovací kód.", cut.Find(".ax-login-error").TextContent);

        cut.Find("#ax-mfa-code").Input("123456");
        cut.Find("form").Submit();
        WaitIdle(cut, ".ax-login-databases");
        // Two databases are shown as tiles (button.ax-login-db), not as the compact list used for
        // five. The second tile is "sklad".
        Assert.Equal(2, cut.FindAll("button.ax-login-db").Count);
        cut.FindAll("button.ax-login-db")[1].Click();

        cut.WaitForAssertion(() => Assert.Equal("sklad", Assert.Single(_loggedIn).Database));
    }

    [Fact]
    public void WrongPasswordShowsTheServersErrorAndNoDatabasesIsAnError()
    {
        var cut = RenderLogin();
        SignIn(cut, "jana@torravio.test", "spatne");
        WaitIdle(cut, ".ax-login-error");
        Assert.Equal("Nesprávný e-mail nebo heslo.", cut.Find(".ax-login-error").TextContent);

        SignIn(cut, "novy@torravio.test", "Novy-123");
        // No WaitIdle comes after this submit, so the wait is on the error text itself. An account
        // without databases gets an error and never reaches OnLoggedIn.
        cut.WaitForAssertion(() => Assert.Equal("Uživatel nemá přístup k žádné databázi.", cut.Find(".ax-login-error").TextContent));
        Assert.Empty(_loggedIn);
    }

    [Fact]
    public void BackToCredentialsLeavesTheDatabaseList()
    {
        var cut = RenderLogin();
        SignIn(cut, "petr@torravio.test", "Petr-123");
        WaitIdle(cut, ".ax-login-db-list");

        // Going back returns to the credentials with the password emptied and the e-mail kept.
        cut.Find(".ax-login-back").Click();

        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".ax-login-db-list")));
        Assert.Equal("", cut.Find("#ax-password").GetAttribute("value") ?? "");
        Assert.Equal("petr@torravio.test", cut.Find("#ax-email").GetAttribute("value"));
    }

    [Fact]
    public void AdminModeSignsInAsAnotherUser()
    {
        var cut = RenderLogin();
        // Ctrl+Shift+Space on the form shows the admin e-mail field. The sign-in then pairs the
        // admin's e-mail with the admin's password "Admin-123", but the result is for the user
        // typed as the e-mail, jana.
        cut.Find("form").KeyDown(new KeyboardEventArgs { Key = " ", CtrlKey = true, ShiftKey = true });
        cut.WaitForElement("#ax-admin-email").Input("admin@torravio.test");
        SignIn(cut, "jana@torravio.test", "Admin-123");

        cut.WaitForAssertion(() => Assert.Single(_loggedIn));
        Assert.Equal(("jana@torravio.test", "firma"), (_loggedIn[0].Email, _loggedIn[0].Database));
    }

    [Fact]
    public void AdminModeNeedsAnAdminAccountAndTurnsOffAgain()
    {
        var cut = RenderLogin();
        cut.Find("form").KeyDown(new KeyboardEventArgs { Key = " ", CtrlKey = true, ShiftKey = true });
        cut.WaitForElement("#ax-admin-email").Input("jana@torravio.test");
        // Jana is given as the admin, which the server refuses because her account is not an
        // admin. The same key combination pressed again removes the admin field.
        SignIn(cut, "petr@torravio.test", "Jana-123");
        WaitIdle(cut, ".ax-login-error");
        Assert.Equal("Účet nemá přístup správce.", cut.Find(".ax-login-error").TextContent);

        cut.Find("form").KeyDown(new KeyboardEventArgs { Key = " ", CtrlKey = true, ShiftKey = true });
        cut.WaitForAssertion(() => Assert.Empty(cut.FindAll("#ax-admin-email")));
    }
}
