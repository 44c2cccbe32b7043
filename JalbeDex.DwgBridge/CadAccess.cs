/*
 * Reads CAD object properties by name through case-insensitive reflection and converts the values
 * leniently, returning fallbacks instead of throwing. It also derives each entity's drawing order
 * within its owning block record. That order uses the sort table's handles, read from its private
 * sorter field, and falls back to GetSortedEntities or plain handle order. PropertyInfo lookups
 * are cached per runtime type and name. Paint-order maps are built lazily, once per block record,
 * and are held weakly.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using ACadSharp;
using ACadSharp.Objects;
using ACadSharp.Tables;

namespace JalbeDex.DwgBridge;
// ACadSharp exposes strongly typed objects. These helpers keep property names in one place.
internal static class CadAccess
{
    /// <summary>
    /// This is null if the field does not exist, and SortedEntities then uses GetSortedEntities
    /// instead.
    /// </summary>
    private static readonly FieldInfo SortersField =
        typeof(SortEntitiesTable).GetField("_sorters", BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly ConditionalWeakTable<BlockRecord, Lazy<PaintOrderMap>> PaintOrders = new();

    internal static IEnumerable<ACadSharp.Entities.Entity> SortedEntities(BlockRecord block)
    {
        var table = block.SortEntitiesTable;
        if (table is null) { return block.Entities.OrderBy(e => e.Handle); }
        if (SortersField?.GetValue(table) is not IEnumerable<SortEntitiesTable.Sorter> sorters)
        { return block.GetSortedEntities(); }
        var handles = new Dictionary<ACadSharp.Entities.Entity, ulong>();
        // TryAdd keeps the first sort handle for an entity listed twice; entities absent from the
        // table sort by their own handle.
        foreach (var sorter in sorters) { handles.TryAdd(sorter.Entity, sorter.SortHandle); }
        return block.Entities.OrderBy(e => handles.GetValueOrDefault(e, e.Handle));
    }

    /// <summary>
    /// Returns a 1-based position in the owner's sorted order, or 0 when there is no BlockRecord
    /// owner or the entity is not in the map. Lazy with ExecutionAndPublication builds each map
    /// once even under parallel calls.
    /// </summary>
    internal static ulong DrawingOrder(object entity) =>
        (entity as ACadSharp.Entities.Entity)?.Owner is BlockRecord owner
            ? PaintOrders.GetValue(owner, static b => new Lazy<PaintOrderMap>(
                () => new PaintOrderMap(b), LazyThreadSafetyMode.ExecutionAndPublication)).Value.Orders.GetValueOrDefault(entity)
            : 0UL;

    private sealed class PaintOrderMap
    {
        internal readonly Dictionary<object, ulong> Orders;

        public PaintOrderMap(BlockRecord block) => Orders = SortedEntities(block)
            .Select((e, i) => (Entity: e, Order: (ulong)i + 1UL))
            .ToDictionary(x => (object)x.Entity,
                x => x.Order, ReferenceEqualityComparer.Instance);
    }

    private static readonly ConcurrentDictionary<(Type Type, string Name), Lazy<PropertyInfo>> PropertyCache = new();

    internal static object Get(object value, string name)
    {
        if (value is null) { return null; }
        var key = (value.GetType(), name);
        // A missing property caches a null PropertyInfo, so Get returns null for it; exceptions
        // thrown by a getter still escape, and TryGet catches those.
        return PropertyCache.GetOrAdd(key, static k => new Lazy<PropertyInfo>(
            () => k.Type.GetProperty(k.Name, BindingFlags.IgnoreCase | BindingFlags.Instance | BindingFlags.Public), LazyThreadSafetyMode.ExecutionAndPublication)).Value?.GetValue(value);
    }
    internal static object TryGet(object value, string name)
    {
        try { return Get(value, name); } catch { return null; }
    }
    internal static IEnumerable<object> Enumerate(object value)
    {
        // A value that is not enumerable yields nothing, and null items are skipped.
        if (value is IEnumerable enumerable)
        { foreach (var item in enumerable) { if (item is not null) { yield return item; } } }
    }
    internal static string String(object value) => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
    internal static double Double(object value, double fallback = 0)
    {
        try { return value is null ? fallback : Convert.ToDouble(value, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }
    internal static bool Bool(object value)
    {
        try { return value is not null && Convert.ToBoolean(value); }
        catch { return false; }
    }
    internal static bool BoolProperty(object value, string name, bool fallback) =>
        Get(value, name) is { } property ? Bool(property) : fallback;
    internal static (double x, double y) XY(object value) => (Double(Get(value, "X")), Double(Get(value, "Y")));
    internal static (double x, double y, double z) XYZ(object value) =>
        (Double(Get(value, "X")), Double(Get(value, "Y")), Double(Get(value, "Z")));
    internal static int Int(object value, int fallback = 0)
    {
        try { return value is null ? fallback : Convert.ToInt32(value, CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }
    internal static void ReadXY(object value, out double x, out double y) { var point = XY(value); x = point.x; y = point.y; }
    internal static string Handle(object value) => String(Get(value, "Handle"));
    internal static uint Color(object color)
    {
        // A missing channel defaults to 255, and values are truncated and clamped. For example,
        // R=300, G missing, B=-5 gives 255, 255, 0, which packs as 0xFFFF00.
        var r = Math.Clamp((int)Double(Get(color, "R"), 255), 0, 255);
        var g = (uint)Math.Clamp((int)Double(Get(color, "G"), 255), 0, 255);
        var b = (uint)Math.Clamp((int)Double(Get(color, "B"), 255), 0, 255);
        return ((uint)r << 16) | (g << 8) | b;
    }
    // Cheap property-based element count.
    internal static int CheapCount(object value)
    {
        // Returns -1 when no count can be read or converted, and clamps negative counts to 0.
        if (value is null) return 0;
        if (value is ICollection c) return c.Count;
        var p = Get(value, "Count");
        if (p is null) return -1; // unknown collection
        try { return Math.Max(0, Convert.ToInt32(p, CultureInfo.InvariantCulture)); } catch { return -1; }
    }
}
