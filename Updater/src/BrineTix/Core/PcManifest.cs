using System;

namespace BrineTix.Core;

/// <summary>One PC build file: its whole hash plus its chunks.</summary>
[Serializable]
public sealed class PcFileEntry
{
    public string path = "";
    public long size;
    /// <summary>
    /// Lowercase hex SHA-256 of the whole file; chunk sizes add up to size.
    /// </summary>
    public string sha256 = "";
    public PcChunk[] chunks = Array.Empty<PcChunk>();
}

/// <summary>The per-file manifest that carries content hashes and chunks.</summary>
[Serializable]
public sealed class PcManifest
{
    public int schema = 1;
    public string version = "";
    public string channel = "";
    public long totalSize;
    public PcFileEntry[] files = Array.Empty<PcFileEntry>();
}

/// <summary>One planned file: its content hash identifies the staged copy, and the record says enough to undo it.</summary>
[Serializable]
public sealed class PcPlanEntry
{
    public string path = "";
    /// <summary>
    /// The hash also names the staged copy under the staging "files" folder.
    /// </summary>
    public string sha256 = "";
    public long size;

    /// <summary>True when a file stood in this place before the update, so a rollback puts it back.</summary>
    public bool hadOriginal;
}

/// <summary>Everything the updater needs to apply one staged PC build.</summary>
[Serializable]
public sealed class PcPlan
{
    public int schema = 1;
    public string version = "";
    public string fromVersion = "";
    /// <summary>
    /// Zero or less means no process is waited for.
    /// </summary>
    public int waitPid;
    /// <summary>
    /// Used only if it is a bare ".exe" file name; otherwise the default name is started.
    /// </summary>
    public string exe = "Slamkeep.exe";
    /// <summary>
    /// Passed on at restart, minus any earlier update marker and its version.
    /// </summary>
    public string[] args = Array.Empty<string>();
    public PcPlanEntry[] files = Array.Empty<PcPlanEntry>();
    public PcPlanEntry[] deletes = Array.Empty<PcPlanEntry>();
    public PcFileEntry[] manifest = Array.Empty<PcFileEntry>();
}

/// <summary>Persisted before the first destructive step, so a power cut still leaves something to roll back to.</summary>
[Serializable]
public sealed class PcJournal
{
    public int schema = 1;

    /// <summary>"swapping" while the directory is mid-change, "committed" once the new build is in place.</summary>
    public string state = "";

    public string version = "";
    public string fromVersion = "";
    public PcPlanEntry[] files = Array.Empty<PcPlanEntry>();
    /// <summary>
    /// Holds only the deletes whose file existed when the journal was written.
    /// </summary>
    public PcPlanEntry[] deletes = Array.Empty<PcPlanEntry>();
}

/// <summary>The outcome of the last update attempt.</summary>
[Serializable]
public sealed class PcResult
{
    public bool ok;
    public bool rolledBack;
    public string version = "";
    public string fromVersion = "";
    public string error = "";
    /// <summary>
    /// UTC, formatted "yyyy-MM-ddTHH:mm:ssZ".
    /// </summary>
    public string at = "";
}

/// <summary>Fingerprint of one file as it was last hashed, so the next check can skip unchanged ones.</summary>
[Serializable]
public sealed class PcHashEntry
{
    /// <summary>
    /// Relative to the game root, with '/' separators.
    /// </summary>
    public string path = "";
    public long size;
    /// <summary>
    /// LastWriteTimeUtc ticks. Together with size, a match means the file is taken as unchanged.
    /// </summary>
    public long ticks;
    public string sha256 = "";
}

[Serializable]
public sealed class PcHashCache
{
    public int schema = 1;
    public PcHashEntry[] files = Array.Empty<PcHashEntry>();
}
