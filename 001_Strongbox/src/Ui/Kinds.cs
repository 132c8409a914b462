using System.IO;
using Strongbox.Core;

namespace Strongbox.Ui;

/// <summary>
/// What kind of file a name is, by its extension, for the glyphs, thumbnails and the preview: pictures are
/// decoded by Windows' imaging, PDFs rendered by Windows, and text shown as UTF-8 or UTF-16.
/// </summary>
public static class Kinds
{
    // Formats Windows' imaging decodes without extra codecs; WebP's decoder ships with Windows 10 and 11.
    static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".gif", ".bmp", ".dib", ".tif", ".tiff", ".ico", ".jxr", ".wdp", ".hdp", ".webp" };

    // Plain text only: formats that are text on the disk, not documents that merely hold text.
    static readonly HashSet<string> Text = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".text", ".md", ".markdown", ".log", ".csv", ".tsv", ".json", ".xml", ".yaml", ".yml", ".toml",
        ".ini", ".cfg", ".conf", ".reg", ".srt", ".vtt", ".html", ".htm", ".css", ".js", ".ts", ".cs", ".py",
        ".java", ".c", ".h", ".cpp", ".sql", ".sh", ".ps1", ".bat", ".cmd",
    };

    public static bool IsImage(string name) => Images.Contains(Path.GetExtension(name));

    public static bool IsPdf(string name) => Path.GetExtension(name).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    public static bool IsText(string name) => Text.Contains(Path.GetExtension(name));

    /// <summary>Whether the preview inside Strongbox can show this file.</summary>
    public static bool CanPreview(Node n) => !n.IsFolder && (IsImage(n.Name) || IsPdf(n.Name) || IsText(n.Name));
}
