using Lanrenor;
using norveRio;

namespace BelvoVex.Utils;

/// <summary>A single diff row for one hardware part.</summary>
/// <param name="part">The kind of hardware part the change belongs to.</param>
/// <param name="kind">Whether the part was added, removed, or replaced.</param>
/// <param name="before">The previous hardware name, or null if the part had none before.</param>
/// <param name="after">The current hardware name, or null if the part has none now.</param>
public sealed record HardwareDiffEntry(HardwarePart part, HardwareChangeKind kind, string before, string after);

/// <summary>
/// Compares two hardware reports and produces per-part diff rows.
/// </summary>
public static class HardwareDiff
{
    /// <summary>Compares two reports part by part and returns one diff row per differing part.</summary>
    public static List<HardwareDiffEntry> compute(ClientHardwareInfo before, ClientHardwareInfo after)
    {
        // The order of these calls fixes the row order: CPU, GPU, memory, board, disk.
        List<HardwareDiffEntry> result = new();

        diff(result, HardwarePart.Cpu, "cpus", before, after, readCpus);
        diff(result, HardwarePart.Gpu, "gpus", before, after, readGpus);
        diff(result, HardwarePart.Memory, "memories", before, after, readMemories);
        diff(result, HardwarePart.Board, "board", before, after, readBoard);
        diff(result, HardwarePart.Disk, "disks", before, after, readDisks);

        return result;
    }

    /// <summary>Convenience overload that takes raw JSON.</summary>
    public static List<HardwareDiffEntry> compute(string beforeJson, string afterJson)
    {
        // Unparsable JSON and JSON that yields null both return an empty list, which callers
        // cannot tell apart from "no change".
        if (!wJson.deserialize(out ClientHardwareInfo before, beforeJson) || before == null)
        {
            return new List<HardwareDiffEntry>();
        }

        if (!wJson.deserialize(out ClientHardwareInfo after, afterJson) || after == null)
        {
            return new List<HardwareDiffEntry>();
        }

        return compute(before, after);
    }

    /// <summary>
    /// If both sides read successfully, collects the set-difference of identical parts on each side and emits one row. Identical parts on both sides are
    /// filtered out by a multiset difference, so reordering alone is not a change.
    /// </summary>
    private static void diff(List<HardwareDiffEntry> result, HardwarePart part, string failedName,
                             ClientHardwareInfo before, ClientHardwareInfo after, Func<ClientHardwareInfo, List<Item>> read)
    {
        // If the part failed to be read on either side, it is not diffed at all (avoids a false "removed" row).
        if (before.isFailed(failedName) || after.isFailed(failedName))
        {
            return;
        }

        List<Item> i1 = read(before);
        List<Item> i2 = read(after);

        // Example: before [A, A, B] and after [A, C] give removed [A, B] and added [C].
        List<Item> removed = subtract(i1, i2);
        List<Item> added = subtract(i2, i1);

        if (removed.Count == 0 && added.Count == 0)
        {
            return;
        }

        // One row per part, even when several items changed. The row is Replaced only if both
        // sides lost and gained something.
        HardwareChangeKind kind = removed.Count > 0 && added.Count > 0 ? HardwareChangeKind.Replaced
                                : added.Count > 0 ? HardwareChangeKind.Added
                                : HardwareChangeKind.Removed;

        // A memory capacity difference is shown as total sizes only.
        if (part == HardwarePart.Memory)
        {
            // Example: 8+8 GiB becomes 8 GiB, so the row is "16 GB" to "8 GB" (Removed). If 2×8
            // GiB becomes 1×16 GiB, the sums are equal and the module labels are shown instead.
            long s1 = i1.Sum(i => i.size);
            long s2 = i2.Sum(i => i.size);

            if (s1 != s2)
            {
                result.Add(new HardwareDiffEntry(part, kind, HardwareFormat.formatBinarySize(s1), HardwareFormat.formatBinarySize(s2)));

                return;
            }
        }

        // If both sides read the same, the serials are appended so the two sides can be told apart.
        bool withSerialOnly = labelOf(removed, false) == labelOf(added, false);

        // withSerialOnly can only be true when both sides are non-empty. An empty side labels as
        // null, and removed and added are never both empty here.
        result.Add(new HardwareDiffEntry(part, kind, labelOf(removed, withSerialOnly), labelOf(added, withSerialOnly)));
    }

    /// <summary>
    /// Removes parts identical to the other side as a multiset. If the counts are "2 added, 1 overlaps", the genuine "1 added" remains.
    /// </summary>
    private static List<Item> subtract(List<Item> a, List<Item> b)
    {
        // Counts per normalized key on the other side. Each match in the loop consumes one count,
        // so duplicates are matched one-for-one.
        Dictionary<string, int> counts = b.GroupBy(i => i.key).ToDictionary(g => g.Key, g => g.Count());
        List<Item> result = new();

        foreach (Item i in a)
        {
            if (counts.TryGetValue(i.key, out int n) && n > 0)
            {
                counts[i.key] = n - 1;
            }
            else
            {
                result.Add(i);
            }
        }

        return result;
    }

    /// <summary>Displays a list of items as text, with the serial tail appended if requested. Returns null for an empty list.</summary>
    private static string labelOf(List<Item> items, bool withSerial)
    {
        if (items.Count == 0)
        {
            return null;
        }

        // The tail is added only to items that carry a serial. CPU and GPU items have none, so
        // their labels never change.
        return string.Join(", ", items.Select(i => withSerial && !string.IsNullOrEmpty(i.serial) ? $"{i.label} · S/N …{tail(i.serial)}" : i.label));
    }

    private static string tail(string serial)
    {
        // Example: "ABC123456" gives "3456". Serials of four characters or fewer are shown whole.
        return serial.Length > 4 ? serial.Substring(serial.Length - 4) : serial;
    }

    #region per-part reader

    private static List<Item> readCpus(ClientHardwareInfo info)
    {
        // The CPU identity is the normalized name alone, so two identical CPUs are only
        // distinguished by their count.
        return (info.cpus ?? new List<ClientHardwareCpu>())
               .Select(c => new Item(norm(c.name), c.name ?? ""))
               .ToList();
    }

    private static List<Item> readGpus(ClientHardwareInfo info)
    {
        List<ClientHardwareGpu> all = info.gpus ?? new List<ClientHardwareGpu>();

        // If there is an entry with a device id, every entry without one that matches its name is excluded. Entries with names only remain name-based.
        HashSet<string> realNames = all.Where(g => !string.IsNullOrEmpty(g.deviceId)).Select(g => norm(g.name)).ToHashSet();
        List<Item> result = new();

        foreach (ClientHardwareGpu g in all)
        {
            bool withId = !string.IsNullOrEmpty(g.deviceId);

            if (!withId && realNames.Contains(norm(g.name)))
            {
                continue;
            }

            // Entries without a device id fall back to the name, so two cards of the same model cannot be told apart.
            string key = withId ? "ID:" + norm(g.deviceId) : "NAME:" + norm(g.name);

            // The memory size appears in the label only when memoryBytes is positive.
            result.Add(new Item(key, HardwareFormat.join(" ", g.name, HardwareFormat.formatBinarySize(g.memoryBytes)) ?? ""));
        }

        return result;
    }

    /// <summary>
    /// The slot is left out of the key, so moving the same modules between slots is not a change.
    /// </summary>
    private static List<Item> readMemories(ClientHardwareInfo info)
    {
        // The serial is part of the key, so swapping in an identical module with a different
        // serial is a change. The slot is used in the label only when manufacturer and part number
        // are both empty.
        return (info.memories ?? new List<ClientHardwareMemory>())
               .Select(m => new Item($"{norm(m.manufacturer)}|{norm(m.partNumber)}|{m.sizeBytes}|{norm(m.serial)}",
                                     HardwareFormat.join(" ",
                                                         HardwareFormat.join(" ", m.manufacturer, m.partNumber) ?? m.slot,
                                                         HardwareFormat.formatBinarySize(m.sizeBytes)) ?? "",
                                     m.serial,
                                     m.sizeBytes))
               .ToList();
    }

    private static List<Item> readBoard(ClientHardwareInfo info)
    {
        ClientHardwareBoard b = info.board;

        // A board with neither manufacturer nor product counts as absent. If the other side has a
        // board, the row is Added or Removed.
        if (b == null || (string.IsNullOrEmpty(b.manufacturer) && string.IsNullOrEmpty(b.product)))
        {
            return new List<Item>();
        }

        return new List<Item>
        {
            new($"{norm(b.manufacturer)}|{norm(b.product)}|{norm(b.serial)}", HardwareFormat.join(" ", b.manufacturer, b.product) ?? "", b.serial)
        };
    }

    private static List<Item> readDisks(ClientHardwareInfo info)
    {
        return (info.disks ?? new List<ClientHardwareDisk>())
               .Select(d => new Item($"{norm(d.model)}|{d.sizeBytes}|{norm(d.serial)}",
                                     HardwareFormat.join(" ", d.model, HardwareFormat.formatDecimalSize(d.sizeBytes) is { } s ? $"({s})" : null) ?? "",
                                     d.serial,
                                     d.sizeBytes))
               .ToList();
    }

    private static string norm(string value)
    {
        // Example: "  Intel  Core\ti7 " becomes "INTEL CORE I7". Null becomes an empty string.
        return System.Text.RegularExpressions.Regex.Replace(value?.Trim() ?? "", @"\s+", " ").ToUpperInvariant();
    }

    #endregion

    /// <summary>The display name of a hardware part.</summary>
    public static string getPartName(HardwarePart part)
    {
        // The default branch covers Disk and any unlisted value.
        return part switch
               {
                   HardwarePart.Cpu => L.i["SeatHw_SectionCpu"],
                   HardwarePart.Gpu => L.i["SeatHw_SectionGpu"],
                   HardwarePart.Memory => L.i["SeatHw_SectionMemory"],
                   HardwarePart.Board => L.i["HwChange_PartBoard"],
                   _ => L.i["SeatHw_SectionDisk"]
               };
    }

    /// <summary>The display name of a change kind.</summary>
    public static string getKindName(HardwareChangeKind kind)
    {
        return kind switch
               {
                   HardwareChangeKind.Added => L.i["HwChange_KindAdded"],
                   HardwareChangeKind.Removed => L.i["HwChange_KindRemoved"],
                   _ => L.i["HwChange_KindReplaced"]
               };
    }

    /// <summary>The display text of one side of a change.</summary>
    public static string getSideText(string label)
    {
        // An empty side has a null label (from labelOf) and is shown as the "none" text.
        return string.IsNullOrEmpty(label) ? L.i["HwChange_None"] : label;
    }

    /// <summary>One formatted diff row: part name, before and after.</summary>
    public static string formatLine(HardwareDiffEntry entry)
    {
        return L.i.f("HwChange_LineFormat", getPartName(entry.part), getSideText(entry.before), getSideText(entry.after));
    }

    /// <summary>Diff row. <see cref="key"/> is normalized and used as identity; <see cref="label"/> is for display.</summary>
    private sealed record Item(string key, string label, string serial = null, long size = 0);
}
