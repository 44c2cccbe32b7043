/*
 * Collects the output of one conversion run: entity counts, layers, blocks, dimension styles, the
 * segment files written by each worker, and sampled loss diagnostics together with per-code
 * totals.
 */
namespace JalbeDex.DwgBridge;

internal sealed class NormalizedDocument
{
    public int EntityCount;
    public int CandidateEntities;
    public List<NLayer> Layers = [];
    public List<NBlock> Blocks = [];
    public IReadOnlyList<DimStyleSnapshot> DimStyles = [];
    public List<WorkerSegment> Segments = [];
    public string SegmentDirectory = string.Empty;
    public List<PendingDiagnostic> LossSamples = [];
    /// <summary>
    /// Keys are compared by ordinal, so codes that differ only in case are counted separately.
    /// </summary>
    public Dictionary<string, int> LossCounts = new(StringComparer.Ordinal);
    public double LinetypeScale = 1;
    public double CurrentEntityLinetypeScale = 1;
}

internal readonly record struct WorkerSegment(int WorkerIndex, string Path, int EntityCount);

internal readonly record struct PendingDiagnostic(int Ordinal, string Code, string Message);
