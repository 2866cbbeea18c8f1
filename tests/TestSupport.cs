using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.EntityFrameworkCore;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Browser.Tests;

internal static class TestSupport
{
    /// <summary>
    /// The same Mono hook the example's Main registers, before any test loads EF Core.
    /// </summary>
    [ModuleInitializer]
    internal static void ResolveTasksExtensionsToMscorlib() =>
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            new AssemblyName(args.Name).Name == "System.Threading.Tasks.Extensions" ? typeof(object).Assembly : null;

    /// <summary>
    /// A service over a database file of its own, with the factory's connection settings.
    /// </summary>
    public static BrowserSessionService CreateService(out string databaseFolder)
    {
        databaseFolder = Path.Combine(Path.GetTempPath(), "browser-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(databaseFolder);
        var options = new DbContextOptionsBuilder<BrowserDbContext>()
            .UseSqlite($"Data Source={Path.Combine(databaseFolder, "browser.db")};Pooling=True;Foreign Keys=True").Options;
        var service = new BrowserSessionService(() => new BrowserDbContext(options));
        service.InitializeAsync().GetAwaiter().GetResult();
        return service;
    }

    public static BrowserSessionService CreateService() => CreateService(out _);

    /// <summary>
    /// Runs the message loop until the condition holds, as the forms' awaits need it.
    /// </summary>
    public static void PumpUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
            {
                throw new TimeoutException("The expected state did not show. " + string.Join(" / ", Application.OpenForms.Cast<Form>().SelectMany(f => All(f)).OfType<Label>().Select(l => l.Text).Where(t => t.Length < 200)));
            }
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// Waits for a service call on the UI thread without blocking the loop its continuations need.
    /// </summary>
    public static T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.Result;
    }

    public static void Wait(Task task)
    {
        PumpUntil(() => task.IsCompleted);
        task.GetAwaiter().GetResult();
    }

    public static T Find<T>(Control root, Func<T, bool>? match = null) where T : Control =>
        All(root).OfType<T>().First(control => match?.Invoke(control) ?? true);

    public static void Click(Control root, string text) => Find<Button>(root, button => button.Text == text).PerformClick();

    private static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(control => new[] { control }.Concat(All(control)));
}

/// <summary>
/// An MDI workspace on a WinForms synchronization context; disposing closes it and puts the test
/// thread's context back.
/// </summary>
internal sealed class Workspace : IDisposable
{
    private readonly SynchronizationContext? _previous = SynchronizationContext.Current;

    public Workspace()
    {
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Window = new Form { IsMdiContainer = true, Width = 1400, Height = 900 };
        Window.Show();
    }

    public Form Window { get; }

    public T Child<T>() where T : Form
    {
        TestSupport.PumpUntil(() => Window.MdiChildren.OfType<T>().Any());
        return Window.MdiChildren.OfType<T>().Single();
    }

    public void Dispose()
    {
        Window.Close();
        Window.Dispose();
        Application.DoEvents();
        SynchronizationContext.SetSynchronizationContext(_previous);
    }
}

/// <summary>
/// A small HTTP server on the loopback address that also answers as the HTTP proxy (http_proxy), so
/// pages of any host name are served here. One serves the whole run, as the proxy is read once per
/// process. It records each request's host, path and header names.
/// </summary>
internal sealed class LocalWebServer
{
    private static readonly Lazy<LocalWebServer> Instance = new(() => new LocalWebServer());
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);

    private LocalWebServer()
    {
        _listener.Start();
        Environment.SetEnvironmentVariable("http_proxy", $"http://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}/");
        _ = Task.Run(ServeAsync);
    }

    public static LocalWebServer Shared => Instance.Value;

    public System.Collections.Concurrent.ConcurrentQueue<string> Requests { get; } = new();
    private async Task ServeAsync()
    {
        while (true)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            using var stream = client.GetStream();
            var reader = new StreamReader(stream, Encoding.ASCII);
            var target = new Uri((await reader.ReadLineAsync())!.Split(' ')[1], UriKind.RelativeOrAbsolute);
            var headers = new List<string>();
            for (var line = await reader.ReadLineAsync(); !string.IsNullOrEmpty(line); line = await reader.ReadLineAsync())
            {
                headers.Add(line!);
            }
            var host = target.IsAbsoluteUri ? target.Host : headers.First(h => h.StartsWith("Host:", StringComparison.OrdinalIgnoreCase)).Substring(5).Trim();
            var path = target.IsAbsoluteUri ? target.AbsolutePath : target.OriginalString;
            Requests.Enqueue(host + path + " " + string.Join(",", headers.Select(h => h.Split(':')[0])));
            var body = path == "/"
                ? "<html><head><title>Local News</title></head><body><p>Today's local news.</p><img src=\"http://ads.tracker.test/pixel.gif\"></body></html>"
                : "GIF89a";
            var bytes = Encoding.UTF8.GetBytes(body);
            var head = $"HTTP/1.1 200 OK\r\nContent-Type: {(path == "/" ? "text/html" : "image/gif")}\r\nContent-Length: {bytes.Length}\r\n" +
                (path == "/" ? "Set-Cookie: visitor=secret-value; Path=/; HttpOnly; SameSite=Strict\r\n" : "") + "Connection: close\r\n\r\n";
            var headBytes = Encoding.ASCII.GetBytes(head);
            await stream.WriteAsync(headBytes, 0, headBytes.Length);
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }
    }
}
