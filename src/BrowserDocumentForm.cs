using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Serilog;

namespace Desktop.Browser;

/// <summary>
/// The browser window of one session. Every request passes through here, so this is where the
/// session's privacy inventory is recorded and where its domain blocks are enforced.
/// </summary>
public sealed class BrowserDocumentForm : Form
{
    /// <summary>
    /// Authentication headers whose presence is recorded; their values are never read.
    /// </summary>
    private static readonly string[] TokenHeaderNames = ["Authorization", "Proxy-Authorization", "X-Api-Key", "X-Auth-Token"];

    private readonly BrowserSessionService _service;
    private readonly Action<Exception, string>? _exceptionReporter;
    private readonly Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? _analysisCallback;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly CancellationToken _cancellationToken;
    private readonly WebView2 _webView = new() { Dock = DockStyle.Fill };
    /// <summary>
    /// A plain box in its own row rather than a ToolStripTextBox, which Mono lays out with no width.
    /// </summary>
    private readonly TextBox _address = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { AutoSize = true, Text = "Loading session…" };
    private string? _homeUrl;
    /// <summary>
    /// A URL asked for before the control is ready; it replaces the start page.
    /// </summary>
    private string? _pendingUrl;

    public BrowserDocumentForm(
        BrowserSessionService service,
        string sessionId,
        string? url,
        Action<Exception, string>? exceptionReporter = null,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null,
        Action<ToolStrip, BrowserDocumentForm>? toolbarCustomizer = null)
    {
        _service = service;
        SessionId = sessionId;
        _pendingUrl = string.IsNullOrWhiteSpace(url) ? null : url;
        _exceptionReporter = exceptionReporter;
        _analysisCallback = analysisCallback;
        // Read once, before FormClosed disposes the source.
        _cancellationToken = _lifetime.Token;
        Text = "Browser";
        Width = 1100;
        Height = 760;

        var toolStrip = new ToolStrip { Dock = DockStyle.Fill, GripStyle = ToolStripGripStyle.Hidden };
        toolStrip.Items.Add("Back", null, (_, _) => { if (_webView.CanGoBack) { _webView.GoBack(); } });
        toolStrip.Items.Add("Forward", null, (_, _) => { if (_webView.CanGoForward) { _webView.GoForward(); } });
        toolStrip.Items.Add("Reload", null, (_, _) => _webView.CoreWebView2?.Reload());
        toolStrip.Items.Add("Home", null, (_, _) => { if (_homeUrl is not null) { NavigateTo(_homeUrl); } });
        toolStrip.Items.Add("Go", null, (_, _) => NavigateTo(_address.Text));
        toolStrip.Items.Add("Add favorite", null, async (_, _) => await AddFavoriteAsync());
        toolStrip.Items.Add("Privacy details", null, (_, _) =>
            BrowserFormHelpers.ShowChild(this, new BrowserSessionDocumentForm(_service, SessionId, _analysisCallback, _exceptionReporter)));
        _address.KeyDown += (_, args) =>
        {
            if (args.KeyCode == Keys.Enter)
            {
                args.SuppressKeyPress = true;
                NavigateTo(_address.Text);
            }
        };
        // The host adds its own items after the browser's, to the same toolbar.
        toolbarCustomizer?.Invoke(toolStrip, this);

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(toolStrip, 0, 0);
        layout.Controls.Add(_address, 0, 1);
        layout.Controls.Add(_webView, 0, 2);
        layout.Controls.Add(_status, 0, 3);
        Controls.Add(layout);
        Load += async (_, _) => await InitializeAsync();
        FormClosed += (_, _) => _lifetime.Cancel();
        FormClosed += (_, _) => _lifetime.Dispose();
    }

    public string SessionId { get; }

    /// <summary>
    /// Before the control is ready the URL is kept and opened instead of the home page.
    /// </summary>
    public void NavigateTo(string url)
    {
        if (_webView.CoreWebView2 is null)
        {
            _pendingUrl = url;
            return;
        }
        try
        {
            _webView.CoreWebView2.Navigate(url);
        }
        catch (Exception exception)
        {
            Report(exception, "Opening " + url);
        }
    }

    /// <summary>
    /// The session's own profile folder becomes the WebView2 user-data folder, so cookies and storage
    /// never mix between sessions; every request is filtered before the first page loads.
    /// </summary>
    private async Task InitializeAsync()
    {
        try
        {
            var session = await _service.GetSessionAsync(SessionId, _cancellationToken);
            _homeUrl = session.HomeUrl;
            Text = "Browser - " + session.Name;
            var profileFolder = await _service.GetProfileFolderAsync(SessionId, _cancellationToken);
            var environment = await CoreWebView2Environment.CreateAsync(null, profileFolder);
            await _webView.EnsureCoreWebView2Async(environment);
            _webView.CoreWebView2.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            _webView.CoreWebView2.WebResourceRequested += async (_, args) => await InspectRequestAsync(args);
            _webView.NavigationCompleted += async (_, args) => await RecordNavigationAsync(args);
            var startUrl = _pendingUrl ?? _homeUrl;
            _pendingUrl = null;
            NavigateTo(startUrl);
            await RefreshSnapshotAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Opening browser session");
        }
    }

    /// <summary>
    /// Records the host and which token headers were sent, then answers a blocked host with 403 so it
    /// is never fetched. The deferral holds the request until the database has answered.
    /// </summary>
    private async Task InspectRequestAsync(CoreWebView2WebResourceRequestedEventArgs args)
    {
        var deferral = args.GetDeferral();
        try
        {
            if (!Uri.TryCreate(args.Request.Uri, UriKind.Absolute, out var uri) || string.IsNullOrEmpty(uri.Host))
            {
                return;
            }
            await _service.RecordDomainRequestAsync(SessionId, uri.Host, _cancellationToken);
            foreach (var headerName in TokenHeaderNames.Where(args.Request.Headers.Contains))
            {
                await _service.RecordTokenPresenceAsync(SessionId, uri.Host, headerName, _cancellationToken);
            }
            if (await _service.IsDomainBlockedAsync(SessionId, uri.Host, _cancellationToken))
            {
                args.Response = _webView.CoreWebView2.Environment.CreateWebResourceResponse(
                    new MemoryStream(Encoding.UTF8.GetBytes(uri.Host + " is blocked in this browser session.")),
                    403, "Forbidden", "Content-Type: text/plain; charset=utf-8");
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Inspecting browser request");
        }
        finally
        {
            deferral.Complete();
        }
    }

    /// <summary>
    /// A completed navigation becomes a history visit, and the profile's cookies are recorded as
    /// metadata; their values are left behind here.
    /// </summary>
    private async Task RecordNavigationAsync(CoreWebView2NavigationCompletedEventArgs args)
    {
        var source = _webView.Source?.ToString() ?? string.Empty;
        _address.Text = source;
        if (!args.IsSuccess)
        {
            _status.Text = "Navigation failed: " + args.WebErrorStatus;
            return;
        }
        try
        {
            await _service.RecordVisitAsync(SessionId, source, _webView.CoreWebView2.DocumentTitle, _cancellationToken);
            var cookies = await _webView.CoreWebView2.CookieManager.GetCookiesAsync(null);
            await _service.RecordCookiesAsync(SessionId, cookies.Select(cookie => new BrowserCookieMetadataInput(
                cookie.Domain,
                cookie.Name,
                cookie.Path,
                cookie.IsSession ? null : cookie.Expires.ToUniversalTime(),
                cookie.IsSecure,
                cookie.IsHttpOnly,
                cookie.SameSite.ToString())).ToArray(), _cancellationToken);
            await RefreshSnapshotAsync();
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Recording browser navigation");
        }
    }

    private async Task RefreshSnapshotAsync()
    {
        var snapshot = await _service.GetPrivacySnapshotAsync(SessionId, _cancellationToken);
        _status.Text = $"History: {snapshot.HistoryCount} | cookie metadata: {snapshot.CookieCount} | token-presence observations: {snapshot.TokenPresenceCount} | domains: {snapshot.DomainCount} | heuristic trackers: {snapshot.HeuristicTrackerCount} | blocked domains: {snapshot.BlockedDomainCount}";
    }

    /// <summary>
    /// The page title names the favorite; a page without one is named by its address.
    /// </summary>
    private async Task AddFavoriteAsync()
    {
        var source = _webView.Source?.ToString();
        if (_webView.CoreWebView2 is null || string.IsNullOrEmpty(source))
        {
            _status.Text = "Open a page first.";
            return;
        }
        try
        {
            var title = _webView.CoreWebView2.DocumentTitle;
            await _service.AddFavoriteAsync(SessionId, string.IsNullOrWhiteSpace(title) ? source! : title, source!, _cancellationToken);
            _status.Text = "Favorite added.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Adding browser favorite");
        }
    }

    private void Report(Exception exception, string action)
    {
        // Always logged, even when the form can no longer show the error.
        Log.Error(exception, "{Action} failed", action);
        if (IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            BeginInvoke(new Action(() => Report(exception, action)));
            return;
        }
        _status.Text = action + " failed: " + exception.Message;
        _exceptionReporter?.Invoke(exception, action);
    }
}
