namespace Torravio.Instalator.Services;

public enum LauncherPhase { Loading, SelfUpdate, Installing, Starting, Profiles, Login, Error }

/// <summary>What the shell shows: the phase, its progress texts and the last error. Changed fires after each change.</summary>
public sealed class LauncherState
{
    public LauncherPhase Phase { get; private set; } = LauncherPhase.Loading;
    public string? Status { get; private set; }
    public string? Detail { get; private set; }
    public double? Percent { get; private set; }
    public string? Error { get; private set; }
    /// <summary>The login panel is in admin mode: the shell gives the window more height.</summary>
    public bool LoginAdminMode { get; private set; }

    public event Action? Changed;

    public void SetPhase(LauncherPhase phase, string? status = null)
    {
        Phase = phase;
        Status = status;
        Detail = null;
        Percent = null;
        // A new login panel always starts outside admin mode.
        LoginAdminMode = false;
        Changed?.Invoke();
    }

    public void SetProgress(string status, string? detail, double? percent)
    {
        Status = status;
        Detail = detail;
        Percent = percent;
        Changed?.Invoke();
    }

    public void SetError(string error)
    {
        Error = error;
        Phase = LauncherPhase.Error;
        Changed?.Invoke();
    }

    public void SetLoginAdminMode(bool adminMode)
    {
        LoginAdminMode = adminMode;
        Changed?.Invoke();
    }
}
