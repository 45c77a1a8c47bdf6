using System.Text;
using Xunit;

namespace Selnorex.WebMini.Tests;

public sealed class StoreTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), "webmini-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    [Fact]
    public void ShortcutsAreAddedEditedRemovedAndReloaded()
    {
        var store = new ShortcutStore(folder);
        Assert.Null(store.AddOrUpdate(null, " ", " www.example.com/news "));
        Assert.Equal(new SiteShortcut("example.com", "https://www.example.com/news"), store.Items[3]);

        Assert.Null(store.AddOrUpdate(3, "示例", "https://www.example.com/news"));
        Assert.Null(store.Remove(0));
        Assert.Equal(new[] { "哔哩哔哩", "微信读书", "示例" }, new ShortcutStore(folder).Items.Select(site => site.Name));
    }

    [Fact]
    public void ShortcutsRefuseDuplicatesBadAddressesAndAThirteenthSite()
    {
        var store = new ShortcutStore(folder);
        Assert.Equal("这个网址已在常用网站中。", store.AddOrUpdate(null, "", "www.baidu.com"));
        Assert.Equal("请输入有效的 HTTPS 网址。", store.AddOrUpdate(null, "", "http://example.com/"));
        for (int i = store.Items.Count; i < 12; i++)
            Assert.Null(store.AddOrUpdate(null, "", $"site{i}.example.com"));
        Assert.Equal("最多保留 12 个常用网站，请先移除一个。", store.AddOrUpdate(null, "", "more.example.com"));
        Assert.Equal(12, new ShortcutStore(folder).Items.Count);
    }

    [Fact]
    public void BrokenFilesGiveDefaultsAndEmptyLists()
    {
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "shortcuts.json"), "[{\"Name\":");
        File.WriteAllText(Path.Combine(folder, "pages.json"), "{\"Favorites\":[");
        Assert.Equal(3, new ShortcutStore(folder).Items.Count);
        var pages = new LocalStore(folder);
        Assert.Empty(pages.Favorites);
        Assert.Empty(pages.Recent);
    }

    [Fact]
    public void AddressesAreHttpsWithoutCredentials()
    {
        Assert.Equal("https://weread.qq.com/web/", LocalStore.ParseAddress("  weread.qq.com/web/ ")?.AbsoluteUri);
        Assert.Equal("https://example.com:8443/", LocalStore.ParseAddress("example.com:8443")?.AbsoluteUri);
        Assert.Null(LocalStore.ParseAddress("http://example.com/"));
        Assert.Null(LocalStore.ParseAddress("https://user:secret@example.com/"));
        Assert.Null(LocalStore.ParseAddress("mailto:someone@example.com"));
        Assert.Null(LocalStore.ParseAddress(""));
    }

    [Fact]
    public void FavoritesAreNewestFirstAndToggleOff()
    {
        var store = new LocalStore(folder);
        store.ToggleFavorite("a.example.com");
        store.ToggleFavorite("https://b.example.com/");
        store.ToggleFavorite("http://c.example.com/");
        Assert.Equal(new[] { "https://b.example.com/", "https://a.example.com/" }, store.Favorites);
        store.ToggleFavorite("https://a.example.com/");
        Assert.Equal(new[] { "https://b.example.com/" }, new LocalStore(folder).Favorites);
    }

    [Fact]
    public void RecentPagesHaveNoRepeatsAndACap()
    {
        var store = new LocalStore(folder);
        for (int i = 0; i < 40; i++) store.RecordVisit($"https://example.com/{i}");
        store.RecordVisit("https://example.com/20");
        store.RecordVisit("http://example.com/plain");
        var reloaded = new LocalStore(folder).Recent;
        Assert.Equal(30, reloaded.Count);
        Assert.Equal(new[] { "https://example.com/20", "https://example.com/39", "https://example.com/38" }, reloaded.Take(3));
        Assert.Single(reloaded, page => page == "https://example.com/20");
        Assert.DoesNotContain("https://example.com/9", reloaded);
    }
}
