namespace Strongbox.Core;

/// <summary>
/// One record of a vault: a file or a folder. Content is the id of the file's blob and Key its own 32-byte key;
/// a folder has neither. Deleted is when it was thrown away, in Unix milliseconds, or null.
/// </summary>
public sealed class Node
{
    public string Id { get; set; } = "";
    public string Parent { get; set; } = "";
    public string Name { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Created { get; set; }
    public long Modified { get; set; }
    public long? Deleted { get; set; }
    public long Size { get; set; }
    public string Content { get; set; } = "";
    public byte[]? Key { get; set; }
}
