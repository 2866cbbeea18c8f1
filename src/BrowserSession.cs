/*
 * Holds one browser session's stored record: a 32-hex-digit Guid id, name, home URL, profile
 * folder name, UTC creation time and its favorites.
 */
namespace Desktop.Browser;
public sealed class BrowserSession
{
    public const string DefaultHomeUrl="https://info.galvaza.biz/";
    public string Id { get; set; }=Guid.NewGuid().ToString("N");
    public string Name { get; set; }="New session";
    public string HomeUrl { get; set; }=DefaultHomeUrl;
    public string ProfileFolderName { get; set; }=string.Empty;
    public DateTime CreatedUtc { get; set; }=DateTime.UtcNow; public ICollection<BrowserFavorite> Favorites { get; set; }=[];
}
