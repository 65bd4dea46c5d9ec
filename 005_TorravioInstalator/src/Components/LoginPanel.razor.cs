/*
 * Signs a launcher profile into Torravio and then starts the selected installation. `_stage`
 * decides what `BuildRenderTree` draws, and `_route` decides what `SubmitAsync` does with the
 * entered credentials. `OnInitializedAsync` first points the shared auth options at the resolved
 * server and loads the saved login and password. It then runs `DetectAsync` to pick the route and,
 * with `AutoLogin`, submits once. On the Klubko route the checked credentials are handed to an
 * embedded `TorravioLogin` through a continuation that `OnAfterRenderAsync` resumes. The legacy
 * routes log in directly, optionally through an administrator and a code step, and hand off to
 * `LauncherRunner`; each path ends by raising `OnFinished`. A JS module loaded on first render
 * registers a shortcut that calls `ToggleAdminAccessAsync`, and `DisposeAsync` detaches it again.
 */
using Torravio.Auth.Components;
using Torravio.Auth.Components.Api;
using Torravio.Instalator.Api;
using Torravio.Instalator.Dto;
using Torravio.Instalator.Helpers;
using Torravio.Instalator.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using System.Net;

namespace Torravio.Instalator.Components;

/// <summary>
/// Implements IAsyncDisposable so the JS module and shortcut objects can be released. `_disposed`
/// is set at the start of disposal, and async handlers check it after their awaits before they
/// touch state or render.
/// </summary>
public class LoginPanel : ComponentBase, IAsyncDisposable
{
    [Inject] private IJSRuntime JS { get; set; } = null!;
    /// <summary>
    /// Shared options object read by the embedded `TorravioLogin`. `OnInitializedAsync` overwrites
    /// its `BaseUrl`, so it must run before that component is rendered.
    /// </summary>
    [Inject] private TorravioAuthClientOptions ComponentsAuthOptions { get; set; } = null!;
    [Inject] private IServiceProvider Services { get; set; } = null!;
    [Inject] private LauncherRunner Runner { get; set; } = null!;
    [Inject] private LauncherAuthClientFactory AuthFactory { get; set; } = null!;
    [Inject] private LauncherState State { get; set; } = null!;
    [Inject] private ILauncherProfileStore Store { get; set; } = null!;
    [CascadingParameter(Name = "Language")] public string Language { get; set; } = "cs";

    /// <summary>
    /// Detecting leads to Credentials or Unavailable. Credentials leads to TorravioLogin on the
    /// Klubko route, or to AdminMfa for admin sign-in to legacy databases.
    /// </summary>
    private enum Stage { Detecting, Unavailable, Credentials, TorravioLogin, AdminMfa }
    /// <summary>
    /// Klubko and AuthLegacy come from the mode reported by the auth server. LegacyApi is chosen
    /// from the profile alone and skips the server query. Administrator mode is refused on
    /// LegacyApi.
    /// </summary>
    private enum Route { Klubko, AuthLegacy, LegacyApi }
    private Stage _stage = Stage.Detecting;
    private Route _route = Route.Klubko;
    /// <summary>
    /// Assigned in `OnInitializedAsync` from the factory. Every later use comes after
    /// initialization, so the `null!` placeholder is never read.
    /// </summary>
    private LauncherAuthClient _auth = null!;
    private string _authUrl = string.Empty;
    private string _login = string.Empty;
    private string _password = string.Empty;
    private bool _savePassword;
    private bool _busy;
    private bool _disposed;
    private string? _error;
    private TorravioLogin? _torravioLogin;
    /// <summary>
    /// Set by `AuthenticateKlubkoAsync` and taken exactly once in `OnAfterRenderAsync`, after
    /// `TorravioLogin` has been rendered and captured.
    /// </summary>
    private TorravioLoginContinuation? _pendingContinuation;
    /// <summary>
    /// While true, `TorravioLogin` stays in the tree but hidden, and a spinner shows instead. This
    /// lets the component exist and receive the continuation without flashing its own form.
    /// </summary>
    private bool _resuming;
    // Administrační režim přihlášení.
    private bool _adminMode;
    private string _adminLogin = string.Empty;
    private ElementReference _adminLoginInput;
    /// <summary>
    /// One-shot request to focus the administrator field. An `ElementReference` is only usable
    /// after the element has rendered, so the focus call waits for `OnAfterRenderAsync`, which
    /// clears the flag.
    /// </summary>
    private bool _focusAdminLogin;
    // Ověření administrátora dvěma kroky: nejdřív se ověří účet, pak kód.
    // Kód je krátkodobý jednorázový přístup – v uložených přihlášeních se neukládá.
    private string? _mfaChallengeId;
    private string _mfaCode = string.Empty;
    private ElementReference _mfaCodeInput;
    private bool _focusMfaCode;
    /// <summary>
    /// JS module imported from `launcher.js` on first render. `_adminShortcut` is the handle
    /// returned by `attachAdminShortcut`, and `_self` is the .NET reference the script uses to call
    /// back. All three are released in `DisposeAsync`.
    /// </summary>
    private IJSObjectReference? _module;
    private IJSObjectReference? _adminShortcut;
    private DotNetObjectReference<LoginPanel>? _self;

    [Parameter, EditorRequired] public UserProperties Profile { get; set; } = null!;
    [Parameter] public bool AutoLogin { get; set; }
    [Parameter] public EventCallback<bool> OnFinished { get; set; }

    /// <summary>
    /// Identifies this machine to the auth server, e.g. machine name "PC01" gives "win:PC01". The
    /// value is sent both by the client info and by `TorravioLogin`.
    /// </summary>
    private static string DeviceId => "win:" + Environment.MachineName;

    /// <summary>
    /// The login must contain a non-blank character, while the password only needs to be non-empty,
    /// so a password of spaces is accepted. In administrator mode the administrator account must
    /// also be filled in.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(_login)
                              && !string.IsNullOrEmpty(_password)
                              && (!_adminMode || !string.IsNullOrWhiteSpace(_adminLogin));

    /// <summary>
    /// Localization helpers: `T` looks up launcher texts, `F` formats a launcher text with
    /// arguments, and `TA` reads texts shared with the auth components, all for the cascaded
    /// `Language`.
    /// </summary>
    private string T(string key) => LauncherLocalization.T(Language, key);
    private string F(string key, params object[] args) => LauncherLocalization.F(Language, key, args);
    private string TA(string key) => TorravioLoginLocalization.Get(Language, key);

    /// <summary>
    /// Draws one branch per stage. Sequence numbers are written by hand and are unique across this
    /// method and both render helpers. Blazor's diffing relies on them staying stable, so new
    /// elements need unused numbers.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        switch (_stage)
        {
            case Stage.Detecting:
                builder.OpenElement(0, "div");
                builder.AddAttribute(1, "class", "lx-message");
                builder.AddMarkupContent(2, "<div class=\"lx-spinner\" aria-hidden=\"true\"></div>\r\n        ");
                builder.OpenElement(3, "strong");
                builder.AddContent(4, T("ConnectingToTorravio"));
                builder.CloseElement();
                builder.AddMarkupContent(5, "\r\n        ");
                builder.OpenElement(6, "span");
                builder.AddContent(7, Profile.Database);
                builder.CloseElement();
                builder.CloseElement();
                break;

            case Stage.Unavailable:
                builder.OpenElement(8, "div");
                builder.AddAttribute(9, "class", "lx-message");
                builder.OpenElement(10, "div");
                builder.AddAttribute(11, "class", "lx-error");
                builder.AddAttribute(12, "role", "alert");
                builder.AddContent(13, T("TorravioAuthUnavailable"));
                builder.CloseElement();
                builder.AddMarkupContent(14, "\r\n        ");
                builder.OpenElement(15, "span");
                builder.AddContent(16, _authUrl);
                builder.CloseElement();
                builder.AddMarkupContent(17, "\r\n        ");
                builder.OpenElement(18, "button");
                builder.AddAttribute(19, "type", "button");
                builder.AddAttribute(20, "class", "lx-btn");
                // Retry reruns detection, which sets the stage back to `Detecting` and shows the
                // spinner before querying the server again.
                builder.AddAttribute(21, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectAsync));
                builder.AddContent(22, T("Retry"));
                builder.CloseElement();
                builder.CloseElement();
                break;

            case Stage.Credentials:
                RenderCredentials(builder);
                break;

            case Stage.TorravioLogin:
                builder.OpenElement(97, "div");
                // With `_resuming` false the class is "lx-auth " with a trailing space. Hiding
                // with a class rather than leaving the component out keeps the `TorravioLogin`
                // instance alive while the continuation runs.
                builder.AddAttribute(98, "class", "lx-auth " + (_resuming ? "lx-hidden" : null));
                builder.OpenComponent<TorravioLogin>(99);
                builder.AddComponentParameter(100, "InitialEmail", _login);
                builder.AddComponentParameter(101, "Database", Profile.Database);
                builder.AddComponentParameter(102, "Application", "win");
                builder.AddComponentParameter(103, "DeviceId", DeviceId);
                builder.AddComponentParameter(104, "DeviceName", Environment.MachineName);
                builder.AddComponentParameter(105, "Language", Language);
                builder.AddComponentParameter(106, "Embedded", true);
                // `TorravioLogin` reports a finished sign-in through this callback, which leads
                // into `HandleLoggedInAsync` and the launcher run.
                builder.AddComponentParameter(107, "OnLoggedIn", EventCallback.Factory.Create<TorravioLoginResult>(this, HandleLoggedInAsync));
                // Stores the instance that `OnAfterRenderAsync` needs before it can resume the
                // pending continuation.
                builder.AddComponentReferenceCapture(108, component => _torravioLogin = (TorravioLogin)component);
                builder.CloseComponent();
                builder.CloseElement();
                if (_resuming)
                {
                    builder.OpenElement(109, "div");
                    builder.AddAttribute(110, "class", "lx-message");
                    builder.AddMarkupContent(111, "<div class=\"lx-spinner\" aria-hidden=\"true\"></div>\r\n            ");
                    builder.OpenElement(112, "strong");
                    builder.AddContent(113, T("SigningIn"));
                    builder.CloseElement();
                    builder.AddMarkupContent(114, "\r\n            ");
                    builder.OpenElement(115, "span");
                    builder.AddContent(116, _login);
                    builder.CloseElement();
                    builder.CloseElement();
                }
                break;

            case Stage.AdminMfa:
                RenderAdminMfa(builder);
                break;
        }
    }

    /// <summary>
    /// Draws the credential form. Administrator mode adds a header and an administrator account
    /// field, relabels the inputs and hides the save-password checkbox.
    /// </summary>
    private void RenderCredentials(RenderTreeBuilder builder)
    {
        builder.OpenElement(23, "form");
        builder.AddAttribute(24, "class", "lx-form " + (_adminMode ? "lx-form--admin" : null));
        builder.AddAttribute(25, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, SubmitAsync));
        // Prevents the browser's default form submission, so Enter or the submit button only runs
        // `SubmitAsync`.
        builder.AddEventPreventDefaultAttribute(26, "onsubmit", true);
        builder.AddAttribute(27, "autocomplete", "off");

        if (_adminMode)
        {
            builder.OpenElement(28, "div");
            builder.AddAttribute(29, "class", "lx-admin-head");
            builder.AddAttribute(30, "role", "status");
            builder.OpenElement(31, "strong");
            builder.AddContent(32, TA("AdminAccess"));
            builder.CloseElement();
            builder.AddMarkupContent(33, "\r\n                ");
            builder.OpenElement(34, "span");
            builder.AddContent(35, TA("AdminAccessHint"));
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(36, "div");
        builder.AddAttribute(37, "class", "lx-field");
        builder.OpenElement(38, "label");
        builder.AddAttribute(39, "for", "lx-login");
        builder.AddContent(40, _adminMode ? TA("SignInAsUser") : T("User"));
        builder.CloseElement();
        builder.AddMarkupContent(41, "\r\n            ");
        builder.OpenElement(42, "input");
        builder.AddAttribute(43, "id", "lx-login");
        builder.AddAttribute(44, "type", "text");
        builder.AddAttribute(45, "autocomplete", _adminMode ? "off" : "username");
        builder.AddAttribute(46, "disabled", _busy);
        // Autofocus moves to the first missing value. An empty login focuses this field, a known
        // login with no password focuses the password, and both filled focus the submit button.
        builder.AddAttribute(47, "autofocus", string.IsNullOrEmpty(_login));
        builder.AddAttribute(48, "value", BindConverter.FormatValue(_login));
        // Binds on `oninput` rather than `onchange`, so `_login` and `CanSubmit` update with each
        // keystroke and the submit button enables as soon as the form is complete.
        builder.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _login = value, _login));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        if (_adminMode)
        {
            builder.OpenElement(50, "div");
            builder.AddAttribute(51, "class", "lx-field");
            builder.OpenElement(52, "label");
            builder.AddAttribute(53, "for", "lx-admin-login");
            builder.AddContent(54, TA("AdminAccount"));
            builder.CloseElement();
            builder.AddMarkupContent(55, "\r\n                ");
            builder.OpenElement(56, "input");
            builder.AddAttribute(57, "id", "lx-admin-login");
            builder.AddAttribute(58, "type", "text");
            builder.AddAttribute(59, "autocomplete", "username");
            builder.AddAttribute(60, "disabled", _busy);
            builder.AddAttribute(61, "value", BindConverter.FormatValue(_adminLogin));
            builder.AddAttribute(62, "oninput", EventCallback.Factory.CreateBinder(this, value => _adminLogin = value, _adminLogin));
            builder.SetUpdatesAttributeName("value");
            builder.AddElementReferenceCapture(63, element => _adminLoginInput = element);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(64, "div");
        builder.AddAttribute(65, "class", "lx-field");
        builder.OpenElement(66, "label");
        builder.AddAttribute(67, "for", "lx-password");
        builder.AddContent(68, _adminMode ? TA("AdminPassword") : T("Password"));
        builder.CloseElement();
        builder.AddMarkupContent(69, "\r\n            ");
        builder.OpenElement(70, "input");
        builder.AddAttribute(71, "id", "lx-password");
        builder.AddAttribute(72, "type", "password");
        builder.AddAttribute(73, "autocomplete", "current-password");
        builder.AddAttribute(74, "disabled", _busy);
        builder.AddAttribute(75, "autofocus", !string.IsNullOrEmpty(_login) && string.IsNullOrEmpty(_password));
        builder.AddAttribute(76, "value", BindConverter.FormatValue(_password));
        builder.AddAttribute(77, "oninput", EventCallback.Factory.CreateBinder(this, value => _password = value, _password));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();
        builder.CloseElement();

        // The save-password choice is offered only outside administrator mode. An administrator
        // sign-in never goes through `PersistCredentialsAsync`, so its password is not stored.
        if (!_adminMode)
        {
            builder.OpenElement(78, "label");
            builder.AddAttribute(79, "class", "lx-check");
            builder.OpenElement(80, "input");
            builder.AddAttribute(81, "type", "checkbox");
            builder.AddAttribute(82, "checked", _savePassword);
            builder.AddAttribute(83, "disabled", _busy);
            builder.AddAttribute(84, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSavePasswordChangedAsync));
            builder.CloseElement();
            builder.AddMarkupContent(85, "\r\n                ");
            builder.AddContent(86, T("SavePassword"));
            builder.CloseElement();
        }

        builder.OpenElement(87, "button");
        builder.AddAttribute(88, "class", "lx-btn lx-btn--primary");
        builder.AddAttribute(89, "type", "submit");
        // Disabled while a sign-in is running or while `CanSubmit` is false. `SubmitAsync` checks
        // the same two conditions again in case it is reached another way.
        builder.AddAttribute(90, "disabled", _busy || !CanSubmit);
        builder.AddAttribute(91, "autofocus", !string.IsNullOrEmpty(_login) && !string.IsNullOrEmpty(_password));
        builder.AddContent(92, _busy ? T("SigningIn") : _adminMode ? TA("SignInAs") : T("Login"));
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(93, "div");
            builder.AddAttribute(94, "class", "lx-error");
            builder.AddAttribute(95, "role", "alert");
            builder.AddContent(96, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Second administrator step for legacy databases. It shows the administrator account, takes
    /// the one-time code and offers a way back to the credential form.
    /// </summary>
    private void RenderAdminMfa(RenderTreeBuilder builder)
    {
        builder.OpenElement(117, "form");
        builder.AddAttribute(118, "class", "lx-form");
        builder.AddAttribute(119, "onsubmit", EventCallback.Factory.Create<EventArgs>(this, VerifyAdminMfaAsync));
        builder.AddEventPreventDefaultAttribute(120, "onsubmit", true);
        builder.AddAttribute(121, "autocomplete", "off");

        builder.OpenElement(122, "div");
        builder.AddAttribute(123, "class", "lx-admin-head");
        builder.AddAttribute(124, "role", "status");
        builder.OpenElement(125, "strong");
        builder.AddContent(126, TA("AccountVerification"));
        builder.CloseElement();
        builder.AddMarkupContent(127, "\r\n            ");
        builder.OpenElement(128, "span");
        builder.AddContent(129, _adminLogin);
        builder.AddMarkupContent(130, " · ");
        builder.AddContent(131, TA("MfaInstruction"));
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(132, "\r\n\r\n        ");

        builder.OpenElement(133, "div");
        builder.AddAttribute(134, "class", "lx-field");
        builder.OpenElement(135, "label");
        builder.AddAttribute(136, "for", "lx-mfa-code");
        builder.AddContent(137, TA("VerificationCode"));
        builder.CloseElement();
        builder.AddMarkupContent(138, "\r\n            ");
        builder.OpenElement(139, "input");
        builder.AddAttribute(140, "id", "lx-mfa-code");
        builder.AddAttribute(141, "type", "text");
        builder.AddAttribute(142, "inputmode", "numeric");
        builder.AddAttribute(143, "autocomplete", "one-time-code");
        // The eight-character limit leaves room for a code typed as "000 000" with a space.
        // `VerifyAdminMfaAsync` trims only the ends of the code before sending it.
        builder.AddAttribute(144, "maxlength", "8");
        builder.AddAttribute(145, "placeholder", "000 000");
        builder.AddAttribute(146, "disabled", _busy);
        builder.AddAttribute(147, "value", BindConverter.FormatValue(_mfaCode));
        builder.AddAttribute(148, "oninput", EventCallback.Factory.CreateBinder(this, value => _mfaCode = value, _mfaCode));
        builder.SetUpdatesAttributeName("value");
        builder.AddElementReferenceCapture(149, element => _mfaCodeInput = element);
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(150, "\r\n\r\n        ");

        builder.OpenElement(151, "button");
        builder.AddAttribute(152, "class", "lx-btn lx-btn--primary");
        builder.AddAttribute(153, "type", "submit");
        builder.AddAttribute(154, "disabled", _busy || string.IsNullOrWhiteSpace(_mfaCode));
        builder.AddContent(155, _busy ? TA("Verifying") : TA("Verify"));
        builder.CloseElement();
        builder.AddMarkupContent(156, "\r\n        ");

        builder.OpenElement(157, "button");
        builder.AddAttribute(158, "class", "lx-btn");
        builder.AddAttribute(159, "type", "button");
        builder.AddAttribute(160, "disabled", _busy);
        // Going back drops the challenge, so a later submit starts the administrator check over
        // from the password.
        builder.AddAttribute(161, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackToCredentials));
        builder.AddMarkupContent(162, "\r\n            ← ");
        builder.AddContent(163, TA("BackToLogin"));
        builder.CloseElement();

        if (_error is not null)
        {
            builder.OpenElement(164, "div");
            builder.AddAttribute(165, "class", "lx-error");
            builder.AddAttribute(166, "role", "alert");
            builder.AddContent(167, _error);
            builder.CloseElement();
        }

        builder.CloseElement();
    }

    /// <summary>
    /// Volá se z launcher.js (<c>attachAdminShortcut</c>) – propne/vypne administrační režim.
    /// Jen na obrazovce s přihlašovacím formulářem. U legacy API režim není.
    /// </summary>
    [JSInvokable]
    public async Task ToggleAdminAccessAsync()
    {
        // Ignored while disposing, while a sign-in runs, or outside the credential form. The call
        // arrives from JS outside the renderer's context, hence `InvokeAsync` for each re-render.
        if (_disposed || _busy || _stage != Stage.Credentials) return;

        if (_route == Route.LegacyApi)
        {
            _error = T("AdminAccessNotAvailable");
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Each toggle clears the administrator account. Entering administrator mode also clears
        // the password so the user's saved password is not sent as the administrator's. Leaving it
        // reloads the saved password for the profile.
        _adminMode = !_adminMode;
        _error = null;
        _adminLogin = string.Empty;
        _password = _adminMode ? string.Empty : Store.GetPassword(Profile) ?? string.Empty;
        _focusAdminLogin = _adminMode;
        State.SetLoginAdminMode(_adminMode);
        await InvokeAsync(StateHasChanged);
    }

    protected override async Task OnInitializedAsync()
    {
        // The resolved base URL is kept for display on the Unavailable screen and for the shared
        // options below, while `_auth` is the factory's client for the profile's own setting.
        _authUrl = LauncherAuthClient.ResolveBaseUrl(Profile.AuthUrl);
        _auth = AuthFactory.Get(Profile.AuthUrl);
        // The shared component options take the resolved URL so that TorravioLogin talks to the
        // same server as this panel.
        ComponentsAuthOptions.BaseUrl = _authUrl;
        _login = Profile.Login;
        _password = Store.GetPassword(Profile) ?? string.Empty;
        _savePassword = Store.Current.SavePassword;
        // After detection the stage is either `Credentials` or `Unavailable`. Auto-login only runs
        // in the first case, and `SubmitAsync` still refuses an incomplete form.
        await DetectAsync();
        // With a saved password the form submits itself once the route is known, as the
        // Přihlásit button does; SubmitAsync refuses an empty password.
        if (AutoLogin && _stage == Stage.Credentials) await SubmitAsync();
    }

    /// <summary>
    /// Chooses the route. A LegacyApi profile goes straight to the form without a server call.
    /// Otherwise the database's mode is queried: no answer gives `Unavailable`, and a legacy mode
    /// gives AuthLegacy. When called from the Retry button the event re-renders afterwards, and
    /// from `OnInitializedAsync` the lifecycle does.
    /// </summary>
    private async Task DetectAsync()
    {
        _error = null;

        if (Profile.UseLegacyApi)
        {
            _route = Route.LegacyApi;
            _stage = Stage.Credentials;
            return;
        }

        _stage = Stage.Detecting;
        // Renders the spinner before the network wait, which matters when Retry is clicked on the
        // Unavailable screen.
        StateHasChanged();
        var mode = await _auth.TryGetModeAsync(Profile.Database);
        // The panel may be disposed while the query is pending, and then its state is left alone.
        if (_disposed) return;
        if (mode is null)
        {
            _stage = Stage.Unavailable;
            return;
        }

        _route = mode.IsLegacy ? Route.AuthLegacy : Route.Klubko;
        _stage = Stage.Credentials;
    }

    /// <summary>
    /// Single entry point for the credential form. `_busy` blocks a second submit while one is
    /// running. Route handlers report expected failures through `_error`, and unexpected exceptions
    /// land here as their message.
    /// </summary>
    private async Task SubmitAsync()
    {
        if (_busy || !CanSubmit) return;
        _busy = true;
        _error = null;

        try
        {
            // Only the login is trimmed, and the password is sent exactly as typed.
            var login = _login.Trim();
            switch (_route)
            {
                case Route.Klubko:
                    // V administračním režimu se nepřihlašuje účet z pole Přihlášení,
                    // ale administrátorský účet, s e-mailem z pole Přihlášení jako kontextem.
                    await AuthenticateKlubkoAsync(login, _password);
                    break;
                case Route.AuthLegacy:
                    if (_adminMode)
                    {
                        await AuthenticateAdminForLegacyAsync(login, _password);
                        break;
                    }
                    await LoginLegacyAsync(login, _password);
                    break;
                case Route.LegacyApi:
                    await LoginLegacyApiAsync(login, _password);
                    break;
            }
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Checks the credentials on the Klubko route. In administrator mode the administrator account
    /// and password are checked, with the typed login as the user to act as. A failed response
    /// shows the server error or a generic invalid-credentials text and stays on the form.
    /// </summary>
    private async Task AuthenticateKlubkoAsync(string login, string password)
    {
        // A fresh client is resolved for each attempt and told which application and device it
        // represents before any call.
        var client = Services.GetRequiredService<TorravioAuthClient>();
        client.ClientInfo = new TorravioClientInfo("win", DeviceId, Environment.MachineName);
        var response = _adminMode
            ? await client.AuthenticateAsAsync(_adminLogin.Trim(), password, login)
            : await client.AuthenticateAsync(login, password);
        if (!response.Success || response.Value is null)
        {
            _error = response.Error ?? T("InvalidCredentials");
            return;
        }

        // The credentials were already checked on this form, so TorravioLogin continues from this
        // point, including any MFA step, instead of asking for them again.
        _pendingContinuation = new TorravioLoginContinuation(login, response.Value.AccessToken, response.Value.MfaChallengeId, response.Value.MfaRequired, false, _adminMode);
        _resuming = true;
        _stage = Stage.TorravioLogin;
    }

    /// <summary>
    /// On first render the JS shortcut is attached. A failure is only logged, so the form still
    /// works without the administrator shortcut.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            try
            {
                _self = DotNetObjectReference.Create(this);
                _module = await JS.InvokeAsync<IJSObjectReference>("import", "./launcher.js");
                _adminShortcut = await _module.InvokeAsync<IJSObjectReference>("attachAdminShortcut", _self);
            }
            catch (Exception ex) { Logger.LogException(ex); }
        }

        // Focus requests are cleared before use and honored only if the stage still matches. The
        // stage may have changed between the request and this render.
        if (_focusAdminLogin)
        {
            _focusAdminLogin = false;
            if (_adminMode && _stage == Stage.Credentials)
                await _adminLoginInput.FocusAsync();
        }

        if (_focusMfaCode)
        {
            _focusMfaCode = false;
            if (_stage == Stage.AdminMfa) await _mfaCodeInput.FocusAsync();
        }

        // The continuation can only be resumed once the TorravioLogin instance exists, and its
        // reference is captured during rendering, so this hand-off waits for a render after the
        // stage switch. The continuation is cleared before the await, so a render that arrives
        // while resuming cannot start it a second time.
        if (_pendingContinuation is null || _torravioLogin is null) return;

        var continuation = _pendingContinuation;
        _pendingContinuation = null;
        try
        {
            // `TorravioLogin` continues from the checked credentials, including any code step, and
            // raises `OnLoggedIn` when it is done.
            await _torravioLogin.ResumeAfterCredentialNavigationAsync(continuation);
        }
        finally
        {
            // Clearing `_resuming` reveals `TorravioLogin` for whatever step it is on. This is
            // skipped after disposal, when rendering would no longer apply.
            if (!_disposed)
            {
                _resuming = false;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Ověří administrátorský účet pro legacy databázi. Vyžaduje-li účet ověření kódem,
    /// přepne na jeho zadání; jinak rovnou pokračuje přihlášením zvoleného uživatele.
    /// </summary>
    private async Task AuthenticateAdminForLegacyAsync(string login, string adminPassword)
    {
        var client = Services.GetRequiredService<TorravioAuthClient>();
        client.ClientInfo = new TorravioClientInfo("win", DeviceId, Environment.MachineName);
        var response = await client.AuthenticateAsync(_adminLogin.Trim(), adminPassword);
        if (!response.Success || response.Value is null)
        {
            _error = response.Error ?? T("InvalidCredentials");
            return;
        }

        // An account that needs a code moves to the `AdminMfa` stage. The password is cleared, so
        // returning to the form requires typing it again.
        if (response.Value.MfaRequired)
        {
            if (string.IsNullOrWhiteSpace(response.Value.MfaChallengeId))
            {
                _error = TA("TokenMissing");
                return;
            }

            _mfaChallengeId = response.Value.MfaChallengeId;
            _mfaCode = string.Empty;
            _password = string.Empty;
            _focusMfaCode = true;
            _stage = Stage.AdminMfa;
            return;
        }

        // Without a code step the response must carry an access token. The token is used once to
        // log the chosen user in and is then ended.
        if (string.IsNullOrWhiteSpace(response.Value.AccessToken))
        {
            _error = TA("TokenMissing");
            return;
        }

        await LoginLegacyAsAdminAsync(login, response.Value.AccessToken);
    }

    /// <summary>
    /// Přihlásí zvoleného uživatele do legacy databáze jménem administrátora
    /// a spustí vybranou instalaci. Token administrátora se vždy ukončí.
    /// </summary>
    private async Task LoginLegacyAsAdminAsync(string login, string adminToken)
    {
        LauncherLegacyLoginDto legacy;
        try
        {
            legacy = await _auth.LegacyLoginAsAsync(Profile.Database, login, adminToken);
        }
        catch (TorravioAuthException ex)
        {
            Logger.Log($"legacy-login-as {Profile.Database}: {(int)ex.StatusCode}");
            _error = DescribeLegacyLoginError(ex);
            return;
        }
        finally
        {
            // Jednorázový token administrátora se ukončí v každém případě.
            await _auth.EndSessionAsync(adminToken);
        }

        // The server may reject the impersonation without throwing. Its message is shown, or a
        // generic invalid-credentials text when the message is blank.
        if (!legacy.IsOk)
        {
            _error = string.IsNullOrWhiteSpace(legacy.Message) ? T("InvalidCredentials") : legacy.Message;
            return;
        }

        // The run needs the user's legacy password. Here it comes from the server's response
        // rather than the form, because the form held the administrator's password.
        if (legacy.Password is null)
        {
            _error = F("TorravioAuthFailed", "legacy-login-as: chybí heslo uživatele");
            return;
        }

        // The download token from the legacy response is passed on so `RunAsync` can end that
        // session after the run.
        await RunAsync(() => Runner.RunLegacyLoginAsync(Profile, legacy, login, legacy.Password), legacy.DownloadToken);
    }

    /// <summary>
    /// Druhý krok administrátorského ověření: ověří zadaný kód a pokračuje
    /// přihlášením zvoleného uživatele do legacy databáze.
    /// </summary>
    private async Task VerifyAdminMfaAsync()
    {
        // Runs only with a pending challenge and a non-blank code, and not while another request
        // is busy.
        if (_busy || string.IsNullOrWhiteSpace(_mfaChallengeId) || string.IsNullOrWhiteSpace(_mfaCode)) return;
        _busy = true;
        _error = null;
        try
        {
            var client = Services.GetRequiredService<TorravioAuthClient>();
            var response = await client.VerifyMfaAsync(_mfaChallengeId, _mfaCode.Trim());
            if (!response.Success || string.IsNullOrWhiteSpace(response.Value?.AccessToken))
            {
                _error = response.Error ?? TA("TokenMissing");
                return;
            }
            _mfaCode = string.Empty;
            // The target user is still the login typed on the credential form, trimmed the same
            // way as in `SubmitAsync`.
            await LoginLegacyAsAdminAsync(_login.Trim(), response.Value.AccessToken);
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            _error = ex.Message;
        }
        finally
        {
            _busy = false;
        }
    }

    /// <summary>
    /// Administrator mode stays on, so the form reappears in administrator layout with an empty
    /// password.
    /// </summary>
    private void BackToCredentials()
    {
        _mfaChallengeId = null;
        _mfaCode = string.Empty;
        _error = null;
        _stage = Stage.Credentials;
    }

    /// <summary>
    /// Finishes a Klubko sign-in. An ordinary sign-in saves the login profile first, while
    /// administrator mode runs under the current profile and saves nothing. The access token is
    /// ended unless the runner reports that it handed the token to the ERP. Errors go to the shared
    /// launcher state, because the panel is finishing.
    /// </summary>
    private async Task HandleLoggedInAsync(TorravioLoginResult result)
    {
        _resuming = true;
        var loginProfile = _adminMode
            ? Profile
            : await PersistCredentialsAsync(result.Database, result.Email, _password);
        var tokenHandedToErp = false;
        var success = false;
        try
        {
            tokenHandedToErp = await Runner.RunWithTokenAsync(loginProfile, result.Database, result.AccessToken);
            success = true;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            State.SetError(ex.Message);
        }
        finally
        {
            if (!tokenHandedToErp)
            {
                // Token používá Torravio.Instalator, ERP si ho neopisuje.
                await _auth.EndSessionAsync(result.AccessToken);
            }
        }

        // Raised after the session cleanup, with `false` when the run threw.
        await OnFinished.InvokeAsync(success);
    }

    /// <summary>
    /// Direct legacy login with the user's own password. HTTP failures become text through
    /// `DescribeLegacyLoginError`. Credentials are saved only after the server accepts them.
    /// </summary>
    private async Task LoginLegacyAsync(string login, string password)
    {
        LauncherLegacyLoginDto legacy;
        try
        {
            legacy = await _auth.LegacyLoginAsync(Profile.Database, login, password);
        }
        catch (TorravioAuthException ex)
        {
            Logger.Log($"legacy-login {Profile.Database}: {(int)ex.StatusCode}");
            _error = DescribeLegacyLoginError(ex);
            return;
        }

        if (!legacy.IsOk)
        {
            // Both an explicit invalid-credentials answer and a blank message show the generic
            // text. Otherwise the server's message is shown as it is.
            _error = legacy.IsInvalidCredentials ? T("InvalidCredentials")
                : string.IsNullOrWhiteSpace(legacy.Message) ? T("InvalidCredentials") : legacy.Message;
            return;
        }

        // Saving happens before the run, so an accepted login and password are kept even if the
        // launch itself then fails.
        var loginProfile = await PersistCredentialsAsync(Profile.Database, login, password);
        await RunAsync(() => Runner.RunLegacyLoginAsync(loginProfile, legacy, login, password), legacy.DownloadToken);
    }

    /// <summary>
    /// LegacyApi route: a successful version lookup with the credentials counts as the login. No
    /// auth session is opened, so there is no token to end afterwards.
    /// </summary>
    private async Task LoginLegacyApiAsync(string login, string password)
    {
        ActualVersionInfoDto info;
        try { info = await Installer.GetVersionInfoAsync(Profile.Database, login, password); }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            _error = ex.Message;
            return;
        }

        var loginProfile = await PersistCredentialsAsync(Profile.Database, login, password);
        await RunAsync(() => Runner.RunLegacyApiAsync(loginProfile, info, login, password), null);
    }

    /// <summary>
    /// Runs a launch and always raises `OnFinished`, with `true` only when it completed. A given
    /// session token is ended in `finally` before the callback, whether the run succeeded or threw.
    /// </summary>
    private async Task RunAsync(Func<Task> run, string? sessionTokenToEnd)
    {
        var success = false;
        try
        {
            await run();
            success = true;
        }
        catch (Exception ex)
        {
            Logger.LogException(ex);
            State.SetError(ex.Message);
        }
        finally
        {
            if (sessionTokenToEnd is not null)
            {
                await _auth.EndSessionAsync(sessionTokenToEnd);
            }
        }

        await OnFinished.InvokeAsync(success);
    }

    /// <summary>
    /// Unchecking the box clears every stored password at once, not only this profile's. The choice
    /// is written to the store immediately.
    /// </summary>
    private async Task OnSavePasswordChangedAsync(ChangeEventArgs e)
    {
        _savePassword = e.Value is true;
        Store.Current.SavePassword = _savePassword;
        if (!_savePassword)
        {
            Store.ClearPasswords();
        }

        await Store.SaveAsync();
    }

    /// <summary>
    /// Maps legacy HTTP errors to texts. For example, 404 gives "DatabaseNotFound" with the
    /// database name, and 403 prefers the server's text and falls back to "LicenceExpired". Rate
    /// limiting and 503 use fixed texts, and any other status uses the server text or a formatted
    /// generic failure.
    /// </summary>
    private string DescribeLegacyLoginError(TorravioAuthException ex) => ex.StatusCode switch
    {
        HttpStatusCode.NotFound => F("DatabaseNotFound", Profile.Database),
        HttpStatusCode.Forbidden => ex.ServerError ?? F("LicenceExpired", Profile.Database),
        HttpStatusCode.Conflict => ex.ServerError ?? ex.Message,
        HttpStatusCode.TooManyRequests => T("TooManyAttempts"),
        HttpStatusCode.ServiceUnavailable => T("ConnectionSecretUnavailable"),
        _ => ex.ServerError ?? F("TorravioAuthFailed", ex.Message)
    };

    /// <summary>
    /// Finds or creates the stored login profile for this database and login, and applies the
    /// current save-password choice. It then records the password for that profile, saves the store
    /// and returns the profile the launcher should use.
    /// </summary>
    private async Task<UserProperties> PersistCredentialsAsync(string database, string login, string password)
    {
        var loginProfile = Store.Current.FindOrCreateLoginProfile(Profile, database, login);
        Store.Current.SavePassword = _savePassword;
        if (!_savePassword)
        {
            Store.ClearPasswords();
        }
        Store.SetPassword(loginProfile, password);
        await Store.SaveAsync();
        return loginProfile;
    }

    /// <summary>
    /// `_disposed` is set before any await, so handlers still running see it. The shortcut is asked
    /// to detach in JS before its reference is released. A disconnected JS runtime is tolerated,
    /// and the .NET reference is released in every case.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _disposed = true;
        try
        {
            if (_adminShortcut is not null)
            {
                await _adminShortcut.InvokeVoidAsync("dispose");
                await _adminShortcut.DisposeAsync();
            }

            if (_module is not null)
            {
                await _module.DisposeAsync();
            }
        }
        catch (JSDisconnectedException)
        {
            // okno je již zavřeno.
        }
        finally
        {
            _self?.Dispose();
        }
    }
}
