/*
 * Collects one trace in memory: environment facts, inventory snapshots with a fact list for each
 * item, traced events and coverage lines, all of which callers fill in before calling Save. Save
 * creates the directory if needed and builds one base name from Kind and the current UTC time to
 * the millisecond. It then writes two files under that name: a JSON serialization of the whole
 * object, and a plain-text rendering from ToText in which each nesting level adds two spaces of
 * indent.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace FeedLikeGrandma.OrbDiagnostics;

/// <summary>
/// One trace: environment facts, inventory snapshots, recorded events and coverage notes. Save
/// writes it as a readable .txt and a .json with the same name and returns the .txt path.
/// </summary>
internal sealed class DiagnosticReport
{
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Set when the report is constructed, in the round-trip "O" format; FinishedUtc and StopReason
    /// stay empty until the caller sets them, and then appear empty in the header line.
    /// </summary>
    public string StartedUtc { get; set; } = DateTime.UtcNow.ToString("O");
    public string FinishedUtc { get; set; } = string.Empty;
    public string StopReason { get; set; } = string.Empty;
    public int DroppedEvents { get; set; }
    public Dictionary<string, string> Environment { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public List<InventorySnapshot> Snapshots { get; set; } = new List<InventorySnapshot>();
    public List<TraceEntry> Events { get; set; } = new List<TraceEntry>();
    public List<string> Coverage { get; set; } = new List<string>();

    internal string Save(string directory)
    {
        Directory.CreateDirectory(directory);
        // Kind goes into the file name unchanged, so it must hold only characters that are valid
        // in a file name. The timestamp is taken here and not from StartedUtc, so the name records
        // when the report was saved.
        string name = "orb-" + Kind + "-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture);
        string textPath = Path.Combine(directory, name + ".txt");
        // The JSON is written first and holds every public property, including each item's
        // RawFlgData, which the text form never shows.
        File.WriteAllText(Path.Combine(directory, name + ".json"), JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.WriteAllText(textPath, ToText());
        return textPath;
    }

    private string ToText()
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendLine("Orb diagnostics " + Kind + " " + StartedUtc + " .. " + FinishedUtc + " (" + StopReason + ")");
        AppendFacts(builder, "", Environment);
        foreach (InventorySnapshot snapshot in Snapshots)
        {
            builder.AppendLine("[snapshot " + snapshot.Label + "]");
            AppendFacts(builder, "  ", snapshot.Facts);
            foreach (ItemSnapshot item in snapshot.Items)
            {
                builder.AppendLine("  [" + item.Label + "]");
                AppendFacts(builder, "    ", item.Facts);
            }
        }
        foreach (TraceEntry entry in Events)
        {
            // Call is formatted with the invariant culture so the number reads the same on every
            // machine.
            builder.AppendLine("[event " + entry.Call.ToString(CultureInfo.InvariantCulture) + " " + entry.Name + " " + entry.Phase + "]");
            AppendFacts(builder, "  ", entry.Facts);
        }
        // Only a positive count is printed, so the text shows nothing when no events were dropped.
        if (DroppedEvents > 0) builder.AppendLine("droppedEvents = " + DroppedEvents.ToString(CultureInfo.InvariantCulture));
        foreach (string line in Coverage) builder.AppendLine("coverage: " + line);
        return builder.ToString();
    }

    // Keeps a fact on its own "key = value" line in the text report.
    internal static string Safe(string text) => (text ?? string.Empty).Replace("\r", " ").Replace("\n", " ");

    private static void AppendFacts(StringBuilder builder, string indent, Dictionary<string, string> facts)
    {
        // Keys and values are written as they stand. A value holding a line break splits the
        // entry, so callers pass values through Safe first.
        foreach (KeyValuePair<string, string> fact in facts) builder.AppendLine(indent + fact.Key + " = " + fact.Value);
    }
}

internal sealed class InventorySnapshot
{
    public string Label { get; set; } = string.Empty;
    public Dictionary<string, string> Facts { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    public List<ItemSnapshot> Items { get; set; } = new List<ItemSnapshot>();
}

internal sealed class ItemSnapshot
{
    public string Label { get; set; } = string.Empty;
    public Dictionary<string, string> Facts { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
    /// <summary>
    /// Only the JSON output carries these entries, because ToText never reads them.
    /// </summary>
    public Dictionary<string, string> RawFlgData { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
}

internal sealed class TraceEntry
{
    public string Name { get; set; } = string.Empty;
    public string Phase { get; set; } = string.Empty;
    public int Call { get; set; }
    public Dictionary<string, string> Facts { get; set; } = new Dictionary<string, string>(StringComparer.Ordinal);
}
