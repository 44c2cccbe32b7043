/*
 * Dispatches a command-line process for the DWG bridge. Main first matches exact argument shapes
 * for self-tests, audits, DXF-to-DWG conversion, SHX transfer and a decoder smoke check, and each
 * matching branch returns 0. Any other input goes through Arguments.Parse, and a null result exits
 * with 2. A parsed request is decoded and normalized in ReadAndNormalize, may be followed by a
 * forced collection, and ends with a staging file plus a ".coverage" report. Heartbeat phases
 * advance through open, decode, normalize, normalize_complete, staging_write and complete, and any
 * exception ends in exit code 3.
 */
using ACadSharp.IO;

namespace JalbeDex.DwgBridge;

internal static class Program {
    private static int Main(string[] args) {
        Arguments? arguments = null;
        string? fatalLog = null;
        try {
            if (args.Length == 1 && args[0] == "--stretch-import-selftest") {
                StretchImportSelfTest.Run();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--dimension-import-selftest") {
                DimensionImportSelfTest.Run();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--unicode-boundary-selftest") {
                CadUnicodeBoundary.SelfTest();
                return 0;
            }
            if (args.Length == 3 && args[0] == "--dimstyle-audit") {
                DimStyleAudit.Run(args[1], args[2]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--shx-transfer-selftest") {
                ShxTransfer.SelfTest(args[1]);
                return 0;
            }
            // The pattern binds only to Length, so 5 arguments are accepted as is. With 7, the
            // sixth must be "--font-root" and the seventh becomes the font root.
            if (args.Length is 5 or 7 && args[0] == "--font-audit" && args[1] == "--input" && args[3] == "--output" && (args.Length == 5 || args[5] == "--font-root")) {
                FontAudit.Run(args[2], args[4], args.Length == 7 ? args[6] : null);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--extended-cad-selftest") {
                ExtendedCadSelfTest.Run(args[1]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--partial-coverage-selftest") {
                PartialCoverageSelfTest.Run(args[1]);
                return 0;
            }
            if (args.Length == 1 && args[0] == "--group-block-selftest") {
                GroupBlockPlanner.SelfTest();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--staging-record-selftest") {
                StagingWriter.RecordSelfTest();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--classifier-selftest") {
                WorkClassifier.SelfTest();
                Console.WriteLine("JalbeDex.DwgBridge classifier self-test PASS");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--parallel-selftest") {
                ParallelNormalizer.SelfTest();
                Console.WriteLine("JalbeDex.DwgBridge parallel scheduler self-test PASS");
                return 0;
            }
            if (args.Length == 1 && args[0] == "--clip-selftest") {
                SpatialClipExtractor.SelfTest();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--coordinate-source-selftest") {
                CoordinateSourceSelfTest.Run();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--block-origin-selftest") {
                BlockOriginSelfTest.Run();
                return 0;
            }
            if (args.Length == 1 && args[0] == "--export-selftest") {
                DwgExport.SelfTest();
                return 0;
            }
            // The && binds tighter than ||, so a 5-argument call needs no log. A 7-argument call
            // is accepted only when the sixth argument is "--error-log", and anything else falls
            // through to Arguments.Parse.
            if ((args.Length == 5 || args.Length == 7 && args[5] == "--error-log") && args[0] == "--convert-dxf" && args[1] == "--input" && args[3] == "--output") {
                // This path never sets arguments, so the log target is kept here for the catch
                // block to use.
                if (args.Length == 7) fatalLog = args[6];
                DwgExport.Convert(args[2], args[4]);
                return 0;
            }
            if (args.Length == 2 && args[0] == "--v1538v-selftest") {
                DwgNurbsShxSelfTest.Run(args[1]);
                return 0;
            }
            if (args.Length == 7 && args[0] == "--shx-transfer" && args[1] == "--input" && args[3] == "--font-root" && args[5] == "--output") {
                ShxTransfer.Run(args[2], args[4], args[6]);
                return 0;
            }

            // Used as a decode check: the file must contain exactly one *Model_Space and one
            // *Paper_Space record, matched case-insensitively. Otherwise InvalidDataException
            // leads to exit 3.
            if (args.Length == 3 && args[0] == "--decoder-smoke" && args[1] == "--input") {
                using var reader = new DwgReader(args[2]);
                reader.OnNotification += (_, e) => Console.WriteLine("ACadSharp notice: " + e.Message);
                var decoded = reader.Read();
                int modelSpaces = 0, paperSpaces = 0, totalRecords = 0;
                foreach (var block in decoded.BlockRecords) {
                    totalRecords++;
                    if (string.Equals(block.Name, "*Model_Space", StringComparison.OrdinalIgnoreCase)) modelSpaces++;
                    if (string.Equals(block.Name, "*Paper_Space", StringComparison.OrdinalIgnoreCase)) paperSpaces++;
                }
                if (modelSpaces != 1 || paperSpaces != 1 || decoded.ModelSpace == null || decoded.PaperSpace == null) {
                    throw new InvalidDataException($"Reserved block validation failed: model={modelSpaces} paper={paperSpaces}");
                }
                Console.WriteLine($"PASS: DWG decoded; reserved blocks model={modelSpaces}, paper={paperSpaces}; records={totalRecords}");
                return 0;
            }
            arguments = Arguments.Parse(args);
            if (arguments is null) return 2;
            Diagnostics.StartTrace(arguments.DiagnosticsLog);
            // The using declaration is scoped to the try block, so the heartbeat is disposed when
            // that block exits, including before the catch runs.
            using var _heartbeat = Diagnostics.StartHeartbeat(arguments.RequestId, arguments.Heartbeat);
            Diagnostics.SetHeartbeatPhase(arguments.RequestId, "open");
            Diagnostics.Info(arguments.RequestId, "open", "Reading " + Path.GetFileName(arguments.Input) + " with ACadSharp");
            Diagnostics.SetHeartbeatPhase(arguments.RequestId, "decode");
            Diagnostics.Info(arguments.RequestId, "decode_start", "Decoding DWG object graph");
            var document = ReadAndNormalize(arguments);
            int xrefBlocks = 0, overlays = 0, missingPaths = 0;
            // Overlays and missing paths are counted only among xref blocks, and a path of only
            // whitespace counts as missing.
            foreach (var block in document.Blocks) if (block.Xref) { xrefBlocks++; if (block.Overlay) overlays++; if (string.IsNullOrWhiteSpace(block.XrefPath)) missingPaths++; }
            Diagnostics.SetHeartbeatPhase(arguments.RequestId, "normalize_complete");
            Diagnostics.Info(arguments.RequestId, "normalize_complete", $"normalized_entities={document.EntityCount}; xref_blocks={xrefBlocks}; overlays={overlays}; missing_xref_paths={missingPaths}");
            // The decoded CadDocument is local to ReadAndNormalize, so Main holds no reference to
            // it by this point.
            ReleaseSourceGraphIfPressured(arguments.RequestId);
            // An empty result is not an error; it still goes on to write a staging file.
            if (document.EntityCount == 0) Diagnostics.Info(arguments.RequestId, "zero_model_geometry", "DWG decoded successfully with zero normalized model geometry; writing metadata-only staging");
            Diagnostics.SetHeartbeatPhase(arguments.RequestId, "staging_write");
            Diagnostics.Info(arguments.RequestId, "staging_write", "Writing atomic JalbeDex DWG staging file");
            StagingWriter.WriteAtomic(arguments.Output, arguments.RequestId, arguments.Input, document);
            // The report is UTF-8 without a byte-order mark. Its first line is "candidates
            // normalized", for example "120 100".
            using (var report = new StreamWriter(arguments.Output + ".coverage", false, new System.Text.UTF8Encoding(false))) {
                report.WriteLine($"{document.CandidateEntities} {document.EntityCount}");
                if (document.LossCounts.Count > 0) report.WriteLine("coverage_by_kind: " + string.Join("; ", document.LossCounts.OrderBy(x => x.Key).Select(x => $"{x.Key}={x.Value}")));
                // At most 128 samples are written, and line breaks are replaced with spaces so
                // each sample stays on one report line.
                foreach (var loss in document.LossSamples.Take(128)) report.WriteLine(loss.Code + ": " + loss.Message.Replace('\r', ' ').Replace('\n', ' '));
            }
            // For example, 120 candidates and 100 normalized log omitted=20.
            if (document.CandidateEntities > document.EntityCount) Diagnostics.Warn(arguments.RequestId, "partial_entity_coverage", $"candidates={document.CandidateEntities}; normalized={document.EntityCount}; omitted={document.CandidateEntities - document.EntityCount}");
            Diagnostics.SetHeartbeatPhase(arguments.RequestId, "complete");
            Diagnostics.Info(arguments.RequestId, "complete", $"entities={document.EntityCount}; layers={document.Layers.Count}; blocks={document.Blocks.Count}");
            return 0;
        } catch (Exception error) {
            try {
                // Parsed arguments take precedence over the --convert-dxf log path.
                var target = arguments?.ErrorLog ?? fatalLog;
                if (!string.IsNullOrWhiteSpace(target)) { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target))!); File.WriteAllText(target, error.ToString(), new System.Text.UTF8Encoding(false)); }
            } catch { }
            // Before parsing succeeds there is no request id, so only stderr receives the error.
            if (arguments is not null) Diagnostics.Error(arguments.RequestId, "fatal_exception", error.GetType().Name + ": " + error.Message);
            Console.Error.WriteLine(error.ToString());
            return 3;
        }
    }

    /// <summary>
    /// Decodes the input DWG, lets AcisRecovery prepare the decoded graph, and then hands it to
    /// EntityNormalizer with the worker and batching settings. The reader is disposed when the
    /// method returns.
    /// </summary>
    private static NormalizedDocument ReadAndNormalize(Arguments arguments) {
        using var reader = new DwgReader(arguments.Input);
        reader.OnNotification += (_, e) => {
            var message = e.Message ?? "notification";
            // ACadSharp reports this duplicate as a plain notice, and it is raised to a warning
            // under its own code so it is not logged like ordinary decoder messages.
            if (message.Contains("duplicated reference to the reserved block record", StringComparison.OrdinalIgnoreCase)) {
                Diagnostics.Warn(arguments.RequestId, "acadsharp_reserved_block_duplicate", message);
                return;
            }
            Diagnostics.Info(arguments.RequestId, "acadsharp", message);
        };
        var document = reader.Read();
        AcisRecovery.Prepare(document, arguments.Input, arguments.RequestId);
        Diagnostics.Info(arguments.RequestId, "decode_complete", "DWG object graph decoded");
        Diagnostics.SetHeartbeatPhase(arguments.RequestId, "normalize");
        Diagnostics.Info(arguments.RequestId, "normalize_start", $"Normalizing entities with {arguments.Workers} worker(s)");
        return EntityNormalizer.Normalize(document, arguments.RequestId, arguments.Workers, arguments.BoundedMemory, arguments.BatchEntities);
    }

    private static void ReleaseSourceGraphIfPressured(ulong requestId) {
        var info = GC.GetGCMemoryInfo();
        // A threshold of zero or less means no ratio can be formed, which also avoids dividing by
        // zero.
        if (info.HighMemoryLoadThresholdBytes <= 0) return;
        var ratio = (double)info.MemoryLoadBytes / info.HighMemoryLoadThresholdBytes;
        Diagnostics.Info(requestId, "gc_pressure", $"memory_load_ratio={ratio:F3}");
        // For example, a load of 7 GB against a 9 GB threshold gives 0.778, which triggers the
        // collection, while 6 GB (0.667) does not.
        if (ratio < 0.70) return;
        // A blocking, non-compacting full collection is run, then finalizers are drained. The
        // second collection reclaims objects that became unreachable only after their finalizers
        // ran.
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, false);
        GC.WaitForPendingFinalizers();
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true, false);
        Diagnostics.Info(requestId, "gc_pressure", "source_graph_collection_requested");
    }
}
