/*
 * Holds the result of classifying drawing entities for scheduling: one EntityWorkItem per entity,
 * a list of WorkPartition records, and counters and statistics that nothing here computes, so
 * other code must fill them. Summary renders it all as one semicolon-separated key=value line. The
 * six LaneCounts slots are labelled scalar to unsupported in index order, and active signatures
 * are reported against the 4096 histogram buckets.
 */
namespace JalbeDex.DwgBridge {
/// <summary>
/// The positional properties are init-only, so a changed item is a copy made with a
/// with-expression. Equality compares all thirteen fields.
/// </summary>
readonly record struct EntityWorkItem(object Entity,int OwnerBlock,int Ordinal,StagedType Kind,ushort Signature,WorkLane Lane,
    int EstimatedUnits,bool GpuCandidate,uint LayerIndex,double AnchorX,double AnchorY,ulong RegionKey,bool PrecisionHatch);

readonly record struct WorkPartition(int Start,int Count,uint LayerIndex,ulong RegionKey,long EstimatedUnits,bool SerialOnly);

sealed class WorkClassification {
  /// <summary>
  /// The list references are readonly, so the lists can be filled or cleared but never replaced.
  /// </summary>
  internal readonly List<EntityWorkItem> Items=new();
  internal readonly List<WorkPartition> Partitions=new();
  internal readonly int[] SignatureHistogram=new int[4096];
  internal readonly int[] LaneCounts=new int[6];
  internal long TotalEstimatedUnits;
  internal double MeanUnits;
  internal double StdDevUnits;
  internal double SignatureEntropyBits;
  internal int ActiveSignatures;
  internal int RecommendedWorkers;
  internal int RecommendedChunkSize;
  internal int GpuCandidates;
  internal int ScheduledLayers;
  internal int ScheduledRegions;
  internal int PrecisionHatches;
  internal int RootEntities;
  internal int DefinitionEntities;
  internal int QuarantinedDefinitionLeaks;
  internal int SpatialClipMetadataSkipped;
  internal double RegionCellSize;
  /// <summary>
  /// Interpolation uses the current culture, so under a decimal-comma culture units_mean prints as,
  /// for example, 3,50. The root_source and import_materialized_bindings entries are fixed text.
  /// </summary>
  internal string Summary=>$"root_source=*Model_Space; root_entities={RootEntities}; definition_entities={DefinitionEntities}; quarantined_definition_leaks={QuarantinedDefinitionLeaks}; spatial_clip_metadata_skipped={SpatialClipMetadataSkipped}; import_materialized_bindings=0; " +
    $"entities={Items.Count}; lanes=scalar:{LaneCounts[0]},analytic:{LaneCounts[1]},variable:{LaneCounts[2]},transform:{LaneCounts[3]},heavy:{LaneCounts[4]},unsupported:{LaneCounts[5]}; " +
    $"signatures={ActiveSignatures}/4096; entropy={SignatureEntropyBits:F3}b; units_mean={MeanUnits:F2}; units_sd={StdDevUnits:F2}; workers={RecommendedWorkers}; chunk={RecommendedChunkSize}; gpu_candidates={GpuCandidates}; " +
    $"layers={ScheduledLayers}; regions={ScheduledRegions}; partitions={Partitions.Count}; region_cell={RegionCellSize:G6}; precision_hatches={PrecisionHatches}";
}
}
