using System;

namespace Strongbox;

/// <summary>Numbers, sizes and times as the window shows them.</summary>
public static class Fmt
{
    /// <summary>"1 file", "3 files", "2 entries", "4 matches".</summary>
    public static string Count(long n, string noun) => $"{n:N0} {(n == 1 ? noun : Plural(noun))}";

    static string Plural(string noun) =>
        noun.Length > 1 && noun[^1] == 'y' && !"aeiou".Contains(noun[^2]) ? noun[..^1] + "ies"
        : noun.EndsWith("ch") || noun.EndsWith("sh") || noun.EndsWith('s') || noun.EndsWith('x') ? noun + "es"
        : noun + "s";

    static readonly string[] Units = ["KB", "MB", "GB", "TB"];

    /// <summary>"512 bytes", "1.5 MB", "12 GB": units of 1024 as Explorer counts them, a decimal only below 10.</summary>
    public static string Size(long bytes)
    {
        // The next unit starts at 1000 of the last, so nothing shows as four digits: 1020 KB is "1 MB".
        if (bytes < 1000) return Count(bytes, "byte");
        double v = bytes;
        int u = -1;
        do { v /= 1024; u++; } while (v >= 1000 && u < Units.Length - 1);
        return v.ToString(v < 10 ? "0.#" : "N0") + " " + Units[u];
    }

    /// <summary>A Unix-millisecond time in local time: "Today 14:05", "Yesterday 09:30", "3 Mar 16:20", or "3 Mar 2024" from an earlier year.</summary>
    public static string When(long unixMs)
    {
        var t = DateTimeOffset.FromUnixTimeMilliseconds(unixMs).LocalDateTime;
        var today = DateTime.Today;
        return t.Date == today ? "Today " + t.ToString("HH:mm")
            : t.Date == today.AddDays(-1) ? "Yesterday " + t.ToString("HH:mm")
            : t.Year == today.Year ? t.ToString("d MMM HH:mm")
            : t.ToString("d MMM yyyy");
    }
}
