/*
 * Normalizes a classified list of DWG entity work items in parallel and writes each worker's
 * results to its own binary segment file in a per-request temporary directory. Normalize picks the
 * worker count, builds one WorkerPipeline per worker, and lets workers claim partitions through a
 * shared interlocked cursor. SerialOnly partitions run one at a time behind a static lock. It then
 * disposes the pipelines and merges their counts, diagnostics and segment entries into the
 * NormalizedDocument in worker-index order, and on any exception it deletes the files and resets
 * the output. SelfTest exercises the cursor scheme, and PartialCoverageSelfTest checks spline,
 * hatch, solid and wipeout normalization plus a DWG round trip.
 */
using System.Collections.Concurrent;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace JalbeDex.DwgBridge;

internal static class ParallelNormalizer
{
    /// <summary>
    /// Static, so SerialOnly partitions from concurrent Normalize calls in one process also queue
    /// on this lock, not only those within a single call.
    /// </summary>
    private static readonly object PrecisionHatchGate = new();

    internal static void Normalize(WorkClassification work, NormalizedDocument output,
        IReadOnlyDictionary<string, int> blocks, ulong requestId, int requestedWorkers,
        IReadOnlyDictionary<string, string>? textStyles = null, DimStyleRegistry? dimensionStyles = null)
    {
        var n = work.Items.Count;
        output.CandidateEntities = n;
        // With no items, no directory is created and SegmentDirectory and Segments are left as
        // they were; only the two counts are set.
        if (n == 0) { output.EntityCount = 0; return; }
        var logicalProcessors = Math.Max(1, Environment.ProcessorCount);
        // A request of zero or less means one worker per logical processor; otherwise the request
        // is clamped to that range. Example: 16 processors, request 32, 3 partitions gives Clamp
        // 16, then Min(16, 3) = 3.
        var workers = requestedWorkers <= 0
            ? logicalProcessors
            : Math.Clamp(requestedWorkers, 1, logicalProcessors);
        // Max(1, …) keeps one worker when there are no partitions; that worker claims nothing and
        // only flushes an empty file.
        workers = Math.Min(workers, Math.Max(1, work.Partitions.Count));
        // The GUID suffix gives repeated requests with the same id separate directories.
        var root = Path.Combine(Path.GetTempPath(), "JalbeDex.DwgBridge",
            $"{requestId:x16}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(root);
        output.SegmentDirectory = root;
        var pipelines = new WorkerPipeline[workers];
        // Every segment file is opened here, before any partition runs.
        for (var worker = 0; worker < workers; worker++)
            pipelines[worker] = new WorkerPipeline(worker, blocks,
                Path.Combine(root, $"worker-{worker:D3}.seg"), textStyles, dimensionStyles);
        var partitionCursor = 0;
        var precisionPartitions = 0;
        try
        {
            // Workers pull partitions from a shared cursor; serial-only partitions are
            // run one at a time under a global lock.
            Parallel.For(0, workers, new ParallelOptions { MaxDegreeOfParallelism = workers },
                workerIndex =>
                {
                    var pipeline = pipelines[workerIndex];
                    while (true)
                    {
                        // Increment returns the new value, so subtracting one yields the claimed
                        // index (the first claim gets 0). Each index is handed out once. A
                        // worker's claimed indices only increase, so its file stays in ordinal
                        // order only if partitions are listed in ascending ordinal order;
                        // otherwise RunPartition throws.
                        var index = Interlocked.Increment(ref partitionCursor) - 1;
                        if (index >= work.Partitions.Count) break;
                        var partition = work.Partitions[index];
                        if (partition.SerialOnly)
                        {
                            // Counted only for the schedule log below.
                            Interlocked.Increment(ref precisionPartitions);
                            // The lock only orders serial partitions against each other; ordinary
                            // partitions on other workers keep running meanwhile.
                            lock (PrecisionHatchGate) pipeline.RunPartition(work.Items, partition);
                            continue;
                        }
                        pipeline.RunPartition(work.Items, partition);
                    }
                    // Pushes this worker's buffered records to the OS; the handle stays open until
                    // Dispose during aggregation.
                    pipeline.Flush();
                });
            // Aggregation runs on the calling thread after every worker body has returned.
            int valid = 0;
            var pending = new List<PendingDiagnostic>();
            foreach (var pipeline in pipelines)
            {
                // Closes the file before it is registered or deleted. Dispose is idempotent, so
                // the catch path may call it again.
                pipeline.Dispose();
                valid += pipeline.ValidCount;
                foreach (var pair in pipeline.LossCounts)
                    output.LossCounts[pair.Key] = output.LossCounts.GetValueOrDefault(pair.Key) + pair.Value;
                pending.AddRange(pipeline.Diagnostics);
                if (pipeline.SuppressedDiagnostics > 0)
                    pending.Add(new PendingDiagnostic(int.MaxValue, "diagnostics_suppressed",
                        $"worker={pipeline.WorkerIndex}; suppressed={pipeline.SuppressedDiagnostics}"));
                // A worker that wrote no records gets no segment entry and its file is removed;
                // this includes workers whose items all failed.
                if (pipeline.ValidCount > 0)
                    output.Segments.Add(new WorkerSegment(pipeline.WorkerIndex,
                        pipeline.Path, pipeline.ValidCount));
                else
                    TryDelete(pipeline.Path);
            }
            output.EntityCount = valid;
            // List.Sort is not stable, so diagnostics with equal ordinals can come out in any
            // order.
            pending.Sort((a, b) => a.Ordinal.CompareTo(b.Ordinal));
            // Only the first 128 by ordinal become samples, but the loop below logs every pending
            // entry. Each worker contributes at most 256 diagnostics plus one suppression marker.
            output.LossSamples.AddRange(pending.Take(128));
            foreach (var diagnostic in pending)
                Diagnostics.Warn(requestId, diagnostic.Code, diagnostic.Message);
            Diagnostics.Info(requestId, "layer_region_schedule", $"workers={workers}; " +
                $"logical_processors={logicalProcessors}; layers={work.ScheduledLayers}; " +
                $"regions={work.ScheduledRegions}; partitions={work.Partitions.Count}; " +
                $"precision_hatch_partitions={precisionPartitions}; max_window=512");
            Diagnostics.Info(requestId, "parallel_normalize", $"workers={workers}; " +
                $"input={n}; output={valid}; segment_files={output.Segments.Count}");
        }
        catch
        {
            // Disposal errors are swallowed so that the bare throw rethrows the original exception
            // with its stack.
            foreach (var pipeline in pipelines)
                try { pipeline.Dispose(); } catch { }
            TryDeleteDirectory(root);
            // Clears the segment results so a caller never sees a partially written set of
            // segments.
            output.SegmentDirectory = string.Empty;
            output.Segments.Clear();
            output.EntityCount = 0;
            throw;
        }
    }

    /// <summary>
    /// Best-effort: any delete error is ignored.
    /// </summary>
    private static void TryDelete(string path)
    {
        try { File.Delete(path); } catch { }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Recursive, best-effort delete; a missing directory or an I/O error is ignored.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch { }
    }

    internal static void SelfTest()
    {
        // 100,003 descriptors in 257-entity windows (the last one partial): each window
        // must be dispatched exactly once, and every worker must see its ordinals
        // strictly increasing.
        var partitions = new List<WorkPartition>();
        // 100003 = 389 × 257 + 30, so this builds 390 partitions, the last holding 30 descriptors.
        for (var start = 0; start < 100003;)
        {
            var count = Math.Min(257, 100003 - start);
            partitions.Add(new WorkPartition(start, count, 0,
                (ulong)(start / 257), count, false));
            start += count;
        }
        var seen = new int[100003];
        var cursor = 0;
        // Capped at the 390 partitions as well as the processor count, as in production.
        var degree = Math.Min(Math.Max(1, Environment.ProcessorCount), partitions.Count);
        // Starting at -1 lets ordinal 0 pass the first order check.
        var workerLast = Enumerable.Repeat(-1, degree).ToArray();
        Parallel.For(0, degree, new ParallelOptions { MaxDegreeOfParallelism = degree },
            worker =>
            {
                while (true)
                {
                    var index = Interlocked.Increment(ref cursor) - 1;
                    if (index >= partitions.Count) break;
                    var partition = partitions[index];
                    for (var ordinal = partition.Start;
                         ordinal < partition.Start + partition.Count; ordinal++)
                    {
                        // Parallel.For runs each worker index exactly once, so each workerLast
                        // cell is touched by one thread only.
                        if (ordinal <= workerLast[worker])
                            throw new InvalidOperationException(
                                "worker partition order regressed");
                        workerLast[worker] = ordinal;
                        // Interlocked.Increment mirrors the production dispatcher's
                        // contract (each worker cell written by exactly one thread);
                        // a plain ++ here could mask a genuine duplicate dispatch.
                        Interlocked.Increment(ref seen[ordinal]);
                    }
                }
            });
        // The final sweep catches both misses (a count of 0) and duplicate dispatches (2 or more).
        for (var ordinal = 0; ordinal < 100003; ordinal++)
            if (seen[ordinal] != 1)
                throw new InvalidOperationException(
                    $"parallel scheduler duplicate/miss at {ordinal}: {seen[ordinal]}");
    }

    // One pipeline per worker: normalizes its partitions and writes the results to
    // its own segment file in source ordinal order.
    private sealed class WorkerPipeline : IDisposable
    {
        /// <summary>
        /// Shared read-only by every pipeline in the same Normalize call.
        /// </summary>
        private readonly IReadOnlyDictionary<string, int> blocks;
        private readonly IReadOnlyDictionary<string, string>? textStyles;
        private readonly DimStyleRegistry? dimensionStyles;
        private readonly FileStream stream;
        private readonly BinaryWriter writer;
        /// <summary>
        /// Persists across partitions, so ordering is enforced over the whole segment file, not per
        /// partition.
        /// </summary>
        private int lastWrittenOrdinal = -1;
        private bool disposed;
        /// <summary>
        /// Caps retained diagnostics per worker. Overflow only increments SuppressedDiagnostics,
        /// while LossCounts still counts every failure.
        /// </summary>
        private const int MaxDiagnostics = 256;
        internal int WorkerIndex { get; }
        internal string Path { get; }
        /// <summary>
        /// These mutable fields are written only by the owning worker and are read after the
        /// parallel loop.
        /// </summary>
        internal int SuppressedDiagnostics;
        internal int ValidCount;
        internal readonly List<PendingDiagnostic> Diagnostics = new(MaxDiagnostics);
        internal readonly Dictionary<string, int> LossCounts = new(StringComparer.Ordinal);

        internal WorkerPipeline(int workerIndex, IReadOnlyDictionary<string, int> blocks,
            string path, IReadOnlyDictionary<string, string>? textStyles,
            DimStyleRegistry? dimensionStyles)
        {
            WorkerIndex = workerIndex;
            this.blocks = blocks;
            this.textStyles = textStyles;
            this.dimensionStyles = dimensionStyles;
            Path = path;
            // One stream + BinaryWriter(UTF8, leaveOpen: true) per whole-file operation,
            // Flush() at the end — never a writer constructed per record.
            stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write,
                FileShare.Read, 1 << 20, FileOptions.SequentialScan);
            // Because of leaveOpen, disposing the writer leaves the stream open, so Dispose must
            // close both.
            writer = new BinaryWriter(stream, System.Text.Encoding.UTF8, leaveOpen: true);
        }

        /// <summary>
        /// Only non-precision points, polylines, lines and inserts go through the sorted first
        /// pass.
        /// </summary>
        private static bool CacheFriendlyFixed(in EntityWorkItem item) =>
            !item.PrecisionHatch &&
            item.Kind is StagedType.Point or StagedType.Polyline or StagedType.Line
                or StagedType.Insert;

        internal void RunPartition(IReadOnlyList<EntityWorkItem> items, WorkPartition partition)
        {
            // checked turns an overflowing end, such as Start = int.MaxValue with Count 1, into an
            // OverflowException instead of a wrapped value that could slip past the range test.
            var end = checked(partition.Start + partition.Count);
            if (partition.Start < 0 || end > items.Count) throw new InvalidDataException(
                "DWG work partition is out of range");
            var size = partition.Count;
            // Rented arrays may be longer than size, and only the first size slots are used.
            // fixedIndices and normalized are read only where this call wrote them.
            var fixedIndices = System.Buffers.ArrayPool<int>.Shared.Rent(size);
            var normalized = System.Buffers.ArrayPool<NEntity>.Shared.Rent(size);
            var state = System.Buffers.ArrayPool<byte>.Shared.Rent(size);
            var failures = System.Buffers.ArrayPool<PendingDiagnostic?>.Shared.Rent(size);
            // Pooled arrays can hold old data, so state is cleared. Its values are 0 for not yet
            // normalized, 1 for normalized and 2 for failed.
            Array.Clear(state, 0, size);
            Array.Clear(failures, 0, size);
            try
            {
                var fixedCount = 0;
                for (var i = 0; i < size; i++)
                {
                    var item = items[partition.Start + i];
                    if (CacheFriendlyFixed(in item)) fixedIndices[fixedCount++] = i;
                }
                // Fixed kinds are normalized first, ordered by layer, region, lane and
                // ordinal; all other kinds are normalized in the write pass below.
                Array.Sort(fixedIndices, 0, fixedCount,
                    Comparer<int>.Create((a, b) =>
                    {
                        var ia = items[partition.Start + a]; var ib = items[partition.Start + b];
                        var c = ia.LayerIndex.CompareTo(ib.LayerIndex); if (c != 0) return c;
                        c = ia.RegionKey.CompareTo(ib.RegionKey); if (c != 0) return c;
                        c = ia.Lane.CompareTo(ib.Lane); return c != 0
                            ? c : ia.Ordinal.CompareTo(ib.Ordinal);
                    }));
                for (var k = 0; k < fixedCount; k++)
                {
                    var i = fixedIndices[k];
                    // Results are parked by source index i, so the write pass can emit them in
                    // source order regardless of the sorted order.
                    if (EntityNormalizer.TryNormalizeEntity(items[partition.Start + i], blocks,
                        out var value, out var failure, textStyles, dimensionStyles))
                    { normalized[i] = value; state[i] = 1; }
                    else { failures[i] = failure; state[i] = 2; }
                }
                // Write every source item in source order (even after a fixed failure).
                for (var i = 0; i < size; i++)
                {
                    var item = items[partition.Start + i];
                    // Throws on any ordinal not strictly above the last one written, including
                    // duplicates inside a partition or across partitions on this worker. The
                    // exception leaves Parallel.For and reaches Normalize's catch.
                    if (item.Ordinal <= lastWrittenOrdinal)
                        throw new InvalidDataException("worker source ordinal order regressed");
                    // An item that failed in the fixed pass is only recorded, not retried.
                    if (state[i] == 1) WriteEntity(item.Ordinal, normalized[i]);
                    else if (state[i] == 2) RecordDiagnostic(failures[i]);
                    else if (EntityNormalizer.TryNormalizeEntity(item, blocks, out var value,
                        out var failure, textStyles, dimensionStyles)) WriteEntity(item.Ordinal, value);
                    else RecordDiagnostic(failure);
                    // Advances for failures too, so a failed ordinal cannot reappear later in this
                    // file.
                    lastWrittenOrdinal = item.Ordinal;
                }
            }
            finally
            {
                System.Buffers.ArrayPool<int>.Shared.Return(fixedIndices);
                System.Buffers.ArrayPool<byte>.Shared.Return(state);
                // Only the arrays holding entities and diagnostics are cleared on return, so the
                // pool does not keep them alive. The int and byte arrays are not cleared, which is
                // why state is cleared after renting.
                System.Buffers.ArrayPool<NEntity>.Shared.Return(normalized, clearArray: true);
                System.Buffers.ArrayPool<PendingDiagnostic?>.Shared.Return(failures, clearArray: true);
            }
        }

        private void WriteEntity(int ordinal, NEntity entity)
        {
            // StagingWriter owns the record format. ValidCount becomes the record count of this
            // worker's segment.
            StagingWriter.WriteSegmentRecord(writer, stream, ordinal, entity);
            ValidCount++;
        }

        private void RecordDiagnostic(PendingDiagnostic? diagnostic)
        {
            // A failure without a diagnostic produces neither a record nor a loss count. The item
            // still counts in CandidateEntities but not in EntityCount.
            if (diagnostic is null)
                return;
            var code = diagnostic.Value.Code;
            LossCounts[code] = LossCounts.GetValueOrDefault(code) + 1;
            if (Diagnostics.Count < MaxDiagnostics)
            {
                Diagnostics.Add(diagnostic.Value);
                return;
            }
            SuppressedDiagnostics++;
        }

        internal void Flush()
        {
            writer.Flush();
            // flushToDisk false hands the data to the OS without forcing a physical write.
            stream.Flush(flushToDisk: false);
        }
        public void Dispose()
        {
            // The flag makes a second call, such as the one in Normalize's catch, a no-op.
            if (disposed) return;
            disposed = true;
            writer.Dispose();
            stream.Dispose();
        }
    }
}

// Partial-coverage self-test: a SPLINE with fit points only must stage as a fit curve
// with exact endpoints; HATCH, SOLID and WIPEOUT handling is checked as well.
internal static class PartialCoverageSelfTest
{
    private static void Check(bool condition, string message)
    {
        // Every failed check surfaces as an InvalidDataException carrying the given message.
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// Wraps one entity with a single-layer map for "0" and an empty block dictionary. It returns
    /// the normalized value or throws with the normalizer's failure message.
    /// </summary>
    private static NEntity Normalize(object source) => EntityNormalizer.TryNormalizeEntity(
            WorkClassifier.CreateItem(source, -1, 0, new Dictionary<string, uint> { ["0"] = 0 }),
            new Dictionary<string, int>(), out var value, out var failure)
        ? value : throw new InvalidDataException(failure?.Message ?? "normalization failed");

    internal static void Run(string output)
    {
        // Fixture files for the DWG steps are written into this directory.
        Directory.CreateDirectory(output);
        // (1) fit-only SPLINE: endpoints come from FitPoints.
        var fitSpline = new Spline
        {
            Degree = 3,
            KnotParametrization = KnotParametrization.Chord,
            Flags1 = SplineFlags1.MethodFitPoints | SplineFlags1.UseKnotParameter,
            StartTangent = new XYZ(1, 0, 0),
            EndTangent = new XYZ(1, 0, 0),
        };
        fitSpline.FitPoints.AddRange([new XYZ(0, 0, 0), new XYZ(10, 0, 0)]);
        var fitNormalized = Normalize(fitSpline);
        var fitSpec = fitNormalized.Spline;
        // Knot count must equal controls + degree + 1. For degree 3 with 4 controls, that means 8
        // knots.
        Check(fitSpec is not null && fitSpec.Controls.Length >= 4 &&
            fitSpec.Knots.Length == fitSpec.Controls.Length + fitSpec.Degree + 1,
            "fit curve not recovered");
        // Confirms the normalizer did not store derived controls or knots back onto the source
        // spline.
        Check(fitSpline.ControlPoints.Count == 0 && fitSpline.Knots.Count == 0,
            "source SPLINE mutated");
        var first = fitNormalized.Spline!.Controls[0];
        var last = fitNormalized.Spline!.Controls[^1];
        // Exact equality: the fit endpoints (0,0) and (10,0) must survive unchanged as the first
        // and last controls.
        Check(first.X == 0 && first.Y == 0 && last.X == 10 && last.Y == 0,
            "fit endpoints shifted");
        // (2) solid HATCH with one closed polyline path of two vertices, each with
        // bulge 1: together they form a full circle of radius 3.25.
        var hatch = new Hatch { IsSolid = true };
        var boundary = new Hatch.BoundaryPath.Polyline { IsClosed = true };
        boundary.Vertices.Add(new XYZ(3.25, 0, 1));
        boundary.Vertices.Add(new XYZ(-3.25, 0, 1));
        hatch.Paths.Add(new Hatch.BoundaryPath([boundary]));
        var hatchVertices = Normalize(hatch).Paths.Single();
        // More than 16 vertices shows that the bulged edges were tessellated. The extents must
        // reach within 0.01 of the radius on all four sides.
        Check(hatchVertices.Length > 16 &&
            hatchVertices.Min(p => p.X) < -3.24 && hatchVertices.Max(p => p.X) > 3.24 &&
            hatchVertices.Min(p => p.Y) < -3.24 && hatchVertices.Max(p => p.Y) > 3.24,
            "two-bulge circular HATCH lost");
        // shoelace area of the emitted path must match pi * 3.25^2
        var area = 0.0;
        // Shoelace sum over consecutive vertex pairs, wrapping to the first. Taking the absolute
        // value below accepts either winding, and the 0.1 tolerance absorbs chord error.
        for (var i = 0; i < hatchVertices.Length; i++)
        {
            var a = hatchVertices[i];
            var b = hatchVertices[(i + 1) % hatchVertices.Length];
            area += a.X * b.Y - a.Y * b.X;
        }
        Check(Math.Abs(Math.Abs(area / 2) - 33.18307240354219) < 0.1, "circular HATCH area differs");
        // (3) SOLID stays ZERO/ONE/THREE/TWO strip order on all 4 corners
        var solid = new Solid
        {
            FirstCorner = new XYZ(20, 0, 0), SecondCorner = new XYZ(30, 0, 0),
            ThirdCorner = new XYZ(20, 10, 0), FourthCorner = new XYZ(30, 10, 0),
        };
        var solidNormalized = Normalize(solid);
        // The corners are supplied as (20,0), (30,0), (20,10), (30,10) and must come out as
        // corners 0, 1, 3, 2, which walk the rectangle's perimeter.
        Check(solidNormalized.Type == StagedType.Solid &&
            solidNormalized.Paths[0].SequenceEqual([new(20, 0), new(30, 0), new(30, 10), new(20, 10)]),
            "SOLID strip order changed");
        // (4) hidden WIPEOUT: clip vertices map from pixel space to WCS.
        var wipeout = new Wipeout { IsInvisible = true, InsertPoint = new XYZ(40, 0, 0),
            UVector = new XYZ(10, 0, 0), VVector = new XYZ(0, 10, 0), Size = new XY(1, 1),
            ClippingState = true };
        wipeout.ClipBoundaryVertices.AddRange([new XY(-0.5, -0.5), new XY(0.5, 0.5)]);
        var wipeoutNormalized = Normalize(wipeout);
        // The clip corner (-0.5,-0.5) must land on the insert point (40,0). The corner (0.5,0.5)
        // must sit one UVector and one VVector away, at (50,10), as the path's third vertex.
        Check(wipeoutNormalized.Type == StagedType.InvisibleWipeout &&
            wipeoutNormalized.Paths[0][0].X == 40 && wipeoutNormalized.Paths[0][0].Y == 0 &&
            wipeoutNormalized.Paths[0][2].X == 50 && wipeoutNormalized.Paths[0][2].Y == 10,
            "WIPEOUT pixel-to-WCS mapping changed");
        // (5) a visible WIPEOUT (IsInvisible false) still yields the staged mask
        wipeout.IsInvisible = false;
        // Uses the raw call to reach the WipeoutVisible flag of the staged result.
        Check(EntityNormalizer.TryNormalizeEntity(WorkClassifier.CreateItem(wipeout, -1, 0,
            new Dictionary<string, uint> { ["0"] = 0 }), new Dictionary<string, int>(),
            out var visible, out _) && visible.WipeoutVisible, "visible WIPEOUT not retained");
        // Restored before the wipeout is added to the document, so the DWG fixture holds a hidden
        // wipeout.
        wipeout.IsInvisible = true;
        // (6) real DWG write -> read -> stage: no entity may be lost after decoding
        var document = new CadDocument();
        // The same objects checked above are reused as DWG fixture entities.
        document.Entities.Add(fitSpline);
        document.Entities.Add(hatch);
        document.Entities.Add(solid);
        document.Entities.Add(wipeout);
        var sourceDwg = Path.Combine(output, "coverage-source.dwg");
        // The using block closes the writer before the file is read back.
        using (var writer = new ACadSharp.IO.DwgWriter(sourceDwg, document)) writer.Write();
        using var reader = new ACadSharp.IO.DwgReader(sourceDwg);
        // Passes when no candidate is lost between decode and normalization.
        var decoded = EntityNormalizer.Normalize(reader.Read(), 1547UL, 1, false, 4096);
        Check(decoded.CandidateEntities == decoded.EntityCount,
            "fixture lost entities after DWG decode");
        var receipt = Path.Combine(output, "coverage-source.tsdwg");
        // Writes the staging receipt for the decoded fixture next to the source DWG.
        StagingWriter.WriteAtomic(receipt, 1547UL, sourceDwg, decoded);
        // (7) hidden wipeout export from a native DXF: ACadSharp must keep it
        // Wipeout + IsInvisible, and its typed mask must round-trip through DWG.
        var nativeDxf = Path.Combine(output, "coverage-native.dxf");
        // Step 7 runs only if a coverage-native.dxf is already present in the output directory;
        // otherwise it is skipped without a message.
        if (File.Exists(nativeDxf))
        {
            var outputDwg = Path.Combine(output, "coverage-native.dwg");
            DwgExport.Convert(nativeDxf, outputDwg);
            using var exportReader = new ACadSharp.IO.DwgReader(outputDwg);
            var exported = exportReader.Read();
            Check(exported.Entities.OfType<Solid>().Count() == 1,
                "SOLID export changed type");
            // Single throws unless the export holds exactly one wipeout.
            var exportedWipeout = exported.Entities.OfType<Wipeout>().Single();
            Check(exportedWipeout.IsInvisible, "hidden WIPEOUT became visible");
            var exportedMask = Normalize(exportedWipeout).Paths[0][0];
            Check(exportedMask.X == 40 && exportedMask.Y == 0,
                "WIPEOUT export coordinate changed");
        }
        // Reached only when every Check has passed, since each failure throws.
        Console.WriteLine("PARTIAL coverage fit-only SPLINE / two-bulge HATCH / " +
            "SOLID strip / hidden WIPEOUT / visible mask preservation / " +
            "real DWG staging PASS");
    }
}
