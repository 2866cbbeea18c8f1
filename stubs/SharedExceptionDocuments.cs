// Stand-in for the host application's shared exception window: a plain document that shows which
// action failed and the exception's text.
namespace Desktop.WinForms;

public static class SharedExceptionDocuments
{
    /// <summary>
    /// Opens inside the owner's MDI workspace when there is one, so the error stays beside the work
    /// that failed; otherwise as a window owned by the owner.
    /// </summary>
    public static Form Show(Form owner, string action, Exception exception)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(exception);
        var document = new Form { Text = action + " failed", Width = 800, Height = 500 };
        document.Controls.Add(new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Both,
            Text = action + Environment.NewLine + Environment.NewLine + exception
        });
        var workspace = owner.IsMdiContainer ? owner : owner.MdiParent;
        if (workspace is not null)
        {
            document.MdiParent = workspace;
        }
        else
        {
            document.Owner = owner;
        }
        document.Show();
        return document;
    }
}
