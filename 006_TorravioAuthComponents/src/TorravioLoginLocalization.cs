/*
 * Serves the login page's fixed texts in five languages from an in-memory table keyed by a
 * two-letter language code. Normalize turns any caller-supplied code into a code the table
 * contains and falls back to Czech. Get and CultureFor both call Normalize, so the same input
 * always picks the same language for text and for culture-specific formatting. Get looks up a text
 * key first in the chosen language, then in Czech, and finally returns the key itself, so a
 * missing translation shows up as its key name and does not throw. The table is built once and is
 * only read afterwards.
 */
using System.Globalization;

namespace Torravio.Auth.Components;

/// <summary>
/// Login page texts per language, falling back to the default language.
/// </summary>
public static class TorravioLoginLocalization
{
    /// <summary>
    /// Must stay a key of Texts. Normalize returns it for unknown input, and Get reads Texts with
    /// it as an indexer, so a code missing from the table would make those lookups throw
    /// KeyNotFoundException. CultureFor handles this fallback separately in its default arm, so
    /// that arm has to be kept in step with this value.
    /// </summary>
    public const string DefaultLanguage = "cs";

    /// <summary>
    /// The outer dictionary ignores case, so "EN" and "en" find the same table. Each inner
    /// dictionary compares keys by ordinal and is case-sensitive, so "pagetitle" does not match
    /// "PageTitle". The initializers use indexer assignment, so a key written twice in one language
    /// silently keeps the later value and does not throw. A key added only under "cs" is still
    /// reachable from every language through Get's fallback, and users of the other languages then
    /// see the Czech text.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Texts =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["cs"] = new(StringComparer.Ordinal)
            {
                ["PageTitle"] = "Přihlášení TORRAVIO Launcher",
                ["LoginAria"] = "Přihlášení TORRAVIO",
                ["Username"] = "Přihlašovací jméno",
                ["UsernamePlaceholder"] = "Jméno / e-mail",
                ["UsernameHint"] = "Zadejte své přihlašovací jméno nebo e-mail.",
                ["Password"] = "Heslo",
                ["SigningIn"] = "Přihlašuji…",
                ["SignIn"] = "Přihlásit se",
                ["MfaAria"] = "Vícefaktorové ověření",
                ["AccountVerification"] = "Ověření účtu",
                ["MfaInstruction"] = "Zadejte kód z aplikace Microsoft Authenticator.",
                ["VerificationCode"] = "Ověřovací kód",
                ["Verifying"] = "Ověřuji…",
                ["Verify"] = "Ověřit",
                ["BackToLogin"] = "Zpět k přihlášení",
                ["DatabasesFor"] = "Databáze pro",
                ["SelectEnvironment"] = "Vyberte prostředí, do kterého chcete vstoupit.",
                ["SearchDatabases"] = "Hledat databázi…",
                ["NoMatchingDatabases"] = "Žádná databáze neodpovídá hledání.",
                ["DatabaseMaintenance"] = "Probíhá údržba databáze",
                ["Unavailable"] = "Nedostupná",
                ["Planet"] = "planeta",
                ["PlanetTest"] = "Test",
                ["PlanetDev"] = "dev",
                ["SignInAnother"] = "Přihlásit se jinak",
                ["TokenMissing"] = "Přihlašovací server nevrátil token.",
                ["RedirectingBack"] = "Přihlášení proběhlo, probíhá přesměrování zpět do aplikace…",
                ["RedirectingBackHint"] = "Může to chvíli trvat. Neklikejte znovu, jinak přihlášení vyprší.",
                ["LastLogin"] = "Naposledy",
                ["AdminAccess"] = "Přístup správce",
                ["AdminAccessHint"] = "Ověříte se vlastními údaji. Přihlášení bude v auditu vedené jako přihlášení správcem.",
                ["SignInAsUser"] = "Přihlásit jako uživatele",
                ["AdminAccount"] = "Účet správce",
                ["AdminPassword"] = "Heslo správce",
                ["SignInAs"] = "Přihlásit jako uživatel",
                ["NoDatabases"] = "Uživatel nemá přístup k žádné databázi.",
                ["LoadingConfiguration"] = "Načítám konfiguraci…",
                ["WaitingForLauncher"] = "Čekám na TORRAVIO Launcher.",
                ["LauncherOnly"] = "Přihlášení musí být spuštěno z TORRAVIO Launcheru.",
                ["InvalidClient"] = "Neplatný klient nebo nepovolená návratová adresa.",
                ["BridgeFailed"] = "Komunikaci s launcherem se nepodařilo spustit",
                ["SelectionFailed"] = "Vybranou konfiguraci nelze načíst",
                ["CodeFailed"] = "Autorizační kód se nepodařilo vytvořit.",
                ["ContinuationExpired"] = "Přihlášení vypršelo. Zadejte heslo znovu.",
                ["CredentialsVerified"] = "Přihlášení bylo ověřeno",
                ["PasswordSavePending"] = "Dokončete případné uložení hesla v launcheru."
            },
            ["de"] = new(StringComparer.Ordinal)
            {
                ["PageTitle"] = "Anmeldung beim TORRAVIO Launcher",
                ["LoginAria"] = "TORRAVIO-Anmeldung",
                ["Username"] = "Benutzername",
                ["UsernamePlaceholder"] = "Name / E-Mail",
                ["UsernameHint"] = "Geben Sie Ihren Benutzernamen oder Ihre E-Mail-Adresse ein.",
                ["Password"] = "Passwort",
                ["SigningIn"] = "Anmeldung läuft…",
                ["SignIn"] = "Anmelden",
                ["MfaAria"] = "Mehrstufige Überprüfung",
                ["AccountVerification"] = "Kontobestätigung",
                ["MfaInstruction"] = "Geben Sie den Code aus Microsoft Authenticator ein.",
                ["VerificationCode"] = "Bestätigungscode",
                ["Verifying"] = "Wird überprüft…",
                ["Verify"] = "Bestätigen",
                ["BackToLogin"] = "Zurück zur Anmeldung",
                ["DatabasesFor"] = "Datenbanken für",
                ["SelectEnvironment"] = "Wählen Sie die Umgebung aus, die Sie öffnen möchten.",
                ["SearchDatabases"] = "Datenbank suchen…",
                ["NoMatchingDatabases"] = "Keine Datenbank entspricht der Suche.",
                ["DatabaseMaintenance"] = "Datenbankwartung läuft",
                ["Unavailable"] = "Nicht verfügbar",
                ["Planet"] = "Planet",
                ["PlanetTest"] = "Test",
                ["PlanetDev"] = "dev",
                ["SignInAnother"] = "Anders anmelden",
                ["TokenMissing"] = "Der Anmeldeserver hat kein Token zurückgegeben.",
                ["RedirectingBack"] = "Anmeldung erfolgreich, Weiterleitung zurück zur Anwendung…",
                ["RedirectingBackHint"] = "Das kann einen Moment dauern. Bitte nicht erneut klicken, sonst läuft die Anmeldung ab.",
                ["LastLogin"] = "Zuletzt",
                ["AdminAccess"] = "Administratorzugriff",
                ["AdminAccessHint"] = "Sie authentifizieren sich mit Ihren eigenen Zugangsdaten. Die Anmeldung wird im Audit als Administratoranmeldung geführt.",
                ["SignInAsUser"] = "Anmelden als Benutzer",
                ["AdminAccount"] = "Administratorkonto",
                ["AdminPassword"] = "Administratorpasswort",
                ["SignInAs"] = "Als Benutzer anmelden",
                ["NoDatabases"] = "Der Benutzer hat keinen Zugriff auf eine Datenbank.",
                ["LoadingConfiguration"] = "Konfiguration wird geladen…",
                ["WaitingForLauncher"] = "Warten auf TORRAVIO Launcher.",
                ["LauncherOnly"] = "Die Anmeldung muss über den TORRAVIO Launcher gestartet werden.",
                ["InvalidClient"] = "Ungültiger Client oder unzulässige Rücksprungadresse.",
                ["BridgeFailed"] = "Die Kommunikation mit dem Launcher konnte nicht gestartet werden",
                ["SelectionFailed"] = "Die ausgewählte Konfiguration konnte nicht geladen werden",
                ["CodeFailed"] = "Der Autorisierungscode konnte nicht erstellt werden.",
                ["ContinuationExpired"] = "Die Anmeldung ist abgelaufen. Geben Sie das Passwort erneut ein.",
                ["CredentialsVerified"] = "Die Anmeldung wurde bestätigt",
                ["PasswordSavePending"] = "Schließen Sie gegebenenfalls das Speichern des Passworts im Launcher ab."
            },
            ["en"] = new(StringComparer.Ordinal)
            {
                ["PageTitle"] = "TORRAVIO Launcher sign in",
                ["LoginAria"] = "TORRAVIO sign in",
                ["Username"] = "Username",
                ["UsernamePlaceholder"] = "Name / email",
                ["UsernameHint"] = "Enter your username or email address.",
                ["Password"] = "Password",
                ["SigningIn"] = "Signing in…",
                ["SignIn"] = "Sign in",
                ["MfaAria"] = "Multi-factor verification",
                ["AccountVerification"] = "Account verification",
                ["MfaInstruction"] = "Enter the code from Microsoft Authenticator.",
                ["VerificationCode"] = "Verification code",
                ["Verifying"] = "Verifying…",
                ["Verify"] = "Verify",
                ["BackToLogin"] = "Back to sign in",
                ["DatabasesFor"] = "Databases for",
                ["SelectEnvironment"] = "Select the environment you want to open.",
                ["SearchDatabases"] = "Search databases…",
                ["NoMatchingDatabases"] = "No database matches your search.",
                ["DatabaseMaintenance"] = "Database maintenance in progress",
                ["Unavailable"] = "Unavailable",
                ["Planet"] = "planet",
                ["PlanetTest"] = "Test",
                ["PlanetDev"] = "dev",
                ["SignInAnother"] = "Use another account",
                ["TokenMissing"] = "The sign-in server did not return a token.",
                ["RedirectingBack"] = "Signed in, redirecting back to the application…",
                ["RedirectingBackHint"] = "This can take a moment. Do not click again or the sign-in will expire.",
                ["LastLogin"] = "Last sign-in",
                ["AdminAccess"] = "Administrator access",
                ["AdminAccessHint"] = "You authenticate with your own credentials. The audit log records this as an administrator sign-in.",
                ["SignInAsUser"] = "Sign in as user",
                ["AdminAccount"] = "Administrator account",
                ["AdminPassword"] = "Administrator password",
                ["SignInAs"] = "Sign in as user",
                ["NoDatabases"] = "The user does not have access to any database.",
                ["LoadingConfiguration"] = "Loading configuration…",
                ["WaitingForLauncher"] = "Waiting for TORRAVIO Launcher.",
                ["LauncherOnly"] = "Sign in must be started from TORRAVIO Launcher.",
                ["InvalidClient"] = "Invalid client or return address.",
                ["BridgeFailed"] = "Communication with the launcher could not be started",
                ["SelectionFailed"] = "The selected configuration could not be loaded",
                ["CodeFailed"] = "The authorization code could not be created.",
                ["ContinuationExpired"] = "The sign-in expired. Enter your password again.",
                ["CredentialsVerified"] = "Sign-in verified",
                ["PasswordSavePending"] = "Complete password saving in the launcher if offered."
            },
            ["pl"] = new(StringComparer.Ordinal)
            {
                ["PageTitle"] = "Logowanie do TORRAVIO Launcher",
                ["LoginAria"] = "Logowanie TORRAVIO",
                ["Username"] = "Nazwa użytkownika",
                ["UsernamePlaceholder"] = "Nazwa / e-mail",
                ["UsernameHint"] = "Wprowadź nazwę użytkownika lub adres e-mail.",
                ["Password"] = "Hasło",
                ["SigningIn"] = "Logowanie…",
                ["SignIn"] = "Zaloguj się",
                ["MfaAria"] = "Weryfikacja wieloskładnikowa",
                ["AccountVerification"] = "Weryfikacja konta",
                ["MfaInstruction"] = "Wprowadź kod z aplikacji Microsoft Authenticator.",
                ["VerificationCode"] = "Kod weryfikacyjny",
                ["Verifying"] = "Weryfikowanie…",
                ["Verify"] = "Zweryfikuj",
                ["BackToLogin"] = "Wróć do logowania",
                ["DatabasesFor"] = "Bazy danych dla",
                ["SelectEnvironment"] = "Wybierz środowisko, które chcesz otworzyć.",
                ["SearchDatabases"] = "Szukaj bazy danych…",
                ["NoMatchingDatabases"] = "Żadna baza danych nie pasuje do wyszukiwania.",
                ["DatabaseMaintenance"] = "Trwa konserwacja bazy danych",
                ["Unavailable"] = "Niedostępna",
                ["Planet"] = "planeta",
                ["PlanetTest"] = "Test",
                ["PlanetDev"] = "dev",
                ["SignInAnother"] = "Zaloguj się inaczej",
                ["TokenMissing"] = "Serwer logowania nie zwrócił tokenu.",
                ["RedirectingBack"] = "Zalogowano, trwa przekierowanie z powrotem do aplikacji…",
                ["RedirectingBackHint"] = "To może chwilę potrwać. Nie klikaj ponownie, inaczej logowanie wygaśnie.",
                ["LastLogin"] = "Ostatnio",
                ["AdminAccess"] = "Dostęp administratora",
                ["AdminAccessHint"] = "Uwierzytelniasz się własnymi danymi. Logowanie zostanie zapisane w audycie jako logowanie administratora.",
                ["SignInAsUser"] = "Zaloguj jako użytkownika",
                ["AdminAccount"] = "Konto administratora",
                ["AdminPassword"] = "Hasło administratora",
                ["SignInAs"] = "Zaloguj jako użytkownik",
                ["NoDatabases"] = "Użytkownik nie ma dostępu do żadnej bazy danych.",
                ["LoadingConfiguration"] = "Ładowanie konfiguracji…",
                ["WaitingForLauncher"] = "Oczekiwanie na TORRAVIO Launcher.",
                ["LauncherOnly"] = "Logowanie musi zostać uruchomione z TORRAVIO Launcher.",
                ["InvalidClient"] = "Nieprawidłowy klient lub niedozwolony adres powrotu.",
                ["BridgeFailed"] = "Nie udało się uruchomić komunikacji z launcherem",
                ["SelectionFailed"] = "Nie można wczytać wybranej konfiguracji",
                ["CodeFailed"] = "Nie udało się utworzyć kodu autoryzacyjnego.",
                ["ContinuationExpired"] = "Logowanie wygasło. Wprowadź hasło ponownie.",
                ["CredentialsVerified"] = "Logowanie zostało zweryfikowane",
                ["PasswordSavePending"] = "Dokończ zapisywanie hasła w launcherze, jeśli zostało zaproponowane."
            },
            ["es"] = new(StringComparer.Ordinal)
            {
                ["PageTitle"] = "Inicio de sesión en TORRAVIO Launcher",
                ["LoginAria"] = "Inicio de sesión de TORRAVIO",
                ["Username"] = "Nombre de usuario",
                ["UsernamePlaceholder"] = "Nombre / correo electrónico",
                ["UsernameHint"] = "Introduzca su nombre de usuario o correo electrónico.",
                ["Password"] = "Contraseña",
                ["SigningIn"] = "Iniciando sesión…",
                ["SignIn"] = "Iniciar sesión",
                ["MfaAria"] = "Verificación multifactor",
                ["AccountVerification"] = "Verificación de la cuenta",
                ["MfaInstruction"] = "Introduzca el código de Microsoft Authenticator.",
                ["VerificationCode"] = "Código de verificación",
                ["Verifying"] = "Verificando…",
                ["Verify"] = "Verificar",
                ["BackToLogin"] = "Volver al inicio de sesión",
                ["DatabasesFor"] = "Bases de datos de",
                ["SelectEnvironment"] = "Seleccione el entorno que desea abrir.",
                ["SearchDatabases"] = "Buscar bases de datos…",
                ["NoMatchingDatabases"] = "Ninguna base de datos coincide con la búsqueda.",
                ["DatabaseMaintenance"] = "Mantenimiento de la base de datos en curso",
                ["Unavailable"] = "No disponible",
                ["Planet"] = "planeta",
                ["PlanetTest"] = "Test",
                ["PlanetDev"] = "dev",
                ["SignInAnother"] = "Usar otra cuenta",
                ["TokenMissing"] = "El servidor de inicio de sesión no devolvió un token.",
                ["RedirectingBack"] = "Sesión iniciada, redirigiendo de vuelta a la aplicación…",
                ["RedirectingBackHint"] = "Puede tardar un momento. No vuelva a hacer clic o la sesión caducará.",
                ["LastLogin"] = "Última vez",
                ["AdminAccess"] = "Acceso de administrador",
                ["AdminAccessHint"] = "Se autentica con sus propias credenciales. El registro de auditoría lo anotará como inicio de sesión de administrador.",
                ["SignInAsUser"] = "Iniciar sesión como usuario",
                ["AdminAccount"] = "Cuenta de administrador",
                ["AdminPassword"] = "Contraseña de administrador",
                ["SignInAs"] = "Entrar como usuario",
                ["NoDatabases"] = "El usuario no tiene acceso a ninguna base de datos.",
                ["LoadingConfiguration"] = "Cargando configuración…",
                ["WaitingForLauncher"] = "Esperando a TORRAVIO Launcher.",
                ["LauncherOnly"] = "El inicio de sesión debe iniciarse desde TORRAVIO Launcher.",
                ["InvalidClient"] = "Cliente o dirección de retorno no válidos.",
                ["BridgeFailed"] = "No se pudo iniciar la comunicación con el launcher",
                ["SelectionFailed"] = "No se pudo cargar la configuración seleccionada",
                ["CodeFailed"] = "No se pudo crear el código de autorización.",
                ["ContinuationExpired"] = "El inicio de sesión ha caducado. Introduzca de nuevo la contraseña.",
                ["CredentialsVerified"] = "Inicio de sesión verificado",
                ["PasswordSavePending"] = "Complete el guardado de la contraseña en el iniciador si se ofrece."
            }
        };

    /// <summary>
    /// Returns a lowercase code that is guaranteed to be a key of Texts. Any other input yields
    /// DefaultLanguage. Null, empty, whitespace-only and unknown codes all give "cs". Only exact
    /// two-letter codes match, so a regional tag such as "en-US" or "de-AT" does not match and also
    /// falls back to "cs", not to its base language.
    /// </summary>
    public static string Normalize(string? language)
    {
        // Trimming lets values padded with spaces still match: " de " becomes "de".
        // Whitespace-only input becomes an empty string, which no key matches.
        var normalized = language?.Trim();
        // The match ignores case, but the value returned is lowercased. This keeps it identical to
        // the stored keys and to the exact lowercase patterns in CultureFor's switch. For example,
        // "DE" passes ContainsKey, comes back as "de", and CultureFor then selects de-DE instead
        // of dropping to the Czech default arm.
        return normalized is not null && Texts.ContainsKey(normalized)
            ? normalized.ToLowerInvariant()
            : DefaultLanguage;
    }

    /// <summary>
    /// Resolves a text in three steps and never returns null. First it tries the requested
    /// language, then the Czech table, then the key string itself. For example, Get("PL", "SignIn")
    /// gives the Polish text. Get("fr", "SignIn") gives the Czech text, because "fr" normalizes to
    /// "cs". Get("en", "Missing") returns "Missing". A key differing only in case also falls
    /// through to itself, because the inner tables are case-sensitive.
    /// </summary>
    public static string Get(string? language, string key)
    {
        // Normalizing first ensures the indexer on the next line always finds a language table.
        // Passing the raw code instead would throw for unknown codes and would ignore trimming.
        var normalized = Normalize(language);
        // The indexer on Texts cannot miss here, because Normalize only returns codes present in
        // the table. The nested conditional reaches the Czech table only when the chosen language
        // lacks the key. When the chosen language is already Czech, it makes a second lookup in
        // the same dictionary that fails again, and the key itself is returned.
        return Texts[normalized].TryGetValue(key, out var text)
            ? text
            : Texts[DefaultLanguage].TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>
    /// Maps the normalized code to a specific regional culture for formatting dates and numbers.
    /// English maps to en-GB, not en-US. The default arm covers "cs" and anything Normalize could
    /// return that is not listed. A language added to Texts without its own arm here would
    /// therefore format with cs-CZ. For example, CultureFor(" EN ") normalizes to "en" and returns
    /// en-GB, while CultureFor(null) returns cs-CZ. GetCultureInfo hands back a cached, read-only
    /// instance.
    /// </summary>
    public static CultureInfo CultureFor(string? language) => Normalize(language) switch
    {
        "de" => CultureInfo.GetCultureInfo("de-DE"),
        "en" => CultureInfo.GetCultureInfo("en-GB"),
        "pl" => CultureInfo.GetCultureInfo("pl-PL"),
        "es" => CultureInfo.GetCultureInfo("es-ES"),
        _ => CultureInfo.GetCultureInfo("cs-CZ")
    };
}
