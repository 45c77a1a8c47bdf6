/*
 * Keeps a short, ordered list of named HTTPS shortcuts in shortcuts.json inside a data folder. The
 * constructor loads the file and falls back to three built-in sites when it gets no usable list.
 * AddOrUpdate and Remove edit a copy of Items and hand it to Save. Save writes a temporary file
 * and then moves it over the real one, replacing Items only after the move succeeds, so a failed
 * save leaves the in-memory list unchanged. Edit methods return null on success or a user-facing
 * message on failure.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text.Json;

namespace Selnorex.WebMini;

/// <summary>本地地址簿：固定顺序保存去重后的常用 HTTPS 网址，不使用 AI/云端判断。</summary>
internal sealed class ShortcutStore
{
    internal const int MaxNameLength = 32;
    private const int MaxSites = 12;
    private const int MaxFileBytes = 512 * 1024;
    private static readonly SiteShortcut[] DefaultSites =
    {
        new("百度", "https://www.baidu.com/"),
        new("哔哩哔哩", "https://www.bilibili.com/"),
        new("微信读书", "https://weread.qq.com/")
    };

    private readonly string folder;
    private readonly string path;
    internal IReadOnlyList<SiteShortcut> Items { get; private set; }

    internal ShortcutStore(string dataFolder)
    {
        folder = dataFolder;
        path = Path.Combine(dataFolder, "shortcuts.json");
        // Load returns null when the file is missing, empty, oversized, unreadable or invalid
        // JSON; only then are the defaults used.
        Items = (Load() ?? DefaultSites.ToList()).AsReadOnly();
    }

    /// <summary>新增或编辑时都归一化为安全 HTTPS；地址名称可改但不依赖名称识别。</summary>
    internal string AddOrUpdate(int? index, string name, string address)
    {
        Uri uri = LocalStore.ParseAddress(address);
        if (uri is null) return "请输入有效的 HTTPS 网址。";
        string url = uri.AbsoluteUri;
        string cleaned = name.Trim();
        if (cleaned.Length == 0)
        {
            string host = DisplayHost(uri);
            // Truncating to 31 characters plus the ellipsis gives exactly 32, so a 40-character
            // host still passes the length check below.
            cleaned = host.Length > MaxNameLength ? host[..31] + "…" : host;
        }
        if (cleaned.Length > MaxNameLength || cleaned.Any(char.IsControl))
            return "名称不能超过 32 字，也不能包含控制字符。";

        List<SiteShortcut> next = Items.ToList();
        // The entry at the edited index is skipped, so re-saving the same URL in its own slot is
        // allowed. With a null index no position matches, so every entry is checked. Duplicates
        // are compared by the exact normalized string.
        if (next.Where((_, i) => i != index).Any(site => site.Address == url))
            return "这个网址已在常用网站中。";
        var value = new SiteShortcut(cleaned, url);
        if (index is int oldIndex)
        {
            // This range check runs after the duplicate check, so a duplicate URL is reported even
            // when the index is invalid.
            if (oldIndex < 0 || oldIndex >= next.Count) return "未找到要编辑的网站。";
            next[oldIndex] = value;
        }
        else
        {
            if (next.Count >= MaxSites) return "最多保留 12 个常用网站，请先移除一个。";
            next.Add(value);
        }
        return Save(next);
    }

    internal string Remove(int index)
    {
        List<SiteShortcut> next = Items.ToList();
        if (index < 0 || index >= next.Count) return "未找到要移除的网站。";
        next.RemoveAt(index);
        return Save(next);
    }

    internal static string DisplayHost(Uri uri)
    {
        string host = uri.IdnHost;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>只接受安全 HTTPS 并限制总量；文件损坏或被篡改时使用默认地址簿，绝不存储凭据。</summary>
    private List<SiteShortcut> Load()
    {
        try
        {
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            long length = stream.Length;
            if (length <= 0 || length > MaxFileBytes) return null;
            SiteShortcut[] sites = JsonSerializer.Deserialize<SiteShortcut[]>(stream);
            if (sites is null) return null;
            var result = new List<SiteShortcut>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (SiteShortcut site in sites)
            {
                // Bad entries are skipped one by one instead of rejecting the whole file.
                if (site?.Name is not string name || site.Address is not string address) continue;
                if (name.Length > MaxNameLength || name.Length == 0 || name.Any(char.IsControl)) continue;
                string normalized = LocalStore.ParseAddress(address)?.AbsoluteUri;
                // Addresses are re-normalized so they compare the same way as in AddOrUpdate; when
                // a URL repeats, only its first occurrence is kept.
                if (normalized is null || !seen.Add(normalized)) continue;
                result.Add(new(name, normalized));
                if (result.Count == MaxSites) break;
            }
            // A file holding an empty array yields an empty list, not the defaults.
            return result;
        }
        catch (Exception ex) when (IsFileError(ex) || ex is JsonException) { return null; }
    }

    private string Save(List<SiteShortcut> next)
    {
        // Each save uses a fresh temporary name, so a leftover file cannot block
        // FileMode.CreateNew.
        string temp = Path.Combine(folder, $"shortcuts-{Guid.NewGuid():N}.tmp");
        try
        {
            Directory.CreateDirectory(folder);
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write,
                FileShare.None))
            {
                JsonSerializer.Serialize(stream, next);
                // Flush(true) forces the data to disk before the move replaces the existing file.
                stream.Flush(true);
            }
            File.Move(temp, path, true);
            Items = next.AsReadOnly();
            return null;
        }
        catch (Exception ex) when (IsFileError(ex)) { return "未保存，请检查本地目录的写入权限或可用空间。"; }
        finally { try { File.Delete(temp); } catch (Exception ex) when (IsFileError(ex)) { } }
    }

    /// <summary>
    /// Only these exception types count as recoverable file problems; any other exception
    /// propagates to the caller.
    /// </summary>
    internal static bool IsFileError(Exception ex) => ex is IOException || ex is UnauthorizedAccessException
        || ex is SecurityException;
}

/// <summary>一个常用网站：显示名称与归一化后的 HTTPS 地址，按此形状读写 shortcuts.json。</summary>
internal sealed record SiteShortcut(string Name, string Address);
