/*
 * Lists stored browser sessions in a sortable grid. The user can create, rename, re-home and
 * delete them, or open a browser or details window for one. Loading and every change go through
 * the session service and end with a full grid reload. Picking a row copies its name and home URL
 * into the text boxes and keeps its id for the other buttons. Closing the form cancels the shared
 * token, so in-flight calls stop without an error report. Report logs and shows any other failure.
 */
using System.Windows.Forms;
using System.Threading;

namespace Desktop.Browser;
public sealed class BrowserSessionsDocumentForm : Form
{
    private readonly BrowserSessionService _service;
    private readonly Action<Exception,string>? _exceptionReporter;
    private readonly Func<BrowserPrivacyReportInput,CancellationToken,Task<string>>? _analysisCallback;
    /// <summary>
    /// Only the key is kept, so actions send the id and not the row object. It is null until a row
    /// is picked and again after a delete.
    /// </summary>
    private string? _selectedId;
    private readonly CancellationTokenSource _lifetime=new();

    public BrowserSessionsDocumentForm(BrowserSessionService service,Action<Exception,string>? exceptionReporter=null,Func<BrowserPrivacyReportInput,CancellationToken,Task<string>>? analysisCallback=null)
    {
        _service=service;
        _exceptionReporter=exceptionReporter;
        _analysisCallback=analysisCallback;
        // Set before any handler can run, so every service call shares the form's lifetime.
        _cancellationToken=_lifetime.Token;
        Text="Browser Sessions";
        Width=1000;
        Height=680;
        MinimizeBox=true;

        var tabs=new TabControl{Dock=DockStyle.Fill};
        var sessions=new TabPage("Sessions");
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(8)};
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true};
        // The text boxes sit in the same flow panel as the buttons, so they wrap together on a
        // narrow form.
        buttons.Controls.AddRange([_name,_home,_confirmDelete,
            BrowserFormHelpers.CreateButton("New",async(_,_)=>await CreateAsync()),
            BrowserFormHelpers.CreateButton("Save selected",async(_,_)=>await SaveAsync()),
            BrowserFormHelpers.CreateButton("Delete selected",async(_,_)=>await DeleteAsync()),
            BrowserFormHelpers.CreateButton("Open browser",(_,_)=>OpenBrowser()),
            BrowserFormHelpers.CreateButton("Session details",(_,_)=>OpenDetails())
        ]);
        layout.Controls.Add(buttons,0,0); layout.Controls.Add(_grid,0,1); layout.Controls.Add(_status,0,2);
        sessions.Controls.Add(layout);
        var about=new TabPage("About");
        about.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(16),Text=
            "Manage independent browser sessions. Each session has a stable, private WebView2 profile directory. " +
            "Session and preference records are stored in the shared SQLite database under LocalAppData\\Galvaza\\Browser. " +
            "Deleting a session removes its metadata but retains the profile directory so active WebView2 processes are not disrupted."});
        tabs.TabPages.Add(sessions); tabs.TabPages.Add(about);
        Controls.Add(tabs);
        _grid.SelectionChanged+=(_,_)=>SelectCurrentRow();
        Load+=async(_,_)=>await RefreshAsync();
        // Cancel is subscribed before Dispose, and handlers run in that order, so pending calls
        // see cancellation before the source is released.
        FormClosed+=(_,_)=>_lifetime.Cancel();
        FormClosed+=(_,_)=>_lifetime.Dispose();
    }

    private readonly DataGridView _grid=BrowserFormHelpers.CreateGrid();
    private readonly TextBox _name=new() { Width=180,PlaceholderText="Session name" };
    private readonly TextBox _home=new() { Width=340,PlaceholderText="https://example.com/" };
    private readonly CheckBox _confirmDelete=new(){Text="Confirm delete",AutoSize=true};
    private readonly Label _status=new() { AutoSize=true,Text="Ready" };
    private readonly CancellationToken _cancellationToken;

    /// <summary>
    /// The count is read from the grid after binding, so it matches the rows shown.
    /// </summary>
    private async Task RefreshAsync() { try { _grid.DataSource = await _service.GetSessionsAsync(_cancellationToken); _status.Text = $"{_grid.Rows.Count} sessions"; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex, "Loading browser sessions"); } }
    /// <summary>
    /// Rows not bound to a session summary are ignored, leaving the previous id and text in place.
    /// </summary>
    private void SelectCurrentRow() { if (_grid.CurrentRow?.DataBoundItem is BrowserSessionSummary s) { _selectedId=s.Id; _name.Text=s.Name; _home.Text=s.HomeUrl; } }
    /// <summary>
    /// The new session's row is made current after refreshing, as the rebind selects the first row,
    /// so Save and Open act on it without a reselect.
    /// </summary>
    private async Task CreateAsync() { try { var id=(await _service.CreateSessionAsync(_name.Text,_home.Text,_cancellationToken)).Id; await RefreshAsync(); var row=_grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r=>((BrowserSessionSummary)r.DataBoundItem).Id==id); if (row is not null) { _grid.CurrentCell=row.Cells[0]; } _status.Text="Session created."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Creating browser session"); } }
    /// <summary>
    /// Both text boxes are sent as they stand, so an unedited field is written back unchanged.
    /// </summary>
    private async Task SaveAsync() { if (_selectedId is null) { _status.Text="Select a session first."; return; } try { await _service.UpdateSessionAsync(_selectedId,_name.Text,_home.Text,_cancellationToken); await RefreshAsync(); _status.Text="Session saved."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Saving browser session"); } }
    /// <summary>
    /// The confirm box is cleared after each successful delete, so every removal needs a fresh
    /// check.
    /// </summary>
    private async Task DeleteAsync() { if (_selectedId is null) { _status.Text="Select a session first."; return; } if (!_confirmDelete.Checked) { _status.Text="Check Confirm delete before removing a session."; return; } try { await _service.DeleteSessionAsync(_selectedId,_cancellationToken); _selectedId=null; _confirmDelete.Checked=false; await RefreshAsync(); _status.Text="Session metadata deleted. Its profile directory is retained."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Deleting browser session"); } }
    /// <summary>
    /// No address is passed; only the session id picks what opens.
    /// </summary>
    private void OpenBrowser() { if (_selectedId is null) { _status.Text="Select a session first."; return; } BrowserWorkspace.OpenBrowser(this,_service,_selectedId,null,_exceptionReporter,_analysisCallback); }
    /// <summary>
    /// Each click creates a new details form, placed through ShowChild alongside this one.
    /// </summary>
    private void OpenDetails() { if (_selectedId is null) { _status.Text="Select a session first."; return; } BrowserFormHelpers.ShowChild(this,new BrowserSessionDocumentForm(_service,_selectedId,_analysisCallback,_exceptionReporter)); }
    /// <summary>
    /// Logs before any check, then drops the UI update once the form is gone. Calls from another
    /// thread are moved to the UI thread before the status label and reporter are touched.
    /// </summary>
    private void Report(Exception exception,string action) { Serilog.Log.Error(exception,"{Action} failed",action); if (IsDisposed || Disposing || !IsHandleCreated) { return; } if (InvokeRequired) { BeginInvoke(new Action(() => Report(exception,action))); return; } _status.Text=action+" failed: "+exception.Message; _exceptionReporter?.Invoke(exception,action); }
}
