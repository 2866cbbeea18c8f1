namespace Desktop.Browser.Tests;

public sealed class BrowserSessionServiceTests
{
    [Fact]
    public async Task Sessions_are_validated_and_get_profile_folders_of_their_own()
    {
        // Each test builds its own service, so sessions from other tests never show up in the
        // lists checked here.
        var service = TestSupport.CreateService();
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateSessionAsync("  ", null));
        // A 129-character name is rejected along with a blank one.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateSessionAsync(new string('x', 129), null));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateSessionAsync("Work", "ftp://files.example/"));
        // A home URL must be absolute http or https; a scheme-less path fails like an ftp one.
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateSessionAsync("Work", "/relative"));

        // The name is trimmed, and a whitespace-only home URL falls back to the default, as null
        // does.
        var work = await service.CreateSessionAsync("  Work ", " ");
        var home = await service.CreateSessionAsync("Home", "http://home.example/");
        Assert.Equal("Work", work.Name);
        Assert.Equal(BrowserSession.DefaultHomeUrl, work.HomeUrl);
        // Every session gets a profile folder of its own, even with the same default settings.
        Assert.NotEqual(work.ProfileFolderName, home.ProfileFolderName);

        await service.UpdateSessionAsync(work.Id, "Office", "https://office.example/");
        var renamed = (await service.GetSessionsAsync()).Single(item => item.Id == work.Id);
        // Renaming keeps the profile folder, so the session's browser profile is never moved.
        Assert.Equal(("Office", "https://office.example/", work.ProfileFolderName), (renamed.Name, renamed.HomeUrl, renamed.ProfileFolderName));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.UpdateSessionAsync("missing", "Name", null));
    }

    [Fact]
    public async Task Favorites_need_a_session_a_name_and_a_web_url()
    {
        var service = TestSupport.CreateService();
        var work = await service.CreateSessionAsync("Work", null);
        var home = await service.CreateSessionAsync("Home", null);
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddFavoriteAsync(work.Id, "Files", "ftp://files.example/"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.AddFavoriteAsync(work.Id, " ", "https://files.example/"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.AddFavoriteAsync("missing", "Files", "https://files.example/"));

        var favorite = await service.AddFavoriteAsync(work.Id, " News ", "https://news.example/");
        await service.AddFavoriteAsync(home.Id, "Recipes", "https://recipes.example/");
        Assert.Equal(2, (await service.GetFavoritesAsync(null)).Count);
        Assert.Equal("News", Assert.Single(await service.GetFavoritesAsync(work.Id)).Name);

        await Assert.ThrowsAsync<ArgumentException>(() => service.UpdateFavoriteAsync(favorite.Id, "News", "mailto:news@example.com"));
        await service.DeleteFavoriteAsync(favorite.Id);
        Assert.Empty(await service.GetFavoritesAsync(work.Id));
    }

    [Fact]
    public async Task Deleting_a_session_removes_its_inventory_and_keeps_its_profile_folder()
    {
        // The database folder is returned so the profile path below can be checked against it.
        var service = TestSupport.CreateService(out var databaseFolder);
        var doomed = await service.CreateSessionAsync("Doomed", null);
        var kept = await service.CreateSessionAsync("Kept", null);
        foreach (var session in new[] { doomed, kept })
        {
            await service.AddFavoriteAsync(session.Id, "News", "https://news.example/");
            await service.RecordVisitAsync(session.Id, "https://news.example/", "News");
            await service.RecordCookiesAsync(session.Id, [new BrowserCookieMetadataInput("news.example", "id", "/", null, true, true, "Lax")]);
            await service.RecordTokenPresenceAsync(session.Id, "news.example", "Authorization");
            await service.RecordDomainRequestAsync(session.Id, "news.example");
            await service.BlockDomainAsync("ads.example", false, session.Id);
        }
        await service.BlockDomainAsync("global.example", true, null);
        var profile = await service.GetProfileFolderAsync(doomed.Id);
        // Profiles live under the database folder in "Profiles", named by ProfileFolderName.
        Assert.Equal(Path.Combine(databaseFolder, "Profiles", doomed.ProfileFolderName), profile);

        await service.DeleteSessionAsync(doomed.Id);

        Assert.Equal([kept.Id], (await service.GetSessionsAsync()).Select(item => item.Id));
        Assert.All((await service.GetFavoritesAsync(null)), item => Assert.Equal(kept.Id, item.SessionId));
        var gone = await service.GetPrivacySnapshotAsync(doomed.Id);
        // The trailing 1 is the global block, which belongs to no session and so outlives the
        // deleted one.
        Assert.Equal(new BrowserPrivacySnapshot(0, 0, 0, 0, 0, 1), gone);
        // The kept session still has one of each row; its block count of 2 is its own block plus
        // the global one.
        Assert.Equal(new BrowserPrivacySnapshot(1, 1, 1, 1, 0, 2), await service.GetPrivacySnapshotAsync(kept.Id));
        // Deleting a session removes only database rows; the profile folder stays on disk.
        Assert.True(Directory.Exists(profile));
    }

    [Fact]
    public async Task Cookie_token_and_domain_sightings_update_their_rows()
    {
        var service = TestSupport.CreateService();
        var session = await service.CreateSessionAsync("Work", null);
        await service.RecordCookiesAsync(session.Id, [new BrowserCookieMetadataInput("news.example", "id", "/", null, false, false, "Lax")]);
        // The same domain, name and path overwrite the earlier row; a different path makes a
        // second row.
        await service.RecordCookiesAsync(session.Id,
        [
            new BrowserCookieMetadataInput("news.example", "id", "/", new DateTime(2030, 1, 1), true, true, "Strict"),
            new BrowserCookieMetadataInput("news.example", "id", "/account", null, false, false, "None")
        ]);
        var cookies = await service.GetCookiesAsync(session.Id);
        Assert.Equal(2, cookies.Count);
        // The overwritten row is expected first, carrying every new attribute.
        Assert.Equal(("Strict", true, (DateTime?)new DateTime(2030, 1, 1)), (cookies[0].SameSite, cookies[0].IsHttpOnly, cookies[0].ExpiresUtc));

        await service.RecordTokenPresenceAsync(session.Id, "API.example", "X-Api-Key");
        await service.RecordTokenPresenceAsync(session.Id, "api.example", "X-Api-Key");
        // Domains are stored lower-cased, so both spellings land on one row.
        Assert.Equal("api.example", Assert.Single(await service.GetTokenPresenceAsync(session.Id)).Domain);

        await service.RecordDomainRequestAsync(session.Id, "News.Example");
        await service.RecordDomainRequestAsync(session.Id, "news.example");
        // "downloads" contains the letters "ads" but is not flagged, so the heuristic doesn't
        // match bare substrings.
        await service.RecordDomainRequestAsync(session.Id, "downloads.example");
        // A marker inside a hyphenated label is still flagged.
        await service.RecordDomainRequestAsync(session.Id, "cdn.google-analytics.example");
        await service.RecordDomainRequestAsync(session.Id, "ads.example");
        var domains = (await service.GetDomainsAsync(session.Id)).ToDictionary(item => item.Host);
        Assert.Equal(2, domains["news.example"].RequestCount);
        Assert.True(domains["news.example"].LastSeenUtc >= domains["news.example"].FirstSeenUtc);
        Assert.False(domains["downloads.example"].IsHeuristicTracker);
        Assert.Contains("analytics", domains["cdn.google-analytics.example"].TrackerReason);
        Assert.Contains("'ads'", domains["ads.example"].TrackerReason);
    }

    [Fact]
    public async Task Session_and_global_blocks_are_kept_apart()
    {
        var service = TestSupport.CreateService();
        var work = await service.CreateSessionAsync("Work", null);
        var home = await service.CreateSessionAsync("Home", null);
        foreach (var host in new[] { "ads.example", "cdn.example" })
        {
            await service.RecordDomainRequestAsync(work.Id, host);
            await service.RecordDomainRequestAsync(home.Id, host);
        }
        // Repeating a block, in any letter case, leaves a single block in place.
        await service.BlockDomainAsync("ADS.example", false, work.Id);
        await service.BlockDomainAsync("ads.example", false, work.Id);
        await service.BlockDomainAsync("cdn.example", true, null);
        await service.BlockDomainAsync("cdn.example", true, null);
        // A non-global block needs a session; a subclass such as ArgumentNullException also
        // passes.
        await Assert.ThrowsAnyAsync<ArgumentException>(() => service.BlockDomainAsync("cdn.example", false, null));

        Assert.True(await service.IsDomainBlockedAsync(work.Id, "ads.example"));
        Assert.False(await service.IsDomainBlockedAsync(home.Id, "ads.example"));
        Assert.True(await service.IsDomainBlockedAsync(home.Id, "CDN.example"));
        // Blocks match the exact host only, never its subdomains.
        Assert.False(await service.IsDomainBlockedAsync(work.Id, "sub.cdn.example"));
        var domains = (await service.GetDomainsAsync(work.Id)).ToDictionary(item => item.Host);
        Assert.Equal((true, false), (domains["ads.example"].IsBlocked, domains["ads.example"].IsGlobalBlock));
        Assert.Equal((true, true), (domains["cdn.example"].IsBlocked, domains["cdn.example"].IsGlobalBlock));
        // The session's count includes global blocks: ads.example plus cdn.example gives 2.
        Assert.Equal(2, (await service.GetPrivacySnapshotAsync(work.Id)).BlockedDomainCount);

        // Session and global blocks of one host are separate entries, so removing the global one
        // leaves this one.
        await service.BlockDomainAsync("cdn.example", false, work.Id);
        await service.RemoveDomainBlockAsync("cdn.example", true, null);
        Assert.True(await service.IsDomainBlockedAsync(work.Id, "cdn.example"));
        Assert.False(await service.IsDomainBlockedAsync(home.Id, "cdn.example"));
    }

    [Fact]
    public async Task Report_input_counts_all_visits_and_carries_the_newest()
    {
        var service = TestSupport.CreateService();
        var session = await service.CreateSessionAsync("Work", null);
        // Five visits past the limit show the count and the list diverging.
        for (var index = 0; index < BrowserSessionService.ReportHistoryLimit + 5; index++)
        {
            await service.RecordVisitAsync(session.Id, $"https://news.example/{index}", $"Page {index}");
        }
        var input = await service.GetPrivacyReportInputAsync(session.Id);
        // HistoryCount counts every visit, not just the ones carried in the report.
        Assert.Equal(("Work", BrowserSessionService.ReportHistoryLimit + 5), (input.SessionName, input.HistoryCount));
        Assert.Equal(BrowserSessionService.ReportHistoryLimit, input.RecentHistory.Count);
        // Newest first: the last visit, at index limit + 4, comes first.
        Assert.Equal($"Page {BrowserSessionService.ReportHistoryLimit + 4}", input.RecentHistory[0].Title);

        await service.ClearHistoryAsync(session.Id);
        Assert.Empty(await service.GetHistoryAsync(session.Id));
    }
}
