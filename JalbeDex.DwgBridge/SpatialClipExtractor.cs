/*
 * Finds a spatial clip filter attached to a CAD block reference by walking its object graph
 * through reflection, reads the boundary polygon and its enabled and inverted flags, and maps the
 * polygon into block coordinates using the filter's stored transforms. TryExtract runs a bounded
 * breadth-first search from a set of root member names and hands each object whose type name
 * mentions a spatial filter to TryDecodeFilter. TryDecodeFilter reads the points, expands
 * two-point rectangles, cleans the polygon and calls TryNormalizeOwnerLocal. Matrices are read by
 * member name (M00 through M33), accepted in either row or column layout, and checked for
 * invertibility before use. Extraction catches exceptions and reports failure as false, while
 * SelfTest throws on the first mismatch.
 */
using System.Globalization;
using System.Reflection;

namespace JalbeDex.DwgBridge;

// Extract exact INSERT SpatialFilter boundaries without changing the actual
// placement, visibility, or CAD geometry.
internal static class SpatialClipExtractor {
/// <summary>
/// Checks the transform path with hand-built matrices and throws InvalidOperationException on the
/// first failed expectation; the insert object is passed along, but the expected results depend
/// only on the two stored matrices.
/// </summary>
internal static void SelfTest() {
    void Require(bool ok, string message) { if (!ok) throw new InvalidOperationException(message); }

    var block = new[] { (110.0, 220.0), (130.0, 220.0), (130.0, 260.0), (110.0, 260.0) };
    var insert = new { InsertPoint = new { X = 700.0, Y = 900.0, Z = 0.0 }, XScale = 1.0, YScale = 1.0, Rotation = 0.0 };
    // With an identity forward matrix and an inverse that translates by (-100,-200), the first
    // corner (110,220) must land at (10,20); the insert point (700,900) plays no part.
    var stored = new { InsertTransform = new TestMatrix(), InverseInsertTransform = new TestMatrix { M03 = -100, M13 = -200 } };
    Require(TryNormalizeOwnerLocal(stored, insert, block, out var modelToBlock),
        "moved clip decode");
    Require(Math.Abs(modelToBlock[0].Item1 - 10) < 1e-9 &&
            Math.Abs(modelToBlock[0].Item2 - 20) < 1e-9,
        "clip must use original INSERT inverse");

    // The historical separately-mirrored layout is translation-only here, so it
    // remains decodable and must reproduce the exact original-INSERT result.
    var original = new TestMatrix();
    var mirrored = new TestMatrix();
    // Putting the translation in M30 and M31 fills the bottom row, which fails the affine test as
    // stored, so TryCanonicalAffine transposes it and the same (10,20) must come out.
    mirrored.M30 = -100;
    mirrored.M31 = -200;
    Require(TryNormalizeOwnerLocal(new { InsertTransform = original, InverseInsertTransform = mirrored }, insert, block, out var legacyLocal) &&
            legacyLocal.SequenceEqual(modelToBlock), "legacy affine layout");

    // Scale, then translate: 0.5*110-50 = 5 and 0.25*220-50 = 5.
    var direct = new { InsertTransform = new TestMatrix(), InverseInsertTransform = new TestMatrix { M00 = .5, M11 = .25, M03 = -50, M13 = -50 } };
    Require(TryNormalizeOwnerLocal(direct, insert, block, out var directLocal) &&
            Math.Abs(directLocal[0].Item1 - 5) < 1e-9 &&
            Math.Abs(directLocal[0].Item2 - 5) < 1e-9, "original nonuniform scale");

    // Zeroing M00 empties the forward matrix's first column, so TryInverse4 finds no pivot and the
    // conversion must fail.
    Require(!TryNormalizeOwnerLocal(
        new { InsertTransform = new TestMatrix { M00 = 0 }, InverseInsertTransform = new TestMatrix() },
        insert,
        block,
        out _), "singular boundary transform");

    Console.WriteLine("Spatial clip original-transform self-test PASS");
}

/// <summary>
/// Members on the insert where the search starts; each one found becomes a depth-0 queue entry.
/// </summary>
private static readonly string[] RootNames = {
    "ExtensionDictionary", "XDictionary", "ExtensionData", "Dictionary",
    "Filters", "SpatialFilter", "Filter",
};
/// <summary>
/// Members followed from any inspected object to reach nested dictionaries and filter definitions.
/// </summary>
private static readonly string[] ChildNames = {
    "Entries", "Items", "Values", "Objects", "Children", "Filters",
    "SpatialFilter", "Filter", "Definition",
};
/// <summary>
/// Members probed in this order for the boundary point list; the first that yields at least three
/// distinct points wins.
/// </summary>
private static readonly string[] PointNames = {
    "Points", "BoundaryPoints", "DefinitionPoints", "Vertices", "ClipBoundary",
    "Boundary", "Polygon",
};

/// <summary>
/// Returns true on the first spatial filter that decodes, and false when none does within 96
/// inspected objects or when any reflective access throws.
/// </summary>
internal static bool TryExtract(object insert, out NClipBoundary clip) {
    clip = default!;
    try {
        var queue = new Queue<(object value, int depth)>();
        // Reference equality makes each object count once even if it overrides Equals, and it cuts
        // cycles in the object graph.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        foreach (var name in RootNames) {
            var root = CadAccess.TryGet(insert, name);
            if (root != null) queue.Enqueue((root, 0));
        }
        var inspected = 0;
        while (queue.Count > 0 && inspected < 96) {
            var (raw, depth) = queue.Dequeue();
            if (raw == null || !seen.Add(raw)) continue;
            inspected++;
            // A matching object that fails to decode is still expanded, so a nested definition can
            // still be found.
            if (raw.GetType().Name.ToUpperInvariant().Contains("SPATIALFILTER") &&
                TryDecodeFilter(raw, insert, out clip)) return true;
            // Objects at depth 4 are inspected but not expanded.
            if (depth >= 4) continue;
            foreach (var item in SafeEnumerate(raw)) {
                var key = CadAccess.String(CadAccess.TryGet(item, "Key"));
                // Dictionary entries expose Key and Value; other items fall back to themselves.
                var value = CadAccess.TryGet(item, "Value") ?? CadAccess.TryGet(item, "Object") ?? item;
                // Entries whose key or type hints at a spatial filter are followed at any
                // expandable depth; unrelated entries are followed only from depth 0 or 1, which
                // keeps the search narrow.
                if (key.Contains("SPATIAL", StringComparison.OrdinalIgnoreCase) ||
                    value.GetType().Name.Contains("SpatialFilter", StringComparison.OrdinalIgnoreCase))
                    queue.Enqueue((value, depth + 1));
                else if (depth < 2) queue.Enqueue((value, depth + 1));
            }
            foreach (var name in ChildNames) {
                var child = CadAccess.TryGet(raw, name);
                // Skips a member that returns its own owner, such as a self-referencing
                // Definition.
                if (child != null && child != raw) queue.Enqueue((child, depth + 1));
            }
        }
    } catch { }
    return false;
}

private static bool TryDecodeFilter(object filter, object insert, out NClipBoundary clip) {
    clip = default!;
    var definition = CadAccess.TryGet(filter, "Definition") ?? filter;
    var enabledValue = CadAccess.TryGet(definition, "Enabled") ??
        CadAccess.TryGet(definition, "IsEnabled") ??
        CadAccess.TryGet(filter, "Enabled") ?? CadAccess.TryGet(filter, "IsEnabled");
    // A missing enabled flag counts as enabled.
    bool enabled = enabledValue == null || CadAccess.Bool(enabledValue);
    bool inverted = CadAccess.Bool(CadAccess.TryGet(filter, "Inverted") ??
        CadAccess.TryGet(filter, "IsInverted") ?? CadAccess.TryGet(definition, "Inverted") ??
        CadAccess.TryGet(definition, "IsInverted"));
    foreach (var name in PointNames) {
        var pointSource = CadAccess.TryGet(definition, name) ?? CadAccess.TryGet(filter, name);
        if (pointSource == null) continue;
        var points = ReadPoints(pointSource);
        // Two points are taken as opposite rectangle corners: (0,0) and (10,5) become
        // (0,0),(10,0),(10,5),(0,5).
        if (points.Length == 2) points = new[] {
            (points[0].Item1, points[0].Item2), (points[1].Item1, points[0].Item2),
            (points[1].Item1, points[1].Item2), (points[0].Item1, points[1].Item2),
        };
        points = NormalizePolygon(points);
        // Fewer than three distinct points enclose no area, so the next member name is tried.
        if (points.Length < 3) continue;
        // If the transforms are absent or unusable, the boundary stays in the filter's own
        // coordinates.
        if (TryNormalizeOwnerLocal(filter, insert, points, out var local))
            points = local;
        clip = new NClipBoundary(enabled, inverted, points);
        return true;
    }
    return false;
}

/// <summary>
/// Maps each boundary point through the filter's forward transform and then the stored inverse into
/// block space; on false, local is still the raw array.
/// </summary>
private static bool TryNormalizeOwnerLocal(
    object filter, object insert, (double X, double Y)[] raw, out (double X, double Y)[] local) {
    // Keep the raw boundary if the filter does not provide both transforms.
    local = raw;
    var filterTransform = CadAccess.TryGet(filter, "InsertTransform");
    if (filterTransform == null)
        filterTransform = CadAccess.TryGet(filter, "ClipBoundTransform") ??
            CadAccess.TryGet(filter, "ClipBoundaryTransform");
    // The stored inverse is used as given; it is not computed from the forward matrix.
    var inverseTransform = CadAccess.TryGet(filter, "InverseInsertTransform") ??
        CadAccess.TryGet(filter, "InverseBlockTransform");
    if (!TryReadMatrix4(filterTransform, out var filterToWorldStored) ||
        !TryReadMatrix4(inverseTransform, out var worldToBlockStored)) return false;
    if (!TryCanonicalAffine(filterToWorldStored, out var filterToWorld) ||
        !TryCanonicalAffine(worldToBlockStored, out var worldToBlock)) return false;
    // A singular forward transform is rejected. Each point is mapped from filter space through
    // InsertTransform and then through InverseInsertTransform into block coordinates.
    if (!TryInverse4(filterToWorld, out _)) return false;
    var normalized = new (double X, double Y)[raw.Length];
    for (var i = 0; i < raw.Length; i++) {
        // z=0 and w=1 treat each point as a position, so the translation column applies.
        var inWorld = Apply(filterToWorld, raw[i].X, raw[i].Y, 0, 1);
        var inBlock = Apply(worldToBlock, inWorld.x, inWorld.y, inWorld.z, inWorld.w);
        // Dividing by w keeps a projective bottom row usable; a w near zero would send the point
        // to infinity, so it is rejected.
        if (!double.IsFinite(inBlock.w) || Math.Abs(inBlock.w) < 1e-15) return false;
        var x = inBlock.x / inBlock.w;
        var y = inBlock.y / inBlock.w;
        if (!double.IsFinite(x) || !double.IsFinite(y) ||
            Math.Abs(x) > 1e15 || Math.Abs(y) > 1e15) return false;
        normalized[i] = (x, y);
    }
    normalized = NormalizePolygon(normalized);
    // A transform that merges adjacent points, for example a zero scale on one axis, changes the
    // count, and the result is then rejected rather than returned with a different shape.
    if (normalized.Length != raw.Length) return false;
    local = normalized;
    return true;
}

/// <summary>
/// Accepts the matrix if its bottom row is (0,0,0,1) as stored, and otherwise tries its transpose,
/// so both layouts end in the form Apply expects, with the translation in column 3.
/// </summary>
private static bool TryCanonicalAffine(double[,] stored, out double[,] matrix) {
    static bool Affine(double[,] m) =>
        Math.Abs(m[3, 0]) < 1e-12 && Math.Abs(m[3, 1]) < 1e-12 &&
        Math.Abs(m[3, 2]) < 1e-12 && Math.Abs(m[3, 3] - 1) < 1e-12;
    matrix = Canonical(stored, transpose: false);
    if (Affine(matrix)) return true;
    matrix = Canonical(stored, transpose: true);
    return Affine(matrix);
}

/// <summary>
/// Field names follow the M{row}{col} pattern that TryReadMatrix4 probes, and the defaults form the
/// identity.
/// </summary>
private sealed class TestMatrix {
    public double M00 = 1, M01, M02, M03;
    public double M10, M11 = 1, M12, M13;
    public double M20, M21, M22 = 1, M23;
    public double M30, M31, M32, M33 = 1;
}

/// <summary>
/// Starts from identity, so up to four missing members keep identity values; a 3x4 matrix with M00
/// to M23 gives seen=12, and row 3 stays 0,0,0,1.
/// </summary>
private static bool TryReadMatrix4(object? value, out double[,] m) {
    m = new double[4, 4];
    for (var i = 0; i < 4; i++) m[i, i] = 1;
    if (value == null) return false;
    var seen = 0;
    for (var r = 0; r < 4; r++)
        for (var c = 0; c < 4; c++)
            if (TryMatrixMember(value, $"M{r}{c}", out var item)) { m[r, c] = item; seen++; }
    return seen >= 12;
}

private static bool TryMatrixMember(object matrix, string name, out double value) {
    value = 0;
    try {
        var type = matrix.GetType();
        // IgnoreCase lets m00 match M00; a public field is preferred over a property of the same
        // name.
        var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
        var raw = type.GetField(name, flags)?.GetValue(matrix)
            ?? type.GetProperty(name, flags)?.GetValue(matrix);
        if (raw == null) return false;
        // A value that cannot be converted lands in the catch and counts as missing.
        value = Convert.ToDouble(raw, CultureInfo.InvariantCulture);
        return double.IsFinite(value) && Math.Abs(value) <= 1e15;
    } catch { return false; }
}

/// <summary>
/// Builds a new array so transposing leaves the stored matrix unchanged.
/// </summary>
private static double[,] Canonical(double[,] stored, bool transpose) {
    var m = new double[4, 4];
    for (var r = 0; r < 4; r++)
        for (var c = 0; c < 4; c++)
            m[r, c] = transpose ? stored[c, r] : stored[r, c];
    return m;
}

/// <summary>
/// Multiplies m by the column vector (x,y,z,w).
/// </summary>
private static (double x, double y, double z, double w) Apply(
    double[,] m, double x, double y, double z, double w) {
    return (
        m[0, 0] * x + m[0, 1] * y + m[0, 2] * z + m[0, 3] * w,
        m[1, 0] * x + m[1, 1] * y + m[1, 2] * z + m[1, 3] * w,
        m[2, 0] * x + m[2, 1] * y + m[2, 2] * z + m[2, 3] * w,
        m[3, 0] * x + m[3, 1] * y + m[3, 2] * z + m[3, 3] * w);
}

/// <summary>
/// Gauss-Jordan on the augmented matrix [source | I]: once the left half becomes the identity, the
/// right half is the inverse. Returns false when a pivot is at or below 1e-15 or an entry is not
/// finite.
/// </summary>
private static bool TryInverse4(double[,] source, out double[,] inverse) {
    inverse = new double[4, 4];
    var a = new double[4, 8];
    for (var r = 0; r < 4; r++)
        for (var c = 0; c < 4; c++) {
            a[r, c] = source[r, c];
            a[r, c + 4] = r == c ? 1 : 0;
        }
    for (var col = 0; col < 4; col++) {
        // Gauss-Jordan with partial pivoting: stable for ordinary move/rotate/
        // scale CAD transforms and exact enough for georeferencing coordinates.
        var pivot = col;
        var pivotAbs = Math.Abs(a[pivot, col]);
        // Chooses the row with the largest magnitude at or below col as the pivot.
        for (var r = col + 1; r < 4; r++) {
            var abs = Math.Abs(a[r, col]);
            if (abs > pivotAbs) { pivotAbs = abs; pivot = r; }
        }
        if (pivotAbs <= 1e-15 || !double.IsFinite(pivotAbs)) return false;
        if (pivot != col)
            for (var c = 0; c < 8; c++) {
                var tmp = a[pivot, c];
                a[pivot, c] = a[col, c];
                a[col, c] = tmp;
            }
        var d = a[col, col];
        // Scales the pivot row so its pivot is 1, then clears that column from every other row.
        for (var c = 0; c < 8; c++) a[col, c] /= d;
        for (var r = 0; r < 4; r++) {
            if (r == col) continue;
            var factor = a[r, col];
            // Negligible factors are skipped because subtracting them changes nothing.
            if (Math.Abs(factor) <= 1e-30) continue;
            for (var c = 0; c < 8; c++) a[r, c] -= factor * a[col, c];
        }
    }
    for (var r = 0; r < 4; r++)
        for (var c = 0; c < 4; c++) {
            inverse[r, c] = a[r, c + 4];
            if (!double.IsFinite(inverse[r, c])) return false;
        }
    return true;
}

/// <summary>
/// Each enumerated item may hold X and Y directly or under Point or Location; a missing coordinate
/// reads as NaN and the item is dropped.
/// </summary>
private static (double X, double Y)[] ReadPoints(object source) {
    var output = new List<(double X, double Y)>();
    foreach (var raw in SafeEnumerate(source)) {
        var point = CadAccess.TryGet(raw, "Point") ?? CadAccess.TryGet(raw, "Location") ?? raw;
        var x = CadAccess.Double(CadAccess.TryGet(point, "X"), double.NaN);
        var y = CadAccess.Double(CadAccess.TryGet(point, "Y"), double.NaN);
        if (double.IsFinite(x) && double.IsFinite(y) && Math.Abs(x) <= 1e15 && Math.Abs(y) <= 1e15) output.Add((x, y));
    }
    // If the source yields no points itself, its Points or Vertices member is tried, which covers
    // a polygon object that wraps its vertex list.
    if (output.Count == 0) {
        var list = CadAccess.TryGet(source, "Points") ?? CadAccess.TryGet(source, "Vertices");
        if (list != null && list != source) foreach (var raw in SafeEnumerate(list)) {
            var point = CadAccess.TryGet(raw, "Point") ?? CadAccess.TryGet(raw, "Location") ?? raw;
            var x = CadAccess.Double(CadAccess.TryGet(point, "X"), double.NaN);
            var y = CadAccess.Double(CadAccess.TryGet(point, "Y"), double.NaN);
            if (double.IsFinite(x) && double.IsFinite(y)) output.Add((x, y));
        }
    }
    return output.ToArray();
}

/// <summary>
/// Drops consecutive duplicates and a closing vertex equal to the first:
/// (0,0),(1,0),(1,0),(1,1),(0,0) becomes (0,0),(1,0),(1,1). Repeats that are not adjacent are kept.
/// </summary>
private static (double X, double Y)[] NormalizePolygon((double X, double Y)[] input) {
    if (input.Length == 0) return input;
    var cleaned = new List<(double X, double Y)>(input.Length);
    foreach (var point in input) if (cleaned.Count == 0 || !SamePoint(cleaned[^1], point)) cleaned.Add(point);
    // The count>2 guard keeps a two-point input intact.
    if (cleaned.Count > 2 && SamePoint(cleaned[0], cleaned[^1])) cleaned.RemoveAt(cleaned.Count - 1);
    return cleaned.ToArray();
}

/// <summary>
/// The tolerance is absolute and does not scale with coordinate magnitude.
/// </summary>
internal static bool SamePoint((double X, double Y) a, (double X, double Y) b) =>
    Math.Abs(a.X - b.X) <= 1e-12 && Math.Abs(a.Y - b.Y) <= 1e-12;

/// <summary>
/// Enumerates without throwing: an error ends the sequence early and null items are skipped. The
/// try blocks wrap only GetEnumerator, MoveNext and Current because C# forbids yield return inside
/// a try that has a catch.
/// </summary>
private static IEnumerable<object> SafeEnumerate(object? value) {
    // Strings are excluded so they are not walked character by character.
    if (value == null || value is string) yield break;
    // Dictionaries yield their enumerator's entries, which TryExtract reads as Key and Value; this
    // branch always ends in yield break, so a dictionary never reaches the general path.
    if (value is System.Collections.IDictionary dictionary) {
        System.Collections.IEnumerator? entries;
        try { entries = dictionary.GetEnumerator(); } catch { yield break; }
        while (true) {
            object? entry;
            try { if (entries == null || !entries.MoveNext()) yield break; entry = entries.Current; }
            catch { yield break; }
            if (entry != null) yield return entry;
        }
    }
    System.Collections.IEnumerator? values;
    try { values = (value as System.Collections.IEnumerable)?.GetEnumerator(); }
    catch { yield break; }
    if (values == null) yield break;
    while (true) {
        object? item;
        try { if (!values.MoveNext()) yield break; item = values.Current; }
        catch { yield break; }
        if (item != null) yield return item;
    }
}
}
