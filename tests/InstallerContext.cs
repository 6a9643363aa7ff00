using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using Photino.NET;
using Tallalor.Pulse.ArduinoInstaller.Components.Pages;
using Tallalor.Pulse.ArduinoInstaller.Services;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tallalor.Pulse.ArduinoInstaller.Tests;

/// <summary>
/// The real Home with the real services, registered as Program.cs does, over the arduino-cli
/// stand-in (stubs/ on PATH) with a fresh data folder. Serial devices are socat pty pairs whose
/// installer ends match $ARDUINO_STUB_PORTS.
/// </summary>
public abstract class InstallerContext : BunitContext
{
    protected static readonly TimeSpan Wait = TimeSpan.FromSeconds(30);
    protected readonly string Folder = Directory.CreateTempSubdirectory("installer-").FullName;
    private readonly List<Process> _devices = [];

    protected InstallerContext()
    {
        Environment.SetEnvironmentVariable("ARDUINO_DIRECTORIES_DATA", Path.Combine(Folder, "data"));
        Environment.SetEnvironmentVariable("ARDUINO_STUB_PORTS", Path.Combine(Folder, "ttyACM*"));
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddSingleton(new PhotinoWindow());
        Services.AddSingleton<ArduinoService>();
        Services.AddSingleton<SerialMonitorService>();
        Services.AddSingleton<WindowService>();
    }

    /// <summary>Renders Home and waits for its set-up and first detection to end.</summary>
    protected IRenderedComponent<Home> RenderHome()
    {
        var home = Render<Home>();
        home.WaitForState(() => home.FindAll(".no-devices, .board-item").Count > 0 && home.FindAll(".status-label").Count == 0, Wait);
        return home;
    }

    /// <summary>Every console line shown so far, also those cleared since.</summary>
    protected static List<string> RecordLines(IRenderedComponent<Home> home)
    {
        var seen = new List<string>();
        home.OnMarkupUpdated += (_, _) =>
        {
            foreach (var line in Lines(home).Where(l => !seen.Contains(l)))
                seen.Add(line);
        };
        return seen;
    }

    protected static string[] Lines(IRenderedComponent<Home> home) =>
        home.FindAll(".console-line").Select(l => l.TextContent).ToArray();

    /// <summary>Picks a value in the board card's dropdowns: 0 is the family, then its options.</summary>
    protected static Task Choose(IRenderedComponent<Home> home, int dropdown, string value) =>
        home.FindAll("select.board-select")[dropdown].ChangeAsync(new ChangeEventArgs { Value = value });

    /// <summary>Writes a sketch into the test folder (not into a folder of its own name).</summary>
    protected string Sketch(string name, string code)
    {
        var path = Path.Combine(Folder, name + ".ino");
        File.WriteAllText(path, code);
        return path;
    }

    /// <summary>Browse, with the stand-in dialog answered by the given line.</summary>
    protected static Task Browse(IRenderedComponent<Home> home, string answer)
    {
        Console.SetIn(new StringReader(answer + Environment.NewLine));
        return home.Find("button.btn-secondary").ClickAsync(new MouseEventArgs());
    }

    /// <summary>A pty pair: returns the installer's port and the device's end.</summary>
    protected (string Port, string Device) Device(string name)
    {
        var (port, device) = (Path.Combine(Folder, "ttyACM" + name), Path.Combine(Folder, "device" + name));
        _devices.Add(Process.Start("socat", $"pty,raw,echo=0,link={port} pty,raw,echo=0,link={device}"));
        SpinWait.SpinUntil(() => File.Exists(port) && File.Exists(device), Wait);
        return (port, device);
    }

    /// <summary>The device writes the line until the Output panel shows it (the port may open later).</summary>
    protected static void ShowsFromDevice(IRenderedComponent<Home> home, string device, string line)
    {
        for (var attempt = 0; ; attempt++)
        {
            File.AppendAllText(device, line + "\n");
            try
            {
                home.WaitForAssertion(() => Assert.Contains(line, Lines(home)), TimeSpan.FromSeconds(1));
                return;
            }
            catch (Exception) when (attempt < 10) { }
        }
    }

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        _devices.ForEach(d => d.Kill());
    }
}
