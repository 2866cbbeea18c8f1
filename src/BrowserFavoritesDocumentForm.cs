/*
 * Shows favorites from the session service in a sortable grid and lets the user add, edit, delete
 * and open them. Loading fills both session selectors and the grid. Picking a row copies its name
 * and URL into the text boxes and keeps it for Save, Delete and the Open buttons. Each change
 * calls the service and then reloads everything. Every call shares one token that is cancelled
 * when the form closes. Other failures go through Report.
 */
using System.Windows.Forms;
using System.Threading;

namespace Desktop.Browser;
public sealed class BrowserFavoritesDocumentForm : Form
{
    /// <summary>
    /// The token comes from _lifetime in the constructor. Cancellations caused by closing the form
    /// are swallowed, and any other exception reaches Report. The two callbacks are handed on to
    /// browser windows.
    /// </summary>
    private readonly BrowserSessionService _service; private readonly Action<Exception,string>? _exceptionReporter; private readonly CancellationToken _cancellationToken;
    private readonly Func<BrowserPrivacyReportInput,CancellationToken,Task<string>>? _analysisCallback;
    /// <summary>
    /// Favorite of the last row made current. It stays set when no row is current.
    /// </summary>
    private BrowserFavoriteSummary? _selected;
    /// <summary>
    /// Cancelled and then disposed on FormClosed. The two handlers run in subscription order, so
    /// cancellation reaches pending calls before the source is released.
    /// </summary>
    private readonly CancellationTokenSource _lifetime=new();
    /// <summary>
    /// Field initializers run before this body, so the grid and inputs already exist here. The
    /// three table rows are the auto-sized toolbar, the grid filling the remaining height, and the
    /// status label.
    /// </summary>
    public BrowserFavoritesDocumentForm(BrowserSessionService service,Action<Exception,string>? exceptionReporter=null,Func<BrowserPrivacyReportInput,CancellationToken,Task<string>>? analysisCallback=null) { _service=service;_exceptionReporter=exceptionReporter;_analysisCallback=analysisCallback;_cancellationToken=_lifetime.Token; Text="Browser Favorites"; Width=1000;Height=680; var tabs=new TabControl{Dock=DockStyle.Fill}; var list=new TabPage("Favorites"); var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=3,Padding=new Padding(8)}; layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); layout.RowStyles.Add(new RowStyle(SizeType.Percent,100)); layout.RowStyles.Add(new RowStyle(SizeType.AutoSize)); var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoSize=true,WrapContents=true}; buttons.Controls.AddRange([_name,_url,_session,_openTarget,_confirmDelete,
            BrowserFormHelpers.CreateButton("Add",async(_,_)=>await AddAsync()),
            BrowserFormHelpers.CreateButton("Save selected",async(_,_)=>await SaveAsync()),
            BrowserFormHelpers.CreateButton("Delete selected",async(_,_)=>await DeleteAsync()),
            BrowserFormHelpers.CreateButton("Open in originating session",(_,_)=>OpenFavorite(false)),
            BrowserFormHelpers.CreateButton("Open in selected session",(_,_)=>OpenFavorite(true))]); layout.Controls.Add(buttons,0,0); layout.Controls.Add(_grid,0,1); layout.Controls.Add(_status,0,2); list.Controls.Add(layout); var about=new TabPage("About"); about.Controls.Add(new Label{Dock=DockStyle.Fill,Padding=new Padding(16),Text="Favorites are associated with their originating session. Opening a favorite uses that session by default; choose another session in the session selector to open it elsewhere. Favorite URLs are validated as HTTP or HTTPS."}); tabs.TabPages.Add(list); tabs.TabPages.Add(about); Controls.Add(tabs); _grid.SelectionChanged+=(_,_)=>SelectCurrentRow(); Load+=async(_,_)=>await RefreshAsync(); FormClosed+=(_,_)=>_lifetime.Cancel(); FormClosed+=(_,_)=>_lifetime.Dispose(); }
    private readonly DataGridView _grid=BrowserFormHelpers.CreateGrid(); private readonly TextBox _name=new(){Width=180,PlaceholderText="Favorite name"}; private readonly TextBox _url=new(){Width=320,PlaceholderText="https://example.com/"}; private readonly ComboBox _session=new(){Width=180,DropDownStyle=ComboBoxStyle.DropDownList}; private readonly ComboBox _openTarget=new(){Width=180,DropDownStyle=ComboBoxStyle.DropDownList}; private readonly CheckBox _confirmDelete=new(){Text="Confirm delete",AutoSize=true}; private readonly Label _status=new(){AutoSize=true,Text="Ready"};
    /// <summary>
    /// Each selector gets its own list copy. Bound to one shared list, both would share a currency
    /// manager, and choosing a session in one would move the other. The count is read after
    /// binding, so 5 bound favorites show "5 favorites".
    /// </summary>
    private async Task RefreshAsync() { try { var sessions=await _service.GetSessionsAsync(_cancellationToken); _session.DataSource=sessions.ToList(); _session.DisplayMember=nameof(BrowserSessionSummary.Name); _session.ValueMember=nameof(BrowserSessionSummary.Id); _openTarget.DataSource=sessions.ToList(); _openTarget.DisplayMember=nameof(BrowserSessionSummary.Name); _openTarget.ValueMember=nameof(BrowserSessionSummary.Id); _grid.DataSource=await _service.GetFavoritesAsync(null,_cancellationToken); _status.Text=$"{_grid.Rows.Count} favorites"; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Loading browser favorites"); } }
    /// <summary>
    /// Only rows bound to a favorite summary change the selection. The text boxes then hold
    /// editable copies that Save sends back.
    /// </summary>
    private void SelectCurrentRow() { if (_grid.CurrentRow?.DataBoundItem is BrowserFavoriteSummary f) { _selected=f; _name.Text=f.Name; _url.Text=f.Url; } }
    /// <summary>
    /// SelectedValue is a session id only when a session is chosen. With no sessions loaded it is
    /// null and nothing is added.
    /// </summary>
    private async Task AddAsync() { if (_session.SelectedValue is not string sessionId) { _status.Text="Create or select a session first."; return; } try { await _service.AddFavoriteAsync(sessionId,_name.Text,_url.Text,_cancellationToken); await RefreshAsync(); _status.Text="Favorite added."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Adding browser favorite"); } }
    private async Task SaveAsync() { if (_selected is null) { _status.Text="Select a favorite first."; return; } try { await _service.UpdateFavoriteAsync(_selected.Id,_name.Text,_url.Text,_cancellationToken); await RefreshAsync(); _status.Text="Favorite saved."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Saving browser favorite"); } }
    /// <summary>
    /// Clearing _selected and the checkbox means the next delete needs a new row choice and a fresh
    /// confirmation.
    /// </summary>
    private async Task DeleteAsync() { if (_selected is null) { _status.Text="Select a favorite first."; return; } if (!_confirmDelete.Checked) { _status.Text="Check Confirm delete before removing a favorite."; return; } try { await _service.DeleteFavoriteAsync(_selected.Id,_cancellationToken); _selected=null; _confirmDelete.Checked=false; await RefreshAsync(); _status.Text="Favorite deleted."; } catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { } catch (Exception ex) { Report(ex,"Deleting browser favorite"); } }
    /// <summary>
    /// With false, the favorite opens in the session it belongs to. With true, the second selector
    /// decides, and its value is null when it lists no session.
    /// </summary>
    private void OpenFavorite(bool useSelectedSession) { if (_selected is null) { _status.Text="Select a favorite first."; return; } var sessionId=useSelectedSession ? _openTarget.SelectedValue as string : _selected.SessionId; if (sessionId is null) { _status.Text="Select a session to open this favorite."; return; } BrowserWorkspace.OpenBrowser(this,_service,sessionId,_selected.Url,_exceptionReporter,_analysisCallback); }
    /// <summary>
    /// Logs before any check, so the error is recorded even when the form can no longer show it.
    /// Calls from another thread are reposted to the UI thread before the label or reporter is
    /// touched.
    /// </summary>
    private void Report(Exception exception,string action) { Serilog.Log.Error(exception,"{Action} failed",action); if (IsDisposed || Disposing || !IsHandleCreated) { return; } if (InvokeRequired) { BeginInvoke(new Action(() => Report(exception,action))); return; } _status.Text=action+" failed: "+exception.Message; _exceptionReporter?.Invoke(exception,action); }
}
