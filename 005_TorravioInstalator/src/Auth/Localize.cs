namespace Torravio.Instalator.Auth;

/// <summary>
/// Holder for localization helpers that _Imports.cs imports statically into every component; the
/// texts themselves live in LauncherLocalization and TorravioLoginLocalization.
/// </summary>
public static class Localize
{
}
