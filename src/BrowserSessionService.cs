/*
 * Stores browser sessions, their favorites, a per-session privacy inventory (visits, cookie
 * attributes, authentication-header sightings, requested hosts) and exact-host block rules, all
 * through EF Core contexts made by the factory given to the constructor. Every public method opens
 * a context, does its work and disposes it. Most writes check their input first through
 * RequireName, RequireWebUrl, NormalizeHost or RequireBlockScope, which throw ArgumentException
 * before the database is touched. The single-list getters and GetPrivacyReportInputAsync share
 * QueryHistory, QueryCookies, QueryTokens and LoadDomainsAsync, so a report lists rows in the same
 * order as the separate views. The other calls query tables that InitializeAsync creates, so it
 * runs first on a new database.
 */
using Microsoft.EntityFrameworkCore;

namespace Desktop.Browser;

/// <summary>
/// Sessions, favorites, the privacy inventory and domain blocks over the browser database. Each call
/// uses a context of its own, so the forms and the browser windows can call it at the same time.
/// </summary>
public sealed class BrowserSessionService
{
    /// <summary>
    /// How many of the newest visits a privacy report carries; HistoryCount still gives the total.
    /// </summary>
    public const int ReportHistoryLimit = 50;

    /// <summary>
    /// Matched as substrings of each dot-separated label, so a label such as "cdn-analytics" is
    /// flagged through "analytics" even though it is only part of that label.
    /// </summary>
    private static readonly string[] TrackerWords = ["analytics", "tracking", "tracker", "telemetry", "pixel", "beacon", "metrics", "doubleclick", "adservice", "adserver"];

    /// <summary>
    /// Short words that would match inside ordinary names ("ads" in "downloads"), so they count only
    /// as a whole label or a dash-separated part of one.
    /// </summary>
    private static readonly string[] TrackerLabels = ["ads", "ad", "track", "stats", "collect", "tag", "tags"];

    /// <summary>
    /// Called once per public method and disposed by that method's using declaration, so no context
    /// outlives a single call.
    /// </summary>
    private readonly Func<BrowserDbContext> _createContext;

    public BrowserSessionService(Func<BrowserDbContext> createContext)
    {
        // A null factory fails here at construction rather than on the first database call.
        ArgumentNullException.ThrowIfNull(createContext);
        _createContext = createContext;
    }

    /// <summary>
    /// Creates the database schema when it does not exist yet; later calls leave it as it is.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        await context.Database.EnsureCreatedAsync(cancellationToken);
    }

    // ── Sessions ──────────────────────────────────────────────────────────────

    public async Task<IReadOnlyList<BrowserSessionSummary>> GetSessionsAsync(CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // CreatedUtc orders the sessions and Name breaks ties between sessions created at the same
        // instant; the conversion to summaries happens in memory after the rows are loaded.
        var sessions = await context.Sessions.AsNoTracking()
            .OrderBy(item => item.CreatedUtc).ThenBy(item => item.Name)
            .ToListAsync(cancellationToken);
        return sessions.Select(ToSummary).ToArray();
    }

    public async Task<BrowserSessionSummary> GetSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // FindSessionAsync throws KeyNotFoundException for an unknown id, so callers never receive
        // a null summary.
        return ToSummary(await FindSessionAsync(context, sessionId, cancellationToken));
    }

    /// <summary>
    /// The profile folder takes the new session's id, so it is stable and belongs to no other
    /// session, even after a rename.
    /// </summary>
    public async Task<BrowserSessionSummary> CreateSessionAsync(string name, string? homeUrl, CancellationToken cancellationToken = default)
    {
        // Name and URL are checked before a context exists, so invalid input costs no database
        // work; a blank home URL becomes BrowserSession.DefaultHomeUrl.
        var session = new BrowserSession { Name = RequireName(name, 128, "session"), HomeUrl = HomeUrlOrDefault(homeUrl) };
        // Copies the id the new object already holds before it is saved, so the folder name is
        // fixed from the start and never changes.
        session.ProfileFolderName = session.Id;
        using var context = _createContext();
        context.Sessions.Add(session);
        await context.SaveChangesAsync(cancellationToken);
        return ToSummary(session);
    }

    public async Task UpdateSessionAsync(string sessionId, string name, string? homeUrl, CancellationToken cancellationToken = default)
    {
        // Both values are checked before the session is loaded, so invalid input leaves the stored
        // row unchanged; a blank home URL resets it to the default.
        var validName = RequireName(name, 128, "session");
        var validHomeUrl = HomeUrlOrDefault(homeUrl);
        using var context = _createContext();
        // The session is tracked, so the two assignments below are written by the single
        // SaveChangesAsync.
        var session = await FindSessionAsync(context, sessionId, cancellationToken);
        session.Name = validName;
        session.HomeUrl = validHomeUrl;
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// History, cookie, token, domain and session-block rows have no relationship to the session in
    /// the model, so they are removed here; the favorites are loaded so they go with it whether or not
    /// SQLite enforces foreign keys. The profile folder stays on disk.
    /// </summary>
    public async Task DeleteSessionAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // An unknown id throws here, before any inventory row is selected for removal.
        var session = await context.Sessions.Include(item => item.Favorites)
            .FirstOrDefaultAsync(item => item.Id == sessionId, cancellationToken)
            ?? throw new KeyNotFoundException("The browser session no longer exists.");
        // Each set is loaded and then removed; nothing reaches the database until the one
        // SaveChangesAsync below, which EF Core runs as a single transaction, so a failure removes
        // none of the rows.
        context.History.RemoveRange(await context.History.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        context.Cookies.RemoveRange(await context.Cookies.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        context.TokenPresence.RemoveRange(await context.TokenPresence.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        context.Domains.RemoveRange(await context.Domains.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        // Only rules carrying this session id match; global rules have a null SessionId and stay
        // in force for the other sessions.
        context.DomainBlocks.RemoveRange(await context.DomainBlocks.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        context.Sessions.Remove(session);
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// The session's private WebView2 user-data folder, in a Profiles folder beside the database file.
    /// </summary>
    public async Task<string> GetProfileFolderAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        var session = await FindSessionAsync(context, sessionId, cancellationToken);
        // For the SQLite connection DataSource is the database file path; GetFullPath resolves a
        // relative one against the current directory, so "data/browser.db" yields a Profiles
        // folder inside that process's data folder.
        var databaseFolder = Path.GetDirectoryName(Path.GetFullPath(context.Database.GetDbConnection().DataSource))!;
        // CreateDirectory returns the existing folder when it is already there, so calling this on
        // every window open is harmless.
        return Directory.CreateDirectory(Path.Combine(databaseFolder, "Profiles", session.ProfileFolderName)).FullName;
    }

    // ── Favorites ─────────────────────────────────────────────────────────────

    /// <summary>
    /// A null session id lists the favorites of every session.
    /// </summary>
    public async Task<IReadOnlyList<BrowserFavoriteSummary>> GetFavoritesAsync(string? sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // The null test inside the query lets one statement serve both a single session and all
        // sessions; the Session navigation becomes a join in SQL, so the null-forgiving operators
        // are never evaluated in memory.
        var favorites = await context.Favorites.AsNoTracking()
            .Where(item => sessionId == null || item.SessionId == sessionId)
            .OrderBy(item => item.Session!.Name).ThenBy(item => item.Name)
            .Select(item => new BrowserFavoriteSummary(item.Id, item.SessionId, item.Session!.Name, item.Name, item.Url, item.CreatedUtc))
            .ToListAsync(cancellationToken);
        return favorites.ToArray();
    }

    public async Task<BrowserFavoriteSummary> AddFavoriteAsync(string sessionId, string name, string url, CancellationToken cancellationToken = default)
    {
        // Names may have up to 256 characters here, against 128 for sessions, and the URL must be
        // absolute HTTP or HTTPS.
        var favorite = new BrowserFavorite { Name = RequireName(name, 256, "favorite"), Url = RequireWebUrl(url, "favorite URL") };
        using var context = _createContext();
        // The session must exist before the favorite is added, otherwise KeyNotFoundException is
        // thrown and nothing is saved.
        var session = await FindSessionAsync(context, sessionId, cancellationToken);
        favorite.SessionId = session.Id;
        context.Favorites.Add(favorite);
        await context.SaveChangesAsync(cancellationToken);
        // favorite.Id is read after the save, which fills in the generated key.
        return new BrowserFavoriteSummary(favorite.Id, session.Id, session.Name, favorite.Name, favorite.Url, favorite.CreatedUtc);
    }

    public async Task UpdateFavoriteAsync(long favoriteId, string name, string url, CancellationToken cancellationToken = default)
    {
        // Both values are checked before the lookup; the favorite keeps its session and creation
        // time.
        var validName = RequireName(name, 256, "favorite");
        var validUrl = RequireWebUrl(url, "favorite URL");
        using var context = _createContext();
        var favorite = await context.Favorites.FirstOrDefaultAsync(item => item.Id == favoriteId, cancellationToken)
            ?? throw new KeyNotFoundException("The browser favorite no longer exists.");
        favorite.Name = validName;
        favorite.Url = validUrl;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task DeleteFavoriteAsync(long favoriteId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // An unknown id throws rather than silently doing nothing, so the caller can tell the
        // favorite was already gone.
        var favorite = await context.Favorites.FirstOrDefaultAsync(item => item.Id == favoriteId, cancellationToken)
            ?? throw new KeyNotFoundException("The browser favorite no longer exists.");
        context.Favorites.Remove(favorite);
        await context.SaveChangesAsync(cancellationToken);
    }

    // ── Privacy inventory: reading ────────────────────────────────────────────

    /// <summary>
    /// Newest visit first.
    /// </summary>
    public async Task<IReadOnlyList<BrowserHistorySummary>> GetHistoryAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        return await QueryHistory(context, sessionId).ToArrayAsync(cancellationToken);
    }

    public async Task ClearHistoryAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // Only visits are removed; cookie, token and domain rows remain, so those snapshot counts
        // stay as they were.
        context.History.RemoveRange(await context.History.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken));
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<BrowserCookieSummary>> GetCookiesAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        return await QueryCookies(context, sessionId).ToArrayAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<BrowserTokenSummary>> GetTokenPresenceAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        return await QueryTokens(context, sessionId).ToArrayAsync(cancellationToken);
    }

    /// <summary>
    /// IsBlocked is set by a session or a global rule on the exact host, IsGlobalBlock by a global one.
    /// </summary>
    public async Task<IReadOnlyList<BrowserDomainSummary>> GetDomainsAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        return await LoadDomainsAsync(context, sessionId, cancellationToken);
    }

    public async Task<BrowserPrivacyReportInput> GetPrivacyReportInputAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // Awaiting each argument in turn keeps the queries on this one context sequential, which a
        // DbContext requires.
        var session = await FindSessionAsync(context, sessionId, cancellationToken);
        return new BrowserPrivacyReportInput(
            session.Name,
            await context.History.CountAsync(item => item.SessionId == sessionId, cancellationToken),
            await QueryHistory(context, sessionId).Take(ReportHistoryLimit).ToArrayAsync(cancellationToken),
            await QueryCookies(context, sessionId).ToArrayAsync(cancellationToken),
            await QueryTokens(context, sessionId).ToArrayAsync(cancellationToken),
            await LoadDomainsAsync(context, sessionId, cancellationToken));
    }

    public async Task<BrowserPrivacySnapshot> GetPrivacySnapshotAsync(string sessionId, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // Six separate count queries; the last counts distinct host names across global rules and
        // this session's rules, so a host blocked both globally and for the session counts once.
        return new BrowserPrivacySnapshot(
            await context.History.CountAsync(item => item.SessionId == sessionId, cancellationToken),
            await context.Cookies.CountAsync(item => item.SessionId == sessionId, cancellationToken),
            await context.TokenPresence.CountAsync(item => item.SessionId == sessionId, cancellationToken),
            await context.Domains.CountAsync(item => item.SessionId == sessionId, cancellationToken),
            await context.Domains.CountAsync(item => item.SessionId == sessionId && item.IsHeuristicTracker, cancellationToken),
            await context.DomainBlocks.Where(item => item.IsGlobal || item.SessionId == sessionId)
                .Select(item => item.Domain).Distinct().CountAsync(cancellationToken));
    }

    // ── Privacy inventory: recording, for the browser window ─────────────────

    public async Task RecordVisitAsync(string sessionId, string url, string? title, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // Every completed navigation adds a row with no de-duplication, so reloading one page
        // twice gives two visits; a null title is stored as an empty string.
        context.History.Add(new BrowserHistoryEntry { SessionId = sessionId, Url = url, Title = title ?? string.Empty, VisitedUtc = DateTime.UtcNow });
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Updates the row with the same domain, name and path, which the model's unique index requires,
    /// and adds the others.
    /// </summary>
    public async Task RecordCookiesAsync(string sessionId, IEnumerable<BrowserCookieMetadataInput> cookies, CancellationToken cancellationToken = default)
    {
        using var context = _createContext();
        // All of the session's cookie rows are loaded once and matched in memory, rather than
        // queried once per incoming cookie.
        var rows = await context.Cookies.Where(item => item.SessionId == sessionId).ToListAsync(cancellationToken);
        foreach (var cookie in cookies)
        {
            // Rows added earlier in this loop are in the list, so a domain, name and path repeated
            // within one batch updates the row just added instead of adding a second.
            var row = rows.FirstOrDefault(item => item.Domain == cookie.Domain && item.Name == cookie.Name && item.Path == cookie.Path);
            if (row is null)
            {
                row = new BrowserCookieMetadata { SessionId = sessionId, Domain = cookie.Domain, Name = cookie.Name, Path = cookie.Path };
                rows.Add(row);
                context.Cookies.Add(row);
            }
            // Every attribute is overwritten with the latest observation; rows for cookies the
            // browser no longer holds are left unchanged, not removed.
            row.ExpiresUtc = cookie.ExpiresUtc;
            row.IsSecure = cookie.IsSecure;
            row.IsHttpOnly = cookie.IsHttpOnly;
            row.SameSite = cookie.SameSite;
            row.ObservedUtc = DateTime.UtcNow;
        }
        await context.SaveChangesAsync(cancellationToken);
    }

    /// <summary>
    /// Only the header's name is taken; one row per domain and header, its time kept current.
    /// </summary>
    public async Task RecordTokenPresenceAsync(string sessionId, string domain, string headerName, CancellationToken cancellationToken = default)
    {
        // Normalizing makes "Example.COM." and "example.com" share one row.
        var host = NormalizeHost(domain);
        using var context = _createContext();
        var row = await context.TokenPresence.FirstOrDefaultAsync(
            item => item.SessionId == sessionId && item.Domain == host && item.HeaderName == headerName, cancellationToken);
        if (row is null)
        {
            row = new BrowserTokenPresence { SessionId = sessionId, Domain = host, HeaderName = headerName };
            context.TokenPresence.Add(row);
        }
        // An existing row only gets its observation time moved forward.
        row.ObservedUtc = DateTime.UtcNow;
        await context.SaveChangesAsync(cancellationToken);
    }

    public async Task RecordDomainRequestAsync(string sessionId, string host, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeHost(host);
        // One timestamp serves both FirstSeenUtc and LastSeenUtc, so a new row starts with the two
        // equal.
        var now = DateTime.UtcNow;
        using var context = _createContext();
        var row = await context.Domains.FirstOrDefaultAsync(item => item.SessionId == sessionId && item.Host == normalized, cancellationToken);
        if (row is null)
        {
            // The tracker heuristic is evaluated only when the host is first seen; later requests
            // do not re-evaluate it, so changed word lists leave stored rows as they are.
            var reason = GetTrackerReason(normalized);
            row = new BrowserDomain { SessionId = sessionId, Host = normalized, FirstSeenUtc = now, IsHeuristicTracker = reason.Length > 0, TrackerReason = reason };
            context.Domains.Add(row);
        }
        row.LastSeenUtc = now;
        // A new row starts at zero, so its first request makes the count 1.
        row.RequestCount++;
        await context.SaveChangesAsync(cancellationToken);
    }

    // ── Blocks ────────────────────────────────────────────────────────────────

    public async Task<bool> IsDomainBlockedAsync(string sessionId, string host, CancellationToken cancellationToken = default)
    {
        var normalized = NormalizeHost(host);
        using var context = _createContext();
        // The comparison is exact: a rule on "example.com" does not block "ads.example.com"; a
        // rule applies when it is global or names this session.
        return await context.DomainBlocks.AnyAsync(
            item => item.Domain == normalized && (item.IsGlobal || item.SessionId == sessionId), cancellationToken);
    }

    /// <summary>
    /// A global rule carries no session id. The rule is looked up before it is added, because SQLite's
    /// unique index treats the null session ids of two global rules as distinct.
    /// </summary>
    public async Task BlockDomainAsync(string host, bool global, string? sessionId, CancellationToken cancellationToken = default)
    {
        // A global rule drops any session id passed in; a session rule without an id throws before
        // the host is checked.
        var scope = RequireBlockScope(global, sessionId);
        var normalized = NormalizeHost(host);
        using var context = _createContext();
        // An identical rule already present makes the call a no-op, with no save.
        if (!await context.DomainBlocks.AnyAsync(
                item => item.Domain == normalized && item.IsGlobal == global && item.SessionId == scope, cancellationToken))
        {
            // A host can carry both a global and a session rule; they are separate rows and are
            // removed separately.
            context.DomainBlocks.Add(new BrowserDomainBlock { Domain = normalized, SessionId = scope, IsGlobal = global });
            await context.SaveChangesAsync(cancellationToken);
        }
    }

    public async Task RemoveDomainBlockAsync(string host, bool global, string? sessionId, CancellationToken cancellationToken = default)
    {
        var scope = RequireBlockScope(global, sessionId);
        var normalized = NormalizeHost(host);
        using var context = _createContext();
        // Only the rule of the given scope goes, so removing a session rule leaves a global rule
        // on the same host in force; no match still saves, with nothing to change and no error.
        context.DomainBlocks.RemoveRange(await context.DomainBlocks
            .Where(item => item.Domain == normalized && item.IsGlobal == global && item.SessionId == scope)
            .ToListAsync(cancellationToken));
        await context.SaveChangesAsync(cancellationToken);
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static BrowserSessionSummary ToSummary(BrowserSession session) =>
        new(session.Id, session.Name, session.HomeUrl, session.ProfileFolderName, session.CreatedUtc);

    /// <summary>
    /// The entity is tracked, which UpdateSessionAsync relies on to save its changes.
    /// </summary>
    private static async Task<BrowserSession> FindSessionAsync(BrowserDbContext context, string sessionId, CancellationToken cancellationToken) =>
        await context.Sessions.FirstOrDefaultAsync(item => item.Id == sessionId, cancellationToken)
        ?? throw new KeyNotFoundException("The browser session no longer exists.");

    /// <summary>
    /// Id breaks ties between visits with the same timestamp, so the later-inserted one comes
    /// first.
    /// </summary>
    private static IQueryable<BrowserHistorySummary> QueryHistory(BrowserDbContext context, string sessionId) =>
        context.History.AsNoTracking().Where(item => item.SessionId == sessionId)
            .OrderByDescending(item => item.VisitedUtc).ThenByDescending(item => item.Id)
            .Select(item => new BrowserHistorySummary(item.Url, item.Title, item.VisitedUtc));

    private static IQueryable<BrowserCookieSummary> QueryCookies(BrowserDbContext context, string sessionId) =>
        context.Cookies.AsNoTracking().Where(item => item.SessionId == sessionId)
            .OrderBy(item => item.Domain).ThenBy(item => item.Name).ThenBy(item => item.Path)
            .Select(item => new BrowserCookieSummary(item.Domain, item.Name, item.Path, item.ExpiresUtc, item.IsSecure, item.IsHttpOnly, item.SameSite, item.ObservedUtc));

    /// <summary>
    /// Sorted by domain, then header name, the same order the report lists them in.
    /// </summary>
    private static IQueryable<BrowserTokenSummary> QueryTokens(BrowserDbContext context, string sessionId) =>
        context.TokenPresence.AsNoTracking().Where(item => item.SessionId == sessionId)
            .OrderBy(item => item.Domain).ThenBy(item => item.HeaderName)
            .Select(item => new BrowserTokenSummary(item.Domain, item.HeaderName, item.ObservedUtc));

    private static async Task<BrowserDomainSummary[]> LoadDomainsAsync(BrowserDbContext context, string sessionId, CancellationToken cancellationToken)
    {
        // The applicable rules are loaded once and matched in memory, so the number of queries
        // does not grow with the number of hosts.
        var blocks = await context.DomainBlocks.AsNoTracking()
            .Where(item => item.IsGlobal || item.SessionId == sessionId)
            .ToListAsync(cancellationToken);
        var domains = await context.Domains.AsNoTracking().Where(item => item.SessionId == sessionId)
            .OrderBy(item => item.Host)
            .ToListAsync(cancellationToken);
        // A host with only a session rule gets IsBlocked true and IsGlobalBlock false; one with a
        // global rule gets both true.
        return domains.Select(item => new BrowserDomainSummary(
                item.Host, item.FirstSeenUtc, item.LastSeenUtc, item.RequestCount, item.IsHeuristicTracker, item.TrackerReason,
                blocks.Any(block => block.Domain == item.Host),
                blocks.Any(block => block.IsGlobal && block.Domain == item.Host)))
            .ToArray();
    }

    /// <summary>
    /// Names a tracker word found in the host's labels, or returns an empty reason for an ordinary host.
    /// </summary>
    private static string GetTrackerReason(string host)
    {
        // Labels are checked left to right and the first hit wins. "ads.example.com" is flagged on
        // its first label through the whole-part match, while "downloads.example.com" matches
        // neither list and stays ordinary.
        foreach (var label in host.Split('.'))
        {
            // Substring words are tried before whole parts, so for a label matching both kinds the
            // reason names the substring word.
            var word = TrackerWords.FirstOrDefault(candidate => label.Contains(candidate))
                ?? label.Split('-').FirstOrDefault(part => TrackerLabels.Contains(part));
            if (word is not null)
            {
                return $"Host label '{label}' contains the tracker word '{word}'.";
            }
        }
        // The caller treats an empty reason as "not a tracker" through its Length check.
        return string.Empty;
    }

    private static string? RequireBlockScope(bool global, string? sessionId)
    {
        if (global)
        {
            return null;
        }
        // A null id throws ArgumentNullException and a blank one ArgumentException, before
        // anything is queried.
        ArgumentException.ThrowIfNullOrWhiteSpace(sessionId);
        return sessionId;
    }

    /// <summary>
    /// Hosts are stored in lower case, so rules and sightings compare case-insensitively.
    /// </summary>
    private static string NormalizeHost(string host)
    {
        // A null host becomes null here and is rejected by the check below; the trailing dot of a
        // fully qualified name is dropped, so "Example.com." becomes "example.com". 253 is the DNS
        // limit on a full name.
        var normalized = host?.Trim().TrimEnd('.').ToLowerInvariant();
        if (string.IsNullOrEmpty(normalized) || normalized!.Length > 253)
        {
            throw new ArgumentException("Enter a host name of at most 253 characters.", nameof(host));
        }
        return normalized;
    }

    private static string RequireName(string name, int maxLength, string what)
    {
        // The trimmed value is what gets stored, so "  Work  " is saved as "Work", and the length
        // limit applies after trimming.
        var trimmed = name?.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            throw new ArgumentException($"Enter a {what} name.", nameof(name));
        }
        if (trimmed!.Length > maxLength)
        {
            throw new ArgumentException($"The {what} name can have at most {maxLength} characters.", nameof(name));
        }
        return trimmed;
    }

    private static string HomeUrlOrDefault(string? homeUrl) =>
        string.IsNullOrWhiteSpace(homeUrl) ? BrowserSession.DefaultHomeUrl : RequireWebUrl(homeUrl!, "home URL");

    private static string RequireWebUrl(string url, string what)
    {
        var trimmed = url?.Trim() ?? string.Empty;
        // Relative addresses fail the absolute parse and other schemes such as file or ftp fail
        // the scheme test, so both raise the same message.
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            throw new ArgumentException($"The {what} must be an absolute HTTP or HTTPS address.", nameof(url));
        }
        // The length is tested on the trimmed text, so surrounding spaces do not count toward the
        // 2048 characters.
        if (trimmed.Length > 2048)
        {
            throw new ArgumentException($"The {what} can have at most 2048 characters.", nameof(url));
        }
        return trimmed;
    }
}
