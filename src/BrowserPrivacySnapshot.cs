/*
 * Immutable set of counts summarising one browser session's privacy data.
 */
namespace Desktop.Browser;

public sealed record BrowserPrivacySnapshot(
    int HistoryCount,
    int CookieCount,
    int TokenPresenceCount,
    int DomainCount,
    int HeuristicTrackerCount,
    int BlockedDomainCount);
