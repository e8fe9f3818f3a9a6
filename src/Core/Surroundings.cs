namespace Mural.Core;

/// <summary>What Windows is like around the picture — the things the slide asks of each turn.</summary>
public sealed class RealSurroundings : ISurroundings
{
    public bool FullScreen
    {
        get
        {
            try
            {
                // Busy, full-screen Direct3D and presentation mode count as full screen; a failed
                // query or missing call counts as not.
                return Native.SHQueryUserNotificationState(out var state) == 0
                       && state is Native.QUNS_BUSY or Native.QUNS_RUNNING_D3D_FULL_SCREEN
                           or Native.QUNS_PRESENTATION_MODE;
            }
            catch
            {
                return false;
            }
        }
    }

    public bool OnBattery
        => Native.GetSystemPowerStatus(out var status) && status.ACLineStatus == 0;

    public bool RemoteSession => Native.GetSystemMetrics(Native.SM_REMOTESESSION) != 0;

    /// <summary>Whether Windows uses the light theme, for apps or for the system.</summary>
    public bool Light(string source)
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // A missing or non-integer value reads as light; only an explicit 0 means dark. Any
            // source other than "apps" reads the system setting.
            return key?.GetValue(source == "apps" ? "AppsUseLightTheme" : "SystemUsesLightTheme")
                is not int dark || dark != 0;
        }
        catch
        {
            return true;           // light unless Windows says otherwise
        }
    }
}

/// <summary>The surroundings a test says the machine is in.</summary>
public sealed class FakeSurroundings : ISurroundings
{
    public bool FullScreen { get; set; }
    public bool OnBattery { get; set; }
    public bool RemoteSession { get; set; }
    public bool IsLight { get; set; } = true;

    public bool Light(string source) => IsLight;
}
