namespace Desktop.Browser;

/// <summary>
/// A saved link of one session; it goes with its session when that is deleted.
/// </summary>
public sealed class BrowserFavorite
{
    public long Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public BrowserSession? Session { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// A named page that groups folder favorites.
/// </summary>
public sealed class BrowserFolderFavoritePage
{
    public long Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public ICollection<BrowserFolderFavorite> Favorites { get; set; } = [];
}

/// <summary>
/// A shortcut to a local folder; PageId stays null until it is assigned to a page.
/// </summary>
public sealed class BrowserFolderFavorite
{
    public long Id { get; set; }
    public long? PageId { get; set; }
    public BrowserFolderFavoritePage? Page { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public sealed class BrowserHistoryEntry
{
    public long Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime VisitedUtc { get; set; }
}

/// <summary>
/// Cookie attributes as last observed; like BrowserCookieMetadataInput it has no value field.
/// </summary>
public sealed class BrowserCookieMetadata
{
    public long Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
    public DateTime? ExpiresUtc { get; set; }
    public bool IsSecure { get; set; }
    public bool IsHttpOnly { get; set; }
    public string SameSite { get; set; } = string.Empty;
    public DateTime ObservedUtc { get; set; }
}

/// <summary>
/// That an authentication header was sent to a domain, never its value.
/// </summary>
public sealed class BrowserTokenPresence
{
    public long Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Domain { get; set; } = string.Empty;
    public string HeaderName { get; set; } = string.Empty;
    public DateTime ObservedUtc { get; set; }
}

/// <summary>
/// A host a session requested. Block state is not stored here but derived from BrowserDomainBlock.
/// </summary>
public sealed class BrowserDomain
{
    public long Id { get; set; }
    public string SessionId { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public DateTime FirstSeenUtc { get; set; }
    public DateTime LastSeenUtc { get; set; }
    public int RequestCount { get; set; }
    public bool IsHeuristicTracker { get; set; }
    public string TrackerReason { get; set; } = string.Empty;
}

/// <summary>
/// An exact-host block for one session, or for all sessions when IsGlobal (SessionId is then null).
/// </summary>
public sealed class BrowserDomainBlock
{
    public long Id { get; set; }
    public string Domain { get; set; } = string.Empty;
    public string? SessionId { get; set; }
    public bool IsGlobal { get; set; }
}
