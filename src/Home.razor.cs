/*
 * A Blazor page, built by hand through RenderTreeBuilder, that guides the user through choosing an
 * Arduino sketch, a board family with its menu options, and a serial port, and then compiles and
 * uploads the sketch through ArduinoService. Every handler changes private fields and calls
 * StateHasChanged, and BuildRenderTree reads only those fields. Output from the services and from
 * SerialMonitorService arrives through callbacks, which are passed through InvokeAsync into
 * AppendOutputLine. The first render runs setup and then device detection. An install stops serial
 * monitoring, compiles, uploads, and then restarts monitoring on the same port after a delay,
 * leaving the log in the console.
 */
using System.Reflection;
using Tallalor.Pulse.ArduinoInstaller.Models;
using Tallalor.Pulse.ArduinoInstaller.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;

namespace Tallalor.Pulse.ArduinoInstaller.Components.Pages;

/// <summary>
/// Home page of the installer.
///
/// Layout (desktop only, two-column):
///   - Header bar spanning full width with Tallalor logo
///   - Left column: sketch picker, board picker, port picker, install button, result banner
///   - Right column: output console (full height)
///
/// On first render the service automatically ensures the AVR platform is installed,
/// then enumerates connected boards so the user is never facing an empty board list.
/// </summary>
[Route("/")]
public class Home : ComponentBase, IDisposable
{
    /// <summary>
    /// The framework fills these through dependency injection before any lifecycle method runs. The
    /// default! only quiets nullable warnings until then.
    /// </summary>
    [Inject] private IJSRuntime JS { get; set; } = default!;
    [Inject] private SerialMonitorService SerialMonitor { get; set; } = default!;
    [Inject] private WindowService WindowSvc { get; set; } = default!;
    [Inject] private ArduinoService Arduino { get; set; } = default!;

    /// <summary>
    /// DetectDevicesAsync clears this list and then replaces it as a whole. Its count decides
    /// whether the radio list or the "No devices found" label appears.
    /// </summary>
    private List<DetectedBoard> _detectedBoards = [];
    /// <summary>
    /// Holds one entry per console line and keeps growing while a port is monitored. It is cleared
    /// when the port changes and when an install starts, but not after an install.
    /// </summary>
    private List<string> _outputLines = [];
    /// <summary>
    /// EnsureSetupAsync fills this during startup. While it is empty, the board card shows "No
    /// boards available" instead of a family select.
    /// </summary>
    private List<BoardFamily> _boardFamilies = [];
    /// <summary>
    /// Holds the menu options of the selected family. Each one must have a non-empty value in
    /// _selectedOptions before CanInstall becomes true.
    /// </summary>
    private List<BoardOption> _boardOptions = [];
    /// <summary>
    /// Maps an option key to the chosen value. An empty string means the "— Select —" placeholder.
    /// It is cleared whenever the family changes.
    /// </summary>
    private Dictionary<string, string> _selectedOptions = [];

    private string _sketchPath = string.Empty;
    private string _selectedPort = string.Empty;
    private string _selectedFqbn = string.Empty;
    /// <summary>
    /// While true, every button, select and radio is disabled, so handlers cannot overlap.
    /// </summary>
    private bool _isBusy;
    private bool _isDetecting;
    /// <summary>
    /// Tells "never scanned" apart from "scanned and found nothing". It is only set after a
    /// successful ListBoardsAsync.
    /// </summary>
    private bool _detectRan;
    /// <summary>
    /// When not null, this replaces the instructions card with a banner. Its null state after setup
    /// also decides whether automatic detection runs.
    /// </summary>
    private string? _resultMessage;
    private bool _resultIsSuccess;
    private InstallPhase _installPhase = InstallPhase.Idle;
    /// <summary>
    /// AppendOutputLine sets this and OnAfterRenderAsync consumes it, so the scroll script runs at
    /// most once per render, not once per line.
    /// </summary>
    private bool _scrollPending;

    /// <summary>
    /// The full FQBN used for compile/upload, combining the family FQBN with
    /// all selected menu options (e.g. "arduino:avr:mega:cpu=atmega328old").
    /// </summary>
    private string EffectiveFqbn
    {
        get
        {
            // With no family selected the result is empty, whatever options are stored.
            if (string.IsNullOrEmpty(_selectedFqbn)) return string.Empty;

            // Options with a missing or empty value are skipped, and the order follows
            // _boardOptions, not the dictionary. For example, family "arduino:avr:nano" with
            // options [cpu, speed], where only cpu="atmega328" is set, gives
            // "arduino:avr:nano:cpu=atmega328".
            var optionSuffix = string.Join(":",
                _boardOptions.Where(o => _selectedOptions.TryGetValue(o.OptionKey, out var v) && !string.IsNullOrEmpty(v))
                             .Select(o => $"{o.OptionKey}={_selectedOptions[o.OptionKey]}"));

            // When no option has a value, the family FQBN is returned unchanged.
            return string.IsNullOrEmpty(optionSuffix) ? _selectedFqbn : $"{_selectedFqbn}:{optionSuffix}";
        }
    }

    /// <summary>
    /// All() is true for an empty option list, so a family without menus needs no option choices.
    /// RunInstallAsync checks this again as well as the disabled button.
    /// </summary>
    private bool CanInstall =>
        !_isBusy
        && !string.IsNullOrEmpty(_sketchPath)
        && !string.IsNullOrEmpty(_selectedPort)
        && !string.IsNullOrEmpty(_selectedFqbn)
        && _boardOptions.All(o => _selectedOptions.TryGetValue(o.OptionKey, out var v) && !string.IsNullOrEmpty(v));

    // ── Markup ────────────────────────────────────────────────────────────────

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed per source position so the renderer's diff can match frames
        // across renders. Elements built inside loops reuse the same numbers and are matched by
        // position.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "installer-shell");

        // Header
        builder.OpenElement(2, "header");
        builder.AddAttribute(3, "class", "installer-header");
        builder.AddMarkupContent(4, "<img src=\"tallalor_white.png\" class=\"header-logo\" alt=\"Tallalor\">\n        ");
        builder.AddMarkupContent(5, "<span class=\"header-title\">Arduino Installer</span>\n        ");
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "version");
        builder.AddContent(8, "v");
        builder.AddContent(9, Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "?");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(10, "\n\n    ");

        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "class", "installer-body");

        // Left column
        builder.OpenElement(13, "div");
        builder.AddAttribute(14, "class", "installer-left");

        // Once any message is set, the instructions stay hidden until DetectDevicesAsync or
        // RunInstallAsync sets it back to null.
        if (_resultMessage is not null)
        {
            builder.OpenElement(15, "div");
            builder.AddAttribute(16, "class", "result-banner " + (_resultIsSuccess ? "result-success" : "result-error"));
            builder.AddContent(17, _resultMessage);
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(18,
                "<section class=\"card\"><div class=\"instructions\"><ol><li>Obtain the <strong>.ino</strong> sketch file for this PLC from Tallalor personnel.</li>\n" +
                "                            <li>Connect the Arduino-based PLC to this computer using a <strong>USB-B cable</strong> (the connector on the PLC side is square with beveled top corners — the same type used on most printers).</li>\n" +
                "                            <li>Click <strong>Detect Devices</strong> to find the connected PLC, then select it.</li>\n" +
                "                            <li>Click <strong>Browse</strong> to select the sketch file, then click <strong>Install</strong>.</li></ol></div></section>");
        }

        // 1. Sketch
        builder.OpenElement(19, "section");
        builder.AddAttribute(20, "class", "card");
        builder.AddMarkupContent(21, "<h2>1. Select Sketch</h2>\n                ");
        builder.OpenElement(22, "div");
        builder.AddAttribute(23, "class", "form-row");
        builder.OpenElement(24, "button");
        builder.AddAttribute(25, "class", "btn btn-secondary");
        // Creating the callback with this as receiver makes the component render again after the
        // handler's task finishes.
        builder.AddAttribute(26, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, BrowseSketchAsync));
        builder.AddAttribute(27, "disabled", _isBusy);
        builder.AddMarkupContent(28, "\n                        Browse...\n                    ");
        builder.CloseElement();

        if (!string.IsNullOrEmpty(_sketchPath))
        {
            builder.OpenElement(29, "span");
            builder.AddAttribute(30, "class", "sketch-name");
            // Only the file name is shown, but the full path is kept in _sketchPath for compile
            // and upload.
            builder.AddContent(31, Path.GetFileName(_sketchPath));
            builder.CloseElement();
        }
        else
        {
            builder.AddMarkupContent(32, "<span class=\"sketch-placeholder\">No sketch selected</span>");
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(33, "\n\n            ");

        // 2. Board
        builder.OpenElement(34, "section");
        builder.AddAttribute(35, "class", "card");
        builder.AddMarkupContent(36, "<h2>2. Select Board</h2>");

        // The family list is not loaded while setup runs, so a status label is shown instead of an
        // empty select.
        if (_installPhase == InstallPhase.SettingUp)
        {
            builder.AddMarkupContent(37, "<span class=\"status-label\">Setting up platform...</span>");
        }
        else if (_boardFamilies.Count == 0)
        {
            builder.AddMarkupContent(38, "<span class=\"sketch-placeholder\">No boards available</span>");
        }
        else
        {
            builder.OpenElement(39, "div");
            builder.AddAttribute(40, "class", "form-row option-row");
            builder.AddMarkupContent(41, "<label class=\"option-label\">Family</label>\n                        ");
            builder.OpenElement(42, "select");
            builder.AddAttribute(43, "class", "board-select");
            // The value is bound one way from _selectedFqbn. An empty string matches the
            // placeholder option.
            builder.AddAttribute(44, "value", _selectedFqbn);
            builder.AddAttribute(45, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnFamilyChangedAsync));
            builder.AddAttribute(46, "disabled", _isBusy);
            builder.OpenElement(47, "option");
            // The placeholder's value attribute is given no content, which pairs it with an empty
            // selection.
            builder.AddAttribute(48, "value");
            builder.AddMarkupContent(49, "— Select —");
            builder.CloseElement();

            foreach (var family in _boardFamilies)
            {
                builder.OpenElement(50, "option");
                builder.AddAttribute(51, "value", family.Fqbn);
                builder.AddContent(52, family.Name);
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();

            // One select is rendered per menu option of the chosen family, in the order the
            // service returned them.
            foreach (var option in _boardOptions)
            {
                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "form-row option-row");
                builder.OpenElement(55, "label");
                builder.AddAttribute(56, "class", "option-label");
                builder.AddContent(57, option.OptionLabel);
                builder.CloseElement();
                builder.AddMarkupContent(58, "\n                            ");
                builder.OpenElement(59, "select");
                builder.AddAttribute(60, "class", "board-select");
                builder.AddAttribute(61, "value", GetOptionValue(option.OptionKey));
                // The lambda captures this iteration's option, so each select writes only its own
                // key into _selectedOptions.
                builder.AddAttribute(62, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    (ChangeEventArgs e) => OnOptionChanged(option.OptionKey, e.Value?.ToString() ?? string.Empty)));
                builder.AddAttribute(63, "disabled", _isBusy);
                builder.OpenElement(64, "option");
                builder.AddAttribute(65, "value");
                builder.AddMarkupContent(66, "— Select —");
                builder.CloseElement();

                foreach (var value in option.Values)
                {
                    builder.OpenElement(67, "option");
                    builder.AddAttribute(68, "value", value.Value);
                    builder.AddContent(69, value.Label);
                    builder.CloseElement();
                }

                builder.CloseElement();
                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.AddMarkupContent(70, "\n\n            ");

        // 3. Port
        builder.OpenElement(71, "section");
        builder.AddAttribute(72, "class", "card");
        builder.AddMarkupContent(73, "<h2>3. Select Device Port</h2>\n                ");
        builder.OpenElement(74, "div");
        builder.AddAttribute(75, "class", "form-row");
        builder.OpenElement(76, "button");
        builder.AddAttribute(77, "class", "btn btn-secondary");
        builder.AddAttribute(78, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DetectDevicesAsync));
        builder.AddAttribute(79, "disabled", _isBusy);
        builder.AddMarkupContent(80, "\n                        Detect Devices\n                    ");
        builder.CloseElement();

        // Shows one of three states: scanning, a finished scan with no result, or nothing before
        // the first scan or when boards were found.
        if (_isDetecting)
            builder.AddMarkupContent(81, "<span class=\"status-label\">Scanning...</span>");
        else if (_detectRan && _detectedBoards.Count == 0)
            builder.AddMarkupContent(82, "<span class=\"no-devices\">No devices found</span>");

        builder.CloseElement();

        if (_detectedBoards.Count > 0)
        {
            builder.OpenElement(83, "div");
            builder.AddAttribute(84, "class", "board-list");

            foreach (var board in _detectedBoards)
            {
                builder.OpenElement(85, "label");
                // Marks the row whose port matches _selectedPort so the chosen device is
                // highlighted.
                builder.AddAttribute(86, "class", "board-item " + (_selectedPort == board.Port ? "selected" : ""));
                builder.OpenElement(87, "input");
                builder.AddAttribute(88, "type", "radio");
                builder.AddAttribute(89, "name", "port");
                builder.AddAttribute(90, "value", board.Port);
                builder.AddAttribute(91, "checked", _selectedPort == board.Port);
                // The lambda captures this iteration's board. Choosing a row clears the console
                // and starts monitoring that port at once.
                builder.AddAttribute(92, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SelectPort(board.Port)));
                builder.AddAttribute(93, "disabled", _isBusy);
                builder.CloseElement();
                builder.AddMarkupContent(94, "\n                                ");
                builder.OpenElement(95, "span");
                builder.AddAttribute(96, "class", "port-label");
                builder.AddContent(97, board.DisplayLabel);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.CloseElement();
        builder.AddMarkupContent(98, "\n\n            ");

        // Install
        builder.OpenElement(99, "section");
        builder.AddAttribute(100, "class", "card install-section");
        builder.OpenElement(101, "button");
        builder.AddAttribute(102, "class", "btn btn-primary btn-install");
        builder.AddAttribute(103, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RunInstallAsync));
        // Stays disabled until a sketch, port and family are chosen and every menu option has a
        // value, and while any work is running.
        builder.AddAttribute(104, "disabled", !CanInstall);

        // The label follows the phase. SettingUp only occurs during the startup run of
        // EnsureSetupAsync.
        switch (_installPhase)
        {
            case InstallPhase.SettingUp:
                builder.AddMarkupContent(105, "<span>Setting up...</span>");
                break;
            case InstallPhase.Compiling:
                builder.AddMarkupContent(106, "<span>Compiling...</span>");
                break;
            case InstallPhase.Uploading:
                builder.AddMarkupContent(107, "<span>Uploading...</span>");
                break;
            default:
                builder.AddMarkupContent(108, "<span>Install</span>");
                break;
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(109, "\n\n        ");

        // Right column
        builder.OpenElement(110, "div");
        builder.AddAttribute(111, "class", "installer-right");
        builder.OpenElement(112, "div");
        builder.AddAttribute(113, "class", "output-panel");
        builder.AddMarkupContent(114, "<div class=\"output-header\">Output</div>\n                ");
        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "class", "console-output");
        // The id is the target passed to the resetConsoleScroll and scrollConsoleIfAtBottom script
        // calls.
        builder.AddAttribute(117, "id", "console-output");

        foreach (var line in _outputLines)
        {
            builder.OpenElement(118, "div");
            builder.AddAttribute(119, "class", "console-line");
            // AddContent renders the line as text, so markup characters from the device or the CLI
            // are escaped.
            builder.AddContent(120, line);
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Appends a line to the output console on the Blazor UI thread and queues
    /// a JS scroll call to be fired after the next render.
    /// </summary>
    private void AppendOutputLine(string line)
    {
        // Must run on the renderer's context. Callers from service threads reach it through
        // InvokeAsync.
        _outputLines.Add(line);
        _scrollPending = true;
        // Requests a render for every line. The scroll itself waits for OnAfterRenderAsync, so the
        // new line is in the DOM before scrolling.
        StateHasChanged();
    }

    /// <summary>
    /// Selects a port and starts serial monitoring on it, with an optional startup
    /// delay before the port opens (used to let the board finish booting after upload).
    /// keepOutput leaves the console as it is (used to keep the install's log after upload).
    /// </summary>
    private void SelectPort(string port, int startupDelayMs = 0, bool keepOutput = false)
    {
        // The port is recorded before monitoring starts, so the radio list shows the selection on
        // the next render.
        _selectedPort = port;
        // Output from a previously selected port is discarded when switching ports, unless
        // keepOutput is set. The JS scroll call is fire-and-forget.
        if (!keepOutput)
        {
            _outputLines.Clear();
            _ = JS.InvokeVoidAsync("resetConsoleScroll", "console-output");
        }

        // The serial callback can fire off the UI context. InvokeAsync marshals each line, and the
        // discarded task means the reader never waits on a render.
        SerialMonitor.Start(port, line =>
            _ = InvokeAsync(() =>
            {
                AppendOutputLine(line);
                return Task.CompletedTask;
            }),
            startupDelayMs);
    }

    /// <summary>
    /// Handles board family selection — loads the menu options for the chosen family.
    /// </summary>
    private async Task OnFamilyChangedAsync(ChangeEventArgs e)
    {
        // Choosing the placeholder yields an empty string.
        _selectedFqbn = e.Value?.ToString() ?? string.Empty;
        // Options and choices are cleared before loading, so values from the previous family
        // cannot leak into EffectiveFqbn.
        _boardOptions.Clear();
        _selectedOptions.Clear();
        StateHasChanged();

        // With no family chosen, the option lists stay empty and CanInstall stays false.
        if (string.IsNullOrEmpty(_selectedFqbn)) return;

        _isBusy = true;
        StateHasChanged();

        try
        {
            var options = await Arduino.GetBoardOptionsAsync(_selectedFqbn);
            // The list is replaced rather than changed in place, so the render loop never sees a
            // half-filled list.
            _boardOptions = options.ToList();
        }
        catch (Exception ex)
        {
            // On failure the options stay empty and the banner shows the reason. Install remains
            // possible only for a family without menus.
            _resultMessage = $"Could not load board options: {ex.Message}";
            _resultIsSuccess = false;
        }
        finally
        {
            _isBusy = false;
            StateHasChanged();
        }
    }

    /// <summary>
    /// A missing key maps to the empty placeholder value.
    /// </summary>
    private string GetOptionValue(string key) =>
        _selectedOptions.TryGetValue(key, out var v) ? v : string.Empty;

    /// <summary>
    /// No StateHasChanged call is needed, because the EventCallback that calls this renders the
    /// page again afterwards.
    /// </summary>
    private void OnOptionChanged(string key, string value) =>
        _selectedOptions[key] = value;

    // ── Lifecycle ─────────────────────────────────────────────────────────────

    public void Dispose() => SerialMonitor.Stop();

    /// <summary>
    /// Runs after every render, and also after renders caused by lines that stream in while setup
    /// is awaited.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_scrollPending)
        {
            // The flag is reset before the await, so lines appended during the script call set it
            // again and trigger another scroll.
            _scrollPending = false;
            try { await JS.InvokeVoidAsync("scrollConsoleIfAtBottom", "console-output"); }
            catch { /* element not in DOM yet, safe to ignore */ }
        }

        // Setup runs before detection and both are awaited in order. The board family list and
        // default selection are in place before any device is auto-selected. After a failed setup
        // detection is left to the user, as it would clear the "Setup failed" banner.
        if (firstRender)
        {
            await EnsureSetupAsync();
            if (_resultMessage is null)
                await DetectDevicesAsync();
        }
    }

    /// <summary>
    /// On startup: ensures the AVR platform and required libraries are installed
    /// then loads the board family list.
    /// </summary>
    private async Task EnsureSetupAsync()
    {
        // Busy plus SettingUp disables the controls and shows setup labels in both the board card
        // and the install button.
        _isBusy = true;
        _installPhase = InstallPhase.SettingUp;
        StateHasChanged();

        try
        {
            // Platform install output streams into the console as it arrives.
            var installed = await Arduino.EnsurePlatformInstalledAsync(line =>
                _ = InvokeAsync(() =>
                {
                    AppendOutputLine(line);
                    return Task.CompletedTask;
                }));

            // The "Platform ready" line appears only when the call returns true.
            if (installed)
                AppendOutputLine(">>> Platform ready.");

            var libsInstalled = await Arduino.EnsureLibrariesInstalledAsync(line =>
                _ = InvokeAsync(() =>
                {
                    AppendOutputLine(line);
                    return Task.CompletedTask;
                }));

            // The summary line appears only when the returned list is not empty. Names are joined
            // with commas.
            if (libsInstalled.Count > 0)
                AppendOutputLine($">>> Libraries ready: {string.Join(", ", libsInstalled)}.");

            var families = await Arduino.GetBoardFamiliesAsync();
            _boardFamilies = families.ToList();

            // Case-insensitive match on the service's default FQBN. If no family matches, nothing
            // is preselected and the user must choose.
            var defaultFamily = _boardFamilies.FirstOrDefault(f =>
                f.Fqbn.Equals(Arduino.DefaultFqbn, StringComparison.OrdinalIgnoreCase));

            if (defaultFamily is not null)
            {
                _selectedFqbn = defaultFamily.Fqbn;
                // The default family's menu options are loaded right away, so the option selects
                // appear without a change event.
                var options = await Arduino.GetBoardOptionsAsync(_selectedFqbn);
                _boardOptions = options.ToList();
            }
        }
        catch (Exception ex)
        {
            // An exception from any step lands here. The banner text starting "Setup failed" also
            // stops the automatic detection in OnAfterRenderAsync.
            _resultMessage = $"Setup failed: {ex.Message}";
            _resultIsSuccess = false;
        }
        finally
        {
            // Runs on success and failure alike, so the page always leaves the SettingUp state and
            // its controls are enabled again.
            _isBusy = false;
            _installPhase = InstallPhase.Idle;
            StateHasChanged();
        }
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private async Task BrowseSketchAsync()
    {
        // Setting busy disables the other controls while the native dialog is open.
        _isBusy = true;
        StateHasChanged();

        try
        {
            // The dialog is limited to .ino files.
            var paths = await WindowSvc.Window.ShowOpenFileAsync(
                title: "Select Arduino Sketch",
                filters: new[] { ("Arduino Sketches", new[] { "*.ino" }) });

            // A cancelled dialog gives null or an empty array and keeps any earlier sketch path.
            if (paths is { Length: > 0 })
                _sketchPath = paths[0];
        }
        catch (Exception ex)
        {
            _resultMessage = $"Could not open file dialog: {ex.Message}";
            _resultIsSuccess = false;
        }
        finally
        {
            _isBusy = false;
            StateHasChanged();
        }
    }

    private async Task DetectDevicesAsync()
    {
        // The previous port choice and banner are cleared before scanning, so an old install
        // result or error disappears when detection starts.
        _isBusy = true;
        _isDetecting = true;
        _detectedBoards.Clear();
        _selectedPort = string.Empty;
        _resultMessage = null;
        StateHasChanged();

        try
        {
            var boards = await Arduino.ListBoardsAsync();
            // The list is replaced as a whole after the await, matching how the render loop reads
            // it.
            _detectedBoards = boards.ToList();
            // Only a successful scan reaches this line, so a failed scan shows the error banner,
            // not "No devices found".
            _detectRan = true;

            // Auto-select when exactly one device is found — no startup delay needed.
            if (_detectedBoards.Count == 1)
                SelectPort(_detectedBoards[0].Port);
        }
        catch (Exception ex)
        {
            // On failure the list stays cleared and no port is selected.
            _resultMessage = $"Could not detect devices: {ex.Message}";
            _resultIsSuccess = false;
        }
        finally
        {
            _isBusy = false;
            _isDetecting = false;
            StateHasChanged();
        }
    }

    // Compiles the sketch for the effective FQBN, then uploads it to the selected port.
    // Output from both steps is streamed into the output console.

    private async Task RunInstallAsync()
    {
        // The click handler checks again, so a stale enabled button cannot start an install with
        // incomplete choices.
        if (!CanInstall) return;

        _isBusy = true;
        // The console is cleared so it holds only this install's log, which is then kept after
        // upload.
        _outputLines.Clear();
        _resultMessage = null;
        _installPhase = InstallPhase.Compiling;

        // Close the serial port before the install so the port is free for the upload.
        // SelectPort will reopen it after the install.
        SerialMonitor.Stop();

        // The scroll reset is fire-and-forget, so the install does not wait on the browser.
        _ = JS.InvokeVoidAsync("resetConsoleScroll", "console-output");
        StateHasChanged();

        // The FQBN is read once, so compile and upload always use the same value.
        var fqbn = EffectiveFqbn;

        // Local marshaller passed to both service calls. Each line is queued onto the renderer's
        // context without awaiting it.
        void AppendLine(string line) =>
            _ = InvokeAsync(() =>
            {
                AppendOutputLine(line);
                return Task.CompletedTask;
            });

        try
        {
            AppendLine($">>> Compiling {Path.GetFileName(_sketchPath)} for {fqbn}...");
            await Arduino.CompileAsync(_sketchPath, fqbn, AppendLine);

            // This is reached only if compile returned without throwing. A compile exception skips
            // the upload and goes straight to the failure banner.
            _installPhase = InstallPhase.Uploading;
            StateHasChanged();
            AppendLine($">>> Uploading to {_selectedPort}...");
            await Arduino.UploadAsync(_sketchPath, _selectedPort, fqbn, AppendLine);

            // Success is reported only after the upload call returns.
            _resultMessage = "Installation complete. The device is ready.";
            _resultIsSuccess = true;
        }
        catch (Exception ex)
        {
            // The message of any compile or upload exception becomes the banner text.
            _resultMessage = $"Installation failed: {ex.Message}";
            _resultIsSuccess = false;
        }
        finally
        {
            // The busy flag and phase are reset in finally, so a failed install never leaves the
            // controls locked.
            _isBusy = false;
            _installPhase = InstallPhase.Idle;

            // Always reopen the serial port after install attempt (success or failure).
            // A 3-second startup delay gives the board time to finish booting before
            // the port is opened. The compile and upload output stays in the console.
            if (!string.IsNullOrEmpty(_selectedPort))
                SelectPort(_selectedPort, startupDelayMs: 3000, keepOutput: true);

            // Renders the banner, the reset phase label and the re-enabled controls once
            // monitoring has been scheduled again.
            StateHasChanged();
        }
    }

    /// <summary>
    /// Idle is the default. SettingUp is used only by EnsureSetupAsync. Compiling and Uploading
    /// follow each other inside RunInstallAsync.
    /// </summary>
    private enum InstallPhase { Idle, SettingUp, Compiling, Uploading }
}
