/*
 * Shows one browser session's privacy data in a tabbed window. History, cookie metadata, token
 * presence, domains and heuristic trackers are loaded from BrowserSessionService into grids, and
 * an optional callback turns the service's report input into a Markdown analysis. The domain and
 * tracker grids share a host-keyed block-state cache and a guard flag, so a checkbox edit in
 * either grid calls the service once and then mirrors the new state into both. Toolbar buttons
 * block or unblock the selected row's host and then reload everything. All service calls use one
 * token that is cancelled when the form closes, and failures go through a single reporter that
 * logs them and updates the status line.
 */
using Serilog;

namespace Desktop.Browser;

public sealed class BrowserSessionDocumentForm : Form
{
    private readonly BrowserSessionService _service;
    private readonly string _sessionId;
    /// <summary>
    /// Optional analyzer; when null the report button is disabled and the analysis box explains
    /// why.
    /// </summary>
    private readonly Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? _analysisCallback;
    /// <summary>
    /// Optional host hook that Report invokes on the UI thread, after logging, with the exception
    /// and a short action label.
    /// </summary>
    private readonly Action<Exception, string>? _exceptionReporter;
    /// <summary>
    /// Owns the token passed to every service call; it is cancelled and then disposed in
    /// FormClosed, and the when-filters below swallow the resulting cancellations.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Copied once in the constructor so later code never reads Token from the disposed source,
    /// which would throw ObjectDisposedException.
    /// </summary>
    private readonly CancellationToken _cancellationToken;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly Label _status = new() { AutoSize = true, Text = "Loading session data…" };
    private readonly DataGridView _history = BrowserFormHelpers.CreateGrid();
    private readonly DataGridView _cookies = BrowserFormHelpers.CreateGrid();
    private readonly DataGridView _tokens = BrowserFormHelpers.CreateGrid();
    /// <summary>
    /// Name of the inserted checkbox column; lookups use this name so the column is found among the
    /// bound columns added later.
    /// </summary>
    private const string BlockedColumnName = "Blocked";
    private readonly DataGridView _domains = BrowserFormHelpers.CreateGrid();
    private readonly DataGridView _trackers = BrowserFormHelpers.CreateGrid();
    /// <summary>
    /// Read-only monospaced box without wrapping that holds either the unavailable notice or the
    /// generated report text.
    /// </summary>
    private readonly RichTextBox _analysis = new() { Dock = DockStyle.Fill, ReadOnly = true, Font = new Font("Consolas", 10F), WordWrap = false };
    /// <summary>
    /// Last known blocked state per host, ignoring case; rebuilt on each refresh and updated after
    /// each checkbox change, so rebinding restores the cell values.
    /// </summary>
    private readonly Dictionary<string, bool> _blockedStates = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set while code writes checkbox values, so CellValueChanged ignores those writes instead of
    /// calling the service again.
    /// </summary>
    private bool _updatingBlockedCells;

    public BrowserSessionDocumentForm(BrowserSessionService service, string sessionId, Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null, Action<Exception, string>? exceptionReporter = null)
    {
        _service = service;
        _sessionId = sessionId;
        _analysisCallback = analysisCallback;
        _exceptionReporter = exceptionReporter;
        _cancellationToken = _lifetime.Token;
        // Both grids get the checkbox column before any DataSource is assigned, so it is inserted
        // at index 0 ahead of the bound columns.
        ConfigureBlockedGrid(_domains);
        ConfigureBlockedGrid(_trackers);
        Text = "Browser Session Privacy Details";
        Width = 1100;
        Height = 760;

        // Actions are passed as alternating label and Func<Task> pairs, and CreateDataPage casts
        // them back in that order.
        _tabs.TabPages.Add(CreateDataPage("History", _history,
            "Clear history", new Func<Task>(async () => await ClearHistoryAsync())));
        _tabs.TabPages.Add(CreateDataPage("Cookies (metadata only)", _cookies));
        _tabs.TabPages.Add(CreateDataPage("Token presence (no values)", _tokens));
        _tabs.TabPages.Add(CreateDataPage("Domains", _domains,
            "Block session domain", new Func<Task>(async () => await BlockSelectedAsync(false)),
            "Block globally", new Func<Task>(async () => await BlockSelectedAsync(true)),
            "Unblock session", new Func<Task>(async () => await UnblockSelectedAsync(false)),
            "Unblock globally", new Func<Task>(async () => await UnblockSelectedAsync(true))));
        _tabs.TabPages.Add(CreateDataPage("Heuristic trackers", _trackers,
            "Block session domain", new Func<Task>(async () => await BlockSelectedAsync(false)),
            "Block globally", new Func<Task>(async () => await BlockSelectedAsync(true))));

        var analysisPage = new TabPage("AI privacy analysis");
        var analysisLayout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(6) };
        analysisLayout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        analysisLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        var button = BrowserFormHelpers.CreateButton("Generate Markdown report", async (_, _) => await GenerateAnalysisAsync());
        button.Enabled = _analysisCallback is not null;
        analysisLayout.Controls.Add(button, 0, 0);
        analysisLayout.Controls.Add(_analysis, 0, 1);
        if (_analysisCallback is null)
        {
            _analysis.Text = "AI privacy analysis is unavailable in this application. Configure an AI host with a default text-generation provider to enable it.\r\n\r\nThe analysis uses session history, cookie metadata, token-header presence metadata, and observed domains. Cookie and token values are never provided.";
        }
        analysisPage.Controls.Add(analysisLayout);
        _tabs.TabPages.Add(analysisPage);

        var about = new TabPage("About");
        about.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            Text = "Privacy inventory for one browser session: navigation history, cookie attributes without cookie values, presence of selected authentication headers without their values, requested domains, and tracker heuristics. Use the first-column checkboxes to block or unblock a host; the selected row remains in place. Blocking is enforced by WebView2 request interception in this library only, not by a network proxy or outside the application. Tracker classification is heuristic and can have false positives or negatives. The AI privacy report is generated by the host application's configured analyzer when available."
        });
        _tabs.TabPages.Add(about);

        // Tabs fill the window and the status label takes an auto-sized row below them.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.Controls.Add(_tabs, 0, 0);
        layout.Controls.Add(_status, 0, 1);
        Controls.Add(layout);
        // Data loads on Load, not in the constructor; this async void handler depends on
        // RefreshAsync catching its own exceptions.
        Load += async (_, _) => await RefreshAsync();
        // Handlers run in subscription order, so the token is cancelled before its source is
        // disposed.
        FormClosed += (_, _) => _lifetime.Cancel();
        FormClosed += (_, _) => _lifetime.Dispose();
    }

    /// <summary>
    /// Builds a tab with an optional toolbar row above the grid; actions must alternate a string
    /// label and a Func&lt;Task&gt; handler, otherwise the casts throw InvalidCastException.
    /// </summary>
    private TabPage CreateDataPage(string title, DataGridView grid, params object[] actions)
    {
        var page = new TabPage(title);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, ColumnCount = 1, Padding = new Padding(4) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true };
        // Steps two at a time while a full pair remains: eight items make four buttons, and with
        // three items the unpaired third one is ignored.
        for (var index = 0; index + 1 < actions.Length; index += 2)
        {
            var text = (string)actions[index];
            var handler = (Func<Task>)actions[index + 1];
            toolbar.Controls.Add(BrowserFormHelpers.CreateButton(text, async (_, _) => await handler()));
        }
        // Without actions the toolbar is never added, and the auto-sized first row stays empty.
        if (actions.Length > 0)
        {
            layout.Controls.Add(toolbar, 0, 0);
        }
        layout.Controls.Add(grid, 0, 1);
        page.Controls.Add(layout);
        return page;
    }

    /// <summary>
    /// Adds the editable Blocked checkbox column and wires the handlers that keep it in step with
    /// _blockedStates and the service.
    /// </summary>
    private void ConfigureBlockedGrid(DataGridView grid)
    {
        grid.Columns.Insert(0, new DataGridViewCheckBoxColumn
        {
            Name = BlockedColumnName,
            HeaderText = BlockedColumnName,
            Width = 65,
            ThreeState = false,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            ToolTipText = "Checked means this host has an active session or global block. Unchecking removes both exact-host rules."
        });
        // The grid is editable only so the checkbox works; the binding handler makes every other
        // column read-only.
        grid.ReadOnly = false;
        // Runs after each DataSource assignment; it reapplies the column rules to the bound
        // columns and seeds the checkboxes under the guard flag.
        grid.DataBindingComplete += (_, _) =>
        {
            _updatingBlockedCells = true;
            try
            {
                foreach (DataGridViewColumn column in grid.Columns)
                {
                    column.ReadOnly = column.Name != BlockedColumnName;
                    // Hides the raw block flags, whose state the checkbox column shows instead.
                    if (column.DataPropertyName == nameof(BrowserDomainSummary.IsBlocked)
                        || column.DataPropertyName == nameof(BrowserDomainSummary.IsGlobalBlock))
                    {
                        column.Visible = false;
                    }
                }
                foreach (DataGridViewRow row in grid.Rows)
                {
                    if (row.DataBoundItem is BrowserDomainSummary domain)
                    {
                        // The cached state wins over the bound item's IsBlocked, so a checkbox
                        // change made since the last refresh survives rebinding.
                        row.Cells[BlockedColumnName].Value = _blockedStates.TryGetValue(domain.Host, out var blocked)
                            ? blocked
                            : domain.IsBlocked;
                    }
                }
            }
            finally
            {
                _updatingBlockedCells = false;
            }
        };
        // By default a checkbox edit is committed only when the cell loses focus; committing on
        // the dirty event raises CellValueChanged right after each click.
        grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (grid.IsCurrentCellDirty && grid.CurrentCell?.OwningColumn?.Name == BlockedColumnName)
            {
                grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        grid.CellValueChanged += async (_, args) =>
        {
            // Filters out guarded programmatic writes, header rows, other columns, unbound rows
            // and non-bool values, so only a user toggle on a bound domain row goes on.
            if (_updatingBlockedCells
                || args.RowIndex < 0
                || grid.Columns[args.ColumnIndex].Name != BlockedColumnName
                || grid.Rows[args.RowIndex].DataBoundItem is not BrowserDomainSummary domain
                || grid.Rows[args.RowIndex].Cells[BlockedColumnName].Value is not bool blocked)
            {
                return;
            }
            // SetDomainBlockedAsync catches its own failures, which this async void handler relies
            // on.
            await SetDomainBlockedAsync(grid, args.RowIndex, domain, blocked);
        };
    }

    /// <summary>
    /// Applies one checkbox toggle through the service and then mirrors it into both grids; on
    /// failure the cell goes back to its previous state.
    /// </summary>
    private async Task SetDomainBlockedAsync(DataGridView grid, int rowIndex, BrowserDomainSummary domain, bool blocked)
    {
        if (rowIndex < 0 || rowIndex >= grid.Rows.Count)
        {
            return;
        }
        var cell = grid.Rows[rowIndex].Cells[BlockedColumnName];
        // The click flipped the cell, so its prior value is the opposite of the new one.
        var previousState = !blocked;
        // Locks the cell while the service call runs, so another click cannot start a second
        // change on the same row.
        cell.ReadOnly = true;
        try
        {
            // Checking adds only a session block, while unchecking removes the session rule and
            // then the global rule, matching the column tooltip.
            if (blocked)
            {
                await _service.BlockDomainAsync(domain.Host, false, _sessionId, _cancellationToken);
                _status.Text = domain.Host + " blocked for this session.";
            }
            else
            {
                await _service.RemoveDomainBlockAsync(domain.Host, false, _sessionId, _cancellationToken);
                await _service.RemoveDomainBlockAsync(domain.Host, true, null, _cancellationToken);
                _status.Text = "Session and global blocks removed for " + domain.Host + ".";
            }
            // The cache is updated first so a later rebind keeps the new state; then every row for
            // this host is updated in both grids, since a tracker host also appears in Domains.
            _blockedStates[domain.Host] = blocked;
            UpdateBlockedCell(_domains, domain.Host, blocked);
            UpdateBlockedCell(_trackers, domain.Host, blocked);
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // Cancelled by closing the form: the cell is restored but nothing is reported.
            RestoreBlockedCell(grid, rowIndex, previousState);
        }
        catch (Exception exception)
        {
            RestoreBlockedCell(grid, rowIndex, previousState);
            Report(exception, blocked ? "Blocking browser domain" : "Unblocking browser domain");
        }
        finally
        {
            // Rechecks the grid because it may have been disposed, or rebound with fewer rows,
            // while the call was awaited.
            if (!grid.IsDisposed && rowIndex < grid.Rows.Count)
            {
                grid.Rows[rowIndex].Cells[BlockedColumnName].ReadOnly = false;
            }
        }
    }

    /// <summary>
    /// Writes a value back under the guard so the write does not trigger another service call, and
    /// does nothing when the grid, row or column is gone.
    /// </summary>
    private void RestoreBlockedCell(DataGridView grid, int rowIndex, bool isBlocked)
    {
        if (grid.IsDisposed || rowIndex < 0 || rowIndex >= grid.Rows.Count || !grid.Columns.Contains(BlockedColumnName))
        {
            return;
        }
        _updatingBlockedCells = true;
        try
        {
            grid.Rows[rowIndex].Cells[BlockedColumnName].Value = isBlocked;
        }
        finally
        {
            _updatingBlockedCells = false;
        }
    }

    /// <summary>
    /// Sets the checkbox on every row whose host matches, ignoring case as _blockedStates does; the
    /// guard keeps these writes from re-entering SetDomainBlockedAsync.
    /// </summary>
    private void UpdateBlockedCell(DataGridView grid, string host, bool isBlocked)
    {
        if (grid.IsDisposed || !grid.Columns.Contains(BlockedColumnName))
        {
            return;
        }
        _updatingBlockedCells = true;
        try
        {
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.DataBoundItem is BrowserDomainSummary domain
                    && string.Equals(domain.Host, host, StringComparison.OrdinalIgnoreCase))
                {
                    row.Cells[BlockedColumnName].Value = isBlocked;
                }
            }
        }
        finally
        {
            _updatingBlockedCells = false;
        }
    }

    /// <summary>
    /// Reloads every grid from the service one call after another; each DataSource assignment fires
    /// that grid's binding handler.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            _history.DataSource = await _service.GetHistoryAsync(_sessionId, _cancellationToken);
            _cookies.DataSource = await _service.GetCookiesAsync(_sessionId, _cancellationToken);
            _tokens.DataSource = await _service.GetTokenPresenceAsync(_sessionId, _cancellationToken);
            var domains = await _service.GetDomainsAsync(_sessionId, _cancellationToken);
            // The cache is rebuilt before the domain grids are bound because their
            // DataBindingComplete handlers read it; entries for hosts no longer returned are
            // dropped.
            _blockedStates.Clear();
            foreach (var domain in domains)
            {
                _blockedStates[domain.Host] = domain.IsBlocked;
            }
            _domains.DataSource = domains;
            // Trackers are the entries of the same domain list flagged IsHeuristicTracker, so a
            // tracked host has a row in both grids.
            _trackers.DataSource = domains.Where(item => item.IsHeuristicTracker).ToArray();
            // Counts come from the bound grids; for example, 12 history rows and 3 trackers give
            // "History: 12 | … | heuristic trackers: 3".
            _status.Text = $"History: {_history.Rows.Count} | cookie metadata: {_cookies.Rows.Count} | token-presence observations: {_tokens.Rows.Count} | domains: {_domains.Rows.Count} | heuristic trackers: {_trackers.Rows.Count}";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Loading browser session details");
        }
    }

    /// <summary>
    /// Clears history through the service and then reloads every grid; the final status text
    /// replaces the count summary that RefreshAsync writes.
    /// </summary>
    private async Task ClearHistoryAsync()
    {
        try
        {
            await _service.ClearHistoryAsync(_sessionId, _cancellationToken);
            await RefreshAsync();
            _status.Text = "History cleared.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Clearing browser history");
        }
    }

    /// <summary>
    /// Uses the tracker grid only when the selected tab has that exact title; any other tab,
    /// History included, falls back to the Domains grid's current row.
    /// </summary>
    private BrowserDomainSummary? SelectedDomain()
    {
        var grid = _tabs.SelectedTab?.Text == "Heuristic trackers" ? _trackers : _domains;
        return grid.CurrentRow?.DataBoundItem as BrowserDomainSummary;
    }

    /// <summary>
    /// Blocks the current row's host either globally, with no session id, or for this session, then
    /// reloads so the checkboxes show the service's state.
    /// </summary>
    private async Task BlockSelectedAsync(bool global)
    {
        var selected = SelectedDomain();
        if (selected is null)
        {
            _status.Text = "Select a domain first.";
            return;
        }
        try
        {
            await _service.BlockDomainAsync(selected.Host, global, global ? null : _sessionId, _cancellationToken);
            await RefreshAsync();
            _status.Text = global ? selected.Host + " blocked globally in this shared browser service." : selected.Host + " blocked for this session.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Blocking browser domain");
        }
    }

    /// <summary>
    /// Removes only the chosen scope, while unchecking a box removes both the session rule and the
    /// global rule.
    /// </summary>
    private async Task UnblockSelectedAsync(bool global)
    {
        var selected = SelectedDomain();
        if (selected is null)
        {
            _status.Text = "Select a domain first.";
            return;
        }
        try
        {
            await _service.RemoveDomainBlockAsync(selected.Host, global, global ? null : _sessionId, _cancellationToken);
            await RefreshAsync();
            _status.Text = global ? "Global block removed for " + selected.Host + "." : "Session block removed for " + selected.Host + ".";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Removing browser domain block");
        }
    }

    /// <summary>
    /// Fetches report input from the service and passes it to the host callback; the returned text
    /// replaces the analysis box contents.
    /// </summary>
    private async Task GenerateAnalysisAsync()
    {
        if (_analysisCallback is null)
        {
            return;
        }
        try
        {
            _status.Text = "Generating analysis…";
            var input = await _service.GetPrivacyReportInputAsync(_sessionId, _cancellationToken);
            _analysis.Text = await _analysisCallback(input, _cancellationToken);
            _status.Text = "Analysis report generated.";
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            Report(exception, "Generating browser privacy analysis");
        }
    }

    /// <summary>
    /// Logs the failure first, then updates the UI only while the form is alive; a call from
    /// another thread is posted back to the UI thread with BeginInvoke.
    /// </summary>
    private void Report(Exception exception, string action)
    {
        Log.Error(exception, "{Action} failed", action);
        // After disposal, or before a handle exists, there is no UI to update and BeginInvoke
        // would throw.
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
