namespace Strongbox.Core;

/// <summary>Argon2id cost parameters. MemoryKib is memory in KiB (65536 KiB = 64 MiB), Passes the number of passes, Lanes the parallelism.</summary>
public sealed record KdfParams(int MemoryKib, int Passes, int Lanes = 1)
{
    /// <summary>The floor this build refuses below, not what it creates on this PC. New vaults are sized by <see cref="Crypto.Calibrate"/> on the machine creating them, and open with what their own slots say.</summary>
    public static readonly KdfParams Floor = new(64 * 1024, 3, 1);

    /// <summary>The sanity cap this build accepts on a vault it did not create, so a damaged slot is refused rather than asked to allocate gigabytes: 4 GiB, and <see cref="MaxPasses"/> passes. Deliberately far above any calibration target.</summary>
    public const int MaxMemoryKib = 4 * 1024 * 1024;
    /// <summary>
    /// With MaxMemoryKib this bounds the work a slot read from disk can demand before Argon2id
    /// runs.
    /// </summary>
    public const int MaxPasses = 64;

    /// <summary>Whether the memory and the passes are each at least <see cref="Floor"/>'s, with one lane.</summary>
    public bool AtLeastFloor => MemoryKib >= Floor.MemoryKib && Passes >= Floor.Passes && Lanes == 1;

    /// <summary>Whether these parameters fall inside what any vault this build could have created could have written: 8 KiB to <see cref="MaxMemoryKib"/>, 1 to <see cref="MaxPasses"/> passes, one lane (what the format fixes). Much weaker than <see cref="AtLeastFloor"/> is fine -- old vaults stay openable -- but nothing out of this range is, and a vault that does not say them is refused before Argon2id runs.</summary>
    public bool Sane => MemoryKib is >= 8 and <= MaxMemoryKib && Passes is >= 1 and <= MaxPasses && Lanes == 1;

    /// <summary>Whether these parameters are crudely (by the MemoryKib * Passes measure) weaker than <paramref name="other"/>, or use less memory -- for telling someone their vault would be stronger opened elsewhere.</summary>
    public bool WeakerThan(KdfParams other) =>
        (long)MemoryKib * Passes < (long)other.MemoryKib * other.Passes || MemoryKib < other.MemoryKib;

    /// <summary>
    /// Integer division floors: 65536 KiB shows as 64 MiB, and anything under 1024 KiB shows as 0.
    /// </summary>
    public string Describe => $"Argon2id, {MemoryKib / 1024} MiB of memory, {Passes} {(Passes == 1 ? "pass" : "passes")}, {Lanes} lane";
}

/// <summary>An error safe to show a person. Wrong secret and tampered file are distinct; read-only is raised on a save of an opened-read-only vault.</summary>
public class VaultException(string message) : Exception(message);

/// <summary>The password was not this vault's, or the device key file was changed: distinct from a damaged vault.</summary>
public sealed class WrongSecretException(string message) : VaultException(message);

/// <summary>A vault file failed its integrity check: the header, bucket record, index or manifest do not check out.</summary>
public sealed class VaultDamagedException(string message) : VaultException(message);

/// <summary>A write was asked of a vault opened read-only.</summary>
public sealed class VaultReadOnlyException() : VaultException("This vault is open read-only.");
