/*
 * Plain data holders for login and version requests, the login reply and language choices, with no
 * behavior of their own.
 */
using System;

namespace Torravio.Instalator.Helpers
{
    public class LoginRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
    }

    public class LoginResponse
    {
        public string Token { get; set; }
        public Version Version { get; set; }
        public string Library { get; set; }
        public string User { get; set; }
    }

    public class VersionRequest
    {
        public string Login { get; set; }
        public string Password { get; set; }
        public string Database { get; set; }
    }

    /// <summary>
    /// Its strings start empty rather than null, so an option that is never filled in still has
    /// usable values.
    /// </summary>
    public class LanguageOption
    {
        public string Code { get; set; } = string.Empty;
        public string NativeName { get; set; } = string.Empty;
        public string FlagImage { get; set; } = string.Empty;
    }
}
