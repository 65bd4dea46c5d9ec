namespace Torravio.Instalator.Dto;

/// <summary>Build of a database from the update service (api/Installer/GetActualVersion…).</summary>
public class ActualVersionInfoDto
{
    public Version Version { get; set; }
    /// <summary>The database's user library (UserLibrary/&lt;name&gt; in the build), if it has one.</summary>
    public string? UserLibrary { get; set; }
}

/// <summary>One file of a build from api/Installer/GetVersionInfo; Hash is the dash-separated MD5 hex.</summary>
public class FileInfoDto
{
    public string Name { get; set; }
    public string RelativePath { get; set; }
    public long FileSize { get; set; }
    public string Hash { get; set; }
}

/// <summary>Files of the build that a database token may download from TORRAVIO Auth.</summary>
public class LauncherManifestDto
{
    public Version? Version { get; set; }
    public List<LauncherManifestFileDto> Files { get; set; } = new();
}

public class LauncherManifestFileDto
{
    public string Name { get; set; }
    public string TargetPath { get; set; }
    public long Size { get; set; }
    /// <summary>SHA-256 as hex.</summary>
    public string Sha256 { get; set; }
    public string ArtifactId { get; set; }
}

/// <summary>Answer of the legacy sign-in through TORRAVIO Auth (legacy-login and legacy-login-as).</summary>
public class LauncherLegacyLoginDto
{
    public bool IsOk { get; set; }
    public bool IsInvalidCredentials { get; set; }
    public string? Message { get; set; }
    /// <summary>The user's password; legacy-login-as hands it back for the ERP.</summary>
    public string? Password { get; set; }
    /// <summary>Database token for the build's download; ended after the run.</summary>
    public string? DownloadToken { get; set; }
    public Version? Version { get; set; }
}

public class LauncherSelfUpdateDto
{
    public int? Build { get; set; }
    public string? Version { get; set; }
}

public class LauncherModeDto
{
    public bool IsLegacy { get; set; }
}
