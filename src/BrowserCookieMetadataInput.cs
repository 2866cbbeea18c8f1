namespace Desktop.Browser;

/// <summary>
/// Input shape for captured cookie metadata.
/// This intentionally has no value field so values are never captured or persisted.
/// </summary>
public sealed record BrowserCookieMetadataInput(
    string Domain,
    string Name,
    string Path,
    DateTime? ExpiresUtc,
    bool IsSecure,
    bool IsHttpOnly,
    string SameSite);
