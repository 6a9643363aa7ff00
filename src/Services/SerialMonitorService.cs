using System.IO.Ports;

namespace Tallalor.Pulse.ArduinoInstaller.Services;

/// <summary>
/// Reads the board's serial output line by line on a background task. Failures are reported
/// as a line, never thrown: callers start it from handlers that do not await it.
/// </summary>
public class SerialMonitorService
{
    /// <summary>The rate the PLC sketches open Serial at.</summary>
    private const int BaudRate = 9600;

    private CancellationTokenSource? _stop;
    private Task _monitor = Task.CompletedTask;

    /// <summary>Stops any monitoring, then opens the port after startupDelayMs and reads until stopped.</summary>
    public void Start(string port, Action<string> onLine, int startupDelayMs)
    {
        Stop();
        _stop = new CancellationTokenSource();
        var token = _stop.Token;
        _monitor = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(startupDelayMs, token);
                using var serial = new SerialPort(port, BaudRate) { ReadTimeout = 200 };
                serial.Open();
                while (!token.IsCancellationRequested)
                {
                    try { onLine(serial.ReadLine().TrimEnd('\r')); }
                    catch (TimeoutException) { }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                onLine($"Serial monitor on {port} stopped: {ex.Message}");
            }
        });
    }

    /// <summary>Cancels the wait or the reading and returns once the port is closed.</summary>
    public void Stop()
    {
        _stop?.Cancel();
        _stop = null;
        _monitor.Wait();
    }
}
