using Photino.NET;

namespace Tallalor.Pulse.ArduinoInstaller.Services;

/// <summary>
/// Gives components the application's window, for its native dialogs.
/// </summary>
public class WindowService(PhotinoWindow window)
{
    public PhotinoWindow Window { get; } = window;
}
