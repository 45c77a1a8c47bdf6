using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Selnorex.WebMini;

/// <summary>本地收藏与最近打开：两个列表都按新到旧保存在同一个文件里，只保留安全 HTTPS 网址。</summary>
internal sealed class LocalStore
{
    private const int MaxRecent = 30;
    private const int MaxFileBytes = 512 * 1024;

    private readonly string path;
    internal string DataFolder { get; }
    internal IReadOnlyList<string> Favorites { get; private set; }
    internal IReadOnlyList<string> Recent { get; private set; }

    internal LocalStore(string dataFolder)
    {
        DataFolder = dataFolder;
        path = Path.Combine(dataFolder, "pages.json");
        // A missing, oversized, unreadable or invalid file gives two empty lists.
        Pages pages = Load() ?? new Pages(null, null);
        Favorites = Clean(pages.Favorites, int.MaxValue);
        Recent = Clean(pages.Recent, MaxRecent);
    }

    /// <summary>只接受带主机名、不含用户信息的 HTTPS 网址；未写协议时补上 https://。</summary>
    internal static Uri? ParseAddress(string address)
    {
        string text = address.Trim();
        int scheme = text.IndexOf("://", StringComparison.Ordinal);
        if (scheme <= 0 || !text[..scheme].All(c => char.IsAsciiLetterOrDigit(c) || c is '+' or '-' or '.'))
            text = "https://" + text;
        return Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) && uri.Scheme == Uri.UriSchemeHttps
            && uri.Host.Length > 0 && uri.UserInfo.Length == 0 ? uri : null;
    }

    /// <summary>已收藏则取消，否则放到最前面。</summary>
    internal void ToggleFavorite(string address)
    {
        if (ParseAddress(address)?.AbsoluteUri is not string url) return;
        List<string> next = Favorites.ToList();
        if (!next.Remove(url)) next.Insert(0, url);
        Save(next, Recent.ToList());
    }

    /// <summary>记一次打开：移到最前面，不重复，超过上限的旧记录被丢弃。</summary>
    internal void RecordVisit(string address)
    {
        if (ParseAddress(address)?.AbsoluteUri is not string url || Recent.FirstOrDefault() == url) return;
        Save(Favorites.ToList(), Recent.Where(page => page != url).Prepend(url).Take(MaxRecent).ToList());
    }

    private static IReadOnlyList<string> Clean(string?[]? pages, int limit) =>
        (pages ?? Array.Empty<string?>())
            .Select(page => page is null ? null : ParseAddress(page)?.AbsoluteUri)
            .OfType<string>().Distinct(StringComparer.Ordinal).Take(limit).ToList().AsReadOnly();

    private Pages? Load()
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            long length = stream.Length;
            if (length <= 0 || length > MaxFileBytes) return null;
            return JsonSerializer.Deserialize<Pages>(stream);
        }
        catch (Exception ex) when (ShortcutStore.IsFileError(ex) || ex is JsonException) { return null; }
    }

    private void Save(List<string> favorites, List<string> recent)
    {
        // As in ShortcutStore: a temp file in the same folder replaced in one rename, and the lists
        // in memory change only after the file did, so a failed write leaves both as they were.
        string temp = Path.Combine(DataFolder, $"pages-{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(DataFolder);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, new Pages(favorites.ToArray(), recent.ToArray()));
                stream.Flush(true);
            }
            File.Move(temp, path, true);
            Favorites = favorites.AsReadOnly();
            Recent = recent.AsReadOnly();
        }
        catch (Exception ex) when (ShortcutStore.IsFileError(ex)) { }
        finally { try { File.Delete(temp); } catch (Exception ex) when (ShortcutStore.IsFileError(ex)) { } }
    }

    private sealed record Pages(string?[]? Favorites, string?[]? Recent);
}
