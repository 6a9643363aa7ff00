/*
 * End-to-end tests of the installer screen. Each fact renders the real Home through
 * InstallerContext, drives it with the sketch picker, board dropdowns, detection and Install, and
 * checks the markup and console lines. Serial devices are pty pairs made per test: a test writes
 * to the device end and waits for the Output panel to show the line. The first fact also launches
 * the built program as its own process to check the served page.
 */
using System.Diagnostics;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Tallalor.Pulse.ArduinoInstaller.Components.Pages;

namespace Tallalor.Pulse.ArduinoInstaller.Tests;

/// <summary>The jobs of shared/jobs.md, in its order.</summary>
public class JobTests : InstallerContext
{
    /// <summary>
    /// Opens Serial at 9600, the rate SerialMonitorService reads at, and prints a line each second.
    /// </summary>
    private const string Blink = "void setup() { Serial.begin(9600); }\nvoid loop() { Serial.println(\"tick\"); delay(1000); }\n";

    [Fact]
    public async Task Start_ServesTheHostPageAndRendersTheScreen()
    {
        var start = new ProcessStartInfo("dotnet", [typeof(Home).Assembly.Location]) { RedirectStandardOutput = true };
        // A port of its own, so this run does not take the default 5080.
        start.Environment["PHOTINO_STANDIN_PORT"] = "5091";
        using (var program = Process.Start(start)!)
        {
            try
            {
                // Waits for the line WaitForClose prints once the listener has started, so the
                // request cannot come before it; if the output ends first, the loop ends too.
                while (program.StandardOutput.ReadLine() is { } line && !line.StartsWith("Open http://127.0.0.1:5091/")) { }
                var page = await new HttpClient().GetStringAsync("http://127.0.0.1:5091/");
                Assert.Contains("<div id=\"app\">", page);
                // The bridge script is inserted after <head> in HTML answers, so this shows the
                // page went through the scheme handler.
                Assert.Contains("window.external = {", page);
            }
            finally
            {
                // In finally, so the child process never outlives a failed assertion.
                program.Kill();
            }
        }

        var home = RenderHome();
        Assert.Matches(@"^v\d+\.\d+\.\d+$", home.Find(".version").TextContent);
        Assert.NotNull(home.Find(".instructions"));
        Assert.Equal(["1. Select Sketch", "2. Select Board", "3. Select Device Port"], home.FindAll("h2").Select(h => h.TextContent));
        Assert.Equal("Install", home.Find(".btn-install").TextContent);
        Assert.Equal("Output", home.Find(".output-header").TextContent);
    }

    [Fact]
    public async Task SetUp_InstallsWhatIsMissingOnceAndPreselectsTheMega()
    {
        // The data folder is fresh, so this first render installs the platform and both libraries.
        var home = RenderHome();
        Assert.Contains(">>> Platform ready.", Lines(home));
        Assert.Contains(">>> Libraries ready: ArduinoModbus, ArduinoRS485.", Lines(home));
        Assert.Contains("Arduino UNO", home.FindAll("select.board-select")[0].TextContent);
        Assert.Equal("Arduino Mega or Mega 2560", home.Find("select.board-select option[selected]").TextContent);
        Assert.Equal("Processor", home.FindAll(".option-label")[1].TextContent);

        // Rendering again with the same data folder finds everything installed: no ">>>" lines,
        // and the Mega is preselected with its one option menu.
        await DisposeComponentsAsync();
        var again = RenderHome();
        Assert.DoesNotContain(Lines(again), l => l.StartsWith(">>>"));
        Assert.Equal(2, again.FindAll("select.board-select").Count);
    }

    [Fact]
    public void SetUp_KeepsItsFailureShown()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        // PATH points at the empty test folder, so arduino-cli cannot be started and set-up fails.
        Environment.SetEnvironmentVariable("PATH", Folder);
        try
        {
            var home = Render<Home>();
            home.WaitForAssertion(() => Assert.StartsWith("Setup failed: ", home.Find(".result-error").TextContent), Wait);
            Assert.Contains("No boards available", home.Markup);
        }
        finally
        {
            // PATH is process-wide, and later tests need arduino-cli on it.
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public async Task Browse_ShowsThePickedSketchAndKeepsItWhenCancelled()
    {
        var home = RenderHome();
        await Browse(home, Sketch("Blink", Blink));
        Assert.Equal("Blink.ino", home.Find(".sketch-name").TextContent);

        // An empty answer cancels the dialog, which returns no paths, so the sketch shown stays.
        await Browse(home, "");
        Assert.Equal("Blink.ino", home.Find(".sketch-name").TextContent);
    }

    [Fact]
    public async Task Family_LoadsItsOptionsAndInstallNeedsEveryChoice()
    {
        Device("0");
        var home = RenderHome();
        await Browse(home, Sketch("Blink", Blink));
        await Choose(home, 0, "arduino:avr:nano");
        // The option dropdown fills only after the family's details are fetched, so this waits for
        // it; Install stays disabled until that option is chosen.
        home.WaitForAssertion(() => Assert.Equal(4, home.FindAll("select.board-select")[1].Children.Length));
        Assert.True(home.Find(".btn-install").HasAttribute("disabled"));

        await Choose(home, 1, "atmega328old");
        Assert.False(home.Find(".btn-install").HasAttribute("disabled"));

        // Clearing the family removes its option dropdown and disables Install again.
        await Choose(home, 0, "");
        Assert.Single(home.FindAll("select.board-select"));
        Assert.True(home.Find(".btn-install").HasAttribute("disabled"));
    }

    [Fact]
    public async Task Detect_ListsThePortsAndSelectsOnlyALoneOne()
    {
        var home = RenderHome();
        Assert.Equal("No devices found", home.Find(".no-devices").TextContent);

        var (first, _) = Device("0");
        await Detect(home);
        // A lone port is selected without a click.
        Assert.Equal(first, home.Find("input[checked]").GetAttribute("value"));

        var (second, _) = Device("1");
        await Detect(home);
        // No board matches these ports, so each label falls back to the protocol label.
        Assert.Equal([$"{first} (Serial Port)", $"{second} (Serial Port)"], home.FindAll(".port-label").Select(l => l.TextContent));
        Assert.Empty(home.FindAll("input[checked]"));
    }

    [Fact]
    public async Task SerialMonitor_StreamsTheSelectedPortOnly()
    {
        var (_, firstDevice) = Device("0");
        var home = RenderHome();
        // The monitor starts on the lone port without a click.
        ShowsFromDevice(home, firstDevice, "first board");

        var (second, secondDevice) = Device("1");
        await Detect(home);
        // Selecting the second port clears the Output panel and moves the monitor to it.
        await home.Find($"input[value='{second}']").ChangeAsync(new ChangeEventArgs());
        Assert.Empty(Lines(home));
        ShowsFromDevice(home, secondDevice, "second board");
        Assert.DoesNotContain("first board", Lines(home));
    }

    [Fact]
    public async Task Install_CompilesUploadsAndReopensThePort()
    {
        var (port, device) = Device("0");
        var home = RenderHome();
        // Recorded as each render happens, so lines still count if the panel is cleared later.
        var seen = RecordLines(home);
        await Browse(home, Sketch("Blink", Blink));
        // Only the option dropdown is set, since the Mega is preselected; the FQBN gains it as
        // cpu=atmega2560, as the compile line shows.
        await Choose(home, 1, "atmega2560");
        home.Find(".btn-install").Click();

        home.WaitForAssertion(() => Assert.Equal("Installation complete. The device is ready.", home.Find(".result-success").TextContent), Wait);
        Assert.Contains(">>> Compiling Blink.ino for arduino:avr:mega:cpu=atmega2560...", seen);
        Assert.Contains($">>> Uploading to {port}...", seen);
        // After the upload the monitor reopens the port; the helper rewrites the line until it
        // shows, since the port may open later.
        ShowsFromDevice(home, device, "booted");
        Assert.Contains($">>> Uploading to {port}...", Lines(home));
    }

    [Fact]
    public async Task Install_NeverUploadsAFailedCompile()
    {
        Device("0");
        var home = RenderHome();
        var seen = RecordLines(home);
        await Browse(home, Sketch("Broken", "void setup() { oops }\nvoid loop() {}\n"));
        await Choose(home, 1, "atmega2560");
        home.Find(".btn-install").Click();

        home.WaitForAssertion(() => Assert.StartsWith("Installation failed: ", home.Find(".result-error").TextContent), Wait);
        Assert.Contains(Lines(home), l => l.Contains("oops"));
        // The compile error, with the compiler's "oops", is shown, and no upload line was ever
        // recorded.
        Assert.DoesNotContain(seen, l => l.StartsWith(">>> Uploading"));
    }

    [Fact]
    public async Task Close_StopsTheSerialMonitor()
    {
        var (port, device) = Device("0");
        var home = RenderHome();
        ShowsFromDevice(home, device, "running");
        // LinkTarget follows socat's link to the pty; PortOpen looks for it among this process's
        // open descriptors.
        var pty = new FileInfo(port).LinkTarget;
        bool PortOpen() => Directory.GetFiles("/proc/self/fd").Any(fd => new FileInfo(fd).LinkTarget == pty);
        Assert.True(PortOpen());

        // Disposing Home is expected to stop the monitor and close the port.
        await DisposeComponentsAsync();
        Assert.False(PortOpen());
    }

    /// <summary>
    /// The second secondary button; the first is Browse.
    /// </summary>
    private static Task Detect(IRenderedComponent<Home> home) =>
        home.FindAll("button.btn-secondary")[1].ClickAsync(new MouseEventArgs());
}
