using System.Reflection;
using Providers.AI;
using Serilog;

namespace Desktop.Browser.Example;

/// <summary>
/// Plays the host's part: an MDI main window with the Browser menu item and toolbar button.
/// </summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        // Mono's mscorlib already holds ValueTask, so the package assembly left out of the output is
        // answered with mscorlib. Main names no EF Core type, so this runs before EF Core is loaded.
        AppDomain.CurrentDomain.AssemblyResolve += (_, args) =>
            new AssemblyName(args.Name).Name == "System.Threading.Tasks.Extensions" ? typeof(object).Assembly : null;
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        Application.EnableVisualStyles();
        Application.Run(CreateMainWindow());
        Log.CloseAndFlush();
    }

    private static Form CreateMainWindow()
    {
        var service = new BrowserSessionService(() => new BrowserDbContextFactory().CreateDbContext([]));
        // No message loop runs yet, so waiting here cannot deadlock.
        service.InitializeAsync().GetAwaiter().GetResult();
        var analysisCallback = BrowserWorkspace.CreatePrivacyAnalysisCallback(
            new JsonFileAiProviderSettingsStore(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ai-settings.json")),
            new AiModelCatalogService(),
            new AiTaskQueueService());

        var window = new Form { Text = "Desktop", IsMdiContainer = true, Size = new Size(1280, 800), WindowState = FormWindowState.Maximized };
        var menu = new MenuStrip();
        menu.Items.Add(BrowserWorkspaceNavigation.CreateMenuItem(window, service, analysisCallback));
        var toolbar = new ToolStrip();
        toolbar.Items.Add(BrowserWorkspaceNavigation.CreateToolbarButton(window, service, analysisCallback));
        window.Controls.Add(toolbar);
        window.Controls.Add(menu);
        window.MainMenuStrip = menu;
        return window;
    }
}
