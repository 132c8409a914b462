namespace Strongbox.Core;

/// <summary>What <see cref="Vault.Check"/> found.</summary>
public sealed class CheckResult
{
    /// <summary>How many files were read to their end.</summary>
    public int Files { get; set; }
    public List<CheckIssue> Damage { get; } = [];
    /// <summary>Data that no record points at.</summary>
    public int LeftoverBlobs { get; set; }
    /// <summary>Interrupted writes: temporary names left behind.</summary>
    public int LeftoverTemp { get; set; }
    /// <summary>Items shown under Recovered, because their folder was lost.</summary>
    public int Orphans { get; set; }
}

/// <summary>
/// One damaged item: Kind is "record", "data", "data-missing", "data-unreadable", "header" or "header-copy"; Name is
/// the file's name, or empty where it cannot be read.
/// </summary>
public sealed record CheckIssue(string Kind, string Name);
