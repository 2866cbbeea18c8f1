/*
 * Immutable records that summarize a browser session's cookies, token headers, visit history and
 * contacted hosts, gathered into one BrowserPrivacyReportInput.
 */
namespace Desktop.Browser;

public sealed record BrowserCookieSummary(
    string Domain,
    string Name,
    string Path,
    DateTime? ExpiresUtc,
    bool IsSecure,
    bool IsHttpOnly,
    string SameSite,
    DateTime ObservedUtc);

/// <summary>
/// Holds only which header name was seen for a domain and when; no header value is kept.
/// </summary>
public sealed record BrowserTokenSummary(
    string Domain,
    string HeaderName,
    DateTime ObservedUtc);

public sealed record BrowserHistorySummary(
    string Url,
    string Title,
    DateTime VisitedUtc);

public sealed record BrowserDomainSummary(
    string Host,
    DateTime FirstSeenUtc,
    DateTime LastSeenUtc,
    int RequestCount,
    bool IsHeuristicTracker,
    string TrackerReason,
    bool IsBlocked,
    bool IsGlobalBlock);

/// <summary>
/// HistoryCount is a separate field from RecentHistory, so it need not equal that list's length.
/// </summary>
public sealed record BrowserPrivacyReportInput(
    string SessionName,
    int HistoryCount,
    IReadOnlyList<BrowserHistorySummary> RecentHistory,
    IReadOnlyList<BrowserCookieSummary> Cookies,
    IReadOnlyList<BrowserTokenSummary> TokenPresence,
    IReadOnlyList<BrowserDomainSummary> Domains);
