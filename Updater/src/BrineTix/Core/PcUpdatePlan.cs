using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace BrineTix.Core;

/// <summary>
/// Pure plan logic behind the updater's safety rules, kept free of I/O
/// and platform APIs: validation of hashes, versions and paths, the journal
/// swap order, the rollback plan and the per-install mutex name.
/// </summary>
public static class PcUpdatePlan
{
    /// <summary>True when <paramref name="value"/> is a 64-char lowercase SHA-256.</summary>
    public static bool IsSha(string value) => value?.Length == 64
        && value.All(ch => (ch is >= '0' and <= '9') || (ch is >= 'a' and <= 'f'));

    /// <summary>
    /// True when <paramref name="value"/> is a safe version string of at most
    /// 64 ASCII letters, digits, '.', '-' or '_', and not "." or "..".
    /// </summary>
    public static bool ValidVersion(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 64)
        {
            return false;
        }
        foreach (var ch in value)
        {
            // char.IsLetterOrDigit accepts non-ASCII letters, so the ch < 128 test keeps versions
            // ASCII; && binds before ||.
            if (!(char.IsLetterOrDigit(ch) && ch < 128 || ch is '.' or '-' or '_'))
            {
                return false;
            }
        }
        // "." and ".." pass the character check but would name a directory reference if used in a
        // path.
        return value != "." && value != "..";
    }

    // ---------------------------------------------------------------
    // PC relative paths
    // ---------------------------------------------------------------

    /// <summary>
    /// Validates a manifest-declared file path and returns its normalized
    /// relative form, or null when it must not be trusted: empty segments,
    /// directory traversal, absolute paths, or Windows-unsafe or reserved
    /// device names.
    /// </summary>
    public static string Normalize(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return null;
        }
        var relative = value.Replace('\\', '/');
        // Runs after the backslash swap, so UNC paths starting with "\\" are refused too.
        if (relative.StartsWith("/", StringComparison.Ordinal) || relative.Length > 400)
        {
            return null;
        }
        foreach (var segment in relative.Split('/'))
        {
            // Windows strips trailing dots and spaces, so "data." would land on the same file as
            // "data"; such segments are refused.
            if (segment.Length == 0 || segment == "." || segment == ".."
                || segment.EndsWith(".", StringComparison.Ordinal)
                || segment.EndsWith(" ", StringComparison.Ordinal))
            {
                return null;
            }
            foreach (var ch in segment)
            {
                // The ':' check also rejects drive-letter paths such as "C:/x", which the
                // leading-slash test does not catch.
                if (ch < 32 || "<>:\"|?*".IndexOf(ch) >= 0)
                {
                    return null;
                }
            }
            // Only the part before the first dot is checked, so "con.txt" and "COM1.log" are
            // rejected because Windows treats them as devices whatever the extension.
            var stem = segment.Split('.')[0].ToUpperInvariant();
            if (stem is "CON" or "PRN" or "AUX" or "NUL"
                || (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal)
                    || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '0' and <= '9'))
            {
                return null;
            }
        }
        return relative;
    }

    /// <summary>
    /// True for paths the updater must never delete: its own control area,
    /// tooling folders that are not meant to ship, and the uninstaller files
    /// at the install root.
    /// </summary>
    public static bool Protected(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            // An empty path is treated as protected, so a missing path never leads to a delete.
            return true;
        }
        var relative = value.Replace('\\', '/');
        var first = relative.Split('/')[0];
        if (first.Equals(".slamkeep-update", StringComparison.OrdinalIgnoreCase)
            || first.EndsWith("_DoNotShip", StringComparison.OrdinalIgnoreCase)
            || first.EndsWith("_ButDontShipItWithYourGame", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Uninstaller names are protected only at the install root; "sub/unins000.exe" is not.
        if (relative.IndexOf('/') < 0)
        {
            var lower = relative.ToLowerInvariant();
            if (lower.StartsWith("unins", StringComparison.Ordinal)
                && (lower.EndsWith(".exe", StringComparison.Ordinal) || lower.EndsWith(".dat", StringComparison.Ordinal)
                    || lower.EndsWith(".msg", StringComparison.Ordinal)))
            {
                return true;
            }
        }
        return false;
    }


    // ---------------------------------------------------------------
    // Swap order and rollback
    // ---------------------------------------------------------------

    /// <summary>
    /// Journal swap order: the delete entries first, then the file entries.
    /// </summary>
    public static List<PcPlanEntry> SwapOrder(PcJournal journal)
    {
        var order = new List<PcPlanEntry>();
        if (journal?.deletes != null)
        {
            order.AddRange(journal.deletes);
        }
        if (journal?.files != null)
        {
            order.AddRange(journal.files);
        }
        return order;
    }

    /// <summary>
    /// Rollback plan for a failed update, walking the swap order backwards:
    /// entries with a backup are restored, entries that added a new file are
    /// removed, and all others are kept.
    /// </summary>
    public static List<KeyValuePair<PcPlanEntry, PcRollbackAction>> Rollback(
        PcJournal journal, Func<string, bool> backupExists, Func<string, bool> targetExists)
    {
        var actions = new List<KeyValuePair<PcPlanEntry, PcRollbackAction>>();
        if (journal == null)
        {
            return actions;
        }
        var entries = SwapOrder(journal);
        // Walks backwards so the last swap is undone first: file entries are undone before delete
        // entries.
        for (var index = entries.Count - 1; index >= 0; index--)
        {
            var entry = entries[index];
            PcRollbackAction action;
            // A backup wins over hadOriginal; Remove applies only to new files that still exist.
            if (backupExists(entry.path))
            {
                action = PcRollbackAction.Restore;
            }
            else if (!entry.hadOriginal && targetExists(entry.path))
            {
                action = PcRollbackAction.Remove;
            }
            else
            {
                action = PcRollbackAction.Keep;
            }
            actions.Add(new KeyValuePair<PcPlanEntry, PcRollbackAction>(entry, action));
        }
        return actions;
    }

    // ---------------------------------------------------------------
    // Single-instance mutex
    // ---------------------------------------------------------------

    /// <summary>
    /// Mutex name scoped to the target root: two updates of one install
    /// serialize, updates of different installs do not contend.
    /// </summary>
    public static string MutexName(string targetRoot)
    {
        // Trimming and lowercasing make "C:\Game\" and "c:\game" share one mutex name.
        var normalized = (targetRoot ?? "").TrimEnd('\\', '/').ToLowerInvariant();
        using var sha = SHA256.Create();
        var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(normalized));
        var sb = new StringBuilder("Local\\SlamkeepUpdater-");
        // Only the first 8 hash bytes are used, which gives 16 hex characters after the prefix.
        for (var index = 0; index < 8; index++)
        {
            sb.Append(hash[index].ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }
}

public enum PcRollbackAction { Restore, Remove, Keep }
