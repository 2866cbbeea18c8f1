/*
 * Builds WinForms menu and toolbar entry points for three browser actions: opening the default
 * browser, managing sessions and managing favorites. Each action is routed to BrowserWorkspace
 * along with the owner form, the session service and the optional analysis callback. Opening the
 * browser is awaited through BrowserWorkspace.RunAsync with a label, while the two manage actions
 * call BrowserWorkspace directly. Each call creates new items and closures, so a menu and a
 * toolbar button built from the same service work independently.
 */
using System.Windows.Forms;

namespace Desktop.Browser;

public static class BrowserWorkspaceNavigation
{
    /// <summary>
    /// The analysisCallback is never invoked here; it is only captured and forwarded, so a null
    /// value reaches each BrowserWorkspace call unchanged.
    /// </summary>
    public static ToolStripMenuItem CreateMenuItem(
        Form owner,
        BrowserSessionService service,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null)
    {
        var menu = new ToolStripMenuItem("Browser");
        // Because an async lambda is used as an event handler, the click returns at its first
        // await while RunAsync carries on.
        menu.DropDownItems.Add(
            "Open default browser",
            null,
            async (_, _) => await BrowserWorkspace.RunAsync(
                owner,
                "Open default browser",
                () => BrowserWorkspace.OpenDefaultBrowserAsync(
                    owner,
                    service,
                    analysisCallback: analysisCallback)));
        menu.DropDownItems.Add(
            "Manage sessions...",
            null,
            (_, _) => BrowserWorkspace.OpenSessions(owner, service, analysisCallback: analysisCallback));
        menu.DropDownItems.Add(
            "Manage favorites...",
            null,
            (_, _) => BrowserWorkspace.OpenFavorites(owner, service, analysisCallback: analysisCallback));
        return menu;
    }

    public static ToolStripSplitButton CreateToolbarButton(
        Form owner,
        BrowserSessionService service,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null)
    {
        var button = new ToolStripSplitButton("Browser");
        // A ToolStripSplitButton raises ButtonClick only when its own body is pressed, so this opens
        // the default browser directly while the arrow still shows the three choices.
        button.ButtonClick += async (_, _) => await BrowserWorkspace.RunAsync(
            owner,
            "Open default browser",
            () => BrowserWorkspace.OpenDefaultBrowserAsync(
                owner,
                service,
                analysisCallback: analysisCallback));
        // The drop-down repeats the body's action so it is also listed beside the two manage
        // choices.
        button.DropDownItems.Add(
            "Open default browser",
            null,
            async (_, _) => await BrowserWorkspace.RunAsync(
                owner,
                "Open default browser",
                () => BrowserWorkspace.OpenDefaultBrowserAsync(
                    owner,
                    service,
                    analysisCallback: analysisCallback)));
        button.DropDownItems.Add(
            "Manage sessions...",
            null,
            (_, _) => BrowserWorkspace.OpenSessions(owner, service, analysisCallback: analysisCallback));
        button.DropDownItems.Add(
            "Manage favorites...",
            null,
            (_, _) => BrowserWorkspace.OpenFavorites(owner, service, analysisCallback: analysisCallback));
        return button;
    }
}
