namespace Desktop.Browser;

public sealed record BrowserSessionSummary(
    string Id,
    string Name,
    string HomeUrl,
    string ProfileFolderName,
    DateTime CreatedUtc);

/// <summary>
/// Carries the session's name beside its id, so the favorites grid shows where each one belongs.
/// </summary>
public sealed record BrowserFavoriteSummary(
    long Id,
    string SessionId,
    string SessionName,
    string Name,
    string Url,
    DateTime CreatedUtc);

public sealed record BrowserFolderFavoriteSummary(
    long Id,
    string Name,
    string Path,
    bool HasAssignedPages);

/// <summary>
/// One page of an AI organization plan, as the model returns it.
/// </summary>
public sealed record BrowserFolderFavoritePagePlan(
    string Name,
    IReadOnlyList<long> FavoriteIds);
