/*
 * Gives EF Core design-time tools a BrowserDbContext without starting the app, pointing SQLite at
 * browser.db under the local application data folder and ignoring the command-line arguments.
 */
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore;

namespace Desktop.Browser;

/// <summary>
/// Design-time factory for dotnet-ef and Visual Studio migration tooling.
/// Uses the %LOCALAPPDATA%\Katje\Browser\browser.db path.
/// </summary>
public sealed class BrowserDbContextFactory : IDesignTimeDbContextFactory<BrowserDbContext>
{
    public BrowserDbContext CreateDbContext(string[] args)
    {
        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var browserDirectory = Path.Combine(localAppData, "Galvaza", "Browser");
        // SQLite does not create missing folders, so the directory is made first; this does
        // nothing if it already exists.
        Directory.CreateDirectory(browserDirectory);

        var databasePath = Path.Combine(browserDirectory, "browser.db");

        var optionsBuilder = new DbContextOptionsBuilder<BrowserDbContext>();
        // Foreign Keys=True makes SQLite enforce the cascade deletes configured in the model.
        optionsBuilder.UseSqlite(
            $"Data Source={databasePath};Pooling=True;Foreign Keys=True");

        return new BrowserDbContext(optionsBuilder.Options);
    }
}
