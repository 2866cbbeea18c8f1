/*
 * Maps the browser module's entities onto an EF Core model. Each entity gets an Id key, and its
 * required string columns get length caps. Most indexes lead with or include SessionId, which
 * scopes rows to a browser session. Favorites are deleted with their session, and folder favorites
 * with their page. The unique indexes on cookies, token presence, domains and domain blocks allow
 * one row per key combination, so writers must update an existing row rather than insert a second
 * one, or SaveChanges fails.
 */
using Microsoft.EntityFrameworkCore;

namespace Desktop.Browser;

/// <summary>
/// Entity Framework Core DbContext for the Simple Browser module.
/// </summary>
public sealed class BrowserDbContext : DbContext
{
    /// <summary>
    /// Provider and connection settings come entirely from the caller, such as the design-time
    /// factory below.
    /// </summary>
    public BrowserDbContext(DbContextOptions<BrowserDbContext> options) : base(options) { }

    // ── Entity sets ───────────────────────────────────────────────────────────

    public DbSet<BrowserSession> Sessions => Set<BrowserSession>();

    public DbSet<BrowserFavorite> Favorites => Set<BrowserFavorite>();

    public DbSet<BrowserFolderFavoritePage> FolderFavoritePages => Set<BrowserFolderFavoritePage>();

    public DbSet<BrowserFolderFavorite> FolderFavorites => Set<BrowserFolderFavorite>();

    public DbSet<BrowserHistoryEntry> History => Set<BrowserHistoryEntry>();

    public DbSet<BrowserCookieMetadata> Cookies => Set<BrowserCookieMetadata>();

    public DbSet<BrowserTokenPresence> TokenPresence => Set<BrowserTokenPresence>();

    public DbSet<BrowserDomain> Domains => Set<BrowserDomain>();

    public DbSet<BrowserDomainBlock> DomainBlocks => Set<BrowserDomainBlock>();

    // ── Model configuration ───────────────────────────────────────────────────

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<BrowserSession>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Name)
                .HasMaxLength(128)
                .IsRequired();

            entity.Property(item => item.HomeUrl)
                .HasMaxLength(2048)
                .IsRequired();

            entity.Property(item => item.ProfileFolderName)
                .HasMaxLength(64)
                .IsRequired();
        });

        modelBuilder.Entity<BrowserFavorite>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Name)
                .HasMaxLength(256)
                .IsRequired();

            entity.Property(item => item.Url)
                .HasMaxLength(2048)
                .IsRequired();

            // Cascade delete means removing a session also removes every favorite whose SessionId
            // points to it.
            entity.HasOne(item => item.Session)
                .WithMany(item => item.Favorites)
                .HasForeignKey(item => item.SessionId)
                .OnDelete(DeleteBehavior.Cascade);

            // This index is not unique, so two favorites in one session may share a name; it only
            // speeds lookups by session and name.
            entity.HasIndex(item => new { item.SessionId, item.Name });
        });

        modelBuilder.Entity<BrowserFolderFavoritePage>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Name)
                .HasMaxLength(128)
                .IsRequired();

            // Page names are unique across all pages, not per session, since pages carry no
            // session key here.
            entity.HasIndex(item => item.Name)
                .IsUnique();
        });

        modelBuilder.Entity<BrowserFolderFavorite>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Name)
                .HasMaxLength(256)
                .IsRequired();

            entity.Property(item => item.Path)
                .HasMaxLength(2048)
                .IsRequired();

            // Removing a page removes all folder favorites attached to it through PageId.
            entity.HasOne(item => item.Page)
                .WithMany(item => item.Favorites)
                .HasForeignKey(item => item.PageId)
                .OnDelete(DeleteBehavior.Cascade);

            entity.HasIndex(item => new { item.PageId, item.Name });
        });

        modelBuilder.Entity<BrowserHistoryEntry>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Url)
                .HasMaxLength(2048)
                .IsRequired();

            entity.Property(item => item.Title)
                .HasMaxLength(1024)
                .IsRequired();

            // Putting SessionId before VisitedUtc lets one session's history be filtered and
            // ordered by visit time from the same index.
            entity.HasIndex(item => new { item.SessionId, item.VisitedUtc });
        });

        modelBuilder.Entity<BrowserCookieMetadata>(entity =>
        {
            entity.HasKey(item => item.Id);

            // 253 is the longest a DNS host name can be, and the same cap is used for every domain
            // and host column below.
            entity.Property(item => item.Domain)
                .HasMaxLength(253)
                .IsRequired();

            entity.Property(item => item.Name)
                .HasMaxLength(256)
                .IsRequired();

            entity.Property(item => item.Path)
                .HasMaxLength(2048)
                .IsRequired();

            entity.Property(item => item.SameSite)
                .HasMaxLength(32)
                .IsRequired();

            // Only cookie metadata is stored, with no value column, and one row exists per
            // session, domain, name and path, so a second capture of the same cookie must update
            // that row.
            entity.HasIndex(item => new { item.SessionId, item.Domain, item.Name, item.Path })
                .IsUnique();
        });

        modelBuilder.Entity<BrowserTokenPresence>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Domain)
                .HasMaxLength(253)
                .IsRequired();

            entity.Property(item => item.HeaderName)
                .HasMaxLength(128)
                .IsRequired();

            // One row per session, domain and header name records only that the header was seen.
            entity.HasIndex(item => new { item.SessionId, item.Domain, item.HeaderName })
                .IsUnique();
        });

        modelBuilder.Entity<BrowserDomain>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Host)
                .HasMaxLength(253)
                .IsRequired();

            entity.Property(item => item.TrackerReason)
                .HasMaxLength(512)
                .IsRequired();

            // Each host appears once per session, so its tracker reason is a single current value,
            // not a log.
            entity.HasIndex(item => new { item.SessionId, item.Host })
                .IsUnique();
        });

        modelBuilder.Entity<BrowserDomainBlock>(entity =>
        {
            entity.HasKey(item => item.Id);

            entity.Property(item => item.Domain)
                .HasMaxLength(253)
                .IsRequired();

            // Because IsGlobal is part of the key, the same domain and session may have both a
            // global and a non-global block row, and the leading Domain column serves lookups by
            // domain alone.
            entity.HasIndex(item => new { item.Domain, item.SessionId, item.IsGlobal })
                .IsUnique();
        });
    }
}
