using Desktop.WinForms;
using Providers.AI;
using System.Text.Json;
using Serilog;

namespace Desktop.Browser;

/// <summary>
/// Desktop integration helpers for opening persistent browser document windows.
/// </summary>
public static class BrowserWorkspace
{
    /// <summary>
    /// Ensures the canonical default session exists, seeds its neutral shortcut homepage,
    /// and opens the browser document in the supplied MDI workspace.
    /// </summary>
    /// <param name="owner">The main MDI parent form or a child of it.</param>
    /// <param name="service">The managed session storage service.</param>
    /// <param name="exceptionReporter">Optional shared exception reporter; Serilog is always written first.</param>
    /// <param name="analysisCallback">Optional callback returning the generated analysis.</param>
    /// <param name="cancellationToken">Cancels initialization and session loading before the UI opens.</param>
    public static async Task OpenDefaultBrowserAsync(
        Form owner,
        BrowserSessionService service,
        Action<Exception, string>? exceptionReporter = null,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(service);

        // Initialization must finish before the session lookup so that storage exists when it is
        // queried.
        await service.InitializeAsync(cancellationToken);

        var sessions = await service.GetSessionsAsync(cancellationToken);
        // The default session is matched by name case-insensitively, so "default" or "DEFAULT" is
        // reused rather than duplicated.
        var session = sessions.FirstOrDefault(item =>
            string.Equals(item.Name, "Default", StringComparison.OrdinalIgnoreCase));
        session ??= await service.CreateSessionAsync(
            "Default",
            "https://info.homepage.example/",
            cancellationToken);
        // Sessions still carrying the old placeholder homepage are moved to the shortcut homepage;
        // any other homepage is left as the user set it.
        if (session.HomeUrl.Equals("https://www.example.com/", StringComparison.OrdinalIgnoreCase))
        {
            // Only the stored row is updated; the local session object keeps its old HomeUrl,
            // which is harmless because only its Id is used next.
            await service.UpdateSessionAsync(
                session.Id,
                session.Name,
                "https://info.homepage.example/",
                cancellationToken);
        }

        OpenBrowser(owner, service, session.Id, exceptionReporter: exceptionReporter, analysisCallback: analysisCallback);
    }

    /// <summary>
    /// Opens or restores the single managed-session maintenance document.
    /// </summary>
    public static void OpenSessions(
        Form owner,
        BrowserSessionService service,
        Action<Exception, string>? exceptionReporter = null,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(service);

        OpenSingleton(
            owner,
            instance => instance is BrowserSessionsDocumentForm,
            () => new BrowserSessionsDocumentForm(service, exceptionReporter ?? ShowException, analysisCallback));
    }

    /// <summary>
    /// Opens or restores the single browser-favorite maintenance document.
    /// </summary>
    public static void OpenFavorites(
        Form owner,
        BrowserSessionService service,
        Action<Exception, string>? exceptionReporter = null,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(service);

        OpenSingleton(
            owner,
            instance => instance is BrowserFavoritesDocumentForm,
            () => new BrowserFavoritesDocumentForm(service, exceptionReporter ?? ShowException, analysisCallback));
    }

    /// <summary>
    /// Opens a session, reusing the existing child window for the same session.
    /// </summary>
    /// <param name="owner">The main MDI parent form or a child of it.</param>
    /// <param name="service">The managed session storage service.</param>
    /// <param name="sessionId">The managed session to display.</param>
    /// <param name="url">An optional URL to navigate after the window opens or is activated.</param>
    /// <param name="exceptionReporter">Optional shared exception reporter; Serilog is always written first.</param>
    /// <param name="analysisCallback">Optional callback returning the generated analysis.</param>
    public static void OpenBrowser(
        Form owner,
        BrowserSessionService service,
        string sessionId,
        string? url = null,
        Action<Exception, string>? exceptionReporter = null,
        Func<BrowserPrivacyReportInput, CancellationToken, Task<string>>? analysisCallback = null,
        Action<ToolStrip, BrowserDocumentForm>? toolbarCustomizer = null)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(service);
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);

        // A non-MDI owner must itself be an MDI child; otherwise this throws before any window is
        // looked up or created.
        var mdiOwner = GetMdiOwner(owner);
        // Windows are matched on session id with ordinal comparison, so one session never gets two
        // browser documents.
        var existing = mdiOwner.MdiChildren.OfType<BrowserDocumentForm>()
            .FirstOrDefault(form => string.Equals(form.SessionId, sessionId, StringComparison.Ordinal));
        if (existing is not null)
        {
            // Activate alone does not restore a minimized MDI child, so the state is reset to
            // Normal first.
            if (existing.WindowState == FormWindowState.Minimized)
            {
                existing.WindowState = FormWindowState.Normal;
            }

            // A blank or null URL keeps the reused window on its current page rather than
            // navigating it.
            if (!string.IsNullOrWhiteSpace(url))
            {
                existing.NavigateTo(url);
            }

            existing.Activate();
            return;
        }

        // When no reporter is supplied, errors go to the active form, or only to the log when no
        // form is active.
        var child = new BrowserDocumentForm(service, sessionId, url, exceptionReporter ?? ShowException, analysisCallback, toolbarCustomizer)
        {
            MdiParent = mdiOwner
        };
        child.Show();
        child.Activate();
    }

    /// <summary>
    /// Runs a fallible user action and reports unexpected failures without crashing the shell.
    /// </summary>
    public static async Task RunAsync(Form owner, string action, Func<Task> operation)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentException.ThrowIfNullOrWhiteSpace(action);
        ArgumentNullException.ThrowIfNull(operation);

        try
        {
            await operation();
        }
        catch (Exception exception)
        {
            // Every exception, cancellation included, is caught here, so callers never see this
            // operation fail.
            ShowException(owner, exception, action);
        }
    }

    /// <summary>
    /// Creates a callback for <see cref="O:Desktop.Browser.BrowserWorkspace.OpenBrowser"/> that sends an AI
    /// model the metadata-only browser privacy input and returns fully formatted Markdown. It first resolves the
    /// active text-generation provider and its selected or default model; no hard-coded provider or model is used.
    /// </summary>
    public static Func<BrowserPrivacyReportInput, CancellationToken, Task<string>> CreatePrivacyAnalysisCallback(
        IAiProviderSettingsStore settingsStore,
        AiModelCatalogService modelCatalog,
        AiTaskQueueService? taskQueue = null)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(modelCatalog);

        // Without a queue the report runs directly on the caller's token; with a queue the work
        // runs on the queue context's token, and the caller's token is passed to Enqueue.
        return (input, cancellationToken) =>
            taskQueue is null
                ? GeneratePrivacyReportAsync(input, settingsStore, modelCatalog, cancellationToken)
                : taskQueue.Enqueue(
                    $"Browser privacy analysis: {input.SessionName}",
                    context => GeneratePrivacyReportAsync(
                        input, settingsStore, modelCatalog, context.CancellationToken),
                    cancellationToken);
    }

    /// <summary>
    /// Creates a favorites callback that asks the default text model to organize unpaged folder items into
    /// validated, capped, privacy-friendly JSON plans.
    /// </summary>
    public static Func<IReadOnlyList<BrowserFolderFavoriteSummary>, CancellationToken, Task<IReadOnlyList<BrowserFolderFavoritePagePlan>>>
        CreateFolderFavoriteAnalysisCallback(
            IAiProviderSettingsStore settingsStore,
            AiModelCatalogService modelCatalog,
            AiTaskQueueService? taskQueue = null)
    {
        ArgumentNullException.ThrowIfNull(settingsStore);
        ArgumentNullException.ThrowIfNull(modelCatalog);
        return (favorites, cancellationToken) => taskQueue is null
            ? GenerateFolderFavoritePlanAsync(favorites, settingsStore, modelCatalog, cancellationToken)
            : taskQueue.Enqueue(
                $"Organize {favorites.Count:N0} folder favorites",
                context => GenerateFolderFavoritePlanAsync(favorites, settingsStore, modelCatalog, context.CancellationToken),
                cancellationToken);
    }

    private static async Task<IReadOnlyList<BrowserFolderFavoritePagePlan>> GenerateFolderFavoritePlanAsync(
        IReadOnlyList<BrowserFolderFavoriteSummary> favorites,
        IAiProviderSettingsStore settingsStore,
        AiModelCatalogService modelCatalog,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(favorites);
        // An empty list returns an empty plan without loading settings or calling a model.
        if (favorites.Count == 0)
        {
            return [];
        }
        // The model may only see unpaged favorites; a paged item rejects the whole batch rather
        // than being silently dropped.
        if (favorites.Any(item => item.HasAssignedPages))
        {
            throw new ArgumentException("Only favorites without a page can be analyzed.", nameof(favorites));
        }
        var settings = settingsStore.Load();
        // The default provider is keyed by the capability's enum name, so renaming TextGeneration
        // changes which setting is read.
        var providerName = settings.DefaultProviders?.GetValueOrDefault(AiModelCapability.TextGeneration.ToString());
        if (string.IsNullOrWhiteSpace(providerName) ||
            !AiModelGroups.TryResolveRuntimeProvider(providerName, out var provider))
        {
            throw new InvalidOperationException(
                "Select a default text-generation provider in AI Providers & Models before organizing folder favorites.");
        }
        // The model is looked up first under the provider name as configured, then under the
        // resolved enum name, and only then from the catalog.
        var model = settings.DefaultTextModels?.GetValueOrDefault(providerName) ??
            settings.DefaultTextModels?.GetValueOrDefault(provider.ToString()) ??
            await modelCatalog.ResolveModelAsync(provider, AiModelCapability.TextGeneration, cancellationToken);
        var items = favorites.Select(item => new
        {
            item.Id,
            item.Name,
            Folder = Path.GetFileName(Path.TrimEndingDirectorySeparator(item.Path))
        }).ToArray();
        var prompt =
            "Organize the following unpaged folder favorites into a small set of pages based on the major subject matter inferred from each favorite's name and folder name.\n" +
            "Do not include or infer folder paths. Do not rename favorites, invent IDs, omit IDs, or assign an ID more than once.\n" +
            "Return only a JSON array of objects with a string name and a numeric favoriteIds array. Every input ID must occur exactly once; every page must contain at least one ID.\n\n" +
            $"Favorites:\n{JsonSerializer.Serialize(items)}";
        var response = await Providers.AI.Providers.AiProviderRegistry.Get(provider)
            .GenerateResponseAsync(settings, model,
                "You organize folder shortcuts. Return valid JSON only, using only the supplied IDs. Do not provide private reasoning.",
                prompt, false, null, cancellationToken).ConfigureAwait(false);
        IReadOnlyList<BrowserFolderFavoritePagePlan> plans;
        try
        {
            // Matching is case-insensitive so "favoriteIds" from the model binds to FavoriteIds; a
            // JSON null becomes a JsonException and is wrapped like any parse error.
            plans = JsonSerializer.Deserialize<BrowserFolderFavoritePagePlan[]>(
                    response, new JsonSerializerOptions { PropertyNameCaseInsensitive = true })
                ?? throw new JsonException("The AI returned an empty organization plan.");
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException("The AI response was not a valid folder-favorites organization plan.", exception);
        }
        // Validation enforces the prompt's contract: every input ID once and only once, and no
        // invented IDs.
        var expected = favorites.Select(item => item.Id).ToHashSet();
        var actual = new HashSet<long>();
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var plan in plans)
        {
            // Page names are compared after trimming and case-insensitively, so "Work" and " work
            // " count as duplicates; a trimmed name over 128 characters fails.
            if (plan is null || plan.FavoriteIds is null || string.IsNullOrWhiteSpace(plan.Name) ||
                plan.Name.Trim().Length > 128 || !names.Add(plan.Name.Trim()) || plan.FavoriteIds.Count == 0)
            {
                throw new InvalidDataException("The AI response contains an invalid or duplicate page name, or an empty page.");
            }
            foreach (var id in plan.FavoriteIds)
            {
                // Add returning false catches an ID placed on two pages, including twice on the
                // same page.
                if (!expected.Contains(id) || !actual.Add(id))
                {
                    throw new InvalidDataException("The AI response contains an unknown or duplicate favorite ID.");
                }
            }
        }
        // After the loop every ID in actual is known, so unequal sets here mean at least one
        // favorite was left out.
        if (!expected.SetEquals(actual))
        {
            throw new InvalidDataException("The AI response did not organize every unpaged favorite exactly once.");
        }
        // The plans are returned as deserialized, with names not trimmed; the trim is applied only
        // for validation.
        return plans;
    }

    private static async Task<string> GeneratePrivacyReportAsync(
        BrowserPrivacyReportInput input,
        IAiProviderSettingsStore settingsStore,
        AiModelCatalogService modelCatalog,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(input);
        var settings = settingsStore.Load();
        var providerName = settings.DefaultProviders?.GetValueOrDefault(AiModelCapability.TextGeneration.ToString());
        if (string.IsNullOrWhiteSpace(providerName) ||
            !AiModelGroups.TryResolveRuntimeProvider(providerName, out var provider))
        {
            throw new InvalidOperationException(
                "Select a default text-generation provider in AI Providers & Models before requesting a browser privacy analysis.");
        }
        var model = settings.DefaultTextModels?.GetValueOrDefault(providerName) ??
            settings.DefaultTextModels?.GetValueOrDefault(provider.ToString()) ??
            await modelCatalog.ResolveModelAsync(provider, AiModelCapability.TextGeneration, cancellationToken);
        // Only the session name and serialized telemetry are interpolated; the prompt assumes the
        // input carries no cookie or header values.
        var prompt =
            $"Create a human-readable Markdown browser privacy report for session '{input.SessionName}'.\r\n" +
            "Analyze the most recent browsing history, requested domains, heuristic trackers, cookie metadata, and authentication-header presence.\r\n" +
            "Explain what each observed domain may belong to and what each tracker or cookie may be used for, distinguishing verified evidence from inference.\r\n" +
            "Identify privacy risks, practical mitigations, and a cautious GDPR/AVG discussion. Do not claim legal compliance or provide legal advice; state what cannot be determined from this telemetry.\r\n" +
            "Do not reproduce any authentication or cookie values. No values are included in this data. Do not invent company identities, tracker purposes, or consent status; mark unknowns clearly.\r\n" +
            "Use concise headings, a risk summary, evidence-based findings, and actionable recommendations. Do not include private reasoning.\r\n\r\n" +
            $"Observed telemetry (JSON):\r\n{JsonSerializer.Serialize(input, new JsonSerializerOptions { WriteIndented = true })}";
        return await Providers.AI.Providers.AiProviderRegistry.Get(provider)
            .GenerateResponseAsync(settings, model,
                "You are a privacy analyst. Produce only an evidence-based Markdown report. Clearly label heuristics and uncertainty, avoid unsupported claims about companies or legal compliance, and never request secrets or include chain-of-thought.",
                prompt, false, null, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Any MDI child matching the predicate is reused, so each maintenance document exists at most
    /// once per workspace.
    /// </summary>
    private static void OpenSingleton(Form owner, Func<Form, bool> predicate, Func<Form> create)
    {
        var mdiOwner = GetMdiOwner(owner);
        var existing = mdiOwner.MdiChildren.FirstOrDefault(predicate);
        if (existing is not null)
        {
            if (existing.WindowState == FormWindowState.Minimized)
            {
                existing.WindowState = FormWindowState.Normal;
            }
            existing.Activate();
            return;
        }

        var child = create();
        // MdiParent is set before Show so the form opens as a child inside the workspace and not
        // as a top-level window.
        child.MdiParent = mdiOwner;
        child.Show();
        child.Activate();
    }

    private static void ShowException(Exception exception, string action)
    {
        // This overload serves as the default reporter delegate and depends on Form.ActiveForm,
        // which is null when the application is not in the foreground; then the failure is only
        // logged.
        ShowException(Form.ActiveForm, exception, action);
    }

    private static void ShowException(Form? owner, Exception exception, string action)
    {
        // Logging happens before the disposal check, so failures are recorded even when no error
        // window can be shown.
        Log.Error(exception, "Browser action {Action} failed", action);
        // A missing, disposed or closing owner cannot parent the error document, so the failure
        // stays only in the log.
        if (owner is null || owner.IsDisposed || owner.Disposing)
        {
            return;
        }

        SharedExceptionDocuments.Show(owner, action, exception);
    }

    private static Form GetMdiOwner(Form owner)
    {
        return owner.IsMdiContainer
            ? owner
            : owner.MdiParent ?? throw new InvalidOperationException(
                "The browser document must be opened from an MDI workspace.");
    }
}
