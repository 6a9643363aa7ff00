// Stand-in for the Photino.NET window host, whose native half (Photino.Native) cannot load on
// this machine. It is not a window: WaitForClose serves the page to a browser on 127.0.0.1 and
// carries the webview's messages over a WebSocket, and the open-file dialog reads a path from the
// console. Built in place of the real package with -p:PhotinoStandIn=true.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace Photino.NET;

public class PhotinoWindow
{
    public delegate Stream NetCustomSchemeDelegate(object sender, string scheme, string url, out string contentType);

    /// <summary>What a webview gives blazor.webview.js, here carried over a WebSocket.</summary>
    private const string Bridge = """
        <script>(() => {
          const socket = new WebSocket(`ws://${location.host}/`), pending = [], callbacks = [];
          socket.onopen = () => pending.splice(0).forEach(m => socket.send(m));
          socket.onmessage = e => callbacks.forEach(c => c(e.data));
          window.external = {
            sendMessage: m => socket.readyState === WebSocket.OPEN ? socket.send(m) : pending.push(m),
            receiveMessage: c => callbacks.push(c),
          };
        })();</script>
        """;

    private readonly int _managedThreadId = Environment.CurrentManagedThreadId;
    private readonly BlockingCollection<Action> _work = [];
    private readonly Channel<string> _outbox = Channel.CreateUnbounded<string>();
    private readonly Dictionary<string, NetCustomSchemeDelegate> _schemeHandlers = [];
    private Uri _baseUri = new("app://localhost/");

    public PhotinoWindow(PhotinoWindow parent = null) { }

    public string StartUrl { get; set; }

    public event EventHandler<string> WebMessageReceived;

    /// <summary>Runs the work on the thread that created the window, and waits for it.</summary>
    public PhotinoWindow Invoke(Action workItem)
    {
        if (Environment.CurrentManagedThreadId == _managedThreadId)
        {
            workItem();
            return this;
        }

        var task = new Task(workItem);
        _work.Add(task.RunSynchronously);
        task.GetAwaiter().GetResult();
        return this;
    }

    public PhotinoWindow Load(Uri uri)
    {
        _baseUri = uri;
        return this;
    }

    public PhotinoWindow RegisterCustomSchemeHandler(string scheme, NetCustomSchemeDelegate handler)
    {
        _schemeHandlers[scheme] = handler;
        return this;
    }

    /// <summary>Queued until the page connects.</summary>
    public void SendWebMessage(string message) => _outbox.Writer.TryWrite(message);

    public PhotinoWindow SetTitle(string title) => this;
    public PhotinoWindow SetUseOsDefaultSize(bool useOsDefault) => this;
    public PhotinoWindow SetUseOsDefaultLocation(bool useOsDefault) => this;
    public PhotinoWindow SetWidth(int width) => this;
    public PhotinoWindow SetHeight(int height) => this;
    public PhotinoWindow SetLeft(int left) => this;
    public PhotinoWindow SetTop(int top) => this;

    /// <summary>
    /// Serves the page on 127.0.0.1:$PHOTINO_STANDIN_PORT (default 5080) and runs the invoked work
    /// on this thread until the page's connection closes.
    /// </summary>
    public void WaitForClose()
    {
        var address = $"http://127.0.0.1:{Environment.GetEnvironmentVariable("PHOTINO_STANDIN_PORT") ?? "5080"}/";
        using var listener = new HttpListener();
        listener.Prefixes.Add(address);
        listener.Start();
        Console.WriteLine($"Open {address} in a browser.");
        _ = ServeAsync(listener);

        foreach (var work in _work.GetConsumingEnumerable())
            work();
    }

    /// <summary>Stands in for the native dialog: one path read from the console, an empty line cancels.</summary>
    public Task<string[]> ShowOpenFileAsync(string title = "Choose file", string defaultPath = null, bool multiSelect = false,
        (string Name, string[] Extensions)[] filters = null)
    {
        var filterText = string.Join("; ", (filters ?? []).Select(f => $"{f.Name} ({string.Join(", ", f.Extensions)})"));
        Console.WriteLine($"{title} [{filterText}]: type a path, or an empty line to cancel.");
        var path = Console.ReadLine();
        return Task.FromResult(string.IsNullOrEmpty(path) ? Array.Empty<string>() : [path]);
    }

    // ── Stand-in server ───────────────────────────────────────────────────────

    private async Task ServeAsync(HttpListener listener)
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(async () =>
            {
                if (context.Request.IsWebSocketRequest) await RelayAsync(context);
                else Answer(context);
            });
        }
    }

    /// <summary>Answers a request through the scheme handler, its URL mapped onto the loaded base.</summary>
    private void Answer(HttpListenerContext context)
    {
        var response = context.Response;
        var url = new Uri(_baseUri, context.Request.Url!.PathAndQuery).ToString();
        using var content = _schemeHandlers[_baseUri.Scheme](this, _baseUri.Scheme, url, out var contentType);
        if (content is null)
            response.StatusCode = 404;
        else
        {
            response.ContentType = contentType;
            if (contentType.StartsWith("text/html"))
            {
                var page = new StreamReader(content).ReadToEnd().Replace("<head>", "<head>" + Bridge);
                response.OutputStream.Write(Encoding.UTF8.GetBytes(page));
            }
            else
                content.CopyTo(response.OutputStream);
        }

        response.Close();
    }

    /// <summary>Carries web messages both ways until the page's connection closes, which closes the window.</summary>
    private async Task RelayAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        _ = Task.Run(async () =>
        {
            await foreach (var message in _outbox.Reader.ReadAllAsync())
                await socket.SendAsync(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text, true, default);
        });

        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        try
        {
            while (true)
            {
                var received = await socket.ReceiveAsync(buffer, default);
                if (received.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, received.Count);
                if (!received.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                Invoke(() => WebMessageReceived?.Invoke(this, text));
            }
        }
        finally
        {
            _work.CompleteAdding();
        }
    }
}
