/*
 * Turns CAD entities into normalized records, which are written to one segment file in a fresh
 * per-request temp directory. Block-definition entities are queued first, then model-space
 * entities, then only viewports from the extra root spaces. Each queued entity becomes a work item
 * with a running ordinal. Full batches are normalized in parallel and then written serially in
 * batch order. Failures feed per-code loss counts and a capped diagnostic list. On any exception
 * the directory is deleted and the output is reset before rethrowing.
 */
namespace JalbeDex.DwgBridge;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

internal static class BoundedNormalizer
{
    private const int DefaultBatchEntities = 4096;
    private const int MaxWorkers = 8;
    /// <summary>
    /// Caps the stored diagnostics; further ones still count in LossCounts and in
    /// suppressedDiagnostics.
    /// </summary>
    private const int MaxDiagnostics = 512;
    internal static void Normalize(
        object modelSpace,
        IReadOnlyList<object> blockObjects,
        IReadOnlyList<object> extraRootSpaces,
        IReadOnlyDictionary<string, uint> layerMap,
        NormalizedDocument output,
        IReadOnlyDictionary<string, int> blocks,
        ulong requestId,
        int requestedWorkers,
        int requestedBatchEntities = DefaultBatchEntities,
        IReadOnlyDictionary<string, int> groupOwners = null,
        IReadOnlyDictionary<string, string> textStyles = null,
        DimStyleRegistry dimensionStyles = null)
    {
        // The GUID makes the path unique even for a repeated request id, which matters because
        // CreateNew below throws if the file already exists.
        var directory = Path.Combine(Path.GetTempPath(), "JalbeDex.DwgBridge", $"{requestId:x16}-{Guid.NewGuid():N}-bounded");
        Directory.CreateDirectory(directory);
        output.SegmentDirectory = directory;
        var segment = Path.Combine(directory, "worker-000.seg");
        var ordinal = 0;
        var valid = 0;
        var input = 0;
        var quarantinedDefinitionLeaks = 0;
        var spatialClipSkipped = 0;
        var batches = 0;
        var diagnostics = new List<PendingDiagnostic>(MaxDiagnostics);
        var suppressedDiagnostics = 0;
        // Definition entities are tracked both by object identity and by case-insensitive handle,
        // so model-space copies can be recognised either way.
        var definitionOwned = new HashSet<object>(ReferenceEqualityComparer.Instance);
        var definitionOwnedHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var processors = Math.Max(1, Environment.ProcessorCount);
        // A request of 0 or less means all processors, and the result is then capped at 8. For
        // example, 0 on 16 cores gives 16, which becomes 8, and 4 on 2 cores gives 2.
        var workers = requestedWorkers <= 0 ? processors : Math.Clamp(requestedWorkers, 1, processors);
        workers = Math.Clamp(workers, 1, MaxWorkers);
        // Out-of-range batch sizes are pulled into 512..16384, so a request of 100 becomes 512.
        var batchLimit = Math.Clamp(requestedBatchEntities, 512, 16_384);
        var batch = new List<EntityWorkItem>(batchLimit);

        try
        {
            using var stream = new FileStream(segment, FileMode.CreateNew, FileAccess.Write, FileShare.Read, 1024 * 1024, FileOptions.SequentialScan);
            using var writer = new BinaryWriter(stream, Encoding.UTF8, leaveOpen: true);
            // Slot states are 0 = not yet handled, 1 = normalized and 2 = failed. Pooled arrays
            // can be longer than count and hold old data, so only the first count slots are
            // cleared and used.
            void FlushBatch()
            {
                if (batch.Count == 0) { return; }
                batches++;
                var count = batch.Count;
                var entities = ArrayPool<NEntity>.Shared.Rent(count);
                var state = ArrayPool<byte>.Shared.Rent(count);
                var pendingDiagnostics = ArrayPool<PendingDiagnostic?>.Shared.Rent(count);
                Array.Clear(state, 0, count);
                Array.Clear(pendingDiagnostics, 0, count);
                try
                {
                // Each worker writes only its own index, so no locking is needed. PrecisionHatch
                // items are left at state 0 here and normalized serially below.
                Parallel.For(0, count, new ParallelOptions { MaxDegreeOfParallelism = workers }, index =>
                {
                    var item = batch[index];
                    if (item.PrecisionHatch) { return; }
                    if (EntityNormalizer.TryNormalizeEntity(item, blocks, out var normalized, out var diagnostic, textStyles, dimensionStyles))
                    { entities[index] = normalized; state[index] = 1; }
                    else { pendingDiagnostics[index] = diagnostic; state[index] = 2; }
                });
                // This serial pass keeps the writer single-threaded and emits records and
                // diagnostics in ordinal order.
                for (var index = 0; index < count; index++)
                {
                    var item = batch[index];
                    if (item.PrecisionHatch)
                    {
                        if (EntityNormalizer.TryNormalizeEntity(item, blocks, out var serialNormalized, out var serialDiagnostic, textStyles, dimensionStyles))
                        { entities[index] = serialNormalized; state[index] = 1; }
                        else { pendingDiagnostics[index] = serialDiagnostic; state[index] = 2; }
                    }
                    if (state[index] == 1)
                    {
                        StagingWriter.WriteSegmentRecord(writer, stream, item.Ordinal, entities[index]);
                        valid++;
                    }
                    else if (state[index] == 2)
                    {
                        RecordDiagnostic(pendingDiagnostics[index]);
                    }
                }
                }
                finally
                {
                    // Arrays are cleared on return to drop entity references, and the batch is
                    // emptied even when normalization throws.
                    ArrayPool<NEntity>.Shared.Return(entities, clearArray: true);
                    ArrayPool<byte>.Shared.Return(state);
                    ArrayPool<PendingDiagnostic?>.Shared.Return(pendingDiagnostics, clearArray: true);
                    batch.Clear();
                }
                // Progress is logged every 16th batch, for example at batches 16 and 32.
                if ((batches & 15) == 0) { Diagnostics.Memory(requestId, "bounded_normalize_progress", $"batches={batches}; input={input}; output={valid}"); }
            }

            // A null diagnostic means the failure carried no detail and is ignored entirely,
            // including in LossCounts.
            void RecordDiagnostic(PendingDiagnostic? diagnostic)
            {
                if (diagnostic is null) { return; }
                var code = diagnostic.Value.Code;
                output.LossCounts[code] = output.LossCounts.GetValueOrDefault(code) + 1;
                if (diagnostics.Count < MaxDiagnostics) { diagnostics.Add(diagnostic.Value); }
                else { suppressedDiagnostics++; }
            }

            // The filter order matters. Spatial-clip metadata is counted and skipped, insert
            // attributes are dropped, and a definition entity seen before is skipped so shared
            // entities are queued once. A root-space entity owned by a definition is counted as a
            // leak and dropped.
            void AddEntity(object entity, int ownerBlock, bool definition)
            {
                if (EntityNormalizer.IsSpatialClipMetadata(entity)) { spatialClipSkipped++; return; }
                if (EntityNormalizer.IsInsertAttribute(entity)) { return; }
                if (definition)
                {
                    if (definitionOwned.Contains(entity)) { return; }
                    WorkClassifier.RememberDefinitionOwnership(entity, definitionOwned, definitionOwnedHandles);
                }
                else if (WorkClassifier.IsDefinitionOwnershipLeak(entity, definitionOwned, definitionOwnedHandles))
                { quarantinedDefinitionLeaks++; return; }
                // A root-space entity whose trimmed handle appears in groupOwners takes that group
                // index as owner instead of -1.
                if (!definition && groupOwners is not null &&
                    groupOwners.TryGetValue(CadAccess.String(CadAccess.TryGet(entity, "Handle")).Trim(), out var group))
                { ownerBlock = group; }
                // Ordinals advance only for accepted entities, so they are dense and match queue
                // order.
                batch.Add(WorkClassifier.CreateItem(entity, ownerBlock, ordinal++, layerMap));
                input++;
                if (batch.Count >= batchLimit) { FlushBatch(); }
            }

            // Blocks must run first so the ownership sets are complete before root-space entities
            // are checked for leaks.
            for (var blockIndex = 0; blockIndex < blockObjects.Count; blockIndex++)
            {
                foreach (var entity in CadAccess.Enumerate(CadAccess.Get(blockObjects[blockIndex], "Entities")))
                { AddEntity(entity, blockIndex, true); }
            }
            foreach (var entity in CadAccess.Enumerate(CadAccess.Get(modelSpace, "Entities")))
            { AddEntity(entity, -1, false); }
            foreach (var space in extraRootSpaces)
            {
                foreach (var entity in CadAccess.Enumerate(CadAccess.Get(space, "Entities")))
                {
                    if (EntityNormalizer.CanonicalKind(entity) == StagedType.Viewport)
                    { AddEntity(entity, -1, false); }
                }
            }
            // Writes the final partial batch; without this call up to batchLimit-1 entities would
            // be lost.
            FlushBatch();
            writer.Flush();
            stream.Flush(flushToDisk: false);
            output.EntityCount = valid;
            output.CandidateEntities = input;
            output.LossSamples.AddRange(diagnostics.Take(128));
            // A segment is published only if it holds at least one record; an empty file is
            // deleted, and delete errors are ignored.
            if (valid > 0)
            { output.Segments.Add(new WorkerSegment(0, segment, valid)); }
            else
            { try { File.Delete(segment); } catch { } }
            diagnostics.Sort((a, b) => a.Ordinal.CompareTo(b.Ordinal));
            foreach (var diagnostic in diagnostics) { Diagnostics.Warn(requestId, diagnostic.Code, diagnostic.Message); }
            if (suppressedDiagnostics > 0) { Diagnostics.Warn(requestId, "diagnostics_suppressed", $"suppressed={suppressedDiagnostics}"); }
            Diagnostics.Memory(requestId, "bounded_normalize_complete", $"workers={workers}; batch={batchLimit}; batches={batches}; input={input}; output={valid}; definition_refs={definitionOwned.Count}; definition_handles={definitionOwnedHandles.Count}; quarantined_definition_leaks={quarantinedDefinitionLeaks}; spatial_clip_metadata_skipped={spatialClipSkipped}");
        }
        catch
        {
            // Partial output is discarded so callers never see a half-written segment, and then
            // the original exception propagates.
            try { if (Directory.Exists(directory)) { Directory.Delete(directory, true); } } catch { }
            output.SegmentDirectory = string.Empty;
            output.Segments.Clear();
            output.EntityCount = 0;
            throw;
        }
    }
}
