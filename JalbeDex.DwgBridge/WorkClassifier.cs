/*
 * Turns the entities of block definitions, model space and viewports of extra spaces into work
 * items, then plans how to schedule them. Classify visits definitions first and roots second, so a
 * root entity that shares an object or handle with a definition can be dropped instead of being
 * staged twice. For each entity, CreateItem estimates a payload, packs kind, payload bucket and
 * trait bits into a 12-bit signature, and reads lane, base cost and GPU eligibility from a table
 * built once per process. Add folds each item into running totals. FinalizeStatistics then derives
 * worker and chunk recommendations, and BuildLayerRegionPartitions uses them to tag region keys
 * and split the item list into contiguous partitions.
 */
namespace JalbeDex.DwgBridge;

/// <summary>
/// Classifies every emitted entity before serialization or interpretation.
/// The 12-bit signature is a perfect hash: bits 0-3 kind, bits 4-6 payload
/// magnitude bucket, bits 7-11 orthogonal trait flags. A dense 4096-entry
/// table is built once and the hot paths perform O(1) dispatch loads.
/// </summary>
internal static class WorkClassifier
{
    /// <summary>
    /// Has one entry for every 12-bit code; EncodeSignature never exceeds 0xFFF (bits 0-11), so
    /// indexing it with a signature always stays in range.
    /// </summary>
    private static readonly Dispatch[] DispatchLut = BuildDispatchLut();

    /// <summary>
    /// Returns items in visit order with aggregate statistics. groupOwners maps a trimmed root
    /// handle to an owner id, and a positive nativeWorkerBudget overrides the computed worker
    /// count.
    /// </summary>
    internal static WorkClassification Classify(
        object modelSpace,
        IReadOnlyList<object> blockObjects,
        IReadOnlyDictionary<string, uint> layerMap,
        ulong requestId,
        IReadOnlyList<object>? extraRootSpaces = null,
        int nativeWorkerBudget = 0,
        IReadOnlyDictionary<string, int>? groupOwners = null)
    {
        var result = new WorkClassification();
        int ordinal = 0;
        // Sums the cheap counts of all spaces only to presize Items. Negative counts are ignored,
        // and an addition is skipped if it would pass int.MaxValue, so the cast below stays within
        // int.
        long estimatedTotal = Math.Max(0, CadAccess.CheapCount(CadAccess.Get(modelSpace, "Entities")));
        foreach (object block in blockObjects)
        {
            int estimated = CadAccess.CheapCount(CadAccess.Get(block, "Entities"));
            if (estimated > 0 && estimatedTotal <= int.MaxValue - estimated)
                estimatedTotal += estimated;
        }
        if (extraRootSpaces is not null)
        {
            foreach (object space in extraRootSpaces)
            {
                int estimated = CadAccess.CheapCount(CadAccess.Get(space, "Entities"));
                if (estimated > 0 && estimatedTotal <= int.MaxValue - estimated)
                    estimatedTotal += estimated;
            }
        }
        if (estimatedTotal > 0) result.Items.EnsureCapacity((int)estimatedTotal);
        // Deduplicates by object identity across all spaces; distinct objects with equal handles
        // are not merged here.
        var seen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var definitionOwned = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var definitionOwnedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Ownership is recorded before any filter, so clip metadata and attributes inside a
        // definition still mark their handles as definition-owned.
        void AddDefinitionEntity(object entity, int ownerBlock)
        {
            RememberDefinitionOwnership(entity, definitionOwned, definitionOwnedHandles);
            if (EntityNormalizer.IsSpatialClipMetadata(entity)) { result.SpatialClipMetadataSkipped++; return; }
            if (EntityNormalizer.IsInsertAttribute(entity)) return;
            if (!seen.Add(entity)) return;
            Add(entity, ownerBlock, ordinal++, layerMap, result);
            result.DefinitionEntities++;
        }

        // The leak check runs first: a root entity that is a definition object, or shares its
        // handle case-insensitively, is counted as quarantined and never staged.
        void AddRootEntity(object entity)
        {
            if (IsDefinitionOwnershipLeak(entity, definitionOwned, definitionOwnedHandles))
            {
                result.QuarantinedDefinitionLeaks++;
                return;
            }
            if (EntityNormalizer.IsSpatialClipMetadata(entity)) { result.SpatialClipMetadataSkipped++; return; }
            if (EntityNormalizer.IsInsertAttribute(entity)) return;
            if (!seen.Add(entity)) return;
            string handle = CadAccess.String(CadAccess.TryGet(entity, "Handle")).Trim();
            // Entities without a group owner get -1, which leaves the block-owned signature bit
            // clear.
            int owner = groupOwners is not null && groupOwners.TryGetValue(handle, out int ownerId)
                ? ownerId : -1;
            Add(entity, owner, ordinal++, layerMap, result);
            result.RootEntities++;
        }

        // Definitions must be walked before any root space; otherwise the ownership sets would
        // still be empty when roots are checked and leaks would pass.
        for (int blockIndex = 0; blockIndex < blockObjects.Count; blockIndex++)
        {
            foreach (object entity in CadAccess.Enumerate(CadAccess.Get(blockObjects[blockIndex], "Entities")))
                AddDefinitionEntity(entity, blockIndex);
        }
        foreach (object entity in CadAccess.Enumerate(CadAccess.Get(modelSpace, "Entities")))
            AddRootEntity(entity);
        if (extraRootSpaces is not null)
        {
            foreach (object space in extraRootSpaces)
            {
                // Only viewports are taken from the extra spaces; all other entities there are
                // ignored.
                foreach (object entity in CadAccess.Enumerate(CadAccess.Get(space, "Entities")))
                    if (EntityNormalizer.CanonicalKind(entity) == StagedType.Viewport)
                        AddRootEntity(entity);
            }
        }
        // Always sets worker and chunk defaults first; the budget branch below only replaces them.
        FinalizeStatistics(result);
        if (nativeWorkerBudget > 0)
        {
            // The budget is capped at the CPU count: a budget of 20 on 8 CPUs gives 8 workers.
            // With 4 workers and 10,000 items, the chunk size is (10000+31)/32 = 313.
            int cpuWorkers = Math.Max(1, Environment.ProcessorCount);
            result.RecommendedWorkers = Math.Clamp(nativeWorkerBudget, 1, cpuWorkers);
            // Double-buffered scheduling: allow at most eight chunks per
            // scheduled worker, within a 32/4096 chunk envelope.
            int workUnits = Math.Max(1, result.Items.Count);
            result.RecommendedChunkSize = Math.Clamp(
                (workUnits + result.RecommendedWorkers * 8 - 1) / (result.RecommendedWorkers * 8), 32, 4096);
        }
        // Spatial locality: schedule dense layer regions. No item's semantic
        // payload is copied or transformed by this planner.
        BuildLayerRegionPartitions(result);
        Diagnostics.Info(requestId, "work_classification", result.Summary);
        return result;
    }

    /// <summary>
    /// Empty or whitespace handles are not recorded, so they can never match another entity by
    /// handle.
    /// </summary>
    internal static void RememberDefinitionOwnership(
        object entity, HashSet<object> definitionOwned, HashSet<string> definitionOwnedHandles)
    {
        definitionOwned.Add(entity);
        string handle = CadAccess.String(CadAccess.TryGet(entity, "Handle")).Trim();
        if (handle.Length > 0) definitionOwnedHandles.Add(handle);
    }

    /// <summary>
    /// Matches by reference first, then by trimmed handle ignoring case, so "aB12" and "AB12" count
    /// as the same owner.
    /// </summary>
    internal static bool IsDefinitionOwnershipLeak(
        object entity, HashSet<object> definitionOwned, HashSet<string> definitionOwnedHandles)
    {
        if (definitionOwned.Contains(entity)) return true;
        string handle = CadAccess.String(CadAccess.TryGet(entity, "Handle")).Trim();
        return handle.Length > 0 && definitionOwnedHandles.Contains(handle);
    }

    /// <summary>
    /// Builds a work item in a fixed sequence: kind, payload, signature, table dispatch, cost
    /// units, anchor, layer index, and the hatch precision test.
    /// </summary>
    internal static EntityWorkItem CreateItem(
        object entity, int ownerBlock, int ordinal,
        IReadOnlyDictionary<string, uint> layerMap)
    {
        StagedType kind = EntityNormalizer.CanonicalKind(entity);
        int payload = EstimatePayload(entity, kind);
        // Any non-negative owner, whether a block index or a group owner id, sets the block-owned
        // bit.
        ushort signature = EncodeSignature(kind, payload, ownerBlock >= 0);
        Dispatch dispatch = DispatchLut[signature];
        // Example: an arc has payload 4, so its bucket is 1; it goes to the Analytic lane with
        // base 16, which gives 16 + 4 = 20 units.
        int units = SaturatingUnits(dispatch.BaseUnits, payload);
        (double anchorX, double anchorY) = EstimateAnchor(entity, kind);
        string layer = CadAccess.String(CadAccess.Get(CadAccess.Get(entity, "Layer"), "Name"));
        // Layers missing from the map fall back to index 0.
        uint layerIndex = layerMap.TryGetValue(layer, out uint assigned) ? assigned : 0;
        bool pathologicalHatch = IsPrecisionPathologicalHatch(entity, anchorX, anchorY);
        // Extreme-coordinate, tiny-spacing hatches are precision work before
        // they are batchable work. Keep the pattern evaluator away from the
        // shared GPU payload and assign it a heavy scheduling quantum.
        if (pathologicalHatch) units = Math.Max(units, 4096);
        bool gpuCandidate = dispatch.GpuCandidate && !pathologicalHatch;
        // RegionKey starts at 0 and is filled in later by BuildLayerRegionPartitions.
        return new EntityWorkItem(entity, ownerBlock, ordinal, kind, signature,
            dispatch.Lane, units, gpuCandidate, layerIndex, anchorX, anchorY,
            0UL, pathologicalHatch);
    }

    /// <summary>
    /// Updates every aggregate along with the list, so totals, histogram and lane counts stay
    /// consistent with Items.
    /// </summary>
    private static void Add(
        object entity, int ownerBlock, int ordinal,
        IReadOnlyDictionary<string, uint> layerMap,
        WorkClassification result)
    {
        EntityWorkItem item = CreateItem(entity, ownerBlock, ordinal, layerMap);
        result.Items.Add(item);
        result.SignatureHistogram[item.Signature]++;
        result.LaneCounts[(int)item.Lane]++;
        result.TotalEstimatedUnits += item.EstimatedUnits;
        if (item.GpuCandidate) result.GpuCandidates++;
        if (item.PrecisionHatch) result.PrecisionHatches++;
    }

    /// <summary>
    /// Example: an arc with payload 4 and no owner gives kind 4, bucket 1 (16) and analytic bit
    /// 256, so the signature is 276. A block-owned polyline with 10,000 vertices gives 5 + 112 +
    /// 128 + 1024 = 1269.
    /// </summary>
    internal static ushort EncodeSignature(StagedType kind, int payload, bool blockOwned)
    {
        int kindBits = Math.Clamp((int)kind, 0, 15);
        int payloadBucket = PayloadBucket(payload);
        bool variable = kind is StagedType.Polyline or StagedType.Text or StagedType.MText
            or StagedType.MLine or StagedType.Hatch;
        bool analytic = kind is StagedType.Circle or StagedType.Arc;
        bool transform = kind == StagedType.Insert;
        // Bits 10 and 11 are never read by BuildDispatchLut. They separate signatures in the
        // histogram but do not change dispatch.
        bool heavy = kind is StagedType.Text or StagedType.MText;

        int code = kindBits | (payloadBucket << 4);
        if (variable) code |= 1 << 7;
        if (analytic) code |= 1 << 8;
        if (transform) code |= 1 << 9;
        if (blockOwned) code |= 1 << 10;
        if (heavy) code |= 1 << 11;
        return (ushort)code;
    }

    /// <summary>
    /// Returns a rough size: vertex count, text length, attribute count (at least 1), or a fixed
    /// constant per kind.
    /// </summary>
    private static int EstimatePayload(object entity, StagedType kind)
    {
        switch (kind)
        {
            case StagedType.Polyline:
            case StagedType.MLine:
            case StagedType.Hatch:
                int vertices = CadAccess.CheapCount(CadAccess.Get(entity, "Vertices"));
                // A negative cheap count means the size is unknown, and 32 vertices is assumed in
                // that case.
                return vertices >= 0 ? vertices : 32;
            case StagedType.Text:
            case StagedType.MText:
                // Text length is capped at 2^20, which keeps units bounded for huge strings.
                return Math.Min(CadAccess.String(CadAccess.Get(entity, "Value")).Length, 1 << 20);
            case StagedType.Insert:
                int attributes = CadAccess.CheapCount(CadAccess.TryGet(entity, "Attributes"));
                return Math.Max(1, attributes);
            case StagedType.Line:
            case StagedType.Point:
                return 1;
            case StagedType.Circle:
            case StagedType.Arc:
                return 4;
            case StagedType.Viewport:
                return 8;
            default:
                return 1;
        }
    }

    /// <summary>
    /// Each kind tries its own chain of point properties, using the first one that is non-null.
    /// </summary>
    private static (double X, double Y) EstimateAnchor(object entity, StagedType kind)
    {
        (double X, double Y) anchor = kind switch
        {
            StagedType.Line =>
                AverageAnchor(CadAccess.Get(entity, "StartPoint"), CadAccess.Get(entity, "EndPoint")),
            StagedType.Point =>
                CadAccess.XY(CadAccess.Get(entity, "Location") ?? CadAccess.Get(entity, "Position")),
            StagedType.Circle or StagedType.Arc =>
                CadAccess.XY(CadAccess.Get(entity, "Center")),
            StagedType.Text =>
                CadAccess.XY(CadAccess.Get(entity, "InsertPoint") ?? CadAccess.Get(entity, "AlignmentPoint")),
            StagedType.MText =>
                CadAccess.XY(CadAccess.Get(entity, "InsertPoint") ?? CadAccess.Get(entity, "Location")),
            StagedType.Insert =>
                CadAccess.XY(CadAccess.TryGet(entity, "InsertPoint")),
            StagedType.Polyline or StagedType.MLine or StagedType.Hatch =>
                FirstVertex(CadAccess.Get(entity, "Vertices")),
            _ =>
                CadAccess.XY(CadAccess.Get(entity, "Center") ?? CadAccess.Get(entity, "InsertPoint") ?? CadAccess.Get(entity, "Position") ?? CadAccess.Get(entity, "Location")),
        };
        // Non-finite anchors, and anchors beyond 1e15 in either axis, collapse to the origin; the
        // hatch test and the region grid both see that value.
        return IsFinitePoint(anchor) ? anchor : (0.0, 0.0);
    }

    /// <summary>
    /// Detect double-precision loss in hatch-pattern arithmetic rather than
    /// special-casing a filename or a known coordinate. The normalized hatch
    /// origin must be distinguishable from its insertion origin and pattern
    /// phase by at least 128 units in the last place; otherwise the shared
    /// pattern lane is not semantics-preserving for that object.
    /// </summary>
    private static bool IsPrecisionPathologicalHatch(
        object entity, double anchorX, double anchorY)
    {
        // Only entities whose normalized name is exactly HATCH can be flagged.
        if (!EntityNormalizer.NormalizedObjectName(entity).Equals("HATCH", StringComparison.Ordinal))
            return false;
        // Tracks the smallest positive finite magnitude among spacings, deltas and offsets; zero,
        // NaN and infinity are ignored.
        double minSpacing = double.PositiveInfinity;
        void note(double value)
        {
            value = Math.Abs(value);
            if (double.IsFinite(value) && value > 0.0)
                minSpacing = Math.Min(minSpacing, value);
        }
        void noteVector(object? value)
        {
            (double x, double y) = CadAccess.XY(value);
            note(Math.Sqrt(x * x + y * y));
        }
        object? pattern = CadAccess.Get(entity, "Pattern");
        // Uses the first non-null line collection among the four property paths.
        foreach (object? line in CadAccess.Enumerate(
            CadAccess.Get(entity, "PatternDefinitionLines") ??
            CadAccess.Get(entity, "PatternLines") ??
            CadAccess.Get(pattern, "Lines") ??
            CadAccess.Get(pattern, "DefinitionLines")))
        {
            note(CadAccess.Double(CadAccess.Get(line, "Spacing"), double.NaN));
            noteVector(CadAccess.Get(line, "Delta"));
            noteVector(CadAccess.Get(line, "Offset"));
        }
        // Entity-level spacing is consulted only when no pattern line gave a usable value.
        if (!double.IsFinite(minSpacing))
        {
            note(CadAccess.Double(CadAccess.Get(entity, "PatternSpacing"), double.NaN));
            note(CadAccess.Double(CadAccess.Get(pattern, "Spacing"), double.NaN));
        }
        // With no known spacing, the hatch is never treated as pathological.
        if (!double.IsFinite(minSpacing)) return false;
        double magnitude = Math.Max(1.0, Math.Max(Math.Abs(anchorX), Math.Abs(anchorY)));
        double nextUnit = Math.BitIncrement(magnitude);
        // The ULP is taken at the anchor magnitude, floored at 1. At a coordinate of 1e9 the ULP
        // is 2^-23 ≈ 1.19e-7, so spacings up to about 1.53e-5 are flagged. At magnitude 1 the
        // 1e-12 floor dominates.
        double ulp = double.IsFinite(nextUnit) && nextUnit > magnitude
            ? nextUnit - magnitude : magnitude * Math.Pow(2.0, -52.0);
        // One untransformed ULP is harmless. Hundreds of ULPs stop being
        // harmless when the pattern wraps at sub-unit scale.
        double smallestSafeSpacing = Math.Max(1e-12, ulp * 128.0);
        return minSpacing <= smallestSafeSpacing;
    }

    /// <summary>
    /// Midpoint of the two endpoints; missing points fall through to whatever CadAccess.XY returns
    /// for them.
    /// </summary>
    private static (double X, double Y) AverageAnchor(object? start, object? end)
    {
        (double, double) s = CadAccess.XY(start), e = CadAccess.XY(end);
        return ((s.Item1 + e.Item1) * 0.5, (s.Item2 + e.Item2) * 0.5);
    }

    /// <summary>
    /// Uses only the first vertex, trying Location, Point and Position, then the vertex itself. An
    /// empty collection yields (0, 0).
    /// </summary>
    private static (double X, double Y) FirstVertex(object? vertices)
    {
        foreach (object? vertex in CadAccess.Enumerate(vertices))
            return CadAccess.XY(CadAccess.Get(vertex, "Location") ?? CadAccess.Get(vertex, "Point") ??
                CadAccess.Get(vertex, "Position") ?? vertex);
        return default;
    }

    private static bool IsFinitePoint((double X, double Y) point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y) &&
        Math.Abs(point.X) <= 1e15 && Math.Abs(point.Y) <= 1e15;

    /// <summary>
    /// The buckets roughly follow powers of four: 1 maps to 0, 4 to 1, 200 to 4, and 10,000 to 7.
    /// Buckets 6 and 7 (payload 2048 and above) force the Heavy lane.
    /// </summary>
    private static int PayloadBucket(int payload)
    {
        if (payload <= 1) return 0;
        if (payload <= 7) return 1;
        if (payload <= 31) return 2;
        if (payload <= 127) return 3;
        if (payload <= 511) return 4;
        if (payload <= 2047) return 5;
        if (payload <= 8191) return 6;
        return 7;
    }

    /// <summary>
    /// A payload of 0 or 1 adds nothing to the base. Larger payloads add up to 2^20, and the sum is
    /// clamped to int range.
    /// </summary>
    private static int SaturatingUnits(ushort baseUnits, int payload)
    {
        long units = baseUnits + (payload > 1 ? Math.Min(payload, 1 << 20) : 0);
        return (int)Math.Min(units, int.MaxValue);
    }

    private readonly record struct Dispatch(WorkLane Lane, ushort BaseUnits, bool GpuCandidate);

    /// <summary>
    /// Rules are checked in priority order: Unknown kind, bucket 6 or higher, Insert transform,
    /// analytic, variable payload, then scalar. An earlier rule hides the later ones.
    /// </summary>
    private static Dispatch[] BuildDispatchLut()
    {
        var table = new Dispatch[4096];
        for (int signature = 0; signature < table.Length; signature++)
        {
            var kind = (StagedType)(signature & 0x0F);
            int bucket = (signature >> 4) & 0x07;
            bool variable = (signature & (1 << 7)) != 0;
            bool analytic = (signature & (1 << 8)) != 0;
            bool transform = (signature & (1 << 9)) != 0;

            WorkLane lane;
            bool gpu = false;
            ushort baseUnits;

            if (kind == StagedType.Unknown)
            {
                lane = WorkLane.Unsupported;
                baseUnits = 1;
            }
            else if (bucket >= 6)
            {
                // Only variable or analytic heavy entries are GPU candidates; heavy inserts and
                // scalars are not.
                lane = WorkLane.Heavy;
                baseUnits = 96;
                gpu = variable || analytic;
            }
            else if (transform)
            {
                lane = WorkLane.Transform;
                baseUnits = 24;
            }
            else if (analytic)
            {
                lane = WorkLane.Analytic;
                baseUnits = 16;
                gpu = true;
            }
            else if (variable)
            {
                // Variable kinds split at bucket 4 (payload 128 and above). A 200-character text
                // goes Heavy with base 64 and no GPU, while a polyline of the same size is also a
                // GPU candidate.
                lane = bucket >= 4 ? WorkLane.Heavy : WorkLane.VariablePayload;
                baseUnits = (ushort)(lane == WorkLane.Heavy ? 64 : 12);
                gpu = lane == WorkLane.Heavy && kind == StagedType.Polyline;
            }
            else
            {
                lane = WorkLane.Scalar;
                baseUnits = 4;
            }
            table[signature] = new Dispatch(lane, baseUnits, gpu);
        }
        return table;
    }

    /// <summary>
    /// Computes the mean and sample deviation of units, the signature entropy, and default worker
    /// and chunk recommendations.
    /// </summary>
    private static void FinalizeStatistics(WorkClassification result)
    {
        int count = result.Items.Count;
        // An empty list gets 1 worker and a chunk of 64, and skips statistics.
        if (count == 0)
        {
            result.RecommendedWorkers = 1;
            result.RecommendedChunkSize = 64;
            return;
        }

        // Welford centering prevents mean² cancellation on constructed mixes.
        double mean = 0.0, m2 = 0.0;
        int n = 0;
        foreach (EntityWorkItem item in result.Items)
        {
            n++;
            double delta = item.EstimatedUnits - mean;
            mean += delta / n;
            m2 += delta * (item.EstimatedUnits - mean);
        }
        result.MeanUnits = mean;
        // Uses the sample (n−1) form; a single item reports 0.
        result.StdDevUnits = n > 1 ? Math.Sqrt(m2 / (n - 1)) : 0.0;

        // This is Shannon entropy in bits over the signature histogram: two equally common
        // signatures give 1 bit, and one signature gives 0.
        double entropy = 0.0;
        int active = 0;
        foreach (int histogramCount in result.SignatureHistogram)
        {
            if (histogramCount == 0) continue;
            active++;
            double probability = (double)histogramCount / count;
            entropy -= probability * Math.Log2(probability);
        }
        result.ActiveSignatures = active;
        result.SignatureEntropyBits = entropy;

        int cpuWorkers = Math.Max(1, Environment.ProcessorCount);
        // A 2K-unit split threshold with 8-deep double-buffered dispatch.
        int workers = (int)Math.Clamp((Math.Max(1, result.TotalEstimatedUnits) + 2047) / 2048, 1, cpuWorkers);
        result.RecommendedWorkers = workers;
        result.RecommendedChunkSize = Math.Clamp((count + workers * 8 - 1) / (workers * 8), 32, 4096);
    }

    /// <summary>
    /// Assigns each item a grid region key and then cuts Items, in their existing order, into
    /// contiguous partitions that together cover every item exactly once.
    /// </summary>
    private static void BuildLayerRegionPartitions(WorkClassification result)
    {
        if (result.Items.Count == 0) return;

        double minX = double.PositiveInfinity, minY = double.PositiveInfinity;
        double maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        var layers = new HashSet<uint>();
        // Bounding box of all anchors; items with rejected anchors contribute the origin.
        foreach (EntityWorkItem item in result.Items)
        {
            layers.Add(item.LayerIndex);
            minX = Math.Min(minX, item.AnchorX);
            minY = Math.Min(minY, item.AnchorY);
            maxX = Math.Max(maxX, item.AnchorX);
            maxY = Math.Max(maxY, item.AnchorY);
        }
        result.ScheduledLayers = layers.Count;

        // A deterministic sqrt grid over the actual occupied footprint. The
        // target grows with the performance topology without exploding into
        // one region per worker on extremely wide drawings.
        int targetRegions = Math.Clamp(Math.Max(16, result.RecommendedWorkers * 8), 16, 4096);
        double span = Math.Max(maxX - minX, maxY - minY);
        double side = Math.Max(1.0, Math.Ceiling(Math.Sqrt(targetRegions)));
        double cell = double.IsFinite(span) && span > 0.0 ? span / side : 1.0;
        if (!double.IsFinite(cell) || cell <= 0.0) cell = 1.0;
        result.RegionCellSize = cell;

        var occupiedRegions = new HashSet<(uint Layer, ulong Region)>();
        for (int i = 0; i < result.Items.Count; i++)
        {
            EntityWorkItem item = result.Items[i];
            // Cells count from the box minimum on the wider span, so both axes share the cell
            // size. Negative indices are clamped to 0 before packing x into the high 32 bits and y
            // into the low 32 bits.
            long cx = (long)Math.Floor((item.AnchorX - minX) / cell);
            long cy = (long)Math.Floor((item.AnchorY - minY) / cell);
            uint ux = (uint)Math.Max(0L, cx), uy = (uint)Math.Max(0L, cy);
            ulong region = ((ulong)ux << 32) | uy;
            // The list entry is replaced with a with-expression result that carries the region
            // key.
            result.Items[i] = item with { RegionKey = region };
            occupiedRegions.Add((item.LayerIndex, region));
        }
        result.ScheduledRegions = occupiedRegions.Count;

        // Build many small compatible work units. A partition never spans a
        // pathological hatch by itself; that object stays in its own quantum.
        long targetUnits = Math.Clamp(result.TotalEstimatedUnits / Math.Max(1, result.RecommendedWorkers * 24), 512, 65536);
        int maxItems = Math.Clamp(result.RecommendedChunkSize, 32, 512);
        for (int offset = 0; offset < result.Items.Count;)
        {
            EntityWorkItem current = result.Items[offset];
            // A pathological hatch at the start of a run becomes its own one-item partition,
            // marked with the hatch flag.
            if (current.PrecisionHatch)
            {
                result.Partitions.Add(new WorkPartition(offset, 1, current.LayerIndex,
                    current.RegionKey, Math.Max(1, current.EstimatedUnits), true));
                offset++;
                continue;
            }
            int end = offset;
            long units = 0L;
            uint layer = result.Items[offset].LayerIndex;
            ulong region = result.Items[offset].RegionKey;
            while (end < result.Items.Count && end - offset < maxItems)
            {
                EntityWorkItem candidate = result.Items[end];
                // A later hatch ends the current run before it, so the next outer iteration
                // isolates that hatch.
                if (candidate.PrecisionHatch && end > offset) break;
                // The first 16 items always join the run whatever their layer, region or units;
                // after that, a run closes at the unit target, at half the target on a layer
                // change, or at the target on a region change.
                bool wouldBeUseful = end - offset >= 16;
                if (wouldBeUseful && units >= targetUnits) break;
                if (wouldBeUseful && candidate.LayerIndex != layer && units >= targetUnits / 2) break;
                if (wouldBeUseful && candidate.RegionKey != region && units >= targetUnits) break;
                // Unit sums saturate at long.MaxValue/4, and each item counts as at least 1 unit.
                units = Math.Min(long.MaxValue / 4, units + Math.Max(1, candidate.EstimatedUnits));
                if (candidate.PrecisionHatch) { end++; break; }
                end++;
            }
            // Guarantees progress by taking at least one item.
            if (end == offset) end++;
            // The partition records the layer and region of its first item only.
            result.Partitions.Add(new WorkPartition(offset, end - offset, layer, region, Math.Max(1L, units), false));
            offset = end;
        }

    }

    /// <summary>
    /// Checks signature range, lane choices, name normalization and ownership rules. It throws
    /// InvalidOperationException at the first failed check and returns 0 when all pass.
    /// </summary>
    internal static int SelfTest()
    {
        void Require(bool condition, string message)
        {
            if (!condition) throw new InvalidOperationException(message);
        }

        ushort line = EncodeSignature(StagedType.Line, 1, false);
        ushort arc = EncodeSignature(StagedType.Arc, 4, false);
        ushort largePolyline = EncodeSignature(StagedType.Polyline, 10000, true);
        Require(line < DispatchLut.Length && arc < DispatchLut.Length && largePolyline < DispatchLut.Length,
            "signature overflow");
        Require(DispatchLut[line].Lane == WorkLane.Scalar, "LINE must classify as Scalar");
        Require(DispatchLut[arc].Lane == WorkLane.Analytic && DispatchLut[arc].GpuCandidate,
            "ARC must classify as GPU-eligible Analytic");
        Require(DispatchLut[largePolyline].Lane == WorkLane.Heavy, "large POLYLINE must classify as Heavy");
        Require(line == EncodeSignature(StagedType.Line, 1, false), "classification must be deterministic");
        Require(EntityNormalizer.CanonicalKindFromName("AcDbLine") == StagedType.Line, "AcDbLine canonicalization failed");
        Require(EntityNormalizer.CanonicalKindFromName("AcDbBlockReference") == StagedType.Insert,
            "AcDbBlockReference canonicalization failed");
        Require(EntityNormalizer.CanonicalKindFromName("Spline") == StagedType.Polyline,
            "SPLINE must enter the exact NURBS path");
        Require(EntityNormalizer.NormalizedObjectNameFromName("AcDbHatch") == "HATCH",
            "HATCH family normalization failed");
        Require(EntityNormalizer.CanonicalKindFromName("AcDbHatch") == StagedType.Hatch,
            "HATCH canonicalization failed");
        Require(EntityNormalizer.IsSpatialClipMetadataName("AcDbSpatialFilter"),
            "AcDbSpatialFilter must be metadata, not Unsupported");
        Require(EntityNormalizer.IsSpatialClipMetadataName("SPATIAL_FILTER"),
            "SPATIAL_FILTER must be metadata, not Unsupported");
        Require(!EntityNormalizer.IsSpatialClipMetadataName("AcDbBlockReference"),
            "INSERT must never be mistaken for clip metadata");
        var ownershipSeen = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var ownershipHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The two handles differ only in case, which exercises the case-insensitive handle match.
        var original = new OwnershipSelfTestEntity("aB12");
        var sameHandleLeak = new OwnershipSelfTestEntity("AB12");
        RememberDefinitionOwnership(original, ownershipSeen, ownershipHandles);
        Require(IsDefinitionOwnershipLeak(original, ownershipSeen, ownershipHandles),
            "definition reference ownership lost");
        Require(IsDefinitionOwnershipLeak(sameHandleLeak, ownershipSeen, ownershipHandles),
            "same-handle dynamic block clone must be quarantined");
        // A fresh object with an empty handle must not be treated as owned.
        Require(!IsDefinitionOwnershipLeak(new OwnershipSelfTestEntity(string.Empty), ownershipSeen, ownershipHandles),
            "empty handles must not alias definition ownership");
        return 0;
    }

    /// <summary>
    /// Minimal object that exposes a Handle for the ownership helpers.
    /// </summary>
    private sealed class OwnershipSelfTestEntity
    {
        internal OwnershipSelfTestEntity(string handle) => Handle = handle;
        public string Handle { get; }
    }
}
