using Microsoft.EntityFrameworkCore;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using static Desktop.Browser.Tests.TestSupport;

namespace Desktop.Browser.Tests;

/// <summary>
/// The jobs as a user works them: through the Browser menu of an MDI workspace, clicking the forms'
/// own buttons.
/// </summary>
public sealed class BrowserFormsTests
{
    private const string NewsPage = "http://news.test/";

    private static Label Status(Form form) => Find<Label>(form, label => label.Parent is TableLayoutPanel);

    private static TextBox Box(Form form, string placeholder) => Find<TextBox>(form, box => box.PlaceholderText == placeholder);

    private static TabPage ShowTab(Form form, string title)
    {
        var tabs = Find<TabControl>(form);
        return tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == title);
    }

    private static void Select(DataGridView grid, Func<DataGridViewRow, bool> match) =>
        grid.CurrentCell = grid.Rows.Cast<DataGridViewRow>().First(match).Cells.Cast<DataGridViewCell>().First(cell => cell.Visible);

    [Fact]
    public void Open_default_browser_creates_the_Default_session_once_and_restores_its_window()
    {
        var service = CreateService();
        _ = LocalWebServer.Shared;
        using var workspace = new Workspace();
        BrowserWorkspaceNavigation.CreateMenuItem(workspace.Window, service).DropDownItems[0].PerformClick();
        var browser = workspace.Child<BrowserDocumentForm>();
        browser.WindowState = FormWindowState.Minimized;
        var button = BrowserWorkspaceNavigation.CreateToolbarButton(workspace.Window, service);

        // The press that opens the drop-down leaves the browser alone; only the body click opens it.
        button.PerformClick();
        Application.DoEvents();
        Assert.Equal(FormWindowState.Minimized, browser.WindowState);
        button.PerformButtonClick();

        PumpUntil(() => browser.WindowState == FormWindowState.Normal);
        Assert.Single(workspace.Window.MdiChildren.OfType<BrowserDocumentForm>());
        var session = Assert.Single(Wait(service.GetSessionsAsync()));
        Assert.Equal(("Default", "https://info.homepage.example/", session.Id), (session.Name, session.HomeUrl, browser.SessionId));
    }

    [Fact]
    public void Open_default_browser_reuses_a_default_session_and_moves_its_old_home()
    {
        var service = CreateService();
        var existing = service.CreateSessionAsync("DEFAULT", "https://www.example.com/").GetAwaiter().GetResult();
        _ = LocalWebServer.Shared;
        using var workspace = new Workspace();
        var opening = BrowserWorkspace.OpenDefaultBrowserAsync(workspace.Window, service);
        PumpUntil(() => opening.IsCompleted);

        var session = Assert.Single(Wait(service.GetSessionsAsync()));
        Assert.Equal((existing.Id, "https://info.homepage.example/"), (session.Id, session.HomeUrl));
        Assert.Equal(existing.Id, workspace.Child<BrowserDocumentForm>().SessionId);
    }

    [Fact]
    public void Manage_sessions_creates_saves_opens_and_deletes_only_when_confirmed()
    {
        var service = CreateService();
        var home = service.CreateSessionAsync("Home", NewsPage).GetAwaiter().GetResult();
        _ = LocalWebServer.Shared;
        var events = new Events();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
        using var workspace = new Workspace();
        BrowserWorkspaceNavigation.CreateMenuItem(workspace.Window, service).DropDownItems[1].PerformClick();
        var form = workspace.Child<BrowserSessionsDocumentForm>();
        var grid = Find<DataGridView>(form);
        PumpUntil(() => Status(form).Text == "1 sessions");

        Box(form, "Session name").Text = "";
        Click(form, "New");
        PumpUntil(() => Status(form).Text.StartsWith("Creating browser session failed: Enter a session name"));
        // The form's entry and the default reporter's, which has no active form to show it in.
        Assert.Equal(2, events.Count);
        Log.Logger = Logger.None;
        Box(form, "Session name").Text = "Work";
        Box(form, "https://example.com/").Text = NewsPage;
        Click(form, "New");
        PumpUntil(() => Status(form).Text == "Session created.");
        Box(form, "Session name").Text = "Office";
        Click(form, "Save selected");
        PumpUntil(() => Status(form).Text == "Session saved.");
        var office = Wait(service.GetSessionsAsync()).Single(session => session.Id != home.Id);
        Assert.Equal("Office", office.Name);

        Select(grid, row => ((BrowserSessionSummary)row.DataBoundItem).Id == office.Id);
        Click(form, "Open browser");
        Assert.Equal(office.Id, workspace.Child<BrowserDocumentForm>().SessionId);

        Click(form, "Delete selected");
        Assert.Equal("Check Confirm delete before removing a session.", Status(form).Text);
        Assert.Equal(2, Wait(service.GetSessionsAsync()).Count);
        Find<CheckBox>(form).Checked = true;
        Click(form, "Delete selected");
        PumpUntil(() => grid.Rows.Count == 1);
        Assert.Equal(home.Id, Assert.Single(Wait(service.GetSessionsAsync())).Id);
    }

    [Fact]
    public void Session_grid_header_sorts_up_then_down_and_keeps_the_selection()
    {
        var service = CreateService();
        foreach (var name in new[] { "beta", "Alpha", "Gamma" })
        {
            service.CreateSessionAsync(name, NewsPage).GetAwaiter().GetResult();
        }
        using var workspace = new Workspace();
        BrowserWorkspace.OpenSessions(workspace.Window, service);
        var form = workspace.Child<BrowserSessionsDocumentForm>();
        var grid = Find<DataGridView>(form);
        PumpUntil(() => grid.Rows.Count == 3);
        Select(grid, row => ((BrowserSessionSummary)row.DataBoundItem).Name == "Gamma");
        var headerClick = typeof(DataGridView).GetMethod("OnColumnHeaderMouseClick", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        string[] Names() => grid.Rows.Cast<DataGridViewRow>().Select(row => ((BrowserSessionSummary)row.DataBoundItem).Name).ToArray();

        foreach (var expected in new[] { new[] { "Alpha", "beta", "Gamma" }, ["Gamma", "beta", "Alpha"] })
        {
            headerClick.Invoke(grid, [new DataGridViewCellMouseEventArgs(grid.Columns[nameof(BrowserSessionSummary.Name)].Index, -1, 0, 0, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0))]);
            Assert.Equal(expected, Names());
            Assert.Equal("Gamma", ((BrowserSessionSummary)grid.CurrentRow!.DataBoundItem).Name);
        }

        Click(form, "Save selected");
        PumpUntil(() => Status(form).Text == "Session saved.");
        PumpUntil(() => Names().SequenceEqual(["Gamma", "beta", "Alpha"]), 5);

        Box(form, "Session name").Text = "Delta";
        Click(form, "New");
        PumpUntil(() => Names().SequenceEqual(["Gamma", "Delta", "beta", "Alpha"]), 5);
        Assert.Equal("Delta", ((BrowserSessionSummary)grid.CurrentRow!.DataBoundItem).Name);
    }

    [Fact]
    public void Manage_favorites_adds_to_the_picked_session_saves_opens_and_deletes()
    {
        var service = CreateService();
        var work = service.CreateSessionAsync("Work", NewsPage).GetAwaiter().GetResult();
        var home = service.CreateSessionAsync("Home", NewsPage).GetAwaiter().GetResult();
        _ = LocalWebServer.Shared;
        using var workspace = new Workspace();
        BrowserWorkspaceNavigation.CreateMenuItem(workspace.Window, service).DropDownItems[2].PerformClick();
        var form = workspace.Child<BrowserFavoritesDocumentForm>();
        var pickers = new[] { Find<ComboBox>(form), Find<ComboBox>(form, box => box != Find<ComboBox>(form)) };
        PumpUntil(() => Status(form).Text == "0 favorites");

        pickers[0].SelectedValue = home.Id;
        Box(form, "Favorite name").Text = "News";
        Box(form, "https://example.com/").Text = "ftp://news.test/";
        Click(form, "Add");
        PumpUntil(() => Status(form).Text.Contains("HTTP or HTTPS"));
        Box(form, "https://example.com/").Text = NewsPage;
        Click(form, "Add");
        PumpUntil(() => Status(form).Text == "Favorite added.");
        Assert.Equal(home.Id, Assert.Single(Wait(service.GetFavoritesAsync(null))).SessionId);

        var grid = Find<DataGridView>(form);
        Select(grid, _ => true);
        Box(form, "Favorite name").Text = "Daily news";
        Click(form, "Save selected");
        PumpUntil(() => Status(form).Text == "Favorite saved.");
        Assert.Equal("Daily news", Wait(service.GetFavoritesAsync(home.Id))[0].Name);

        Select(grid, _ => true);
        Click(form, "Open in originating session");
        pickers[1].SelectedValue = work.Id;
        Click(form, "Open in selected session");
        Assert.Equal(new[] { home.Id, work.Id }, workspace.Window.MdiChildren.OfType<BrowserDocumentForm>().Select(browser => browser.SessionId).OrderBy(id => id == work.Id));

        Click(form, "Delete selected");
        Assert.Single(Wait(service.GetFavoritesAsync(null)));
        Find<CheckBox>(form).Checked = true;
        Click(form, "Delete selected");
        PumpUntil(() => Status(form).Text == "Favorite deleted.");
        Assert.Empty(Wait(service.GetFavoritesAsync(null)));
    }

    [Fact]
    public void Browser_records_the_inventory_and_keeps_blocked_hosts_unfetched()
    {
        var service = CreateService();
        var session = service.CreateSessionAsync("Work", NewsPage).GetAwaiter().GetResult();
        var server = LocalWebServer.Shared;
        using var workspace = new Workspace();
        BrowserWorkspace.OpenBrowser(workspace.Window, service, session.Id);
        var browser = workspace.Child<BrowserDocumentForm>();
        PumpUntil(() => Status(browser).Text.StartsWith("History: 1 "));

        Assert.Equal("Local News", Wait(service.GetHistoryAsync(session.Id))[0].Title);
        var cookie = Assert.Single(Wait(service.GetCookiesAsync(session.Id)));
        Assert.Equal(("news.test", "visitor", "Strict", true), (cookie.Domain, cookie.Name, cookie.SameSite, cookie.IsHttpOnly));
        var domains = Wait(service.GetDomainsAsync(session.Id)).ToDictionary(item => item.Host);
        Assert.True(domains["ads.tracker.test"].IsHeuristicTracker);
        Assert.False(domains["news.test"].IsHeuristicTracker);
        Assert.Contains(server.Requests, request => request.StartsWith("ads.tracker.test/pixel.gif"));

        Wait(service.BlockDomainAsync("ads.tracker.test", false, session.Id));
        while (server.Requests.TryDequeue(out _))
        {
        }
        var toolbar = Find<ToolStrip>(browser);
        toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Reload").PerformClick();
        PumpUntil(() => Status(browser).Text.StartsWith("History: 2 "));
        Assert.Contains(server.Requests, request => request.StartsWith("news.test/"));
        Assert.DoesNotContain(server.Requests, request => request.StartsWith("ads.tracker.test"));

        browser.NavigateTo("http://reader:secret@news.test/");
        PumpUntil(() => Status(browser).Text.StartsWith("History: 3 "));
        var token = Assert.Single(Wait(service.GetTokenPresenceAsync(session.Id)));
        Assert.Equal(("news.test", "Authorization"), (token.Domain, token.HeaderName));

        toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Add favorite").PerformClick();
        PumpUntil(() => Status(browser).Text == "Favorite added.");
        Assert.Equal("Local News", Assert.Single(Wait(service.GetFavoritesAsync(session.Id))).Name);
        toolbar.Items.Cast<ToolStripItem>().Single(item => item.Text == "Privacy details").PerformClick();
        workspace.Child<BrowserSessionDocumentForm>();
    }

    [Fact]
    public void Session_details_block_unblock_clear_history_and_generate_the_report()
    {
        var service = CreateService();
        var session = service.CreateSessionAsync("Work", NewsPage).GetAwaiter().GetResult();
        service.RecordVisitAsync(session.Id, NewsPage, "Local News").GetAwaiter().GetResult();
        service.RecordDomainRequestAsync(session.Id, "news.test").GetAwaiter().GetResult();
        service.RecordDomainRequestAsync(session.Id, "ads.tracker.test").GetAwaiter().GetResult();
        using var workspace = new Workspace();
        BrowserWorkspace.OpenSessions(workspace.Window, service, analysisCallback: (input, _) => Task.FromResult($"# Report for {input.SessionName}: {input.Domains.Count} domains"));
        var sessions = workspace.Child<BrowserSessionsDocumentForm>();
        PumpUntil(() => Find<DataGridView>(sessions).Rows.Count == 1);
        Select(Find<DataGridView>(sessions), _ => true);
        Click(sessions, "Session details");
        var form = workspace.Child<BrowserSessionDocumentForm>();
        PumpUntil(() => Status(form).Text.StartsWith("History: 1 |"));
        Assert.EndsWith("domains: 2 | heuristic trackers: 1", Status(form).Text);

        Click(ShowTab(form, "Heuristic trackers"), "Block session domain");
        PumpUntil(() => Status(form).Text == "ads.tracker.test blocked for this session.");
        var domainsTab = ShowTab(form, "Domains");
        var domains = Find<DataGridView>(form, grid => grid.Parent!.Parent is TabPage { Text: "Domains" });
        Select(domains, row => ((BrowserDomainSummary)row.DataBoundItem).Host == "ads.tracker.test");
        Click(domainsTab, "Block globally");
        PumpUntil(() => Status(form).Text.EndsWith("blocked globally in this shared browser service."));
        var adsRow = domains.Rows.Cast<DataGridViewRow>().Single(row => ((BrowserDomainSummary)row.DataBoundItem).Host == "ads.tracker.test");
        Assert.Equal(true, adsRow.Cells["Blocked"].Value);
        Assert.True(((BrowserDomainSummary)adsRow.DataBoundItem).IsGlobalBlock);

        adsRow.Cells["Blocked"].Value = false;
        PumpUntil(() => Status(form).Text == "Session and global blocks removed for ads.tracker.test.");
        Assert.False(Wait(service.IsDomainBlockedAsync(session.Id, "ads.tracker.test")));

        Click(ShowTab(form, "History"), "Clear history");
        PumpUntil(() => Status(form).Text == "History cleared.");
        Assert.Empty(Wait(service.GetHistoryAsync(session.Id)));

        Click(ShowTab(form, "AI privacy analysis"), "Generate Markdown report");
        PumpUntil(() => Status(form).Text == "Analysis report generated.");
        Assert.Equal("# Report for Work: 2 domains", Find<RichTextBox>(form).Text);
    }

    private sealed class Events : List<LogEvent>, ILogEventSink
    {
        public void Emit(LogEvent logEvent) => Add(logEvent);
    }

    [Fact]
    public void Run_logs_a_failure_and_shows_it_without_throwing()
    {
        var events = new Events();
        Log.Logger = new LoggerConfiguration().WriteTo.Sink(events).CreateLogger();
        using var workspace = new Workspace();
        var failure = new InvalidOperationException("The database is locked.");

        var run = BrowserWorkspace.RunAsync(workspace.Window, "Open default browser", () => Task.FromException(failure));

        Assert.Equal(TaskStatus.RanToCompletion, run.Status);
        Assert.Same(failure, Assert.Single(events).Exception);
        var shown = workspace.Child<Form>();
        Assert.Contains("Open default browser", shown.Text);
        Assert.Contains("The database is locked.", Find<TextBox>(shown).Text);
        Log.Logger = Serilog.Core.Logger.None;
    }

    [Fact]
    public void Context_factory_opens_the_database_under_local_application_data()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "browser-tests", Guid.NewGuid().ToString("N")));
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        using var context = new BrowserDbContextFactory().CreateDbContext([]);
        context.Database.EnsureCreated();

        var path = context.Database.GetDbConnection().DataSource;
        Assert.StartsWith(localAppData, path);
        Assert.EndsWith(Path.Combine("Browser", "browser.db"), path);
        Assert.True(File.Exists(path));
    }
}
