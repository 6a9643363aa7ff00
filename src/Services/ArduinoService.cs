using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Tallalor.Pulse.ArduinoInstaller.Models;

namespace Tallalor.Pulse.ArduinoInstaller.Services;

/// <summary>
/// Runs the arduino-cli toolchain (found on PATH): platform and library set-up, the board lists,
/// compile and upload. Long commands hand each output line to the caller as it comes; a non-zero
/// exit throws with arduino-cli's error text as the message.
/// </summary>
public class ArduinoService
{
    private const string Platform = "arduino:avr";

    /// <summary>The PLC is an Arduino Mega 2560.</summary>
    public string DefaultFqbn => "arduino:avr:mega";

    /// <summary>Libraries the PLC sketches include.</summary>
    private static readonly string[] RequiredLibraries = ["ArduinoModbus", "ArduinoRS485"];

    // ── Set-up ────────────────────────────────────────────────────────────────

    /// <summary>Installs the AVR platform when missing; true when it was installed now.</summary>
    public async Task<bool> EnsurePlatformInstalledAsync(Action<string> onOutput)
    {
        using var installed = await RunJsonAsync("core", "list");
        if (Items(installed.RootElement, "platforms").Any(p => Text(p, "id") == Platform))
            return false;

        await RunAsync(onOutput, "core", "update-index");
        await RunAsync(onOutput, "core", "install", Platform);
        return true;
    }

    /// <summary>Installs the required libraries that are missing; returns the names installed now.</summary>
    public async Task<List<string>> EnsureLibrariesInstalledAsync(Action<string> onOutput)
    {
        using var installed = await RunJsonAsync("lib", "list");
        var present = Items(installed.RootElement, "installed_libraries")
            .Select(l => Text(l.GetProperty("library"), "name"))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        var missing = RequiredLibraries.Where(l => !present.Contains(l)).ToList();
        foreach (var library in missing)
            await RunAsync(onOutput, "lib", "install", library);
        return missing;
    }

    // ── Boards ────────────────────────────────────────────────────────────────

    public async Task<List<BoardFamily>> GetBoardFamiliesAsync()
    {
        using var json = await RunJsonAsync("board", "listall", Platform);
        return Items(json.RootElement, "boards")
            .Select(b => new BoardFamily(Text(b, "name"), Text(b, "fqbn")))
            .OrderBy(f => f.Name)
            .ToList();
    }

    public async Task<List<BoardOption>> GetBoardOptionsAsync(string fqbn)
    {
        using var json = await RunJsonAsync("board", "details", "-b", fqbn);
        return Items(json.RootElement, "config_options")
            .Select(o => new BoardOption(Text(o, "option"), Text(o, "option_label"),
                Items(o, "values").Select(v => new BoardOptionValue(Text(v, "value"), Text(v, "value_label"))).ToList()))
            .ToList();
    }

    /// <summary>The ports found, each labelled with its board's name, else with its protocol.</summary>
    public async Task<List<DetectedBoard>> ListBoardsAsync()
    {
        using var json = await RunJsonAsync("board", "list");
        return Items(json.RootElement, "detected_ports").Select(d =>
        {
            var port = d.GetProperty("port");
            var board = Items(d, "matching_boards").Select(b => Text(b, "name")).FirstOrDefault();
            return new DetectedBoard(Text(port, "address"), $"{Text(port, "address")} ({board ?? Text(port, "protocol_label")})");
        }).ToList();
    }

    // ── Install ───────────────────────────────────────────────────────────────

    public Task CompileAsync(string sketchPath, string fqbn, Action<string> onOutput) =>
        RunAsync(onOutput, "compile", "--fqbn", fqbn, SketchInOwnFolder(sketchPath));

    public Task UploadAsync(string sketchPath, string port, string fqbn, Action<string> onOutput) =>
        RunAsync(onOutput, "upload", "-p", port, "--fqbn", fqbn, SketchInOwnFolder(sketchPath));

    /// <summary>
    /// arduino-cli takes a sketch only inside a folder of its own name. A lone .ino from elsewhere
    /// is copied into such a folder under the temp folder, the same one for compile and upload.
    /// </summary>
    private static string SketchInOwnFolder(string sketchPath)
    {
        var name = Path.GetFileNameWithoutExtension(sketchPath);
        if (Path.GetFileName(Path.GetDirectoryName(sketchPath)) == name)
            return sketchPath;

        var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ArduinoInstaller", name));
        var copy = Path.Combine(folder.FullName, Path.GetFileName(sketchPath));
        File.Copy(sketchPath, copy, overwrite: true);
        return copy;
    }

    // ── arduino-cli ───────────────────────────────────────────────────────────

    private static async Task<JsonDocument> RunJsonAsync(params string[] args) =>
        JsonDocument.Parse(await RunAsync(null, [.. args, "--format", "json"]));

    /// <summary>Runs arduino-cli and returns its standard output; each line also goes to onOutput.</summary>
    private static async Task<string> RunAsync(Action<string>? onOutput, params string[] args)
    {
        var start = new ProcessStartInfo("arduino-cli") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in args)
            start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        var output = new StringBuilder();
        var error = string.Empty;
        process.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            output.AppendLine(e.Data);
            onOutput?.Invoke(e.Data);
        };
        // arduino-cli ends with its error on standard error; the last line there is the message.
        process.ErrorDataReceived += (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data)) return;
            error = e.Data;
            onOutput?.Invoke(e.Data);
        };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();

        if (process.ExitCode != 0)
            throw new InvalidOperationException(error.Length > 0 ? error : $"arduino-cli {args[0]} exited with code {process.ExitCode}.");
        return output.ToString();
    }

    /// <summary>arduino-cli leaves empty lists out of its JSON.</summary>
    private static IEnumerable<JsonElement> Items(JsonElement element, string name) =>
        element.TryGetProperty(name, out var list) ? list.EnumerateArray() : [];

    private static string Text(JsonElement element, string name) => element.GetProperty(name).GetString() ?? string.Empty;
}
