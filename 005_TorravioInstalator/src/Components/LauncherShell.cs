/*
 * Renders the launcher window as a Blazor component: a header with the brand and, in the profile
 * and login phases, a language menu; a main area chosen by the shared LauncherState phase
 * (progress, profile list, profile bar with login panel, or error); and a footer with the version.
 * On start it loads the profile store, applies the stored language, cleans unused versions, checks
 * for a launcher self-update, then opens Login for the default user or Profiles when there is
 * none. State.Changed events trigger coalesced re-renders until Dispose unsubscribes. After each
 * render the host window is resized to fit the current mode.
 */
using System.Threading;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Torravio.Auth.Components;
using Torravio.Instalator.Api;
using Torravio.Instalator.Components;
using Torravio.Instalator.Helpers;
using Torravio.Instalator.Services;

namespace Torravio.Instalator.Components;

public class LauncherShell : ComponentBase, IDisposable
{
    [Inject] private ILauncherHost Host { get; set; } = null!;
    [Inject] private LauncherAuthClientFactory AuthFactory { get; set; } = null!;
    [Inject] private LauncherState State { get; set; } = null!;
    [Inject] private ILauncherProfileStore Store { get; set; } = null!;

    /// <summary>
    /// Used until OnInitializedAsync replaces it with the language saved in the store.
    /// </summary>
    private string _language = "cs";
    private UserProperties? _profile;
    private bool _autoLogin;
    /// <summary>
    /// Used as the LoginPanel key, so each increment makes Blazor discard the panel and build a
    /// fresh one that reads the current AutoLogin value.
    /// </summary>
    private int _loginKey;
    /// <summary>
    /// A 0/1 flag changed only through Interlocked, so a burst of Changed events queues at most one
    /// render.
    /// </summary>
    private int _renderPending;

    private const double NarrowWidth = 560d;
    private const double WideWidth = 920d;
    private const double WindowHeight = 620d;
    private const double AdminLoginHeight = 760d;
    /// <summary>
    /// Last size sent to the host; it starts as (0, 0), and the first render resizes regardless.
    /// </summary>
    private (double Width, double Height) _windowSize;

    private string T(string key) => LauncherLocalization.T(_language, key);
    /// <summary>
    /// Login without a chosen profile also shows the profile list, so it counts as the wide layout.
    /// </summary>
    private bool ProfilesMode => State.Phase == LauncherPhase.Profiles
        || (State.Phase == LauncherPhase.Login && _profile is null);
    /// <summary>
    /// Only a login with a profile in admin mode gets the taller window.
    /// </summary>
    private bool AdminLoginMode => State.Phase == LauncherPhase.Login
        && _profile is not null && State.LoginAdminMode;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Cascades the current language under the name "Language" so descendant components can
        // read it without a parameter.
        builder.OpenComponent<CascadingValue<string>>(0);
        builder.AddComponentParameter(1, "Value", _language);
        builder.AddComponentParameter(2, "Name", "Language");
        builder.AddComponentParameter(3, "ChildContent", new RenderFragment(BuildShell));
        builder.CloseComponent();
    }

    private void BuildShell(RenderTreeBuilder builder)
    {
        builder.OpenElement(4, "div");
        builder.AddAttribute(5, "class", "lx-shell");

        builder.OpenElement(6, "header");
        builder.AddAttribute(7, "class", "lx-header");
        builder.OpenElement(8, "div");
        // When not in profiles mode, null is appended, leaving only the base class and a trailing
        // space.
        builder.AddAttribute(9, "class", "lx-header-inner " + (ProfilesMode ? "lx-header-inner--wide" : null));
        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "class", "lx-brand");
        builder.AddAttribute(12, "aria-label", "TORRAVIO ERP");
        builder.OpenComponent<TorravioMark>(13);
        builder.AddComponentParameter(14, "CssClass", "lx-brand-mark");
        builder.CloseComponent();
        builder.AddMarkupContent(16, "<div class=\"lx-brand-copy\"><div class=\"lx-brand-word\">TORRAVIO</div>\r\n                        <div class=\"lx-brand-product\">ERP</div></div>");
        builder.CloseElement();
        // The language menu is offered only in these two phases, so the language cannot change
        // during loading, installing or on the error screen.
        if (State.Phase is LauncherPhase.Profiles or LauncherPhase.Login)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "lx-header-tools");
            builder.OpenComponent<LanguageMenu>(19);
            builder.AddComponentParameter(20, "Selected", _language);
            builder.AddComponentParameter(21, "Title", T("Language"));
            builder.AddComponentParameter(22, "OnChanged", EventCallback.Factory.Create<string>(this, ChangeLanguageAsync));
            builder.CloseComponent();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(24, "main");
        builder.AddAttribute(25, "class", "lx-main " + (ProfilesMode ? "lx-main--fill" : null));
        builder.OpenElement(26, "div");
        builder.AddAttribute(27, "class", "lx-content " + (ProfilesMode ? "lx-content--wide" : null));
        switch (State.Phase)
        {
            case LauncherPhase.Loading:
                builder.OpenComponent<ProgressPanel>(28);
                builder.AddComponentParameter(29, "Status", T("Loading"));
                builder.CloseComponent();
                break;
            case LauncherPhase.SelfUpdate:
            case LauncherPhase.Installing:
            case LauncherPhase.Starting:
                builder.OpenComponent<ProgressPanel>(30);
                builder.AddComponentParameter(31, "Status", State.Status);
                builder.AddComponentParameter(32, "Detail", State.Detail);
                builder.AddComponentParameter(33, "Percent", State.Percent);
                builder.CloseComponent();
                break;
            case LauncherPhase.Profiles:
                // Each profiles panel uses three consecutive sequence numbers (34–36 here, 37–39
                // below), so the two call sites never share numbers in the render diff.
                AddProfilesPanel(builder, 34);
                break;
            case LauncherPhase.Login:
                if (_profile is null)
                {
                    AddProfilesPanel(builder, 37);
                }
                else
                {
                    builder.OpenElement(40, "div");
                    builder.AddAttribute(41, "class", "lx-profilebar");
                    builder.OpenComponent<ProfilePicker>(42);
                    builder.AddComponentParameter(43, "Profiles", Store.Current.Users);
                    builder.AddComponentParameter(44, "Selected", _profile);
                    builder.AddComponentParameter(45, "OnSelected", EventCallback.Factory.Create<UserProperties>(this, SelectProfileAsync));
                    // Keying by the profile Guid recreates the picker whenever a different profile
                    // becomes current.
                    builder.SetKey(_profile.Guid);
                    builder.CloseComponent();
                    builder.OpenElement(47, "button");
                    builder.AddAttribute(48, "type", "button");
                    builder.AddAttribute(49, "class", "lx-btn");
                    builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ShowProfiles));
                    builder.AddContent(51, T("Profiles"));
                    builder.CloseElement();
                    builder.CloseElement();
                    builder.OpenComponent<LoginPanel>(53);
                    builder.AddComponentParameter(54, "Profile", _profile);
                    builder.AddComponentParameter(55, "AutoLogin", _autoLogin);
                    builder.AddComponentParameter(56, "OnFinished", EventCallback.Factory.Create<bool>(this, LaunchFinished));
                    builder.SetKey(_loginKey);
                    builder.CloseComponent();
                }
                break;
            case LauncherPhase.Error:
                builder.OpenElement(57, "div");
                builder.AddAttribute(58, "class", "lx-message");
                builder.OpenElement(59, "strong");
                builder.AddContent(60, T("Error"));
                builder.CloseElement();
                builder.OpenElement(62, "div");
                builder.AddAttribute(63, "class", "lx-error");
                builder.AddAttribute(64, "role", "alert");
                builder.AddContent(65, State.Error);
                builder.CloseElement();
                builder.OpenElement(67, "button");
                builder.AddAttribute(68, "type", "button");
                builder.AddAttribute(69, "class", "lx-btn");
                builder.AddAttribute(70, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BackFromError));
                builder.AddContent(71, T("Back"));
                builder.CloseElement();
                builder.CloseElement();
                break;
        }
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(73, "footer");
        builder.AddAttribute(74, "class", "lx-footer");
        builder.OpenElement(75, "span");
        builder.AddContent(76, "v. ");
        builder.AddContent(77, Installer.ActualVersion);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Writes the component at sequence and its two parameters at sequence + 1 and sequence + 2;
    /// callers must leave those three numbers free.
    /// </summary>
    private void AddProfilesPanel(RenderTreeBuilder builder, int sequence)
    {
        builder.OpenComponent<ProfilesPanel>(sequence);
        builder.AddComponentParameter(sequence + 1, "OnSelected", EventCallback.Factory.Create<UserProperties>(this, SelectProfileAsync));
        // Going back runs ShowLogin, which returns to the default user's login or stays on the
        // list when no default user exists.
        builder.AddComponentParameter(sequence + 2, "OnBack", EventCallback.Factory.Create(this, new Action(ShowLogin)));
        builder.CloseComponent();
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // For example, the Profiles phase gives 920 × 620, while a login with a profile in admin
        // mode gives 560 × 760.
        var size = (Width: ProfilesMode ? WideWidth : NarrowWidth,
            Height: AdminLoginMode ? AdminLoginHeight : WindowHeight);
        // Calls the host only when the size changes, except on the first render, which always sets
        // it.
        if (size == _windowSize && !firstRender) return;
        _windowSize = size;
        Host.ResizeWindow(size.Width, size.Height);
    }

    protected override async Task OnInitializedAsync()
    {
        State.Changed += OnStateChanged;
        // The store must be loaded before its language code and default user are read below.
        await Store.LoadAsync();
        _language = Store.Current.LanguageCode;
        await Installer.CleanUnusedVersionsAsync();
        // Runs before the phase is set, so the update progress is shown instead of the login
        // screen.
        await SelfUpdateAsync();
        _profile = Store.Current.DefaultUser;
        // Only startup and an explicit profile choice log in automatically.
        _autoLogin = true;
        State.SetPhase(_profile is null ? LauncherPhase.Profiles : LauncherPhase.Login);
    }

    private void OnStateChanged()
    {
        // A previous value of 1 means a render is already queued, so this event is absorbed by it.
        if (Interlocked.Exchange(ref _renderPending, 1) == 1) return;
        _ = InvokeAsync(() =>
        {
            // The flag is cleared before rendering, so changes that arrive during this render
            // queue a fresh one.
            Interlocked.Exchange(ref _renderPending, 0);
            StateHasChanged();
        });
    }

    private async Task SelfUpdateAsync()
    {
        // Uses the default user's AuthUrl, or null when no default user exists.
        var auth = AuthFactory.Get(Store.Current.DefaultUser?.AuthUrl);
        if (!await Installer.IsNewLauncherVersionAsync(auth)) return;
        State.SetPhase(LauncherPhase.SelfUpdate, T("UpdatingLauncher"));
        try
        {
            var tempPath = Path.Combine(Path.GetTempPath(), "Installer.exe");
            // Progress example: 5,242,880 of 10,485,760 bytes shows "5.0 / 10.0 MB" and 50 %; with
            // an unknown or zero total it shows only the downloaded MB and passes no percent.
            await auth.DownloadSelfUpdateToFileAsync(tempPath,
                (downloaded, total) => State.SetProgress(T("UpdatingLauncher"),
                    total is > 0
                        ? $"{downloaded / 1024.0 / 1024.0:0.0} / {total!.Value / 1024.0 / 1024.0:0.0} MB"
                        : $"{downloaded / 1024.0 / 1024.0:0.0} MB",
                    total is > 0 ? (double)downloaded / total!.Value * 100d : null));
            // Starts the downloaded installer with /silent through the shell; this method does not
            // close the running launcher.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(tempPath)
            {
                UseShellExecute = true,
                Arguments = "/silent",
            });
        }
        catch (Exception ex)
        {
            // Any failure here is only logged, and startup carries on to profile or login
            // selection.
            Logger.LogException(ex);
        }
    }

    private async Task SelectProfileAsync(UserProperties profile)
    {
        // Saved as the default user first, so the next start and ShowLogin both pick this profile.
        Store.Current.DefaultUserGuid = profile.Guid;
        await Store.SaveAsync();
        _profile = profile;
        _autoLogin = true;
        // A new key recreates the login panel with auto login, even when the same profile is
        // chosen again.
        _loginKey++;
        State.SetPhase(LauncherPhase.Login);
    }

    private void ShowProfiles() => State.SetPhase(LauncherPhase.Profiles);

    /// <summary>
    /// Returns to the stored default user; with none, nothing changes and the profile list stays
    /// open.
    /// </summary>
    private void ShowLogin()
    {
        _profile = Store.Current.DefaultUser;
        if (_profile is null) return;
        _autoLogin = false;
        _loginKey++;
        State.SetPhase(LauncherPhase.Login);
    }

    /// <summary>
    /// Auto login is cleared either way; only on success is the login panel rebuilt, and on failure
    /// the current panel stays.
    /// </summary>
    private void LaunchFinished(bool success)
    {
        _autoLogin = false;
        if (success)
        {
            _loginKey++;
            State.SetPhase(LauncherPhase.Login);
        }
    }

    /// <summary>
    /// Rebuilds the login panel without auto login, or returns to the list when no profile was
    /// chosen.
    /// </summary>
    private void BackFromError()
    {
        _autoLogin = false;
        _loginKey++;
        State.SetPhase(_profile is null ? LauncherPhase.Profiles : LauncherPhase.Login);
    }

    private async Task ChangeLanguageAsync(string code)
    {
        // Normalizing through GetLanguage keeps the stored and cascaded codes equal to a known
        // language's code.
        var normalized = LauncherLocalization.GetLanguage(code).Code;
        Store.Current.LanguageCode = normalized;
        await Store.SaveAsync();
        // The EventCallback was created with this component as receiver, so Blazor re-renders
        // after this handler completes and the new language cascades down.
        _language = normalized;
    }

    /// <summary>
    /// Without unsubscribing, the shared state would keep this disposed component referenced and
    /// keep queuing renders for it.
    /// </summary>
    public void Dispose() => State.Changed -= OnStateChanged;
}
