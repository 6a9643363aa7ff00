namespace Tallalor.Pulse.ArduinoInstaller.Models;

/// <summary>A serial port found by detection, with the label shown for it.</summary>
public record DetectedBoard(string Port, string DisplayLabel);

/// <summary>A board of the platform; its FQBN carries no menu options.</summary>
public record BoardFamily(string Name, string Fqbn);

/// <summary>A board menu (e.g. cpu / Processor) and the values it offers.</summary>
public record BoardOption(string OptionKey, string OptionLabel, IReadOnlyList<BoardOptionValue> Values);

public record BoardOptionValue(string Value, string Label);
