using Providers.AI;
using Providers.AI.Providers;

namespace Desktop.Browser.Tests;

public sealed class BrowserWorkspaceCallbackTests : IDisposable
{
    /// <summary>
    /// Provider null leaves no default text-generation provider; Loads shows whether settings were
    /// read at all.
    /// </summary>
    private sealed class Settings(string? provider) : IAiProviderSettingsStore
    {
        public int Loads { get; private set; }

        public AiProviderSettings Load()
        {
            Loads++;
            return new AiProviderSettings { DefaultProviders = provider is null ? null : new() { ["TextGeneration"] = provider } };
        }
    }

    /// <summary>
    /// The test's own provider in the registry: it answers with a fixed response and keeps the prompt.
    /// </summary>
    private sealed class CannedModel(string response) : IAiProviderClient
    {
        public string? Prompt { get; private set; }

        public Task<string> GenerateResponseAsync(AiProviderSettings settings, string model, string systemPrompt, string prompt,
            bool stream, IProgress<string>? progress, CancellationToken cancellationToken)
        {
            Prompt = prompt;
            return Task.FromResult(response);
        }
    }

    /// <summary>
    /// Favorites 1 and 2 share the last folder name "Finance" despite different roots and a
    /// trailing slash.
    /// </summary>
    private static readonly BrowserFolderFavoriteSummary[] Unpaged =
    [
        new(1, "Invoices", "/srv/work/Finance/", false),
        new(2, "Budgets", "/home/me/Finance", false),
        new(3, "Holiday", "/home/me/Photos", false)
    ];

    public void Dispose() => AiProviderRegistry.Register(AiProvider.StandIn, new StandInTextModel());

    [Fact]
    public async Task Privacy_callback_returns_a_Markdown_report_of_the_session_telemetry()
    {
        var service = TestSupport.CreateService();
        var session = await service.CreateSessionAsync("Work", null);
        await service.RecordDomainRequestAsync(session.Id, "pixel.tracker.example");
        var input = await service.GetPrivacyReportInputAsync(session.Id);

        var direct = await BrowserWorkspace.CreatePrivacyAnalysisCallback(new Settings("StandIn"), new AiModelCatalogService())(input, default);
        // The provider name is matched regardless of case, and the queued path must give the same
        // text.
        var queued = await BrowserWorkspace.CreatePrivacyAnalysisCallback(new Settings("standin"), new AiModelCatalogService(), new AiTaskQueueService())(input, default);

        Assert.StartsWith("# ", direct);
        Assert.Contains("Work", direct);
        Assert.Contains("pixel.tracker.example", direct);
        Assert.Equal(direct, queued);
    }

    [Fact]
    public async Task Privacy_callback_asks_for_a_provider_when_none_is_set()
    {
        var input = new BrowserPrivacyReportInput("Work", 0, [], [], [], []);
        // A missing provider and an unknown one fail with the same message.
        foreach (var provider in new[] { null, "Unknown" })
        {
            var failure = await Assert.ThrowsAsync<InvalidOperationException>(() =>
                BrowserWorkspace.CreatePrivacyAnalysisCallback(new Settings(provider), new AiModelCatalogService())(input, default));
            Assert.StartsWith("Select a default text-generation provider", failure.Message);
        }
    }

    [Fact]
    public async Task Folder_callback_plans_each_unpaged_favorite_once()
    {
        var plans = await BrowserWorkspace.CreateFolderFavoriteAnalysisCallback(
            new Settings("StandIn"), new AiModelCatalogService(), new AiTaskQueueService())(Unpaged, default);

        Assert.Equal(2, plans.Count);
        Assert.Equal([1L, 2L, 3L], plans.SelectMany(plan => plan.FavoriteIds).OrderBy(id => id));
        Assert.Equal([1L, 2L], plans.Single(plan => plan.Name == "Finance").FavoriteIds);
    }

    [Fact]
    public async Task Folder_callback_refuses_paged_input_and_skips_the_model_for_none()
    {
        var settings = new Settings("StandIn");
        var callback = BrowserWorkspace.CreateFolderFavoriteAnalysisCallback(settings, new AiModelCatalogService());
        Assert.Empty(await callback([], default));
        // Empty input returns before settings are ever loaded.
        Assert.Equal(0, settings.Loads);
        await Assert.ThrowsAsync<ArgumentException>(() => callback([Unpaged[0] with { HasAssignedPages = true }], default));
    }

    /// <summary>
    /// Bad JSON, null, an unknown id, an id in two plans, an id left out, and names equal after
    /// trimming and case all break the contract.
    /// </summary>
    [Theory]
    [InlineData("not json")]
    [InlineData("null")]
    [InlineData("""[{"name":"Finance","favoriteIds":[1,2,3,4]}]""")]
    [InlineData("""[{"name":"Finance","favoriteIds":[1,2]},{"name":"Photos","favoriteIds":[3,1]}]""")]
    [InlineData("""[{"name":"Finance","favoriteIds":[1,2]}]""")]
    [InlineData("""[{"name":"Finance","favoriteIds":[1,2]},{"name":" finance ","favoriteIds":[3]}]""")]
    public async Task Folder_callback_rejects_a_plan_that_breaks_the_contract(string response)
    {
        var model = new CannedModel(response);
        AiProviderRegistry.Register(AiProvider.StandIn, model);
        var callback = BrowserWorkspace.CreateFolderFavoriteAnalysisCallback(new Settings("StandIn"), new AiModelCatalogService());

        await Assert.ThrowsAsync<InvalidDataException>(() => callback(Unpaged, default));
        // Even a failing run must not have sent the /home/me paths to the model.
        Assert.DoesNotContain("/home/me", model.Prompt);
    }
}
