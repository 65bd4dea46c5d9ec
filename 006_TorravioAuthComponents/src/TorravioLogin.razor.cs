using System.Net.Http.Json;
using System.Security.Cryptography;
using Torravio.Auth.Components.Api;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Torravio.Auth.Components;

/// <summary>
/// Přihlašovací stránka ve stylu GitHubu: nejdřív e-mail a heslo, případně ověření MFA, potom
/// výběr databáze a nakonec předání tokenu rodiči.
///
/// Komponenta nemá žádnou závislost na cílové aplikaci. Token předá rodiči přes OnLoggedIn.
/// </summary>
public partial class TorravioLogin : ComponentBase, IAsyncDisposable
{
    private enum Step { Credentials, Mfa, Databases, Redirecting }

    [Inject] private Microsoft.JSInterop.IJSRuntime JS { get; set; } = null!;
    [Inject] private TorravioAuthClient Client { get; set; } = null!;

    /// <summary>Datum a čas v úložišti jsou v UTC a v seznamu databází se ukazují jako místní.</summary>
    private TimeSpan? _timeZoneOffset;

    private IJSObjectReference? _module;
    private bool _credentialAutofillSyncAttached;

    private async Task EnsureTimeZoneAsync()
    {
        if (_timeZoneOffset != null) return;

        try
        {
            // The imported module is cached in _module and shared by every JS call in this
            // component.
            _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ClientInfoModulePath);
            var minutes = await _module.InvokeAsync<int>("getTimeZoneOffsetMinutes");
            _timeZoneOffset = TimeSpan.FromMinutes(minutes);
        }
        catch
        {
            // Bez posunu se datum ukáže v UTC, což je pořád lepší než nezobrazit čas vůbec.
        }
    }

    private string LastLoginText(DateTime utc)
    {
        // _timeZoneOffset is added to the stored UTC time as a fixed offset. With 120 minutes,
        // 10:00 UTC shows as 12:00. Without an offset the time is shown unchanged, in UTC.
        var local = DateTime.SpecifyKind(utc, DateTimeKind.Utc) + (_timeZoneOffset ?? TimeSpan.Zero);
        return T("LastLogin") + " " + local.ToString("g", TorravioLoginLocalization.CultureFor(Language));
    }

    [Parameter] public EventCallback<TorravioLoginResult> OnLoggedIn { get; set; }
    [Parameter] public EventCallback<TorravioLoginContinuation> OnCredentialsAccepted { get; set; }
    [Parameter] public string? Title { get; set; }
    [Parameter] public bool AutoAuthorizeSingleDatabase { get; set; } = true;
    /// <summary>Jazyk přihlašovacího okna, výchozí cs.</summary>
    [Parameter] public string Language { get; set; } = "cs";
    [Parameter] public string? InitialEmail { get; set; }
    [Parameter] public bool Embedded { get; set; }
    [Parameter] public string? Database { get; set; }
    /// <summary>
    /// Adresa localhost endpointu cílové aplikace. Když je vyplněná, výběr databáze nabídne
    /// zaškrtávátko pro přesměrování na localhost.
    /// </summary>
    [Parameter] public string? GrpcLocalhostUrl { get; set; }
    [Parameter] public bool AllowUpdateDataSchema { get; set; }
    /// <summary>Technický název cílové aplikace, případně s prefixem torravio-.</summary>
    [Parameter] public string? Application { get; set; }
    /// <summary>Jednoznačný identifikátor prohlížeče. Chybějící hodnota se načte z JS modulu.</summary>
    [Parameter] public string? DeviceId { get; set; }
    [Parameter] public string? DeviceName { get; set; }

    private Step _step = Step.Credentials;
    private bool _initialEmailApplied;
    private string _email = string.Empty;
    private string _password = string.Empty;
    private string? _mfaChallengeId;
    private string _mfaCode = string.Empty;
    private string? _error;
    private bool _busy;
    private string? _loginToken;
    private List<DatabaseResponse> _databases = new();
    /// <summary>Filtr na vyhledávací pole databází; hledá se v názvu, planetě i stavu.</summary>
    private string _databaseFilter = string.Empty;
    private bool _useLocalhost;
    private bool _updateDataSchema;

    /// <summary>Nad tímto počtem databází se místo dlaždic ukáže kompaktní seznam s vyhledáváním.</summary>
    private const int CompactListThreshold = 3;

    /// <summary>Nejvýš tři databáze dostanou dlaždice s názvem, stavem, planetou a posledním
    /// přihlášením. Od čtyř záznamů se ukáže vyhledávací pole a kompaktní řádky.</summary>
    private bool UseCompactList => _databases.Count > CompactListThreshold;

    /// <summary>
    /// Přístup správce: správce se přihlásí svým účtem a heslem jménem uživatele zadaného
    /// v prvním poli.
    /// </summary>
    private bool _adminMode;
    private string _adminEmail = string.Empty;

    private bool CanSubmit =>
        !string.IsNullOrWhiteSpace(_email)
        && !string.IsNullOrEmpty(_password)
        && (!_adminMode || !string.IsNullOrWhiteSpace(_adminEmail));

    /// <summary>
    /// Ctrl+Shift+mezerník ve formuláři přepíná skrytý režim přístupu správce. Vypnutí režimu
    /// smaže zadaný účet správce.
    /// </summary>
    private void HandleCredentialsKey(KeyboardEventArgs e)
    {
        // Only Ctrl+Shift+Space toggles admin mode, and never while a request is running. The key
        // value for the space bar is a single space.
        if (_busy || !e.CtrlKey || !e.ShiftKey || e.Key != " ")
            return;

        _adminMode = !_adminMode;
        _error = null;
        // Leaving admin mode clears the admin account, so CanSubmit no longer depends on it.
        if (!_adminMode)
            _adminEmail = string.Empty;
    }

    private bool CanUseLocalhost => !string.IsNullOrWhiteSpace(GrpcLocalhostUrl);
    private bool HasClientOptions => CanUseLocalhost || AllowUpdateDataSchema;

    /// <summary>Absolutní adresa stránky s nastavením MFA na přihlašovacím serveru; bez
    /// BaseAddress klienta se použije localhost.</summary>
    private string MfaSettingsUrl =>
        new Uri(Client.BaseAddress ?? new Uri("https://localhost:7081/"), "mfa").ToString();

    private string T(string key) => TorravioLoginLocalization.Get(Language, key);

    private static bool JeNaPlanete(DatabaseResponse db) => db.OnPlanet;

    /// <summary>
    /// A positive slot shows as its number, for example 5 gives "5". Zero shows the test label. A
    /// negative slot shows the dev label with the absolute value, so -2 gives the dev label
    /// followed by 2.
    /// </summary>
    private string PlanetText(int slot) =>
        slot > 0 ? slot.ToString()
        : slot == 0 ? T("PlanetTest")
        : $"{T("PlanetDev")} {-slot}";

    private List<DatabaseResponse> FilteredDatabases
    {
        get
        {
            // Null separators split on any whitespace. Every term must occur in the search text,
            // in any order and ignoring case. For example, "prod 3" matches a database named
            // "prod" on slot 3.
            var terms = _databaseFilter.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (terms.Length == 0)
                return _databases;

            return _databases
                .Where(db => terms.All(term => DatabaseSearchText(db).Contains(term, StringComparison.CurrentCultureIgnoreCase)))
                .ToList();
        }
    }

    /// <summary>
    /// The searchable text holds the name, the localized planet word, the slot number and the state
    /// label. This lets users filter by "planet 2" or by the maintenance or unavailable text.
    /// </summary>
    private string DatabaseSearchText(DatabaseResponse db) =>
        $"{db.Name} {T("Planet")} {db.SlotNumber} "
        + (db.UpdatingNow ? T("DatabaseMaintenance") : db.IsOpenable ? string.Empty : T("Unavailable"));

    protected override void OnParametersSet()
    {
        // InitialEmail is applied only once. Later parameter updates do not overwrite what the
        // user has typed.
        if (!_initialEmailApplied && !string.IsNullOrWhiteSpace(InitialEmail))
        {
            _email = InitialEmail.Trim();
            _initialEmailApplied = true;
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (firstRender)
        {
            await EnsureClientInfoAsync();
            await EnsureTimeZoneAsync();
        }

        // Attaching is retried on each render while on the credentials step until it succeeds.
        // Leaving that step detaches it, so returning to credentials attaches it again.
        if (_step == Step.Credentials && !_credentialAutofillSyncAttached)
        {
            try
            {
                _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ClientInfoModulePath);
                await _module.InvokeVoidAsync("attachCredentialAutofillSync", "ax-email", "ax-password");
                _credentialAutofillSyncAttached = true;
            }
            catch
            {
                // Formulář funguje i bez synchronizace automaticky doplněných údajů.
            }
        }
        else if (_step != Step.Credentials && _credentialAutofillSyncAttached && _module is not null)
        {
            try
            {
                await _module.InvokeVoidAsync("disposeCredentialAutofillSync");
            }
            catch (JSDisconnectedException)
            {
                // Spojení s prohlížečem už skončilo.
            }

            // The flag is cleared even when the browser is gone, so DisposeAsync does not call the
            // detach again.
            _credentialAutofillSyncAttached = false;
        }
    }

    private async Task LoginAsync()
    {
        if (_busy || !CanSubmit) return;
        _busy = true;

        // Zda heslo doplnil prohlížeč, si pamatuje JS modul; zjistí se ještě před odesláním.
        var passwordWasAutofilled = false;
        if (_module is not null)
        {
            try
            {
                passwordWasAutofilled = await _module.InvokeAsync<bool>("wasPasswordAutofilled");
            }
            catch (JSException)
            {
                // Poznatek není podmínka k pokračování: submit samozřejmě musí fungovat i bez něj.
            }
            catch (ObjectDisposedException)
            {
                // Referenci mohla komponenta mezitím uvolnit. Ani to nemá blokovat login.
            }
        }

        _error = null;
        try
        {
            await EnsureClientInfoAsync();
            var credential = _adminMode
                ? await Client.AuthenticateAsAsync(_adminEmail.Trim(), _password, _email.Trim())
                : await Client.AuthenticateAsync(_email.Trim(), _password);

            if (!credential.Success)
            {
                _error = credential.Error;
                return;
            }

            // The parent takes over only when the password was typed by hand and admin mode is
            // off. Autofilled and admin sign-ins always continue inside this component.
            if (OnCredentialsAccepted.HasDelegate && !passwordWasAutofilled && !_adminMode)
            {
                // Ručně zadané přihlášení mimo režim správce převezme rodič: dostane ověřený
                // výsledek a další pokračování řídí sám.
                await OnCredentialsAccepted.InvokeAsync(new TorravioLoginContinuation(
                    _email.Trim(),
                    credential.Value.AccessToken,
                    credential.Value.MfaChallengeId,
                    credential.Value.MfaRequired,
                    passwordWasAutofilled,
                    false));
                return;
            }

            if (credential.Value.MfaRequired)
            {
                // The challenge id is required from here on. The password is cleared once it is no
                // longer needed for the MFA step.
                _mfaChallengeId = credential.Value.MfaChallengeId!;
                _mfaCode = string.Empty;
                _password = string.Empty;
                _step = Step.Mfa;
                return;
            }

            // A non-MFA success without an access token is treated as an error rather than
            // continuing.
            if (string.IsNullOrWhiteSpace(credential.Value.AccessToken))
            {
                _error = T("TokenMissing");
                return;
            }

            await ContinueWithLoginTokenAsync(credential.Value.AccessToken);
        }
        finally
        {
            ReleaseBusy();
        }
    }

    /// <summary>
    /// Naváže na přihlášení, které rodič převzal přes OnCredentialsAccepted: podle pokračování
    /// ukáže ověření MFA, nebo rovnou pokračuje s přihlašovacím tokenem. Heslo se nepřenáší.
    /// </summary>
    public async Task ResumeAfterCredentialNavigationAsync(TorravioLoginContinuation continuation)
    {
        _email = continuation.Email.Trim();
        // This marks the initial email as applied, so a later OnParametersSet cannot overwrite the
        // email restored from the continuation.
        _initialEmailApplied = true;
        _password = string.Empty;
        _error = null;
        _adminMode = continuation.AdminMode;
        _adminEmail = string.Empty;

        if (continuation.MfaRequired)
        {
            if (string.IsNullOrWhiteSpace(continuation.MfaChallengeId))
            {
                _error = T("TokenMissing");
                // This method is called by the parent outside a component event, so re-rendering
                // must be requested explicitly through InvokeAsync.
                await InvokeAsync(StateHasChanged);
                return;
            }

            _mfaChallengeId = continuation.MfaChallengeId;
            _mfaCode = string.Empty;
            _step = Step.Mfa;
            await InvokeAsync(StateHasChanged);
            return;
        }

        if (string.IsNullOrWhiteSpace(continuation.AccessToken))
        {
            _error = T("TokenMissing");
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Busy is set and rendered before the token is used, so the UI is blocked while databases
        // load or authorization runs.
        _busy = true;
        await InvokeAsync(StateHasChanged);
        try
        {
            await EnsureClientInfoAsync();
            await ContinueWithLoginTokenAsync(continuation.AccessToken);
        }
        finally
        {
            ReleaseBusy();
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>Společné pokračování po získání přihlašovacího tokenu.</summary>
    private async Task ContinueWithLoginTokenAsync(string accessToken)
    {
        _loginToken = accessToken;
        // Klient bez voleb s pevnou databází se autorizuje rovnou, bez načítání seznamu databází.
        if (!HasClientOptions && !string.IsNullOrWhiteSpace(Database)
            && await TryAuthorizeAsync(Database.Trim()))
            return;
        // This keeps the error from a failed direct authorization against Database. A non-null
        // value blocks the single-database auto-pick below and is shown on the list, unless
        // loading the list sets its own error.
        var directError = _error;

        // Jinak, nebo když přímá autorizace selhala, se načte seznam databází k výběru.
        var list = await Client.GetDatabasesAsync(_loginToken!);
        if (!list.Success)
        {
            _error = list.Error;
            return;
        }

        _databases = list.Value!;
        _databaseFilter = string.Empty;

        if (_databases.Count == 0)
        {
            _error = T("NoDatabases");
            return;
        }

        var openable = _databases.Where(d => d.IsOpenable).ToList();
        // Auto-pick only runs when direct authorization did not fail, there are no client options
        // to choose, and exactly one database is openable. Unopenable entries do not count, so two
        // listed databases with one openable still auto-pick.
        if (directError is null && !HasClientOptions && AutoAuthorizeSingleDatabase && openable.Count == 1)
        {
            // Jediná otevíratelná databáze se vybere automaticky. Když autorizace selže,
            // zůstane se na výběru databází.
            _step = Step.Redirecting;
            await InvokeAsync(StateHasChanged);
            if (await TryAuthorizeAsync(openable[0].Name))
                return;
        }

        _step = Step.Databases;

        if (_error is null)
            _error = directError;
    }

    private async Task VerifyMfaAsync()
    {
        if (_busy || string.IsNullOrWhiteSpace(_mfaChallengeId) || string.IsNullOrWhiteSpace(_mfaCode))
            return;

        _busy = true;
        _error = null;
        try
        {
            // In admin mode the target user's email is sent with the code.
            var verification = _adminMode
                ? await Client.VerifyMfaAsAsync(_mfaChallengeId, _mfaCode, _email.Trim())
                : await Client.VerifyMfaAsync(_mfaChallengeId, _mfaCode);

            if (!verification.Success)
            {
                _error = verification.Error;
                return;
            }

            // The code is cleared after success, so returning to MFA never resubmits a used code.
            _loginToken = verification.Value!.AccessToken;
            _mfaCode = string.Empty;

            // Same fast path as after the primary login: a set-and-forget client lands in its
            // database right here. When that fails we still hold a valid login token and drop
            // the user on the database list instead of bouncing them back to the start.
            if (!HasClientOptions && !string.IsNullOrWhiteSpace(Database)
                && await TryAuthorizeAsync(Database.Trim()))
                return;
            // This mirrors the flow after the primary login. The direct-authorization error
            // suppresses the auto-pick and is shown on the list.
            var directError = _error;

            var list = await Client.GetDatabasesAsync(_loginToken!);
            if (!list.Success)
            {
                _error = list.Error;
                return;
            }

            _databases = list.Value!;
            _databaseFilter = string.Empty;

            if (_databases.Count == 0)
            {
                _error = T("NoDatabases");
                return;
            }

            var openable = _databases.Where(d => d.IsOpenable).ToList();
            if (directError is null && !HasClientOptions && AutoAuthorizeSingleDatabase && openable.Count == 1)
            {
                if (await TryAuthorizeAsync(openable[0].Name)) return;
            }

            _step = Step.Databases;

            if (_error is null)
                _error = directError;
        }
        finally
        {
            ReleaseBusy();
        }
    }

    private async Task AuthorizeAsync(DatabaseResponse db)
    {
        // This ignores clicks without a login token, during another request, or once the redirect
        // has started. It prevents a second authorization for a different database.
        if (_loginToken is null || _busy || _step == Step.Redirecting) return;
        _busy = true;
        _error = null;
        var previousStep = _step;

        // Spinner musí začít hned na kliknutí, ne až doběhne autorizační request.
        _step = Step.Redirecting;
        // This renders now so the spinner appears before the awaited request.
        await InvokeAsync(StateHasChanged);

        try
        {
            if (!await TryAuthorizeAsync(db.Name))
                // Autorizace selhala: vrátíme se na výběr s chybou. Kdyby zůstalo Redirecting,
                // uživatel by v prohlížeči viděl už jen spinner bez okna s chybou.
                _step = previousStep;
        }
        catch
        {
            // Při výjimce se vrátí předchozí krok, ať nezůstane jen spinner.
            _step = previousStep;
            // The exception is rethrown after restoring the step, so the caller still sees the
            // failure.
            throw;
        }
        finally
        {
            // Mimo Redirecting se busy uvolní; po úspěchu zůstane UI blokované, dokud rodič
            // stránku nenahradí.
            ReleaseBusy();
        }
    }

    private async Task<bool> TryAuthorizeAsync(string databaseName)
    {
        var result = await Client.AuthorizeAsync(_loginToken!, databaseName);
        if (!result.Success)
        {
            _error = result.Error;
            return false;
        }

        var token = result.Value!;
        await OnLoggedIn.InvokeAsync(new TorravioLoginResult(
            _email.Trim(),
            token.Database ?? databaseName,
            token.AccessToken,
            token.Jti,
            token.ExpiresAt,
            CanUseLocalhost && _useLocalhost,
            AllowUpdateDataSchema && _updateDataSchema));
        // The step is set only after OnLoggedIn has finished. A callback that throws leaves the
        // step unchanged for the caller to handle.
        _step = Step.Redirecting;
        return true;
    }

    /// <summary>Po úspěchu (krok Redirecting) zůstává busy, dokud rodič stránku nenahradí.</summary>
    private void ReleaseBusy()
    {
        // After a successful authorization the step stays Redirecting and busy is never cleared.
        // This keeps every control disabled until the parent replaces the page.
        if (_step != Step.Redirecting)
            _busy = false;
    }

    private void BackToCredentials()
    {
        _step = Step.Credentials;
        _password = string.Empty;
        _mfaCode = string.Empty;
        _mfaChallengeId = null;
        // Dropping the login token makes AuthorizeAsync return early until a new sign-in succeeds.
        _loginToken = null;
        _databases.Clear();
        _databaseFilter = string.Empty;
        _error = null;
        _useLocalhost = false;
        _updateDataSchema = false;
        // Going back always leaves admin mode.
        _adminMode = false;
        _adminEmail = string.Empty;
    }

    private const string ClientInfoModulePath = "./_content/Torravio.Auth.Components/TorravioLogin.razor.js";

    /// <summary>
    /// Údaje o aplikaci a zařízení se klientovi nastaví jednou před autentizací.
    /// </summary>
    private async Task EnsureClientInfoAsync()
    {
        // Client info is set only once per client. A DeviceId already present means an earlier
        // call has filled it, and it is not replaced.
        if (Client.ClientInfo?.DeviceId is not null) return;

        var application = NormalizeApplication(Application);
        var device = DeviceId;
        var name = DeviceName;
        if (string.IsNullOrWhiteSpace(device))
        {
            try
            {
                _module ??= await JS.InvokeAsync<IJSObjectReference>("import", ClientInfoModulePath);
                var browser = await _module.InvokeAsync<BrowserDeviceInfo?>("getDeviceInfo");
                device = browser?.Id;
                // An explicit DeviceName parameter takes priority over the browser-reported name.
                name ??= browser?.Name;
            }
            catch
            {
                // Bez JS se zařízení nezjistí a klient dostane jen aplikaci a název.
                Client.ClientInfo = new TorravioClientInfo(application, null, name);
                return;
            }
        }

        Client.ClientInfo = new TorravioClientInfo(application, device, name);
    }

    /// <summary>Odstraní z technického názvu aplikace prefix torravio-.</summary>
    private static string? NormalizeApplication(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Trim and lower-case come before the prefix check. For example, " Torravio-Sklad "
        // becomes "sklad", and an empty or blank value becomes null.
        var application = value.Trim().ToLowerInvariant();
        return application.StartsWith("torravio-", StringComparison.Ordinal)
            ? application["torravio-".Length..]
            : application;
    }

    private sealed record BrowserDeviceInfo(string Id, string Name);

    /// <summary>
    /// Autofill sync is detached before the module reference is released, because detaching needs
    /// the module. A closed browser connection is ignored in both steps.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_module is not null)
        {
            if (_credentialAutofillSyncAttached)
            {
                try
                {
                    await _module.InvokeVoidAsync("disposeCredentialAutofillSync");
                }
                catch (JSDisconnectedException)
                {
                    // Spojení s prohlížečem už skončilo.
                }
            }

            try
            {
                await _module.DisposeAsync();
            }
            catch (JSDisconnectedException)
            {
                // Spojení s prohlížečem už skončilo.
            }
        }
    }
}
