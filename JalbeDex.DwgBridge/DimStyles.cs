/*
 * Reads a CAD document's dimension style table into a registry and resolves an entity's dimension
 * style against it. Read walks the table once, indexing each row under its trimmed name and its
 * normalized handle, and builds a snapshot of the row's scalar public properties plus its text
 * style name and font. Resolve uses the map that Read built, so a registry must come from Read
 * first. Both methods try alternative property names for each value.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;

namespace JalbeDex.DwgBridge;

internal sealed record DimStyleSnapshot(string Name, string Handle, string TextStyle, string TextFont, IReadOnlyList<KeyValuePair<string, string>> Properties);

internal sealed class DimStyleRegistry
{
    private readonly IReadOnlyDictionary<string, object> rows;
    /// <summary>
    /// Counts every enumerated row; any bad row throws, so on success this equals Snapshots.Count.
    /// </summary>
    internal int Count { get; }
    internal IReadOnlyList<DimStyleSnapshot> Snapshots { get; }
    private DimStyleRegistry(Dictionary<string, object> entries, int count, List<DimStyleSnapshot> snapshots) { rows = new ReadOnlyDictionary<string, object>(entries); Count = count; Snapshots = snapshots.AsReadOnly(); }
    /// <summary>
    /// Normalizes a handle: " 0x00A1f " becomes "A1F", while "000" becomes "0" because one
    /// character is always kept. Padded and prefixed spellings of a handle therefore share one key.
    /// </summary>
    private static string HandleKey(string raw) { var s = raw.Trim(); if (s.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) s = s[2..]; while (s.Length > 1 && s[0] == '0') s = s[1..]; return s.ToUpperInvariant(); }
    internal static DimStyleRegistry Read(object document)
    {
        // Names and handles share one case-insensitive map. Handles are stored under a line-break
        // prefix, which no trimmed name starts with.
        var rows = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase); var table = CadAccess.TryGet(document, "DimensionStyles") ?? CadAccess.TryGet(document, "DimStyles");
        var count = 0; List<DimStyleSnapshot> snapshots = new();
        foreach (var row in CadAccess.Enumerate(table)) {
            count++; var name = CadAccess.String(CadAccess.TryGet(row, "Name")).Trim(); var handle = CadAccess.String(CadAccess.TryGet(row, "Handle")).Trim();
            if (name.Length > 0 && !rows.TryAdd(name, row)) throw new InvalidDataException("Duplicate DIMSTYLE name: " + name);
            if (handle.Length > 0 && !rows.TryAdd("\n" + HandleKey(handle), row)) throw new InvalidDataException("Duplicate DIMSTYLE handle: " + handle);
            // This check runs after the map inserts, but it throws, so the partly filled map is
            // discarded along with the registry.
            if (name.Length == 0 || name.Contains('\n') || name.Contains('\r')) throw new InvalidDataException("DIMSTYLE table row has an invalid name");
            if (snapshots.Count >= 100000) throw new InvalidDataException("DIMSTYLE table exceeds limit");
            var props = new List<KeyValuePair<string,string>>();
            // Sorting ordinally gives every snapshot a stable property order; at most 256
            // properties are kept per row.
            foreach (var prop in row.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => p.Name, StringComparer.Ordinal))
            {
                if (!prop.CanRead || prop.GetIndexParameters().Length != 0 || props.Count >= 256) continue;
                var type = Nullable.GetUnderlyingType(prop.PropertyType) ?? prop.PropertyType;
                if (type != typeof(string) && type != typeof(bool) && !type.IsEnum && !type.IsPrimitive) continue;
                // A getter that throws only skips that property, not the row.
                object? value; try { value = prop.GetValue(row); } catch { continue; }
                if (value is null) continue;
                // Enums are written as their integer value, so a member whose value is 3 becomes
                // "3". Other values use the invariant culture, so 1.5 stays "1.5".
                var text = type.IsEnum ? Convert.ToInt64(value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty;
                // Values longer than 4096 characters or containing line breaks are dropped, so
                // each snapshot value fits on one line.
                if (text.Length > 4096 || text.Contains('\n') || text.Contains('\r')) continue;
                props.Add(new(prop.Name, text));
            }
            var style = CadAccess.TryGet(row, "Style") ?? CadAccess.TryGet(row, "TextStyle");
            var textStyle = CadAccess.String(CadAccess.TryGet(style, "Name"));
            var textFont = CadAccess.String(CadAccess.TryGet(style, "Filename") ?? CadAccess.TryGet(style, "FontFileName"));
            var bigFont = CadAccess.String(CadAccess.TryGet(style, "BigFontFilename"));
            // A big font is appended after a comma, for example "txt.shx,big.shx".
            if (bigFont.Length > 0) textFont += "," + bigFont;
            snapshots.Add(new(name, handle, textStyle, textFont, props));
        }
        return new DimStyleRegistry(rows, count, snapshots);
    }
    internal object? Resolve(object entity)
    {
        var style = CadAccess.TryGet(entity, "Style") ?? CadAccess.TryGet(entity, "DimensionStyle");
        // If the entity's style is itself a string, that string is used as the name.
        var name = CadAccess.String(CadAccess.TryGet(style, "Name") ?? CadAccess.TryGet(entity, "DimensionStyleName") ?? CadAccess.TryGet(entity, "DimStyleName") ?? (style is string ? style : null)).Trim();
        var handle = CadAccess.String(CadAccess.TryGet(style, "Handle") ?? CadAccess.TryGet(entity, "DimensionStyleHandle") ?? CadAccess.TryGet(entity, "DimStyleHandle")).Trim();
        // A handle match wins over a name match. If neither matches, the entity's own style value
        // is returned, which may be null.
        if (handle.Length > 0 && rows.TryGetValue("\n" + HandleKey(handle), out var byHandle)) return byHandle;
        return name.Length > 0 && rows.TryGetValue(name, out var byName) ? byName : style;
    }
}
