/*
 * Starts the desktop app: registers the services, mounts Home on the page's #app element, then
 * titles the main window and runs it.
 */
using Microsoft.Extensions.DependencyInjection;
using Photino.Blazor;
using Tallalor.Pulse.ArduinoInstaller.Components.Pages;
using Tallalor.Pulse.ArduinoInstaller.Services;

namespace Tallalor.Pulse.ArduinoInstaller;

public class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        var builder = PhotinoBlazorAppBuilder.CreateDefault(args);
        // Singletons, so one SerialMonitorService, with its single open port, is shared by every
        // component.
        builder.Services.AddSingleton<ArduinoService>();
        builder.Services.AddSingleton<SerialMonitorService>();
        builder.Services.AddSingleton<WindowService>();
        builder.RootComponents.Add<Home>("#app");

        var app = builder.Build();
        app.MainWindow.SetTitle("Tallalor Arduino Installer");
        app.Run();
    }
}
