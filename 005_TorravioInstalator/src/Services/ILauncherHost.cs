namespace Torravio.Instalator.Services;

/// <summary>The window that hosts the launcher's Blazor view.</summary>
public interface ILauncherHost
{
    void ResizeWindow(double width, double height);
    /// <summary>Closes the launcher once the ERP has started (Properties.CloseWindow).</summary>
    void Close();
}
