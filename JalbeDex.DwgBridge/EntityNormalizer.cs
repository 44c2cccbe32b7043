/*
 * Converts a loaded ACadSharp CadDocument into a NormalizedDocument. Layers, block definitions,
 * linetype scales and dimension styles are read first. Every model-space and block entity then
 * becomes one flat NEntity record. Normalize builds the layer map and the name/handle-to-index
 * block map that entity conversion resolves against, then hands the entities to either a
 * bounded-memory or a parallel normalizer; TryNormalizeEntity converts one staged work item.
 * Property access goes through by-name CadAccess lookups that try several alternative member
 * names, so each reader accepts whichever spelling the source object exposes. A failing entity
 * becomes a pending diagnostic instead of aborting the document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ACadSharp;
using ACadSharp.Entities;
using CSMath;

namespace JalbeDex.DwgBridge
{
    /// <summary>
    /// All members are static and the class keeps no fields; shared data moves only through the
    /// NormalizedDocument, layer map and block map that Normalize builds and passes along.
    /// </summary>
    static class EntityNormalizer
    {
        /// <summary>
        /// Order matters: layers and blocks must be in norm and in the two lookup maps before any
        /// entity is converted, because entities refer to them by index. requestedWorkers and
        /// boundedBatchEntities are only passed on to the chosen normalizer. boundedMemoryRequested
        /// forces the bounded path, but that path can also be picked on its own below. Exceptions
        /// from block base points, a missing model space or the downstream normalizers reach the
        /// caller.
        /// </summary>
        public static NormalizedDocument Normalize(CadDocument doc, ulong requestId, int requestedWorkers = 0,
                                                   bool boundedMemoryRequested = false,
                                                   int boundedBatchEntities = 4096)
        {
            var norm = new NormalizedDocument();
            // Maps a layer name to its index in norm.Layers, compared without case, so "Walls" and
            // "WALLS" share one entry; the first layer with a given name keeps it.
            var layerMap = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase);
            // Font lookup keyed by style name and by "#" plus handle, built once and shared by
            // every text, mtext and dimension conversion.
            var textStyles = ReadTextStyles(doc);
            // Dimension styles are read once; their snapshots go into the output and the registry
            // is passed on to resolve each dimension's style.
            var dimStyles = DimStyleRegistry.Read(doc);
            norm.DimStyles = dimStyles.Snapshots;
            // Both scales fall back to 1 when the header offers no usable value.
            norm.LinetypeScale = ReadLinetypeScale(doc);
            norm.CurrentEntityLinetypeScale = ReadCurrentEntityLinetypeScale(doc);
            // Layers are appended in table order, so a layer's index is its position among
            // accepted layers, not among all table entries.
            foreach (object layer in CadAccess.Enumerate(CadAccess.Get(doc, "Layers")))
                AddLayer(layer, norm, layerMap);
            if (norm.Layers.Count == 0)
            {
                // A drawing with no readable layers still gets layer "0" at index 0, with the same
                // defaults AddLayer would give: white color, flags 9 (bits 1 and 8, the bits
                // AddLayer clears for an off or non-plottable layer), Continuous, the
                // short.MinValue color-index sentinel, line weight -3, no alpha and no plot style.
                norm.Layers.Add(new NLayer("0", 0xffffffu, 9, "Continuous", short.MinValue, 0, -3, 0, ""));
                layerMap["0"] = 0;
            }

            // Stays null until a model space record is found by name; the fallback below can
            // replace it with a view over the document entity collection.
            object model = null;
            // blockRecords and norm.Blocks are appended together, so index i in one is index i in
            // the other; the dynamic-root pass relies on this.
            List<object> blockRecords = new List<object>();
            // Holds the plain block name and "#HANDLE:" plus handle text as keys, both compared
            // without case; "#DYNAMICROOT:" plus a block index is added in the second pass.
            var blockMap = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (object b in CadAccess.Enumerate(CadAccess.Get(doc, "BlockRecords")))
            {
                string name = CadAccess.String(CadAccess.Get(b, "Name"));
                // Model space is kept aside rather than added as a block, so no INSERT can resolve
                // to it through blockMap.
                if (IsModelSpaceName(name))
                {
                    model = b;
                    continue;
                }
                // Paper space layouts (any name starting "*Paper", such as "*Paper_Space0") and
                // nameless records are skipped and get no block index.
                if (name.StartsWith("*Paper", StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(name))
                    continue;
                object be = CadAccess.Get(b, "BlockEntity");
                // Throws for an explicit but invalid base point, which aborts the whole Normalize
                // call rather than just this block.
                var basePt = ReadBlockBasePoint(be, b, name);
                int flags = CadAccess.Int(CadAccess.TryGet(b, "Flags"), 0);
                // Both spellings are tried on the block entity first, then on the record; an empty
                // result means no external path.
                string xref = CadAccess.String(
                    CadAccess.TryGet(be, "XrefPath") ?? CadAccess.TryGet(be, "XRefPath") ??
                    CadAccess.TryGet(b, "XrefPath") ?? CadAccess.TryGet(b, "XRefPath"));
                // Any one of five boolean properties on the record or its block entity marks it as
                // an external reference.
                bool isXrefRecord = CadAccess.Bool(CadAccess.TryGet(b, "IsXRef")) ||
                                    CadAccess.Bool(CadAccess.TryGet(b, "IsXref")) ||
                                    CadAccess.Bool(CadAccess.TryGet(b, "IsExternalReference")) ||
                                    CadAccess.Bool(CadAccess.TryGet(be, "IsXRef")) ||
                                    CadAccess.Bool(CadAccess.TryGet(be, "IsExternalReference"));
                // Flag bit 8 alone is enough for overlayXref even when no overlay property exists.
                bool overlayXref = CadAccess.Bool(CadAccess.TryGet(b, "IsOverlay")) ||
                                   CadAccess.Bool(CadAccess.TryGet(b, "IsFromOverlayReference")) ||
                                   CadAccess.Bool(CadAccess.TryGet(be, "IsOverlay")) || (flags & 8) != 0;
                // Bit 4 or bit 8 of the record flags, an xref marker, or any nonblank xref path
                // sets this flag. Example: flags 8 with no properties makes anonymous and
                // overlayXref both true.
                bool anonymous = (flags & 4) != 0 || (flags & 8) != 0 || isXrefRecord || !string.IsNullOrWhiteSpace(xref);
                // Taken before Add, so it is the position the new block will occupy.
                int blockIndex = norm.Blocks.Count;
                // DynamicRootBlock starts at -1 and is filled in by the second pass once every
                // handle is mapped.
                norm.Blocks.Add(new NBlock(name, basePt.X, basePt.Y, CadAccess.Handle(b), anonymous, overlayXref, xref,
                    -1, ReadBlockBaseZ(be, b, name)));
                blockRecords.Add(b);
                // A later record with the same name (ignoring case) overwrites this key, whereas
                // the handle key below uses TryAdd, so the first record with a given handle keeps
                // it.
                blockMap[name] = blockIndex;
                string blockHandle = CadAccess.String(CadAccess.TryGet(b, "Handle")).Trim();
                // Records without handle text can be found only by name.
                if (blockHandle.Length != 0) blockMap.TryAdd("#HANDLE:" + blockHandle, blockIndex);
            }

            // Runs after the whole table is mapped because one block's xdata can point at a block
            // that appears later.
            for (int i = 0; i < blockRecords.Count; i++)
            {
                int root = ReadDynamicRootFromXData(blockRecords[i], blockMap);
                // A block whose xdata names itself, or yields no single target, keeps -1.
                if (root >= 0 && root != i)
                {
                    // This key lets NormalizeInsert find a root for the target block even when the
                    // INSERT itself carries no dynamic-block reference.
                    blockMap["#DYNAMICROOT:" + i] = root;
                    // NBlock is a record, so the list entry is replaced with a modified copy
                    // rather than changed in place.
                    norm.Blocks[i] = norm.Blocks[i] with { DynamicRootBlock = root };
                }
            }

            // Read with TryGet, so a document without this property yields null instead of
            // failing.
            var documentEntities = CadAccess.TryGet(doc, "Entities");
            if (model == null)
            {
                // With neither a model space record nor a document entity collection there is
                // nothing to normalize, so the call fails.
                if (documentEntities == null)
                    throw new InvalidDataException(
                        "DWG has neither *Model_Space nor a readable document entity collection");
                // Wrapping the collection in ModelEntityView gives it an Entities property, so the
                // later lookups of "Entities" on model work as they do for a block record.
                model = new ModelEntityView(documentEntities);
                Diagnostics.Warn(requestId, "model_space_projection",
                    "*Model_Space record not exposed; consuming the document's explicit model entity collection");
            }
            else if (CadAccess.CheapCount(CadAccess.TryGet(model, "Entities")) == 0 &&
                     CadAccess.CheapCount(documentEntities) > 0)
            {
                // Never let an empty prepared collection suppress the real drawing.
                model = new ModelEntityView(documentEntities);
                Diagnostics.Warn(requestId, "model_space_projection",
                    "Empty *Model_Space collection with populated document entity view; using document model entities");
            }

            // Built from the finished block list and the chosen model source. Its Owners go to
            // whichever normalizer runs, and it is consulted again after normalization.
            var groupPlan = GroupBlockPlanner.Build(doc, model, blockRecords, norm, requestId);
            // Sum of the cheap counts of model space and every kept block, used only to choose the
            // normalization mode.
            int expectedCheap = CadAccess.CheapCount(CadAccess.Get(model, "Entities"));
            // A negative count from CheapCount is treated as 0.
            if (expectedCheap < 0) expectedCheap = 0;
            foreach (object be in blockRecords)
            {
                int bc = CadAccess.CheapCount(CadAccess.Get(be, "Entities"));
                // Non-positive counts are skipped, and so is any addition that would pass
                // int.MaxValue, so the sum cannot overflow. Example: with expectedCheap at
                // int.MaxValue - 10, a block of 20 is not added.
                if (bc > 0 && expectedCheap <= int.MaxValue - bc) expectedCheap += bc;
            }

            var memoryInfo = GC.GetGCMemoryInfo();
            // Ratio of current memory load to the runtime's high-load threshold, or 0 when no
            // threshold is reported. Example: 6 GB loaded against a 10 GB threshold gives 0.6.
            double memoryPressure = memoryInfo.HighMemoryLoadThresholdBytes > 0
                ? (double)memoryInfo.MemoryLoadBytes / memoryInfo.HighMemoryLoadThresholdBytes
                : 0;
            // Bounded mode is chosen when requested, when the estimate reaches 500000 entities, or
            // when the ratio is 0.60 or more; otherwise the parallel path runs.
            bool bounded = boundedMemoryRequested || expectedCheap >= 500000 || memoryPressure >= 0.60;
            Diagnostics.Memory(requestId, "normalize_mode",
                $"expected_entities={expectedCheap}; requested_bounded={boundedMemoryRequested}; bounded={bounded}");
            // Both paths receive the same layer map, block map, group owners, text styles and
            // dimension styles; only the bounded one takes the batch size.
            if (bounded)
                BoundedNormalizer.Normalize(model, blockRecords, Array.Empty<object>(), layerMap, norm, blockMap,
                    requestId, requestedWorkers, boundedBatchEntities, groupPlan.Owners, textStyles, dimStyles);
            else
            {
                // The parallel path first classifies the work into units, then normalizes those
                // units into norm.
                var units = WorkClassifier.Classify(model, blockRecords, layerMap, requestId, Array.Empty<object>(),
                    requestedWorkers, groupPlan.Owners);
                ParallelNormalizer.Normalize(units, norm, blockMap, requestId, requestedWorkers, textStyles,
                    dimStyles);
            }
            // Both group-plan calls come only after every entity has been written into norm.
            groupPlan.VerifyMembers(norm);
            groupPlan.AppendInserts(norm);
            return norm;
        }
 
        /// <summary>
        /// Matches three spellings of the model space record name, ignoring case.
        /// </summary>
        static bool IsModelSpaceName(string name) =>
            name.Equals("*Model_Space", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("*Model Space", StringComparison.OrdinalIgnoreCase) ||
            name.Equals("Model_Space", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Adds one NLayer and its map entry. Blank names and names already mapped (ignoring case)
        /// are ignored, so the first definition wins.
        /// </summary>
        static void AddLayer(object l, NormalizedDocument n, Dictionary<string, uint> map)
        {
            string name = CadAccess.String(CadAccess.Get(l, "Name"));
            if (string.IsNullOrWhiteSpace(name) || map.ContainsKey(name)) return;
            // Flag bits: 1 is cleared for an off layer, 2 is set when frozen, 4 is set when
            // locked, 8 is cleared when the layer is marked non-plottable. Example: an off, frozen
            // and locked layer goes 9 → 8 → 10 → 14.
            byte flags = 0b1001;
            if (CadAccess.Bool(CadAccess.Get(l, "IsOff"))) flags = (byte)(flags & ~1);
            if (CadAccess.Bool(CadAccess.Get(l, "IsFrozen"))) flags |= 2;
            if (CadAccess.Bool(CadAccess.Get(l, "IsLocked"))) flags |= 4;
            // The linetype name comes from the linetype object's Name, then from a plain name
            // property, and defaults to Continuous.
            string lt = CadAccess.String(CadAccess.Get(CadAccess.Get(l, "Linetype") ?? CadAccess.Get(l, "LineType"), "Name"));
            if (string.IsNullOrWhiteSpace(lt)) lt = CadAccess.String(CadAccess.Get(l, "LinetypeName") ?? CadAccess.Get(l, "LineTypeName"));
            if (string.IsNullOrWhiteSpace(lt)) lt = "Continuous";
            object color = CadAccess.TryGet(l, "Color");
            // The color index is looked up on the color object first, then on the layer itself.
            object rawAci = CadAccess.TryGet(color, "Index") ?? CadAccess.TryGet(color, "ColorIndex") ??
                            CadAccess.TryGet(l, "ColorIndex");
            int aci = rawAci == null ? short.MinValue : CadAccess.Int(rawAci, short.MinValue);
            // Anything outside -255..255 collapses to short.MinValue, the same sentinel used when
            // no index exists, so the later cast to short cannot wrap.
            if (aci < -255 || aci > 255) aci = short.MinValue;
            string method = CadAccess.String(CadAccess.TryGet(color, "Method") ?? CadAccess.TryGet(color, "ColorMethod"));
            // The true-color byte is 1 only for the method texts ByColor, TrueColor or Rgb,
            // compared without case.
            bool trueColor = method.Equals("ByColor", StringComparison.OrdinalIgnoreCase) ||
                             method.Equals("TrueColor", StringComparison.OrdinalIgnoreCase) ||
                             method.Equals("Rgb", StringComparison.OrdinalIgnoreCase);
            int lineWeight = CadAccess.Int(
                CadAccess.TryGet(l, "LineWeight") ?? CadAccess.TryGet(l, "Lineweight"), -3);
            // Line weights outside -3..211 fall back to -3, the same as the default.
            if (lineWeight < -3 || lineWeight > 211) lineWeight = -3;
            byte alpha = 0;
            // The default int.MinValue has top byte 0x80, so a missing value never passes the test
            // below.
            int transparency = CadAccess.Int(CadAccess.TryGet(l, "Transparency"), int.MinValue);
            // Only a value whose top byte is 0x02 sets alpha, taken from the low byte. Example:
            // 0x0200004D gives alpha 77; any other top byte leaves 0.
            if ((transparency & unchecked((int)0xff000000)) == 0x02000000)
                alpha = (byte)(transparency & 0xff);
            object plotStyleSource = CadAccess.TryGet(l, "PlotStyle");
            string plotStyleHandle = CadAccess.String(
                CadAccess.TryGet(l, "PlotStyleHandle") ?? CadAccess.TryGet(plotStyleSource, "Handle"));
            // Overlong plot style handles are dropped rather than truncated.
            if (plotStyleHandle.Length > 1024) plotStyleHandle = string.Empty;
            var plottableSource = CadAccess.TryGet(l, "IsPlottable") ?? CadAccess.TryGet(l, "PlotFlag");
            // Only an explicit false clears bit 8; a missing property leaves the layer plottable.
            if (plottableSource != null && !CadAccess.Bool(plottableSource)) flags = (byte)(flags & ~8);
            // Taken before Add, so it is the index of the new layer.
            uint index = (uint)n.Layers.Count;
            n.Layers.Add(new NLayer(name, CadAccess.Color(color), flags, lt, (short)aci,
                (byte)(trueColor ? 1 : 0), (short)lineWeight, alpha, plotStyleHandle));
            map[name] = index;
        }

        /// <summary>
        /// Fills LinetypeScale, LinetypeByLayer and Linetype on x. Any name outside the
        /// LinetypeCode table, including blank, ByLayer and ByBlock, takes the by-layer path with
        /// code 0.
        /// </summary>
        static void ReadEntityLinetype(object e, ref NEntity x)
        {
            // The sign is dropped, and zero, tiny or non-finite scales become 1. Example: -2 gives
            // 2 and 0 gives 1.
            double scale = Math.Abs(CadAccess.Double(
                CadAccess.Get(e, "LinetypeScale") ?? CadAccess.Get(e, "LineTypeScale"), 1.0));
            x.LinetypeScale = double.IsFinite(scale) && scale > 1e-12 ? scale : 1.0;
            // The name comes from the linetype object, then from a plain name property.
            string name = CadAccess.String(CadAccess.Get(
                CadAccess.Get(e, "Linetype") ?? CadAccess.Get(e, "LineType"), "Name"));
            if (string.IsNullOrWhiteSpace(name))
                name = CadAccess.String(CadAccess.Get(e, "LinetypeName") ??
                                        CadAccess.Get(e, "LineTypeName"));
            if (string.IsNullOrWhiteSpace(name) || name.Equals("ByLayer", StringComparison.OrdinalIgnoreCase))
            {
                x.LinetypeByLayer = true;
                x.Linetype = 0;
                return;
            }
            // BYBLOCK is not a literal linetype name; it follows the BYLAYER path here.
            if (name.Equals("ByBlock", StringComparison.OrdinalIgnoreCase))
            {
                x.LinetypeByLayer = true;
                x.Linetype = 0;
                return;
            }
            // Only names in the fixed table get an explicit code.
            ushort? code = LinetypeCode(name);
            if (code == null)
            {
                // A named/custom linetype must never silently render as a solid
                // line, so fall back to the BYLAYER resolution path.
                x.LinetypeByLayer = true;
                x.Linetype = 0;
                return;
            }
            // An explicit code clears by-layer; for example "hidden" gives code 4 whatever the
            // layer's linetype is.
            x.LinetypeByLayer = false;
            x.Linetype = code.Value;
        }

        /// <summary>
        /// Maps standard linetype names to codes 0..22 without regard to case; every other name
        /// yields null.
        /// </summary>
        static ushort? LinetypeCode(string name) => name.ToUpperInvariant() switch
        {
            "CONTINUOUS" => 0, "DASHED" => 1, "DASHDOT" => 2, "CENTER" => 3,
            "HIDDEN" => 4, "BORDER" => 5, "DIVIDE" => 6, "DOT" => 7, "PHANTOM" => 8,
            "ACAD_ISO02W100" => 9, "ACAD_ISO03W100" => 10, "ACAD_ISO04W100" => 11,
            "ACAD_ISO05W100" => 12, "ACAD_ISO06W100" => 13, "ACAD_ISO07W100" => 14,
            "ACAD_ISO08W100" => 15, "ACAD_ISO09W100" => 16, "ACAD_ISO10W100" => 17,
            "ACAD_ISO11W100" => 18, "ACAD_ISO12W100" => 19, "ACAD_ISO13W100" => 20,
            "ACAD_ISO14W100" => 21, "ACAD_ISO15W100" => 22,
            _ => null
        };

        /// <summary>
        /// Reads the document-wide linetype scale from the header object, or from the document
        /// itself when no header property exists.
        /// </summary>
        static double ReadLinetypeScale(CadDocument doc)
        {
            object header = CadAccess.Get(doc, "Header") ?? CadAccess.Get(doc, "HeaderVariables") ?? doc;
            // Names are tried in order. A name whose value is zero, tiny or non-finite is passed
            // over, and with none usable the result is 1.
            foreach (string name in new[] { "LinetypeScale", "LineTypeScale", "Ltscale", "LTSCALE" })
            {
                object value = CadAccess.Get(header, name);
                if (value == null) continue;
                double scale = Math.Abs(CadAccess.Double(value, 1.0));
                if (double.IsFinite(scale) && scale > 1e-12) return scale;
            }
            return 1.0;
        }

        /// <summary>
        /// Same search as ReadLinetypeScale, over the current-entity scale names.
        /// </summary>
        static double ReadCurrentEntityLinetypeScale(CadDocument doc)
        {
            object header = CadAccess.Get(doc, "Header") ?? CadAccess.Get(doc, "HeaderVariables") ?? doc;
            foreach (string name in new[] { "CurrentEntityLinetypeScale", "CurrentLineTypeScale", "Celtscale", "CELTSCALE" })
            {
                object value = CadAccess.Get(header, name);
                if (value == null) continue;
                double scale = Math.Abs(CadAccess.Double(value, 1.0));
                if (double.IsFinite(scale) && scale > 1e-12) return scale;
            }
            return 1.0;
        }

        /// <summary>
        /// A missing base point or Z reads as 0. A non-finite Z, or one larger than 1e15 in size,
        /// throws and stops Normalize.
        /// </summary>
        static double ReadBlockBaseZ(object blockEntity, object blockRecord, string name)
        {
            object bp = CadAccess.TryGet(blockEntity, "BasePoint") ??
                        CadAccess.TryGet(blockRecord, "BasePoint");
            double z = CadAccess.Double(CadAccess.TryGet(bp, "Z"), 0.0);
            if (!double.IsFinite(z) || Math.Abs(z) > 1e15)
                throw new InvalidDataException("BLOCK " + name + ": invalid source Z");
            return z;
        }

        /// <summary>
        /// Returns (0,0) only when no base point object exists at all. A base point whose X or Y is
        /// missing reads as NaN and throws, as does any coordinate beyond 1e15.
        /// </summary>
        internal static (double X, double Y) ReadBlockBasePoint(object blockEntity, object blockRecord, string name)
        {
            object basePoint = CadAccess.TryGet(blockEntity, "BasePoint") ??
                               CadAccess.TryGet(blockRecord, "BasePoint");
            if (basePoint == null) return (0.0, 0.0);
            object rawX = CadAccess.TryGet(basePoint, "X");
            object rawY = CadAccess.TryGet(basePoint, "Y");
            double x = CadAccess.Double(rawX, double.NaN);
            double y = CadAccess.Double(rawY, double.NaN);
            if (!double.IsFinite(x) || !double.IsFinite(y) ||
                Math.Abs(x) > 1e15 || Math.Abs(y) > 1e15)
                throw new InvalidDataException("BLOCK " + name + ": invalid explicit BasePoint; refusing to silently rebase INSERTs");
            return (x, y);
        }

        /// <summary>
        /// X and Y are required and Z defaults to 0 when absent. An unreadable value becomes NaN
        /// and is rejected by CadCoordinateTransform.Finite; the context text begins each error
        /// message.
        /// </summary>
        internal static CadVec3 ReadRequiredCoordinate(object source, string context)
        {
            if (source == null) throw new InvalidDataException(context + ": required coordinate property missing");
            object rx = CadAccess.TryGet(source, "X"), ry = CadAccess.TryGet(source, "Y");
            if (rx == null || ry == null) throw new InvalidDataException(context + ": coordinate X/Y unavailable");
            object rz = CadAccess.TryGet(source, "Z");
            var p = new CadVec3(CadAccess.Double(rx, double.NaN), CadAccess.Double(ry, double.NaN),
                rz == null ? 0 : CadAccess.Double(rz, double.NaN));
            if (!CadCoordinateTransform.Finite(p))
                throw new InvalidDataException(context + ": coordinate is non-finite or outside supported range");
            return p;
        }

        /// <summary>
        /// Converts one staged work item into x. Returns true with x filled on success. Returns
        /// false with a diagnostic for unsupported kinds or on any exception, and false with no
        /// diagnostic for spatial clip metadata. No exception escapes the try; each becomes a
        /// diagnostic tagged with the item's ordinal.
        /// </summary>
        internal static bool TryNormalizeEntity(EntityWorkItem item, IReadOnlyDictionary<string, int> blocks,
                                                out NEntity x, out PendingDiagnostic? diagnostic,
                                                IReadOnlyDictionary<string, string> textStyles = null,
                                                DimStyleRegistry dimensionStyles = null)
        {
            object e = item.Entity;
            StagedType kind = item.Kind;
            // Computed before the try so the catch can name the entity.
            string name = CanonicalName(kind, e);
            // Created before the try so its handle is available to every error text.
            x = NEntity.Create(kind, item.OwnerBlock, CadAccess.String(CadAccess.TryGet(e, "Handle")));
            diagnostic = null;
            try
            {
                // Clip filter objects are dropped without a diagnostic.
                if (IsSpatialClipMetadata(e)) return false;
                x.LayerIndex = item.LayerIndex;
                x.DrawOrder = CadAccess.DrawingOrder(e);
                object c = CadAccess.TryGet(e, "Color");
                // A missing IsByLayer counts as by-layer; only an explicit false keeps the
                // entity's own color.
                x.ByLayer = CadAccess.Bool(CadAccess.TryGet(c, "IsByLayer"));
                if (CadAccess.TryGet(c, "IsByLayer") == null) x.ByLayer = true;
                // A color that cannot be read falls back to white and by-layer instead of failing
                // the entity.
                try { x.Color = CadAccess.Color(c); }
                catch { x.Color = 0x00ffffff; x.ByLayer = true; }
                // Linetype errors likewise fall back to by-layer with code 0 and scale 1.
                try { ReadEntityLinetype(e, ref x); }
                catch { x.LinetypeByLayer = true; x.Linetype = 0; x.LinetypeScale = 1; }
                switch (kind)
                {
                    case StagedType.Line:
                        {
                            // Only X and Y of the end points are kept; Z is read only so
                            // ReadRequiredCoordinate can validate it.
                            var line = ReadRequiredCoordinate(CadAccess.TryGet(e,"StartPoint")??CadAccess.TryGet(e,"Start"), "LINE handle=" + x.Handle + " start");
                            var lineEnd = ReadRequiredCoordinate(CadAccess.TryGet(e,"EndPoint")??CadAccess.TryGet(e,"End"), "LINE handle=" + x.Handle + " end");
                            x.Ax = line.X; x.Ay = line.Y;
                            x.Bx = lineEnd.X; x.By = lineEnd.Y;
                            break;
                        }
                    case StagedType.Dimension:
                        NormalizeDimension(e, ref x, textStyles, dimensionStyles);
                        break;
                    case StagedType.Point:
                        {
                            var pt = ReadRequiredCoordinate(CadAccess.TryGet(e,"Location")??CadAccess.TryGet(e,"Position"), "POINT handle=" + x.Handle);
                            x.Ax = pt.X; x.Ay = pt.Y;
                            break;
                        }
                    case StagedType.Circle:
                    case StagedType.Arc:
                        NormalizeCircleArc(e, kind, ref x);
                        break;
                    case StagedType.Polyline:
                        {
                            // The Polyline kind also covers SPLINE and ELLIPSE, which keep an
                            // exact NURBS instead of points.
                            string typeName = NormalizedObjectName(e);
                            if (typeName == "SPLINE" || typeName == "ELLIPSE") NormalizeExactCurve(e, ref x);
                            else NormalizePolyline(e, ref x);
                            break;
                        }
                    case StagedType.MLine: NormalizeMLine(e, ref x); break;
                    case StagedType.Hatch: NormalizeHatch(e, ref x); break;
                    case StagedType.Solid: NormalizeSolid(e, ref x); break;
                    case StagedType.InvisibleWipeout: NormalizeInvisibleWipeout(e, ref x); break;
                    case StagedType.Extended: ExtendedEntityNormalizer.Normalize(e, ref x); break;
                    case StagedType.Text:
                        NormalizeText(e, ref x, textStyles);
                        break;
                    case StagedType.MText:
                        NormalizeMText(e, ref x, textStyles);
                        break;
                    case StagedType.Insert:
                        NormalizeInsert(e, blocks, ref x);
                        break;
                    case StagedType.Viewport:
                        NormalizeViewport(e, ref x);
                        break;
                    default:
                        // Reached only for kinds with no case above. PrecisionHatch chooses the
                        // precision-guard diagnostic over the generic unsupported one, which
                        // carries the signature as three hex digits and the lane.
                        if (item.PrecisionHatch) diagnostic = new PendingDiagnostic(item.Ordinal, "hatch_precision_guard",
                            "HATCH handle=" + x.Handle + ": pattern spacing is near floating-point resolution; isolated from parallel expansion");
                        else diagnostic = new PendingDiagnostic(item.Ordinal, "unsupported_entity",
                            $"{name} handle={x.Handle}; signature=0x{item.Signature:X3}; lane={item.Lane}");
                        return false;
                }
                // Dimensions set their own source payload; every other kind gets a capture of the
                // source object here.
                if (x.Source == null) x.Source = SpatialSourceMetadata.Capture(e);
                // Range and finiteness are checked on the finished record; the exception is caught
                // below and reported as entity_skipped.
                if (!Finite(x)) throw new InvalidDataException("non-finite/invalid geometry");
                return true;
            }
            catch (Exception ex) { diagnostic = new PendingDiagnostic(item.Ordinal, kind == StagedType.Dimension ? "dimension_import_failure" : "entity_skipped", $"{name} handle={x.Handle}: {ex.Message}"); return false; }
        }

        /// <summary>
        /// Length of (dx, dy), scaled by the larger magnitude so large inputs do not overflow when
        /// squared. Example: dx 3e200, dy 4e200 gives scale 4e200, ratios 0.75 and 1, and result
        /// 5e200, where squaring directly would give infinity. Non-finite input gives infinity and
        /// the zero vector gives 0.
        /// </summary>
        static double PlanarHypotenuse(double dx, double dy)
        {
            double scale = Math.Max(Math.Abs(dx), Math.Abs(dy));
            if (!double.IsFinite(scale)) return double.PositiveInfinity;
            if (scale == 0) return 0;
            double sx = dx / scale, sy = dy / scale;
            return scale * Math.Sqrt(sx * sx + sy * sy);
        }

        /// <summary>
        /// Fills the dimension fields of x from the entity, its resolved style and its explicit
        /// overrides. It throws for unsupported subclasses or unusable values, which
        /// TryNormalizeEntity reports as dimension_import_failure.
        /// </summary>
        static void NormalizeDimension(object e, ref NEntity x, IReadOnlyDictionary<string, string> textStyles,
                                       DimStyleRegistry dimensionStyles)
        {
            string type = NormalizedObjectName(e);
            bool rotated = type == "ROTATEDDIMENSION" || type == "LINEARDIMENSION" || type == "DIMENSIONLINEAR";
            bool aligned = type == "ALIGNEDDIMENSION" || type == "DIMENSIONALIGNED";
            bool radius = type == "DIMENSIONRADIUS" || type == "RADIALDIMENSION";
            bool diameter = type == "DIMENSIONDIAMETER" || type == "DIAMETERDIMENSION";
            bool angular2 = type == "DIMENSIONANGULAR2LINE" || type == "ANGULAR2LINEDIMENSION";
            // Ordinal, three-point angular and arc-length dimensions are classified as Dimension
            // by CanonicalKindFromName but fail here.
            if (!rotated && !aligned && !radius && !diameter && !angular2)
                throw new InvalidDataException("DIMENSION subclass '" + type + "' unsupported by the native semantic model; source object retained in the untouched DWG. Supported: rotated, aligned, diametric, radial, 2-line angular");
            // Default reference points for linear, aligned and angular dimensions, each tried
            // under several property names.
            object p1 = CadAccess.TryGet(e, "FirstPoint") ?? CadAccess.TryGet(e, "FirstExtensionLinePoint") ??
                        CadAccess.TryGet(e, "FirstReferencePoint");
            object p2 = CadAccess.TryGet(e, "SecondPoint") ?? CadAccess.TryGet(e, "SecondExtensionLinePoint") ??
                        CadAccess.TryGet(e, "SecondReferencePoint");
            object placement = CadAccess.TryGet(e, "DefinitionPoint") ?? CadAccess.TryGet(e, "DimensionLinePoint") ??
                               CadAccess.TryGet(e, "DefinitionPoint1");
            // Radial and diameter dimensions use a different set: the vertex or opposite point,
            // the definition point, and the text middle point with the definition point as
            // fallback.
            if (radius || diameter)
            {
                p1 = CadAccess.TryGet(e, "AngleVertex") ?? CadAccess.TryGet(e, "OppositePoint");
                p2 = CadAccess.TryGet(e, "DefinitionPoint");
                placement = CadAccess.TryGet(e, "TextMiddlePoint") ?? p2;
            }
            // A two-line angular dimension takes its placement from the arc point instead.
            if (angular2)
            {
                placement = CadAccess.TryGet(e, "DimensionArc");
            }
            var r1 = ReadRequiredCoordinate(p1, "DIMENSION handle=" + x.Handle + " reference1");
            var r2 = ReadRequiredCoordinate(p2, "DIMENSION handle=" + x.Handle + " reference2");
            var pl = ReadRequiredCoordinate(placement, "DIMENSION handle=" + x.Handle + " placement");
            // Only a non-finite or overflowing distance fails; coincident reference points give 0
            // and pass.
            if (!double.IsFinite(PlanarHypotenuse(r2.X - r1.X, r2.Y - r1.Y)))
                throw new InvalidDataException("DIMENSION degenerate or nonplanar geometry");
            x.Ax = r1.X; x.Ay = r1.Y; x.Bx = r2.X; x.By = r2.Y; x.DimX = pl.X; x.DimY = pl.Y;
            // Kind codes: 0 rotated, 1 aligned, 2 two-line angular, 3 diameter, 4 radius. For
            // example, a RADIALDIMENSION gets 4.
            x.DimKind = (byte)(radius ? 4 : diameter ? 3 : angular2 ? 2 : rotated ? 0 : 1);
            // Rotation is required only for rotated dimensions: a missing value becomes NaN and
            // throws below. Other kinds store 0.
            x.DimRotation = rotated ? CadAccess.Double(
                CadAccess.TryGet(e, "Rotation") ?? CadAccess.TryGet(e, "RotationAngle"), double.NaN) : 0;
            if (!double.IsFinite(x.DimRotation))
                throw new InvalidDataException("DIMENSION rotation unavailable");
            object textRotation = CadAccess.TryGet(e, "TextRotation") ??
                                  CadAccess.TryGet(e, "TextRotationAngle");
            // An absent text rotation is accepted, a present but unreadable one throws, and zero
            // leaves DimHasTextRotation false.
            if (textRotation != null)
            {
                double degrees = CadAccess.Double(textRotation, double.NaN);
                if (!double.IsFinite(degrees)) throw new InvalidDataException("DIMENSION invalid text rotation");
                if (degrees != 0)
                {
                    x.DimHasTextRotation = true;
                    x.DimTextRotation = degrees;
                }
            }
            // For radial and diameter dimensions, AngleVertex and TextMiddlePoint reuse the points
            // chosen above, which may come from other property names. Any other missing point
            // becomes a default XYZ, so it is written as (0,0,0) instead of failing.
            CadVec3 SourcePoint(string pointName)
            {
                object source;
                if (pointName == "AngleVertex" && (radius || diameter)) source = p1;
                else if (pointName == "TextMiddlePoint" && (radius || diameter)) source = placement;
                else source = CadAccess.TryGet(e, pointName) ?? (object)default(XYZ);
                return ReadRequiredCoordinate(source, "DIMENSION " + pointName);
            }
            // Preserve the source object's anchors, measurement and rotation as a
            // fallback payload next to the typed fields.
            var points = new[] { SourcePoint("DefinitionPoint"), SourcePoint("FirstPoint"), SourcePoint("SecondPoint"), SourcePoint("AngleVertex"), SourcePoint("DimensionArc"), SourcePoint("TextMiddlePoint"), SourcePoint("Normal") };
            // The seven points are written in a fixed order: definition, first, second, angle
            // vertex, arc, text middle, normal. The kind is copied to a local because a lambda
            // cannot capture the ref parameter x.
            byte sourceDimKind = x.DimKind;
            // Payload layout: one kind byte, the seven points, measurement, rotation, then the raw
            // flags as a uint; anything reading it depends on this order. Measurement and rotation
            // default to 0 here.
            x.Source = new NCadSource(5,
                ExtendedEntityNormalizer.Encode(w =>
                {
                    w.Write(sourceDimKind);
                    foreach (var point in points) ExtendedEntityNormalizer.WritePoint(w, point);
                    w.Write(CadAccess.Double(CadAccess.TryGet(e, "Measurement"), 0.0));
                    w.Write(CadAccess.Double(CadAccess.TryGet(e, "Rotation"), 0.0));
                    // The raw flags follow Rotation, so the earlier offsets stay unchanged.
                    w.Write(unchecked((uint)CadAccess.Int(CadAccess.TryGet(e, "Flags"), 0)));
                }), 0, 0, null);
            object styleSource = CadAccess.TryGet(e, "Style") ?? CadAccess.TryGet(e, "DimensionStyle");
            // The registry's resolution wins, and the entity's own style object is the fallback.
            object style = dimensionStyles?.Resolve(e) ?? styleSource;
            // The name comes from the resolved style, the raw style, two name properties, or the
            // raw style when it is itself a string, and is trimmed.
            string styleName = CadAccess.String(
                CadAccess.TryGet(style, "Name") ?? CadAccess.TryGet(styleSource, "Name") ??
                CadAccess.TryGet(e, "DimensionStyleName") ?? CadAccess.TryGet(e, "DimStyleName") ??
                (styleSource as string)).Trim();
            x.DimStyle = styleName;
            // The override text falls back to the Text property.
            x.DimTextOverride = CadAccess.String(CadAccess.TryGet(e, "TextOverride") ??
                                                 CadAccess.TryGet(e, "Text"));
            // Explicit object overrides take precedence over the resolved style.
            Dictionary<string, object> explicitOverrides = null;
            // Overrides may arrive as a legacy IDictionary or as a sequence of key/value objects.
            // Entries with a null key or value are skipped, and a later duplicate key, compared
            // without case, replaces an earlier one.
            object rawOverrides = CadAccess.TryGet(e, "DimensionStyleOverrides") ??
                                  CadAccess.TryGet(e, "StyleOverrides") ??
                                  CadAccess.TryGet(e, "Overrides");
            if (rawOverrides != null)
            {
                explicitOverrides = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                if (rawOverrides is IDictionary legacyMap)
                {
                    foreach (DictionaryEntry kv in legacyMap)
                    {
                        if (kv.Key != null && kv.Value != null) explicitOverrides[CadAccess.String(kv.Key)] = kv.Value;
                    }
                }
                else foreach (object item in CadAccess.Enumerate(rawOverrides))
                    {
                        object key = CadAccess.TryGet(item, "Key") ?? CadAccess.TryGet(item, "Name") ??
                                     CadAccess.TryGet(item, "Property");
                        object value = CadAccess.TryGet(item, "Value");
                        if (key != null && value != null) explicitOverrides[CadAccess.String(key)] = value;
                    }
            }
            // Returns the first override found among the names, in the order given, or null when
            // the entity has no overrides.
            object Override(params string[] names)
            {
                if (explicitOverrides == null) return null;
                foreach (string overrideName in names)
                    if (explicitOverrides.TryGetValue(overrideName, out object overrideValue)) return overrideValue;
                return null;
            }
            // Accepts positive finite values only. An override that is zero, negative or
            // unreadable is ignored; then the style and then the entity are searched name by name,
            // and the result is 0 when nothing qualifies. Example: override Dimtxt 0 with style
            // TextHeight 2.5 gives 2.5.
            double Dimension(params string[] names)
            {
                object overridden = Override(names);
                if (overridden != null)
                {
                    double v = CadAccess.Double(overridden, double.NaN);
                    if (double.IsFinite(v) && v > 0) return v;
                }
                foreach (object source in new object[] { style, e })
                {
                    foreach (string n in names)
                    {
                        object o = CadAccess.TryGet(source, n);
                        if (o == null) continue;
                        double v = CadAccess.Double(o, double.NaN);
                        if (double.IsFinite(v) && v > 0) return v;
                    }
                }
                return 0;
            }
            // Returns the raw override if present; otherwise, for each name in turn, the style's
            // value and then the entity's. Unlike Dimension, a name found on the entity beats a
            // later name found on the style.
            object Setting(params string[] names)
            {
                object overridden = Override(names);
                if (overridden != null) return overridden;
                foreach (string n in names)
                {
                    object o = CadAccess.TryGet(style, n) ?? CadAccess.TryGet(e, n);
                    if (o != null) return o;
                }
                return null;
            }
            // Reads a setting as a number, mapping negative or non-finite values to 0.
            double Plain(params string[] names)
            {
                double v = CadAccess.Double(Setting(names), 0);
                return double.IsFinite(v) && v >= 0 ? v : 0;
            }
            // -1 means the setting is absent or does not convert to an integer.
            int Option(params string[] names)
            {
                object o = Setting(names);
                return o == null ? -1 : CadAccess.Int(o, -1);
            }
            // Linear precision comes from an override first, then from the style and entity under
            // several names.
            object precision = Override("LinearPrecision", "Dimdec") ??
                               CadAccess.TryGet(style, "LinearPrecision") ??
                               CadAccess.TryGet(e, "LinearPrecision") ??
                               CadAccess.TryGet(style, "DecimalPlaces") ??
                               CadAccess.TryGet(style, "Dimdec");
            if (angular2)
            {
                // Angular dimensions use their own decimal places when a nonnegative value exists,
                // and only unit format 0 is accepted.
                object angularPrecision = CadAccess.TryGet(e, "AngularDecimalPlaces") ??
                                          CadAccess.TryGet(style, "AngularDecimalPlaces");
                if (angularPrecision != null && CadAccess.Int(angularPrecision, -1) >= 0)
                    precision = angularPrecision;
                if (CadAccess.Int(CadAccess.TryGet(style, "AngularUnit"), 0) != 0)
                    throw new InvalidDataException("DIMENSION angular unit format is not decimal degrees");
            }
            if (precision != null)
            {
                // A precision outside 0..16 is ignored and DimPrecision keeps whatever value it
                // already held.
                int p = CadAccess.Int(precision, 0);
                if (p >= 0 && p <= 16) x.DimPrecision = p;
            }
            // Linear scale factor; zero, negative or unreadable values leave DimLinearScale as it
            // was.
            object rawScale = Override("LinearScaleFactor", "Dimlfac") ??
                              CadAccess.TryGet(style, "LinearScaleFactor") ??
                              CadAccess.TryGet(style, "Dimlfac") ?? CadAccess.TryGet(e, "LinearScaleFactor");
            double scale = CadAccess.Double(rawScale, 1.0);
            if (double.IsFinite(scale) && scale > 0) x.DimLinearScale = scale;
            x.DimTextHeight = Dimension("TextHeight", "Dimtxt");
            x.DimArrowSize = Dimension("ArrowSize", "Dimasz");
            // The style's suffix text is split around the "<>" placeholder; for example "(<>) mm"
            // gives prefix "(" and suffix ") mm". Without a placeholder neither field is set.
            string formatSuffix = CadAccess.String(CadAccess.TryGet(style, "PostFix") ??
                CadAccess.TryGet(style, "DimensionPostfix") ?? CadAccess.TryGet(style, "Dimpost"));
            int split = formatSuffix.IndexOf("<>", StringComparison.Ordinal);
            if (split >= 0) { x.DimPrefix = formatSuffix.Substring(0, split); x.DimSuffix = formatSuffix.Substring(split + 2); }
            // These four lengths, like text height and arrow size, are read before the DIMSCALE
            // multiplication further down.
            x.DimTextGap = Plain("DimensionLineGap", "TextGap", "DimensionTextGap", "Dimgap");
            x.DimExtensionOffset = Plain("ExtensionLineOffset", "ExtensionOffset", "Dimexo");
            x.DimExtensionOverrun = Plain("ExtensionLineExtension", "ExtensionLineOverrun", "Dimexe");
            x.DimLineExtension = Plain("DimensionLineExtension", "Dimdle");
            double width = CadAccess.Double(Setting("TextWidthFactor", "DimensionTextWidthFactor"), 1);
            x.DimTextWidthFactor = double.IsFinite(width) && width > 0 ? width : 1;
            // Each color yields an index in 0..256, or -1 when unknown.
            x.DimLineAci = KnownAci(Setting("DimensionLineColor", "Dimclrd"));
            x.DimExtensionAci = KnownAci(Setting("ExtensionLineColor", "Dimclre"));
            x.DimTextAci = KnownAci(Setting("TextColor", "Dimclrt"));
            // Suppression bits: 1 first dimension line, 2 second dimension line, 4 first extension
            // line, 8 second extension line.
            if (CadAccess.Bool(Setting("SuppressFirstDimensionLine", "SuppressDimensionLine1", "Dimsd1"))) x.DimSuppressFlags |= 1u;
            if (CadAccess.Bool(Setting("SuppressSecondDimensionLine", "SuppressDimensionLine2", "Dimsd2"))) x.DimSuppressFlags |= 2u;
            if (CadAccess.Bool(Setting("SuppressFirstExtensionLine", "SuppressExtensionLine1", "Dimse1"))) x.DimSuppressFlags |= 4u;
            if (CadAccess.Bool(Setting("SuppressSecondExtensionLine", "SuppressExtensionLine2", "Dimse2"))) x.DimSuppressFlags |= 8u;
            // The text style may be an object or just a name.
            object styleRef = Setting("TextStyle", "DimensionTextStyle") ?? CadAccess.TryGet(style, "Style");
            // A fixed-height text style supplies the text height; its width factor
            // applies unless the dimension sets one itself.
            double styleHeight = CadAccess.Double(CadAccess.TryGet(styleRef, "Height"), 0);
            // A positive style height replaces the DimTextHeight taken from the dimension
            // settings.
            if (double.IsFinite(styleHeight) && styleHeight > 0) x.DimTextHeight = styleHeight;
            double styleWidth = CadAccess.Double(CadAccess.TryGet(styleRef, "Width"), 1);
            // The style's width factor applies only when neither an override, the style nor the
            // entity sets one.
            if (Setting("TextWidthFactor", "DimensionTextWidthFactor") == null && double.IsFinite(styleWidth) && styleWidth > 0) x.DimTextWidthFactor = styleWidth;
            // The style name comes from the text style object, then the dimension style's text
            // style name, then the reference itself when it is a string.
            x.DimTextStyle = CadAccess.String(CadAccess.TryGet(styleRef, "Name") ??
                                              CadAccess.TryGet(style, "TextStyleName") ?? (styleRef as string)).Trim();
            // The font comes from the style object. If that gives nothing, textStyles is searched
            // by style name and, only when the name misses, by "#" plus handle.
            x.DimTextFont = FontPair(styleRef);
            if (x.DimTextFont.Length == 0 && textStyles != null)
            {
                if (x.DimTextStyle.Length != 0 && textStyles.TryGetValue(x.DimTextStyle, out string styleFont))
                    x.DimTextFont = styleFont;
                else
                {
                    string styleHandle = CadAccess.String(CadAccess.TryGet(styleRef, "Handle")).Trim();
                    if (styleHandle.Length != 0 && textStyles.TryGetValue("#" + styleHandle, out styleFont))
                        x.DimTextFont = styleFont;
                }
            }
            // DIMSCALE comes from an override or the style; a negative or non-finite value throws.
            double dimscale = CadAccess.Double(Override("ScaleFactor", "Dimscale") ??
                                                CadAccess.TryGet(style, "ScaleFactor"), 1.0);
            if (!double.IsFinite(dimscale) || dimscale < 0) throw new InvalidDataException("DIMENSION invalid DIMSCALE");
            // The raw value, including 0, is stored before 0 is replaced for the scaling below.
            x.DimSourceScale = dimscale;
            // Nine integer options in a fixed order, each -1 when absent.
            x.DimSourceOptions = new[]
            {
                Option("TextVerticalPlacement", "TextVerticalAlignment", "Dimtad"),
                Option("TextInsideHorizontal", "ForceDimensionTextInsideHorizontal", "Dimtih"),
                Option("TextOutsideHorizontal", "ForceDimensionTextOutsideHorizontal", "Dimtoh"),
                Option("TextHorizontalJustification", "TextJustification", "Dimjust"),
                Option("TextMovement", "TextMove", "Dimtmove"),
                Option("FitOptions", "TextFit", "Dimatfit"),
                Option("ZeroSuppression", "Dimzin"),
                Option("ToleranceEnabled", "GenerateTolerances", "Dimtol"),
                Option("LimitsEnabled", "GenerateLimits", "Dimlim"),
            };
            // A zero DIMSCALE scales by 1. Example: text height 2.5 and arrow size 1.8 with
            // DIMSCALE 10 become 25 and 18; DimLinearScale and DimPrecision are not scaled.
            if (dimscale == 0) dimscale = 1;
            x.DimTextHeight *= dimscale; x.DimArrowSize *= dimscale; x.DimTextGap *= dimscale;
            x.DimExtensionOffset *= dimscale; x.DimExtensionOverrun *= dimscale; x.DimLineExtension *= dimscale;
            // The arrow block may be an object with a Name or a bare name value.
            object arrowBlock = Setting("ArrowBlock", "ArrowBlockName", "DimensionArrowBlock");
            x.DimArrowBlock = CadAccess.String(CadAccess.TryGet(arrowBlock, "Name") ?? arrowBlock);
        }

        /// <summary>
        /// Fills viewport geometry, view parameters and status flags on x. Missing values fall back
        /// to defaults instead of throwing, leaving range checks to Finite.
        /// </summary>
        static void NormalizeViewport(object e, ref NEntity x)
        {
            // Center, width and height come from the source as read; the sizes lose their sign.
            var c = CadAccess.XY(CadAccess.TryGet(e, "Center") ?? CadAccess.TryGet(e, "CenterPoint") ?? CadAccess.TryGet(e, "Position")); x.Ax = c.Item1; x.Ay = c.Item2;
            x.Width = Math.Abs(CadAccess.Double(CadAccess.TryGet(e, "Width"), 0));
            x.Height = Math.Abs(CadAccess.Double(CadAccess.TryGet(e, "Height"), 0));
            var vc = CadAccess.XY(CadAccess.TryGet(e, "ViewCenter") ?? CadAccess.TryGet(e, "ViewCenterPoint")); x.ViewCenterX=vc.Item1; x.ViewCenterY=vc.Item2;
            // The view target keeps its Z coordinate.
            var target=CadAccess.XYZ(CadAccess.TryGet(e,"ViewTarget")??CadAccess.TryGet(e,"ViewTargetPoint")??CadAccess.TryGet(e,"Target")); x.ViewTargetX=target.Item1;x.ViewTargetY=target.Item2;x.ViewTargetZ=target.Item3;
            // A zero-length view direction is replaced by +Z.
            var dir=CadAccess.XYZ(CadAccess.TryGet(e,"ViewDirection")??CadAccess.TryGet(e,"ViewDirectionVector")??CadAccess.TryGet(e,"Direction")); if(Math.Abs(dir.Item1)+Math.Abs(dir.Item2)+Math.Abs(dir.Item3)<1e-15)dir=(0.0,0.0,1.0);x.ViewDirectionX=dir.Item1;x.ViewDirectionY=dir.Item2;x.ViewDirectionZ=dir.Item3;
            // ViewHeight defaults to the viewport height when absent.
            x.ViewHeight=Math.Abs(CadAccess.Double(CadAccess.TryGet(e,"ViewHeight"),x.Height));x.ViewTwist=CadAccess.Double(CadAccess.TryGet(e,"TwistAngle")??CadAccess.TryGet(e,"ViewTwistAngle"),0);
            // Negative ids and flags clamp to 0 and status defaults to 1; flag 0x4000 is set when
            // locked. Without an on/off property the viewport counts as on when its status is
            // non-zero. An off viewport gets status 0 and flag 0x20000.
            x.ViewportId=(uint)Math.Max(0,CadAccess.Int(CadAccess.TryGet(e,"ViewportId")??CadAccess.TryGet(e,"ViewPortId")??CadAccess.TryGet(e,"Number")??CadAccess.TryGet(e,"Id"),0)); var rawStatus=CadAccess.TryGet(e,"Status")??CadAccess.TryGet(e,"ViewportStatus")??CadAccess.TryGet(e,"StackingOrder"); x.ViewportStatus=CadAccess.Int(rawStatus,1); var rawFlags=CadAccess.TryGet(e,"Flags")??CadAccess.TryGet(e,"StatusFlags")??CadAccess.TryGet(e,"ViewportFlags");x.ViewportFlags=(uint)Math.Max(0,CadAccess.Int(rawFlags,0));if(CadAccess.Bool(CadAccess.TryGet(e,"IsLocked")??CadAccess.TryGet(e,"Locked")??CadAccess.TryGet(e,"ViewLocked")))x.ViewportFlags|=0x4000;var rawOn=CadAccess.TryGet(e,"IsOn")??CadAccess.TryGet(e,"On");x.ViewportOn=rawOn==null?x.ViewportStatus!=0:CadAccess.Bool(rawOn);if(!x.ViewportOn){x.ViewportStatus=0;x.ViewportFlags|=0x20000;}
            // Snap and grid spacings that are not positive (including NaN) become 10, and render
            // mode is clamped to 0..6. Frozen layers are stored by handle, or by their string form
            // when they have none. A clip boundary with nonblank handle text sets flag 0x10000.
            var snapBase=CadAccess.XY(CadAccess.TryGet(e,"SnapBase")??CadAccess.TryGet(e,"SnapBasePoint"));x.ViewSnapBaseX=snapBase.Item1;x.ViewSnapBaseY=snapBase.Item2;var snap=CadAccess.XY(CadAccess.TryGet(e,"SnapSpacing"));x.ViewSnapSpacingX=snap.Item1;x.ViewSnapSpacingY=snap.Item2;var grid=CadAccess.XY(CadAccess.TryGet(e,"GridSpacing"));x.ViewGridSpacingX=grid.Item1;x.ViewGridSpacingY=grid.Item2;if(!(x.ViewSnapSpacingX>0))x.ViewSnapSpacingX=10;if(!(x.ViewSnapSpacingY>0))x.ViewSnapSpacingY=10;if(!(x.ViewGridSpacingX>0))x.ViewGridSpacingX=10;if(!(x.ViewGridSpacingY>0))x.ViewGridSpacingY=10;x.ViewportRenderMode=(byte)Math.Clamp(CadAccess.Int(CadAccess.TryGet(e,"RenderMode")??CadAccess.TryGet(e,"ShadePlot"),0),0,6);var frozenSource=CadAccess.TryGet(e,"FrozenLayers")??CadAccess.TryGet(e,"FrozenLayerIds")??CadAccess.TryGet(e,"FrozenLayerHandles");var frozen=new List<string>();foreach(object layer in CadAccess.Enumerate(frozenSource)){string h=CadAccess.Handle(layer);if(string.IsNullOrWhiteSpace(h))h=CadAccess.String(layer);if(!string.IsNullOrWhiteSpace(h))frozen.Add(h);}x.ViewportFrozenLayerHandles=frozen.ToArray();var clip=CadAccess.TryGet(e,"ClippingBoundary")??CadAccess.TryGet(e,"NonRectClipEntity")??CadAccess.TryGet(e,"ClippingBoundaryId");if(clip!=null){string h=CadAccess.Handle(clip);if(string.IsNullOrWhiteSpace(h))h=CadAccess.String(clip);x.ViewportClipBoundaryHandle=h;if(!string.IsNullOrWhiteSpace(h))x.ViewportFlags|=0x10000;}
        }

        /// <summary>
        /// In the default XY plane, circles and arcs keep center, radius and angles as read.
        /// Otherwise they are sampled into a world-space polyline. The sweep is made positive
        /// (equal start and end give a full turn), with one step per π/72, which is the literal
        /// constant below, and at least 144 steps for a circle or 24 for an arc. Example: a 90° arc
        /// gets 36 steps and 37 points; a full circle gets 144 points, Closed, with no repeated end
        /// point.
        /// </summary>
        static void NormalizeCircleArc(object e, StagedType kind, ref NEntity x)
        {
            var basis = CadCoordinateTransform.Basis(e);
            var c = CadCoordinateTransform.Vec(CadAccess.Get(e, "Center"));
            double radius = CadAccess.Double(CadAccess.Get(e, "Radius"), 0);
            // Zero, negative or unreadable radii throw.
            if (!(radius > 0)) throw new InvalidDataException("circle/arc radius is not positive");
            double a0 = kind == StagedType.Arc ? CadAccess.Double(CadAccess.Get(e, "StartAngle"), 0) : 0;
            double a1 = kind == StagedType.Arc ? CadAccess.Double(CadAccess.Get(e, "EndAngle"), 0) : Math.PI * 2;
            if (basis.DefaultXY) { x.Ax = c.X; x.Ay = c.Y; x.Radius = radius; x.Start = a0; x.End = a1; return; }
            // A nondefault OCS arc is sampled from the source OCS parameter and
            // transformed point by point.
            double sweep=a1-a0; while(sweep<=0)sweep+=Math.PI*2;
            int steps=Math.Max(kind==StagedType.Circle?144:24,(int)Math.Ceiling(Math.Abs(sweep)/0.0436332312998582392));
            var pts=new (double X,double Y,double Z)[steps+(kind!=StagedType.Circle?1:0)];
            // Each sample is taken at the source Z and mapped through the basis; the resulting Z
            // is set to 0.
            for(int i=0;i<pts.Length;i++){double a=a0+sweep*i/steps;var world=basis.Point(new CadVec3(c.X+Math.Cos(a)*radius,c.Y+Math.Sin(a)*radius,c.Z));pts[i]=(world.Item1,world.Item2,0);}
            // The record's type becomes Polyline, so the output holds a point list instead of
            // center and angles.
            x.Type=StagedType.Polyline;x.Points=pts;x.Closed=kind==StagedType.Circle;
        }

        /// <summary>
        /// Converts LWPOLYLINE and POLYLINE variants into x.Points by one of three routes. Spatial
        /// polylines keep raw coordinates. Planar-XY polylines are transformed with bulges kept.
        /// Other planar ones are transformed with their bulges expanded into arc samples.
        /// </summary>
        static void NormalizePolyline(object e, ref NEntity x)
        {
            string objectName = NormalizedObjectName(e);
            int flags = CadAccess.Int(CadAccess.Get(e, "Flags") ?? CadAccess.Get(e, "PolylineFlags"), 0);
            // Counted as spatial when the type name mentions 3D, POLYFACE or MESH, or when flag
            // bit 8, 16 or 64 is set.
            bool spatial = objectName.Contains("3D", StringComparison.Ordinal) ||
                           objectName.Contains("POLYFACE", StringComparison.Ordinal) ||
                           objectName.Contains("MESH", StringComparison.Ordinal) ||
                           (flags & (8 | 16 | 64)) != 0;
            // Sampling PFACE/PMESH vertices as an open polyline would create
            // phantom walls. It needs face/topology decoding, not a polyline hack.
            if ((flags & 80) != 0)
                throw new InvalidDataException("polygon mesh/polyface POLYLINE requires topology decoding and is not flattened as a simple path");
            // Closed comes from either property or from flag bit 1.
            x.Closed = CadAccess.Bool(CadAccess.Get(e, "IsClosed")) || CadAccess.Bool(CadAccess.Get(e, "Closed")) ||
                       (flags & 1) != 0;
            var verts = CadAccess.Enumerate(CadAccess.Get(e, "Vertices")).ToList();
            // Fewer than two vertices throws.
            if (verts.Count < 2) throw new InvalidDataException("polyline has fewer than two vertices");
            // Transform the source basis and vertex location rather than assuming XY.
            double elevation = CadAccess.Double(CadAccess.Get(e, "Elevation"), 0);
            var basis = CadCoordinateTransform.Basis(e);
            var sourceVerts = new List<(CadVec3 Point, double Bulge)>(verts.Count);
            foreach (object source in verts)
            {
                // A vertex may wrap its coordinate in Location or Point, or be the coordinate
                // itself.
                var p = ReadRequiredCoordinate(CadAccess.Get(source, "Location") ?? CadAccess.Get(source, "Point") ?? source,
                    "POLYLINE handle=" + x.Handle + " vertex");
                // For 2D polylines a zero vertex Z takes the polyline's elevation.
                if (!spatial && Math.Abs(p.Z) < 1e-15) p = p with { Z = elevation };
                // A missing bulge counts as 0.
                sourceVerts.Add((p, CadAccess.Double(CadAccess.Get(source, "Bulge"), 0)));
            }
            if (spatial)
            {
                // Spatial polylines keep X and Y untransformed, and the third slot of each point
                // carries the vertex bulge.
                x.Points = sourceVerts.Select(v => ((double X, double Y, double Z))(v.Point.X, v.Point.Y, v.Bulge)).ToArray();
                return;
            }
            // Bulges below 1e-12 in size count as straight segments.
            bool hasBulges = sourceVerts.Any(v => Math.Abs(v.Bulge) > 1e-12);
            if (basis.PlanarXY)
            {
                // A mirroring basis (negative projected determinant) reverses arc direction, so
                // the bulge sign is flipped to keep each arc on the same side.
                double sign = basis.ProjectedDeterminant < 0 ? -1 : 1;
                x.Points = sourceVerts.Select(v => { var p = basis.Point(v.Point); return (p.Item1, p.Item2, v.Bulge * sign); }).ToArray(); return;
            }
            if (hasBulges)
            {
                // Expand bulges in the OCS plane first, then transform the samples.
                var rawPts = new List<(double, double)>(sourceVerts.Count * 8);
                for (int i = 0; i < sourceVerts.Count - 1; i++)
                    AppendBulge(rawPts, (sourceVerts[i].Point.X, sourceVerts[i].Point.Y), (sourceVerts[i + 1].Point.X, sourceVerts[i + 1].Point.Y), sourceVerts[i].Bulge);
                // A closed polyline also expands the segment from the last vertex back to the
                // first.
                if (x.Closed) AppendBulge(rawPts, (sourceVerts[^1].Point.X, sourceVerts[^1].Point.Y), (sourceVerts[0].Point.X, sourceVerts[0].Point.Y), sourceVerts[^1].Bulge);
                // Samples are placed at the polyline's elevation before the basis transform.
                x.Points = rawPts.Select(p => { var q = basis.Point(new CadVec3(p.Item1, p.Item2, elevation)); return (q.Item1, q.Item2, 0.0); }).ToArray();
                return;
            }
            // Without bulges, each vertex maps to exactly one output point.
            x.Points = sourceVerts.Select(v => { var p = basis.Point(v.Point); return (p.Item1, p.Item2, 0.0); }).ToArray();
        }

        /// <summary>
        /// Stores an exact NURBS in x.Spline and leaves no sampled points. An ELLIPSE is built as
        /// rational quadratic arcs, while a SPLINE is copied from its control net. Both pass the
        /// same validation, which throws for incomplete or out-of-range data.
        /// </summary>
        static void NormalizeExactCurve(object e, ref NEntity x)
        {
            NSpline sp;
            if (NormalizedObjectName(e) == "ELLIPSE")
            {
                // Preserve the exact ellipse as a rational NURBS (not a flattened
                // polyline) with degree 2.
                var center = CadAccess.XY(CadAccess.Get(e, "Center"));
                // The major axis and normal are read in 3D; only the XY parts of the result are
                // used.
                var major = CadAccess.XYZ(CadAccess.Get(e, "MajorAxisEndPoint"));
                var zAxis = CadAccess.XYZ(CadAccess.Get(e, "Normal"));
                double ma = Math.Sqrt(major.Item1 * major.Item1 + major.Item2 * major.Item2 + major.Item3 * major.Item3);
                // The normal need not be a unit vector; only a nonzero length is required.
                double zn = Math.Sqrt(zAxis.Item1 * zAxis.Item1 + zAxis.Item2 * zAxis.Item2 + zAxis.Item3 * zAxis.Item3);
                // The ratio must lie in (0,1], and the axis and normal lengths must exceed 1e-12.
                double ratio = CadAccess.Double(CadAccess.Get(e, "RadiusRatio"), 1.0);
                if (!(ma > 1e-12) || !(zn > 1e-12) || !(ratio > 0) || !(ratio <= 1)) throw new InvalidDataException("invalid ellipse axes");
                // Minor axis = (normal × major) / |normal| × ratio, keeping X and Y.
                var minor = ((zAxis.Item2 * major.Item3 - zAxis.Item3 * major.Item2) / zn * ratio, (zAxis.Item3 * major.Item1 - zAxis.Item1 * major.Item3) / zn * ratio);
                double start = CadAccess.Double(CadAccess.Get(e, "StartParameter"), 0);
                // A missing end parameter means a full turn from the start.
                double sweep = CadAccess.Double(CadAccess.Get(e, "EndParameter"), Math.PI * 2) - start;
                // The sweep is reduced into [0, 2π). A sweep of one full turn or more reduces to 0
                // and is detected as a full ellipse; a zero sweep also reduces to 0 but is not
                // full, so it throws as empty.
                double normalized = sweep % (Math.PI * 2); if (normalized < 0) normalized += Math.PI * 2;
                bool fullEllipse = Math.Abs(normalized) < 1e-12 && Math.Abs(sweep) >= Math.PI * 2 - 1e-8;
                if (fullEllipse) normalized = Math.PI * 2;
                if (!(normalized > 1e-12)) throw new InvalidDataException("empty ellipse sweep");
                // One segment per quarter turn or part of one, from 1 to 4. Example: a sweep of π
                // gives 2 segments, 5 control points and knots [0,0,0,0.5,0.5,1,1,1].
                int segments = Math.Clamp((int)Math.Ceiling(normalized / (Math.PI / 2) - 1e-12), 1, 4);
                var points = new (double X, double Y)[segments * 2 + 1];
                // The control weights: 1 at the segment end points and cos(half-angle) at the
                // middle points, set in the loop below.
                var weights = Enumerable.Repeat(1.0, points.Length).ToArray();
                // The knot vector: a clamped degree-2 vector of (2·segments + 1) + 3 entries with
                // triple zeros at the start and ones at the end.
                var knots = Enumerable.Repeat(1.0, segments * 2 + 4).ToArray(); knots[0] = knots[1] = knots[2] = 0.0;
                // Interior knots are doubled at each segment joint, so adjacent quadratic segments
                // meet at a shared control point.
                for (int i = 1; i < segments; i++) { knots[2 * i + 1] = knots[2 * i + 2] = (double)i / segments; }
                (double X, double Y) Point(double t, double w)
                    => (center.Item1 + (major.Item1 * Math.Cos(t) + minor.Item1 * Math.Sin(t)) / w,
                        center.Item2 + (major.Item2 * Math.Cos(t) + minor.Item2 * Math.Sin(t)) / w);
                for (int i = 0; i < segments; i++)
                {
                    double t0 = start + normalized * i / segments, t1 = start + normalized * (i + 1) / segments;
                    // The middle control point is the parameter midpoint pushed outward by
                    // 1/cos(half angle), with weight cos(half angle). A 90° segment uses weight
                    // ≈0.7071, which reproduces the elliptical arc exactly.
                    double halfWeight = Math.Cos((t1 - t0) / 2);
                    points[2 * i] = Point(t0, 1);
                    points[2 * i + 1] = Point((t0 + t1) / 2, halfWeight);
                    points[2 * i + 2] = Point(t1, 1); weights[2 * i + 1] = halfWeight;
                }
                // A full ellipse ends exactly on its start point.
                if (fullEllipse) points[^1] = points[0];
                // Degree 2. Flag bit 1 marks a full ellipse, and bits 4 and 8 are always set.
                sp = new NSpline(2, (fullEllipse ? 1u : 0u) | 4u | 8u, points, knots, weights);
            }
            else
            {
                // A spline with no control points but at least two fit points is rebuilt from its
                // fit points on a clone; a failed rebuild throws.
                if (e is Spline sourceSpline && sourceSpline.ControlPoints.Count == 0 && sourceSpline.FitPoints.Count >= 2)
                {
                    // A spline may carry only fit points; recover its control net from them.
                    var completed = (Spline)sourceSpline.Clone();
                    if (!completed.UpdateFromFitPoints(255)) throw new InvalidDataException("cannot recover SPLINE fit-point control net");
                    e = completed;
                }
                // Only X and Y of the control points are kept.
                var controls = CadAccess.Enumerate(CadAccess.Get(e, "ControlPoints")).Select(CadAccess.XY).ToArray();
                var knots = CadAccess.Enumerate(CadAccess.Get(e, "Knots")).Select(v => CadAccess.Double(v, 0)).ToArray();
                var weights = CadAccess.Enumerate(CadAccess.Get(e, "Weights")).Select(v => CadAccess.Double(v, 0)).ToArray();
                // A missing weight list means every weight is 1.
                if (weights.Length == 0) weights = Enumerable.Repeat(1.0, controls.Length).ToArray();
                sp = new NSpline((uint)CadAccess.Int(CadAccess.Get(e, "Degree"), 0),
                    (uint)CadAccess.Int(CadAccess.Get(e, "Flags"), 0), controls, knots, weights);
            }
            // Requires degree 1..256, between degree+1 and 200000 controls, exactly
            // controls+degree+1 knots, one weight per control, finite coordinates within 1e12,
            // weights in (0,1e12], non-decreasing finite knots and a non-empty parameter range.
            // Example: degree 3 with 4 controls needs 8 knots, and knots[3] must be below
            // knots[4].
            if (sp.Degree < 1 || sp.Degree > 256 || sp.Controls.Length < sp.Degree + 1U ||
                sp.Controls.Length > 200000 ||
                sp.Knots.Length != sp.Controls.Length + sp.Degree + 1L || sp.Weights.Length != sp.Controls.Length ||
                sp.Controls.Any(q => !double.IsFinite(q.X) || !double.IsFinite(q.Y) || Math.Abs(q.X) > 1e12 || Math.Abs(q.Y) > 1e12) ||
                sp.Weights.Any(w => !double.IsFinite(w) || w <= 0 || w > 1e12) || sp.Knots.Any(k => !double.IsFinite(k)) ||
                sp.Knots.Zip(sp.Knots.Skip(1), (a, b) => a > b).Any(v => v) || !(sp.Knots[(int)sp.Degree] < sp.Knots[sp.Controls.Length]))
                throw new InvalidDataException("incomplete/invalid exact NURBS control net");
            // The exact curve is carried by the spline record; no sampled points are kept.
            x.Spline = sp;
            // Closed follows flag bit 1 of the spline record.
            x.Closed = (sp.Flags & 1U) != 0;
            x.Points = Array.Empty<(double, double, double)>();
        }

        /// <summary>
        /// Returns the first property value that, after trimming quotes and dropping folder parts,
        /// is a file name of 1 to 255 printable characters. Example: a quoted C:\Fonts\romans.shx
        /// gives romans.shx; a value with a control character is passed over for the next property.
        /// </summary>
        static string StyleFile(object source, params string[] properties)
        {
            foreach (string property in properties)
            {
                object raw = CadAccess.TryGet(source, property);
                if (raw == null) continue;
                string text = CadAccess.String(raw).Trim().Trim('"');
                text = text.Replace('\\', '/').Split('/').LastOrDefault()?.Trim() ?? string.Empty;
                if (text.Length == 0 || text.Length >= 256) continue;
                if (text.All(c => c >= 32 && c != 127)) return text;
            }
            return string.Empty;
        }

        /// <summary>
        /// Encodes a style's font as one string: "ttf:file|family" (family optional) for TrueType
        /// or OpenType files; "file" or "file,bigfont" for SHX and extensionless files;
        /// "ttf:|family" when only a family is known; ",bigfont" when only an SHX big font is
        /// known; otherwise empty. Example: arial.ttf with family Arial gives
        /// "ttf:arial.ttf|Arial".
        /// </summary>
        static string FontPair(object style)
        {
            string font = StyleFile(style, "Filename", "FontFileName", "FontFilename", "FontFile", "FileName");
            string bigFont = StyleFile(style, "BigFontFilename", "BigFontFileName", "BigFontFile", "BigFont");
            string extension = Path.GetExtension(font).ToLowerInvariant();
            object descriptor = CadAccess.TryGet(style, "FontDescriptor") ?? CadAccess.TryGet(style, "Font");
            if (extension == ".ttf" || extension == ".otf" || extension == ".ttc")
            {
                string family = StyleFile(style, "FontFamily", "Typeface", "FamilyName", "FontName");
                if (family.Length == 0) family = StyleFile(descriptor, "FontFamily", "FamilyName", "Typeface", "Name");
                return "ttf:" + font + (family.Length == 0 ? string.Empty : "|" + family);
            }
            // For SHX files the big font, when present, is appended after a comma.
            if (extension == ".shx") return bigFont.Length == 0 ? font : font + "," + bigFont;
            string typeface = StyleFile(style, "FontFamily", "Typeface", "FamilyName");
            if (typeface.Length == 0) typeface = StyleFile(descriptor, "FontFamily", "FamilyName", "Typeface", "Name");
            // A family name with no file is encoded as a TrueType family.
            if (typeface.Length != 0 && font.Length == 0) return "ttf:|" + typeface;
            if (font.Length == 0 && bigFont.EndsWith(".shx", StringComparison.OrdinalIgnoreCase))
                return "," + bigFont;
            // A file without an extension is encoded the same way as an SHX file.
            if (font.Length != 0 && extension.Length == 0)
            {
                return bigFont.Length == 0 ? font : font + "," + bigFont;
            }
            return string.Empty;
        }

        /// <summary>
        /// Builds the lookup used by texts and dimensions. Each style with a resolvable font is
        /// entered under its name and under "#" plus its handle, without regard to case, and the
        /// first style with a given key wins.
        /// </summary>
        internal static IReadOnlyDictionary<string, string> ReadTextStyles(object doc)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            object table = CadAccess.TryGet(doc, "TextStyles") ?? CadAccess.TryGet(doc, "Styles");
            foreach (object style in CadAccess.Enumerate(table))
            {
                string font = FontPair(style);
                if (font.Length == 0) continue;
                string name = CadAccess.String(CadAccess.TryGet(style, "Name")).Trim();
                string handle = CadAccess.String(CadAccess.TryGet(style, "Handle")).Trim();
                if (name.Length != 0) result.TryAdd(name, font);
                if (handle.Length != 0) result.TryAdd("#" + handle, font);
            }
            return result;
        }

        /// <summary>
        /// The style's own descriptor wins. Next, the style name, StyleName, TextStyleName and the
        /// style's string form are tried in order, then "#" plus the style handle. The result is
        /// empty when nothing matches.
        /// </summary>
        static string ReadRequestedFont(object e, IReadOnlyDictionary<string, string> textStyles)
        {
            object style = CadAccess.TryGet(e, "Style") ?? CadAccess.TryGet(e, "TextStyle");
            // Prefer an explicitly authored style descriptor; otherwise look the
            // style up by name or handle.
            string explicitFont = FontPair(style);
            if (explicitFont.Length != 0) return explicitFont;
            if (textStyles != null)
            {
                string[] names = { CadAccess.String(CadAccess.TryGet(style, "Name")),
                                   CadAccess.String(CadAccess.TryGet(e, "StyleName")),
                                   CadAccess.String(CadAccess.TryGet(e, "TextStyleName")),
                                   CadAccess.String(style) };
                foreach (string name in names)
                    if (!string.IsNullOrWhiteSpace(name) &&
                        textStyles.TryGetValue(name.Trim(), out string styleFont)) return styleFont;
                string handle = CadAccess.String(CadAccess.TryGet(style, "Handle"));
                if (handle.Length != 0 && textStyles.TryGetValue("#" + handle, out string handleFont))
                    return handleFont;
            }
            return string.Empty;
        }

        /// <summary>
        /// The anchor is mapped from OCS to world coordinates. Height falls back to the style
        /// height, then 250, with a floor of 0.001, and is then scaled by the factor WorldRotation
        /// reports for the basis.
        /// </summary>
        static void NormalizeText(object e, ref NEntity x, IReadOnlyDictionary<string, string> textStyles)
        {
            x.RequestedFont = ReadRequestedFont(e, textStyles);
            var basis = CadCoordinateTransform.Basis(e);
            // InsertPoint is used before AlignmentPoint.
            var location = CadAccess.Get(e, "InsertPoint") ?? CadAccess.Get(e, "AlignmentPoint");
            var anchor = CadCoordinateTransform.OcsPoint(e, location);
            x.Ax = anchor.Item1; x.Ay = anchor.Item2;
            x.Text = CadAccess.String(CadAccess.Get(e, "Value") ?? CadAccess.Get(e, "TextString"));
            double height = CadAccess.Double(CadAccess.Get(e, "Height"), 0);
            // Zero, negative or unreadable heights take the style's height instead.
            if (!(height > 0))
                height = CadAccess.Double(CadAccess.TryGet(CadAccess.TryGet(e, "Style"), "Height"), 250);
            x.Height = Math.Max(0.001, height);
            x.Rotation = CadCoordinateTransform.WorldRotation(basis,
                CadAccess.Double(CadAccess.Get(e, "Rotation"), 0), out double rotationScale,
                out double extentScale);
            x.Height *= rotationScale;
            // Attribute definitions are marked and get their trimmed, upper-cased tag.
            if (IsAttributeDefinition(e))
            {
                x.AttributeDefinition = true;
                x.AttributeTag = AttributeTag(e);
            }
        }

        /// <summary>
        /// Unlike TEXT, the MTEXT anchor is read as plain XY with no OCS transform. The Value or
        /// Text string is preferred, and PlainText is used only when that is empty. Height defaults
        /// to 250 with a floor of 0.001, and width cannot go negative.
        /// </summary>
        static void NormalizeMText(object e, ref NEntity x, IReadOnlyDictionary<string, string> textStyles)
        {
            x.RequestedFont = ReadRequestedFont(e, textStyles);
            CadAccess.ReadXY(CadAccess.Get(e, "InsertPoint") ?? CadAccess.Get(e, "Location"), out double px, out double py);
            x.Ax = px; x.Ay = py;
            string plain = CadAccess.String(CadAccess.Get(e, "PlainText"));
            x.Text = CadAccess.String(CadAccess.Get(e, "Value") ?? CadAccess.Get(e, "Text"));
            if (string.IsNullOrEmpty(x.Text)) x.Text = plain;
            x.Height = Math.Max(0.001, CadAccess.Double(CadAccess.Get(e, "Height"), 250));
            x.Width = Math.Max(0, CadAccess.Double(CadAccess.Get(e, "RectangleWidth") ?? CadAccess.Get(e, "Width"), 0));
            // Rotation follows the direction vector when it is non-zero, so (0,1) gives π/2;
            // otherwise the Rotation property is used.
            var dir = CadAccess.XY(CadAccess.Get(e, "Direction") ?? CadAccess.Get(e, "XAxisDirection"));
            x.Rotation = Math.Abs(dir.Item1) + Math.Abs(dir.Item2) > 1e-15
                ? Math.Atan2(dir.Item2, dir.Item1)
                : CadAccess.Double(CadAccess.Get(e, "Rotation"), 0);
        }

        /// <summary>
        /// Finds the block that a block record's xdata names as its root: handles in code 1005
        /// records under the AcDbBlockRepBTag application are looked up as "#HANDLE:" keys. Returns
        /// -1 when nothing matches or when two records name different blocks; repeats of the same
        /// block are accepted.
        /// </summary>
        internal static int ReadDynamicRootFromXData(object block, IReadOnlyDictionary<string, int> blocks)
        {
            int found = -1;
            foreach (object data in CadAccess.Enumerate(CadAccess.TryGet(block, "ExtendedData")))
            {
                object key = CadAccess.TryGet(data, "Key");
                // The application key may be an object with a Name or the name itself.
                string app = CadAccess.String(CadAccess.TryGet(key, "Name") ?? key);
                if (!app.Equals("AcDbBlockRepBTag", StringComparison.OrdinalIgnoreCase)) continue;
                object value = CadAccess.TryGet(data, "Value");
                foreach (object record in CadAccess.Enumerate(CadAccess.TryGet(value, "Records")))
                {
                    if (CadAccess.Int(CadAccess.TryGet(record, "Code"), 0) != 1005) continue;
                    object raw = CadAccess.TryGet(record, "Value") ?? CadAccess.TryGet(record, "RawValue");
                    // A hex string is rewritten in decimal, so "1F" becomes "31" and can match
                    // only handle keys held as decimal text; other values are used as they are.
                    string handle = raw is string s && ulong.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong parsed)
                        ? parsed.ToString(CultureInfo.InvariantCulture)
                        : CadAccess.String(raw);
                    if (blocks.TryGetValue("#HANDLE:" + handle, out int target))
                    {
                        if (found >= 0 && found != target) return -1;
                        found = target;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Tries the handle key first, then the name; null or unmatched blocks give -1.
        /// </summary>
        static int LookupBlock(object block, IReadOnlyDictionary<string, int> blocks)
        {
            if (block == null) return -1;
            string handle = CadAccess.String(CadAccess.TryGet(block, "Handle")).Trim();
            if (handle.Length != 0 && blocks.TryGetValue("#HANDLE:" + handle, out int byHandle)) return byHandle;
            string name = CadAccess.String(CadAccess.TryGet(block, "Name")).Trim();
            return name.Length != 0 && blocks.TryGetValue(name, out int byName) ? byName : -1;
        }

        /// <summary>
        /// Fills INSERT placement, scales, rotation, OCS axes, array layout, target and
        /// dynamic-root block indices, attributes and clip data. Throws when no target block can be
        /// found.
        /// </summary>
        static void NormalizeInsert(object e, IReadOnlyDictionary<string, int> blocks, ref NEntity x)
        {
            var point = ReadRequiredCoordinate(CadAccess.TryGet(e, "InsertPoint") ??
                                               CadAccess.TryGet(e, "InsertionPoint") ??
                                               CadAccess.TryGet(e, "Position"), "INSERT handle=" + x.Handle + " insertion");
            x.Ax = point.X; x.Ay = point.Y;
            // Missing scales default to 1 and rotation to 0; their range is left to the final
            // Finite check.
            x.ScaleX = CadAccess.Double(CadAccess.TryGet(e, "XScale"), 1);
            x.ScaleY = CadAccess.Double(CadAccess.TryGet(e, "YScale"), 1);
            x.Rotation = CadAccess.Double(CadAccess.TryGet(e, "Rotation"), 0);
            var ocs = CadCoordinateTransform.Basis(e);
            // Only the XY parts of the OCS axes are stored.
            x.AxisXx = ocs.X.X; x.AxisXy = ocs.X.Y;
            x.AxisYx = ocs.Y.X; x.AxisYy = ocs.Y.Y;
            // Array counts below 1 become 1.
            x.Columns = Math.Max(1, CadAccess.Int(CadAccess.TryGet(e, "ColumnCount") ?? CadAccess.TryGet(e, "Columns"), 1));
            x.Rows = Math.Max(1, CadAccess.Int(CadAccess.TryGet(e, "RowCount") ?? CadAccess.TryGet(e, "Rows"), 1));
            x.ColumnSpacing = CadAccess.Double(CadAccess.TryGet(e, "ColumnSpacing"), 0);
            x.RowSpacing = CadAccess.Double(CadAccess.TryGet(e, "RowSpacing"), 0);
            object anon = CadAccess.TryGet(e, "AnonymousBlockTableRecord") ?? CadAccess.TryGet(e, "AnonymousBlock");
            object block = CadAccess.TryGet(e, "Block") ?? CadAccess.TryGet(e, "BlockRecord");
            // Target search order: anonymous block, Block or BlockRecord, BlockTableRecord, then
            // an explicit block name.
            x.TargetBlock = LookupBlock(anon, blocks);
            if (x.TargetBlock < 0) x.TargetBlock = LookupBlock(block, blocks);
            if (x.TargetBlock < 0) x.TargetBlock = LookupBlock(CadAccess.TryGet(e, "BlockTableRecord"), blocks);
            if (x.TargetBlock < 0)
            {
                // Fall back to the explicit block name, not geometry heuristics.
                string explicitName = CadAccess.String(CadAccess.TryGet(e, "BlockName") ?? CadAccess.TryGet(e, "BlockRecordName")).Trim();
                if (explicitName.Length != 0 && blocks.TryGetValue(explicitName, out int byExplicitName))
                    x.TargetBlock = byExplicitName;
            }
            if (x.TargetBlock < 0)
                throw new InvalidDataException("INSERT evaluated target not found (handle/name): " + CadAccess.String(CadAccess.TryGet(block, "Name")));
            // Dynamic root search order: the two dynamic-record properties, EffectiveName, then
            // the xdata-derived key that Normalize stored for the target block.
            x.DynamicRootBlock = LookupBlock(CadAccess.TryGet(e, "DynamicBlockTableRecord"), blocks);
            if (x.DynamicRootBlock < 0) x.DynamicRootBlock = LookupBlock(CadAccess.TryGet(e, "DynamicBlockRecord"), blocks);
            if (x.DynamicRootBlock < 0)
            {
                string effective = CadAccess.String(CadAccess.TryGet(e, "EffectiveName")).Trim();
                if (effective.Length != 0 && blocks.TryGetValue(effective, out int byEffective)) x.DynamicRootBlock = byEffective;
            }
            if (x.DynamicRootBlock < 0 && blocks.TryGetValue("#DYNAMICROOT:" + x.TargetBlock, out int xdataRoot))
                x.DynamicRootBlock = xdataRoot;
            // A root equal to the target means there is no separate root, so it is stored as -1.
            if (x.DynamicRootBlock == x.TargetBlock) x.DynamicRootBlock = -1;
            var attrs = new List<NBlockAttribute>();
            foreach (var raw in CadAccess.Enumerate(CadAccess.TryGet(e, "Attributes")))
            {
                // Non-attribute children and attributes with blank tags are skipped.
                if (!IsInsertAttribute(raw)) continue;
                string tag = AttributeTag(raw);
                if (string.IsNullOrWhiteSpace(tag)) continue;
                string value = CadAccess.String(CadAccess.TryGet(raw, "Value") ?? CadAccess.TryGet(raw, "TextString") ?? CadAccess.TryGet(raw, "Text"));
                var location = CadAccess.TryGet(raw, "InsertPoint") ?? CadAccess.TryGet(raw, "AlignmentPoint") ?? CadAccess.TryGet(raw, "Position");
                var basis = CadCoordinateTransform.Basis(raw);
                var at = CadCoordinateTransform.OcsPoint(raw, location);
                // Attribute height defaults to 250 with a floor of 0.001 and is scaled as for
                // TEXT; width is scaled by the extent factor.
                double height = Math.Max(0.001, CadAccess.Double(CadAccess.TryGet(raw, "Height"), 250));
                double heightScale, extentScale;
                double rotation = CadCoordinateTransform.WorldRotation(basis,
                    CadAccess.Double(CadAccess.TryGet(raw, "Rotation"), 0), out heightScale,
                    out extentScale);
                height *= heightScale;
                double attrWidth = Math.Max(0,
                    CadAccess.Double(CadAccess.TryGet(raw, "Width") ??
                                     CadAccess.TryGet(raw, "RectangleWidth"), 0)) * extentScale;
                bool anchorFinite = double.IsFinite(at.Item1) && double.IsFinite(at.Item2);
                // A bad anchor, height or rotation marks the attribute as not renderable instead
                // of failing the INSERT.
                bool renderable = anchorFinite && double.IsFinite(height) && height > 0 &&
                                  double.IsFinite(rotation);
                attrs.Add(new NBlockAttribute(tag, value, renderable, at.Item1, at.Item2, height, rotation, attrWidth));
            }
            x.Attributes = attrs.ToArray();
            // Clip fields are set only when the extractor finds clip data.
            if (SpatialClipExtractor.TryExtract(e, out var clip))
            {
                x.ClipEnabled = clip.Enabled; x.ClipInverted = clip.Inverted; x.ClipPoints = clip.Points;
            }
        }

        /// <summary>
        /// Builds one path per multiline element: for each vertex, the point is position + miter ×
        /// offset. Example: position (10,0), miter (0,1) and offset 0.5 give (10,0.5).
        /// </summary>
        static void NormalizeMLine(object e, ref NEntity x)
        {
            var vertices = CadAccess.Enumerate(CadAccess.Get(e, "Vertices")).ToList();
            if (vertices.Count < 2) throw new InvalidDataException("MLINE has fewer than two vertices");
            var style = CadAccess.Get(e, "Style");
            var elements = CadAccess.Enumerate(CadAccess.Get(style, "Elements")).ToList();
            double scale = CadAccess.Double(CadAccess.Get(e, "ScaleFactor"), 1);
            // The element count is the larger of the style's element count and the largest
            // per-vertex segment count.
            int width = elements.Count;
            foreach (var v in vertices) width = Math.Max(width, CadAccess.CheapCount(CadAccess.Get(v, "Segments")));
            if (width <= 0) throw new InvalidDataException("MLINE has no line elements");
            var lines = new List<(double, double)>[width];
            for (int i = 0; i < width; i++) lines[i] = new List<(double, double)>();
            foreach (var v in vertices)
            {
                var p = CadCoordinateTransform.Vec(CadAccess.Get(v, "Position"));
                var m = CadCoordinateTransform.Vec(CadAccess.Get(v, "Miter"));
                var segs = CadAccess.Enumerate(CadAccess.Get(v, "Segments")).ToList();
                for (int i = 0; i < width; i++)
                {
                    double o = double.NaN;
                    // The offset comes from the first parameter of the vertex segment, otherwise
                    // from the style element's offset times the scale factor, otherwise 0.
                    if (i < segs.Count) foreach (object parameter in CadAccess.Enumerate(CadAccess.Get(segs[i], "Parameters"))) { o = CadAccess.Double(parameter, double.NaN); break; }
                    if ((!double.IsFinite(o)) && i < elements.Count) o = CadAccess.Double(CadAccess.Get(elements[i], "Offset"), 0) * scale;
                    if (!double.IsFinite(o)) o = 0;
                    lines[i].Add((p.X + m.X * o, p.Y + m.Y * o));
                }
            }
            // Paths with fewer than two points are dropped; if none remain the entity throws
            // below.
            x.Paths = lines.Where(p => p.Count >= 2).Select(p => p.ToArray()).ToArray();
            x.Closed = CadAccess.Bool(CadAccess.Get(e, "IsClosed")) || CadAccess.Bool(CadAccess.Get(e, "Closed"));
            if (x.Paths.Length == 0) throw new InvalidDataException("MLINE produced no usable element paths");
        }

        /// <summary>
        /// Accepts only flat SOLIDs: every corner within 1e-9 of the first corner's Z, and
        /// thickness no more than 1e-9.
        /// </summary>
        static void NormalizeSolid(object e, ref NEntity x)
        {
            string[] names = { "FirstCorner", "SecondCorner", "ThirdCorner", "FourthCorner" };
            var raw = names.Select(n => ReadRequiredCoordinate(CadAccess.Get(e, n), "SOLID " + n)).ToArray();
            if (raw.Any(p => Math.Abs(p.Z - raw[0].Z) > 1e-9) ||
                Math.Abs(CadAccess.Double(CadAccess.Get(e, "Thickness"), 0)) > 1e-9)
                throw new InvalidDataException("nonplanar/extruded SOLID is not a 2D filled face");
            var basis = CadCoordinateTransform.Basis(e);
            // SOLID stores its third and fourth corners in crossed order.
            var corners = DeduplicateLoop(new List<(double, double)> { basis.Point(raw[0]), basis.Point(raw[1]), basis.Point(raw[3]), basis.Point(raw[2]) });
            if (corners.Length < 3) throw new InvalidDataException("degenerate SOLID boundary");
            x.Paths = new[] { corners };
            x.Closed = true;
        }
        /// <summary>
        /// Maps the wipeout's pixel-space clip boundary to world XY: each pixel point p becomes
        /// insert + U(p.x+0.5) + V(p.y+0.5), so the pixel corner (-0.5,-0.5) lands on the insertion
        /// point.
        /// </summary>
        static void NormalizeInvisibleWipeout(object e, ref NEntity x)
        {
            // Visibility is stored, and the boundary is built whether or not the wipeout is
            // visible.
            x.WipeoutVisible = !CadAccess.Bool(CadAccess.Get(e, "IsInvisible"));
            var insert = ReadRequiredCoordinate(CadAccess.Get(e, "InsertPoint"), "WIPEOUT insertion");
            var u = ReadRequiredCoordinate(CadAccess.Get(e, "UVector"), "WIPEOUT U");
            var v = ReadRequiredCoordinate(CadAccess.Get(e, "VVector"), "WIPEOUT V");
            // A U/V basis with zero area throws.
            if (Math.Abs(u.X * v.Y - u.Y * v.X) < 1e-18) throw new InvalidDataException("degenerate WIPEOUT pixel basis");
            var size = CadAccess.XY(CadAccess.Get(e, "Size"));
            var clip = CadAccess.Enumerate(CadAccess.Get(e, "ClipBoundaryVertices")).Select(CadAccess.XY).ToArray();
            // With clipping off, the whole image rectangle is used. Example: size (100,50) gives
            // corners (-0.5,-0.5) and (99.5,49.5), which map to insert and insert + 100U + 50V.
            if (!CadAccess.Bool(CadAccess.Get(e, "ClippingState"))) clip = new[] { (-0.5, -0.5), (size.Item1 - 0.5, size.Item2 - 0.5) };
            // A two-point boundary gives opposite corners of a rectangle and is expanded to its
            // four corners.
            if (clip.Length == 2) { var a = clip[0]; var b = clip[1]; clip = new[] { a, (b.Item1, a.Item2), b, (a.Item1, b.Item2) }; }
            if (clip.Length < 3) throw new InvalidDataException("incomplete WIPEOUT boundary");
            // A nonzero clip mode throws.
            if (CadAccess.Int(CadAccess.Get(e, "ClipMode"), 0) != 0)
                throw new InvalidDataException("inverted WIPEOUT clipping is unsupported");
            var points = DeduplicateLoop(clip.Select(p => (insert.X + u.X * (p.Item1 + .5) + v.X * (p.Item2 + .5), insert.Y + u.Y * (p.Item1 + .5) + v.Y * (p.Item2 + .5))).ToList());
            if (points.Length < 3) throw new InvalidDataException("degenerate WIPEOUT boundary");
            x.Paths = new[] { points };
            x.Closed = true;
        }

        /// <summary>
        /// Hatch origin and axes come from the OCS basis at the source elevation, followed by
        /// boundary loops, pattern name, solid flag, scale, angle and pattern lines. A hatch with
        /// no usable loop, or a pattern hatch with no line definitions, throws.
        /// </summary>
        static void NormalizeHatch(object e, ref NEntity x)
        {
            var basis = CadCoordinateTransform.Basis(e);
            object rawElevation = CadAccess.Get(e, "Elevation");
            // Elevation may be a number or a point, whose Z is used; anything unreadable gives 0.
            double sourceElevation = CadAccess.Double(rawElevation, double.NaN);
            if (!double.IsFinite(sourceElevation))
                sourceElevation = CadCoordinateTransform.Vec(rawElevation).Z;
            if (!double.IsFinite(sourceElevation)) sourceElevation = 0;
            var origin = basis.Point(new CadVec3(0, 0, sourceElevation));
            x.Ax = origin.Item1; x.Ay = origin.Item2;
            x.AxisXx = basis.X.X; x.AxisXy = basis.X.Y;
            x.AxisYx = basis.Y.X; x.AxisYy = basis.Y.Y;
            var loops = new List<(double X, double Y)[]>();
            foreach (object path0 in CadAccess.Enumerate(CadAccess.Get(e, "Paths") ??
                                                         CadAccess.Get(e, "BoundaryPaths")))
            {
                var loop = NormalizeHatchBoundaryPath(path0);
                // Loops with fewer than three points are dropped.
                if (loop.Length >= 3) loops.Add(loop);
            }
            if (loops.Count == 0) throw new InvalidDataException("HATCH has no representable boundary loops");
            x.Paths = loops.ToArray();
            x.Closed = true;
            object pattern = CadAccess.Get(e, "Pattern");
            x.HatchName = CadAccess.String(CadAccess.Get(pattern, "Name") ?? CadAccess.Get(e, "PatternName"));
            x.HatchSolid = CadAccess.Bool(CadAccess.Get(e, "IsSolid")) || CadAccess.Bool(CadAccess.Get(e, "SolidFill")) ||
                           x.HatchName.Equals("SOLID", StringComparison.OrdinalIgnoreCase);
            x.HatchPatternScale = CadAccess.Double(
                CadAccess.Get(e, "PatternScale") ?? CadAccess.Get(pattern, "Scale") ?? CadAccess.Get(e, "Scale"), 1);
            // A non-positive or non-finite scale becomes 1.
            if (!(x.HatchPatternScale > 0) || !double.IsFinite(x.HatchPatternScale)) x.HatchPatternScale = 1;
            x.HatchPatternAngle = CadAccess.Double(
                CadAccess.Get(e, "PatternAngle") ?? CadAccess.Get(pattern, "Angle") ?? CadAccess.Get(e, "Angle"), 0);
            // Angles larger than 4π (about 12.57) in size are taken as degrees: 45 becomes about
            // 0.785 rad, while 10 stays 10.
            if (Math.Abs(x.HatchPatternAngle) > Math.PI * 4) x.HatchPatternAngle *= Math.PI / 180.0;
            var lines = new List<NHatchLine>();
            foreach (object l in CadAccess.Enumerate(CadAccess.Get(pattern, "Lines") ?? CadAccess.Get(pattern, "PatternLines")))
            {
                double a = CadAccess.Double(CadAccess.Get(l, "Angle"), 0);
                if (Math.Abs(a) > Math.PI * 4) a *= Math.PI / 180.0;
                var b = CadAccess.XY(CadAccess.Get(l, "BasePoint") ?? CadAccess.Get(l, "Base"));
                var o = CadAccess.XY(CadAccess.Get(l, "Offset"));
                var dashes = new List<double>();
                foreach (object d in CadAccess.Enumerate(CadAccess.Get(l, "DashLengths") ?? CadAccess.Get(l, "Dashes"))) dashes.Add(CadAccess.Double(d, 0));
                // Pattern lines with a zero offset are dropped.
                if (Math.Abs(o.Item1) + Math.Abs(o.Item2) > 1e-15) lines.Add(new NHatchLine(a, b.Item1, b.Item2, o.Item1, o.Item2, dashes.ToArray()));
            }
            x.HatchLines = lines.ToArray();
            // Silently replacing an unavailable pattern with SOLID or stripes would misrepresent the geometry.
            if (!x.HatchSolid && x.HatchLines.Length == 0)
                throw new InvalidDataException("pattern HATCH has no line definitions");
        }

        /// <summary>
        /// An embedded polyline boundary with at least two vertices wins, and it always wraps from
        /// the last vertex back to the first. Otherwise the edges are sampled in order and joined,
        /// skipping repeated points. Either way the result has no repeated closing point.
        /// </summary>
        static (double X, double Y)[] NormalizeHatchBoundaryPath(object path)
        {
            // Prefer the polyline boundary embedded by the producer (including arc bulges).
            object polyline = CadAccess.Get(path, "Polyline") ?? CadAccess.Get(path, "PolyLine");
            var pVerts = CadAccess.Enumerate(CadAccess.Get(polyline, "Vertices") ?? CadAccess.Get(path, "Vertices") ?? polyline).ToList();
            if (pVerts.Count >= 2)
            {
                var loop = new List<(double X, double Y)>(pVerts.Count * 2);
                for (int i = 0; i < pVerts.Count; i++)
                {
                    object v = pVerts[i]; var a = CadAccess.XY(CadAccess.Get(v, "Location") ?? CadAccess.Get(v, "Point") ?? v);
                    object next = pVerts[(i + 1) % pVerts.Count]; var b = CadAccess.XY(CadAccess.Get(next, "Location") ?? CadAccess.Get(next, "Point") ?? next);
                    double bulge = HatchVertexBulge(v);
                    AppendBulge(loop, a, b, bulge); // DXF/DWG polyline bulge convention
                }
                return DeduplicateLoop(loop);
            }
            var edgePts = new List<(double X, double Y)>();
            foreach (object edge in CadAccess.Enumerate(CadAccess.Get(path, "Edges")))
            {
                // The edge kind comes from the runtime type name. POLYLINE is tested before LINE
                // because LINE is a substring of it, and SPLINE is kept out of the LINE test for
                // the same reason.
                var kind = NormalizedObjectNameFromName(edge.GetType().Name);
                if (kind.Contains("POLYLINE", StringComparison.Ordinal))
                {
                    var vs = CadAccess.Enumerate(CadAccess.Get(edge, "Vertices")).ToList();
                    if (vs.Count < 2) continue;
                    var pl = new List<(double X, double Y)>(vs.Count * 2);
                    for (int i=0;i<vs.Count;i++){
                        var v=vs[i];var p=CadAccess.XY(CadAccess.Get(v,"Location")??CadAccess.Get(v,"Point")??v);
                        var next=vs[(i+1)%vs.Count];var q=CadAccess.XY(CadAccess.Get(next,"Location")??CadAccess.Get(next,"Point")??next);
                        double b=HatchVertexBulge(v);AppendBulge(pl,p,q,b);
                    }
                    AppendEdgePoints(edgePts,pl);
                }
                else if (kind.Contains("LINE", StringComparison.Ordinal) && !kind.Contains("SPLINE", StringComparison.Ordinal))
                {
                    var a = CadAccess.XY(CadAccess.Get(edge, "Start") ?? CadAccess.Get(edge, "StartPoint"));
                    var b = CadAccess.XY(CadAccess.Get(edge, "End") ?? CadAccess.Get(edge, "EndPoint"));
                    AppendEdgePoints(edgePts, new[] { a, b });
                }
                else if (kind.Contains("ARC", StringComparison.Ordinal) || kind.Contains("CIRCLE", StringComparison.Ordinal))
                {
                    var center = CadAccess.XY(CadAccess.Get(edge, "Center"));
                    double radius = CadAccess.Double(CadAccess.Get(edge, "Radius"), 0);
                    double start = CadAccess.Double(CadAccess.Get(edge, "StartAngle"), 0);
                    double end = CadAccess.Double(CadAccess.Get(edge, "EndAngle"), Math.PI*2);
                    // Same degrees test as for hatch angles: values larger than 4π in size are
                    // converted from degrees.
                    if (Math.Abs(start) > Math.PI * 4) start *= Math.PI / 180.0;
                    if (Math.Abs(end) > Math.PI * 4) end *= Math.PI / 180.0;
                    // Boundary traversal follows IsCounterClockwise, independently
                    // of the angular endpoints; a reversed arc keeps its orientation.
                    bool counterClockwise = CadAccess.BoolProperty(edge, "IsCounterClockwise", true);
                    double sweep = end - start;
                    // Counter-clockwise arcs get a positive sweep and clockwise ones a negative
                    // sweep; equal angles give a full turn either way.
                    if (counterClockwise) while (sweep <= 0) sweep += Math.PI * 2;
                    else while (sweep >= 0) sweep -= Math.PI * 2;
                    // One step per π/72, at least 8 and at most 512.
                    int steps = Math.Clamp((int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 72)), 8, 512);
                    var pts = new (double X, double Y)[steps + 1];
                    for (int i=0;i<=steps;i++){ double a=start+sweep*i/steps; pts[i]=(center.Item1+radius*Math.Cos(a),center.Item2+radius*Math.Sin(a)); }
                    AppendEdgePoints(edgePts,pts);
                }
                else if (kind.Contains("ELLIPSE", StringComparison.Ordinal))
                {
                    var center = CadAccess.XY(CadAccess.Get(edge,"Center"));
                    var major = CadAccess.XY(CadAccess.Get(edge,"MajorAxis") ?? CadAccess.Get(edge,"MajorAxisEndPoint"));
                    double ratio = CadAccess.Double(CadAccess.Get(edge,"MinorToMajorRatio") ?? CadAccess.Get(edge,"Ratio"),1);
                    double start = CadAccess.Double(CadAccess.Get(edge,"StartAngle") ?? CadAccess.Get(edge,"StartParameter"),0);
                    double sweep = CadAccess.Double(CadAccess.Get(edge,"EndAngle") ?? CadAccess.Get(edge,"EndParameter"),Math.PI*2)-start;
                    while(sweep<=0)sweep+=Math.PI*2; double len=Math.Sqrt(major.Item1*major.Item1+major.Item2*major.Item2);
                    // A zero-length major axis skips the edge. The minor direction is the major
                    // direction turned 90° counter-clockwise, scaled by the ratio, sampled in 16
                    // to 720 steps.
                    if(len<=1e-15)continue; (double X,double Y) u=(major.Item1/len,major.Item2/len),v=(-u.Y,u.X); int steps=Math.Clamp((int)Math.Ceiling(Math.Abs(sweep)/(Math.PI/72)),16,720);
                    var pts=new (double X,double Y)[steps+1]; for(int i=0;i<=steps;i++){double a=start+sweep*i/steps;pts[i]=(center.Item1+u.X*len*Math.Cos(a)+v.X*len*ratio*Math.Sin(a),center.Item2+u.Y*len*Math.Cos(a)+v.Y*len*ratio*Math.Sin(a));}AppendEdgePoints(edgePts,pts);
                }
                else if (kind.Contains("SPLINE", StringComparison.Ordinal))
                {
                    // Spline edges are sampled by SampleSplineEdge and joined like the others.
                    AppendEdgePoints(edgePts, SampleSplineEdge(edge));
                }
            }
            return DeduplicateLoop(edgePts);
        }

        /// <summary>
        /// When a vertex has no Bulge, its Z value is read as the bulge.
        /// </summary>
        static double HatchVertexBulge(object vertex) =>
            CadAccess.Double(CadAccess.Get(vertex, "Bulge") ?? CadAccess.Get(vertex, "Z"), 0);

        /// <summary>
        /// Samples a hatch spline edge. With fewer than two control points the fit points are
        /// returned as they are. Degree comes from Degree, else Order - 1, else min(3, controls -
        /// 1), clamped to 1..controls-1. A knot list of the wrong length is replaced by uniform
        /// clamped knots, and a bad weight list falls back to per-control weights or to 1.
        /// </summary>
        static IEnumerable<(double X, double Y)> SampleSplineEdge(object edge)
        {
            var controls = CadAccess.Enumerate(CadAccess.Get(edge, "ControlPoints")).ToArray();
            var cps = controls.Select(CadAccess.XY).ToArray();
            if (cps.Length < 2) return CadAccess.Enumerate(CadAccess.Get(edge, "FitPoints")).Select(CadAccess.XY).ToArray();
            int degree = CadAccess.Int(CadAccess.Get(edge, "Degree"), 0);
            if (degree <= 0)
            {
                int order = CadAccess.Int(CadAccess.Get(edge, "Order"), 0);
                degree = order > 0 ? order - 1 : Math.Min(3, cps.Length - 1);
            }
            degree = Math.Clamp(degree, 1, cps.Length - 1);
            var knots = CadAccess.Enumerate(CadAccess.Get(edge, "Knots")).Select(v => CadAccess.Double(v, double.NaN)).Where(double.IsFinite).ToArray();
            int expectedKnots = cps.Length + degree + 1;
            if (knots.Length != expectedKnots) knots = UniformClampedKnots(cps.Length, degree);
            var weights = CadAccess.Enumerate(CadAccess.Get(edge, "Weights")). Select(v => CadAccess.Double(v, double.NaN)).Where(double.IsFinite).ToArray();
            if (weights.Length != cps.Length) { var controlWeights = controls.Select(v => CadAccess.Double(CadAccess.Get(v, "Weight"), 1)).ToArray(); weights = controlWeights.Length == cps.Length ? controlWeights : Enumerable.Repeat(1.0, cps.Length).ToArray(); }
            // Weights that are non-finite or near zero become 1.
            for (int i = 0; i < weights.Length; i++) if (!double.IsFinite(weights[i]) || Math.Abs(weights[i]) < 1e-15) weights[i] = 1;
            double a = knots[degree], b = knots[cps.Length];
            // An empty parameter range returns the control points unchanged.
            if (!double.IsFinite(a) || !double.IsFinite(b) || b - a <= 1e-15) return cps;
            // 24 samples per control point, clamped to 96..2048; the last sample uses the exact
            // end parameter.
            int samples = Math.Clamp(cps.Length * 24, 96, 2048);
            var output = new (double X, double Y)[samples + 1];
            for (int i = 0; i <= samples; i++) { double u = i == samples ? b : a + (b - a) * i / samples; output[i] = EvalRationalBSpline(cps, weights, knots, degree, u); }
            return output;
        }

        /// <summary>
        /// Clamped knots with degree+1 zeros at the start, ones at the end and evenly spaced
        /// interior values. Example: 5 controls of degree 2 give [0,0,0,1/3,2/3,1,1,1].
        /// </summary>
        static double[] UniformClampedKnots(int controlCount, int degree)
        {
            int count = controlCount + degree + 1;
            var knots = new double[count];
            int internals = controlCount - degree - 1;
            for (int i = 0; i < count; i++)
            {
                if (i <= degree) knots[i] = 0;
                else if (i >= controlCount) knots[i] = 1;
                else knots[i] = (double)(i - degree) / (internals + 1);
            }
            return knots;
        }

        /// <summary>
        /// Evaluates one point of a rational B-spline with the Cox–de Boor recursion, raising all
        /// basis functions together from degree 0 to the curve's degree.
        /// </summary>
        static (double X, double Y) EvalRationalBSpline((double X, double Y)[] cps, double[] weights, double[] knots, int degree, double u)
        {
            int n = cps.Length;
            var basis = new double[n];
            double last = knots[n];
            // Degree-0 intervals are half open, so at the last knot every indicator would be 0;
            // atEnd sets the last one to 1 instead.
            bool atEnd = Math.Abs(u - last) <= 1e-12 * Math.Max(1.0, Math.Abs(last));
            for (int i = 0; i < n; i++) basis[i] = (knots[i] <= u && u < knots[i + 1]) || (atEnd && i == n - 1) ? 1 : 0;
            for (int k = 1; k <= degree; k++)
            {
                var next = new double[n];
                for (int i = 0; i < n; i++)
                {
                    double left = 0, right = 0;
                    double d1 = knots[i + k] - knots[i];
                    // Zero-length knot spans contribute 0 instead of dividing by zero.
                    if (Math.Abs(d1) > 1e-15) left = (u - knots[i]) / d1 * basis[i];
                    if (i + 1 < n)
                    {
                        double d2 = knots[i + k + 1] - knots[i + 1];
                        if (Math.Abs(d2) > 1e-15) right = (knots[i + k + 1] - u) / d2 * basis[i + 1];
                    }
                    next[i] = left + right;
                }
                basis = next;
            }
            double den = 0, sx = 0, sy = 0;
            for (int i = 0; i < n; i++) { double w = basis[i] * weights[i]; den += w; sx += cps[i].X * w; sy += cps[i].Y * w; }
            // A zero weighted sum returns the last control point at the end and the first one
            // otherwise.
            if (Math.Abs(den) <= 1e-15) return atEnd ? cps[^1] : cps[0];
            return (sx / den, sy / den);
        }

        /// <summary>
        /// Appends points, skipping any whose Manhattan distance to the last kept point is at most
        /// 1e-10.
        /// </summary>
        static void AppendEdgePoints(List<(double X, double Y)> dst, IEnumerable<(double X, double Y)> src)
        { foreach (var p in src) if (dst.Count == 0 || Math.Abs(dst[^1].X - p.X) + Math.Abs(dst[^1].Y - p.Y) > 1e-10) dst.Add(p); }
        /// <summary>
        /// Removes the last point when it equals the first within 1e-10, changing the list passed
        /// in.
        /// </summary>
        static (double X, double Y)[] DeduplicateLoop(List<(double X, double Y)> pts)
        { if (pts.Count > 1 && Math.Abs(pts[0].X - pts[^1].X) + Math.Abs(pts[0].Y - pts[^1].Y) <= 1e-10) pts.RemoveAt(pts.Count - 1); return pts.ToArray(); }

        /// <summary>
        /// Appends the arc from a to b given by a DXF bulge, tan(θ/4) for included angle θ. The
        /// start point is added only to an empty list, so consecutive segments share their joint.
        /// Example: bulge 1 gives θ = π, radius chord/2 and the center at the chord midpoint, a
        /// half circle.
        /// </summary>
        static void AppendBulge(List<(double, double)> outPts, (double, double) a, (double, double) b, double bulge)
        {
            // A straight segment adds just its end point after the first.
            if (Math.Abs(bulge) < 1e-12) { if (outPts.Count == 0) outPts.Add(a); outPts.Add(b); return; }
            double dx = b.Item1 - a.Item1, dy = b.Item2 - a.Item2, chord = Math.Sqrt(dx * dx + dy * dy);
            // A zero-length chord adds nothing beyond the start point.
            if (chord < 1e-12) { if (outPts.Count == 0) outPts.Add(a); return; }
            double theta = 4 * Math.Atan(bulge), r = chord / (2 * Math.Sin(Math.Abs(theta) / 2));
            double h = r * Math.Cos(Math.Abs(theta) / 2); double ux = dx / chord, uy = dy / chord;
            (double X,double Y) nrm = (-uy,ux);
            // The center lies on the left normal of the chord at distance h for a positive bulge,
            // and on the right for a negative one.
            double cx = (a.Item1 + b.Item1) / 2 + nrm.X * (bulge > 0 ? h : -h);
            double cy = (a.Item2 + b.Item2) / 2 + nrm.Y * (bulge > 0 ? h : -h);
            double sa = Math.Atan2(a.Item2 - cy, a.Item1 - cx);
            double sweep = Math.Atan2(b.Item2 - cy, b.Item1 - cx) - sa;
            // Positive bulges sweep counter-clockwise and negative ones clockwise.
            if (bulge > 0) while (sweep <= 0) sweep += Math.PI * 2; else while (sweep >= 0) sweep -= Math.PI * 2;
            // At least 8 steps, one per π/72.
            int steps = Math.Max(8, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 72)));
            for (int i = 0; i <= steps; i++) { if (outPts.Count > 0 && i == 0) continue; double a2 = sa + sweep * i / steps; outPts.Add((cx + r * Math.Cos(a2), cy + r * Math.Sin(a2))); }
        }

        /// <summary>
        /// True when each scalar field listed passes FiniteValue, Columns and Rows are at least 1,
        /// and every point, path and hatch line value is finite and within 1e15.
        /// </summary>
        static bool Finite(NEntity e) => FiniteValue(e.DimX) && FiniteValue(e.DimY) && FiniteValue(e.DimRotation) && FiniteValue(e.Ax)&&FiniteValue(e.Ay)&&FiniteValue(e.Bx)&&FiniteValue(e.By)&&FiniteValue(e.Radius)&&FiniteValue(e.Start)&&FiniteValue(e.End)&&FiniteValue(e.Height)&&FiniteValue(e.Rotation)&&FiniteValue(e.Width)&&FiniteValue(e.ScaleX)&&FiniteValue(e.ScaleY)&&FiniteValue(e.AxisXx)&&FiniteValue(e.AxisXy)&&FiniteValue(e.AxisYx)&&FiniteValue(e.AxisYy)&&FiniteValue(e.ColumnSpacing)&&FiniteValue(e.RowSpacing)&&e.Columns>=1&&e.Rows>=1&&(e.Points==null||e.Points.All(p=>FiniteValue(p.X)&&FiniteValue(p.Y)&&FiniteValue(p.Z)))&&(e.Paths==null||e.Paths.All(path=>path.All(p=>FiniteValue(p.X)&&FiniteValue(p.Y))))&&FiniteValue(e.HatchPatternScale)&&FiniteValue(e.HatchPatternAngle)&&FiniteValue(e.ViewCenterX)&&FiniteValue(e.ViewCenterY)&&FiniteValue(e.ViewTargetX)&&FiniteValue(e.ViewTargetY)&&FiniteValue(e.ViewHeight)&&FiniteValue(e.ViewTwist)&&(e.HatchLines==null||e.HatchLines.All(h=>FiniteValue(h.Angle)&&FiniteValue(h.BaseX)&&FiniteValue(h.BaseY)&&FiniteValue(h.OffsetX)&&FiniteValue(h.OffsetY)&&h.Dashes.All(FiniteValue)));
        /// <summary>
        /// True when the runtime type name or the ObjectName text names a spatial clip filter.
        /// </summary>
        internal static bool IsSpatialClipMetadata(object e)
        {
            if (e == null) return false;
            if (IsSpatialClipMetadataName(NormalizedObjectNameFromName(e.GetType().Name))) return true;
            // The raw ObjectName text serves as a secondary type check.
            return IsSpatialClipMetadataName(NormalizedObjectNameFromName(CadAccess.String(CadAccess.TryGet(e, "ObjectName"))));
        }
        /// <summary>
        /// Uppercases and strips ACDB and every underscore before comparing, so "SPATIAL_FILTER"
        /// matches SPATIALFILTER.
        /// </summary>
        internal static bool IsSpatialClipMetadataName(string name)
        {
            string normalized = NormalizedObjectNameFromName(name).Replace("_", string.Empty);
            return normalized == "SPATIALFILTER" || normalized == "XCLIPFILTER" || normalized == "CLIPFILTER";
        }
        /// <summary>
        /// Classifies an entity. A known exact name decides first. Unrecognized dimension, spline
        /// and ellipse names stay Unknown. Otherwise the exposed members decide: Vertices means
        /// Polyline, start and end points mean Line, and a text value plus InsertPoint means Text.
        /// </summary>
        internal static StagedType CanonicalKind(object e)
        {
            string name = NormalizedObjectName(e);
            var kind = CanonicalKindFromName(name);
            if (kind != StagedType.Unknown) return kind;
            // Unrecognized dimension and curve subtypes stay unsupported.
            if (name.Contains("DIMENSION", StringComparison.Ordinal) ||
                name.Contains("SPLINE", StringComparison.Ordinal) ||
                name.Contains("ELLIPSE", StringComparison.Ordinal)) return StagedType.Unknown;
            // Otherwise classify by the members the object exposes.
            if (CadAccess.Get(e, "Vertices") != null) return StagedType.Polyline;
            if ((CadAccess.TryGet(e, "StartPoint") ?? CadAccess.TryGet(e, "Start")) != null &&
                (CadAccess.TryGet(e, "EndPoint") ?? CadAccess.TryGet(e, "End")) != null)
                return StagedType.Line;
            if ((CadAccess.Get(e, "Value") ?? CadAccess.Get(e, "TextString")) != null &&
                CadAccess.Get(e, "InsertPoint") != null)
                return StagedType.Text;
            return StagedType.Unknown;
        }

        /// <summary>
        /// Uses the runtime type name when it is a known kind or HATCH, and the ObjectName text
        /// otherwise.
        /// </summary>
        internal static string NormalizedObjectName(object e)
        {
            string name = NormalizedObjectNameFromName(e.GetType().Name);
            if (CanonicalKindFromName(name) != StagedType.Unknown || name == "HATCH") return name;
            // Otherwise fall back to the object's ObjectName.
            return NormalizedObjectNameFromName(CadAccess.String(CadAccess.TryGet(e, "ObjectName")));
        }

        /// <summary>
        /// Trims, uppercases and strips a leading ACDB, so "AcDbLine" gives "LINE"; blank input
        /// gives an empty string.
        /// </summary>
        internal static string NormalizedObjectNameFromName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return string.Empty;
            // Trim, uppercase and strip the ACDB prefix.
            string normalized = name.Trim().ToUpperInvariant();
            if (normalized.StartsWith("ACDB", StringComparison.Ordinal))
                normalized = normalized.Substring(4);
            return normalized;
        }

        /// <summary>
        /// Three spellings of an attribute attached to an INSERT.
        /// </summary>
        internal static bool IsInsertAttribute(object e)
        {
            string name = NormalizedObjectName(e);
            return name == "ATTRIBUTE" || name == "ATTRIB" || name == "ATTRIBUTEENTITY";
        }
        /// <summary>
        /// Two spellings of an attribute definition.
        /// </summary>
        internal static bool IsAttributeDefinition(object e)
        {
            string name = NormalizedObjectName(e);
            return name == "ATTRIBUTEDEFINITION" || name == "ATTDEF";
        }
        /// <summary>
        /// Tags are trimmed and upper-cased, so tags compare without case.
        /// </summary>
        internal static string AttributeTag(object e) =>
            CadAccess.String(CadAccess.TryGet(e, "Tag") ?? CadAccess.TryGet(e, "TagString") ??
                             CadAccess.TryGet(e, "AttributeTag")).Trim().ToUpperInvariant();
        /// <summary>
        /// The dimension names include ordinal, three-point and arc-length forms that
        /// NormalizeDimension rejects. Any name starting with POLYLINE, such as POLYLINE2D, is a
        /// Polyline, and LWPOLYLINE is matched on its own. Attribute names map to Text.
        /// </summary>
        internal static StagedType CanonicalKindFromName(string name)
        {
            string n = NormalizedObjectNameFromName(name);
            if (string.IsNullOrEmpty(n)) return StagedType.Unknown;
            // Classify by exact object names only, never by keyword containment.
            return n switch
            {
                "ALIGNEDDIMENSION" or "ROTATEDDIMENSION" or "DIMENSIONALIGNED" or "LINEARDIMENSION" or
                "DIMENSIONLINEAR" or "DIMENSIONRADIUS" or "RADIALDIMENSION" or "DIMENSIONANGULAR2LINE" or
                "ANGULAR2LINEDIMENSION" or "DIMENSIONDIAMETER" or "DIMENSIONORDINATE" or
                "DIAMETERDIMENSION" or "ORDINATEDIMENSION" or "DIMENSIONANGULAR3POINT" or
                "ANGULAR3POINTDIMENSION" or "DIMENSIONARCLENGTH" or "ARCLENGTHDIMENSION" => StagedType.Dimension,
                "BLOCKREFERENCE" or "INSERT" => StagedType.Insert,
                "SPLINE" or "ELLIPSE" => StagedType.Polyline, // retain exact curve, do not flatten as a polyline
                "MLINE" => StagedType.MLine,
                "HATCH" => StagedType.Hatch,
                "SOLID" => StagedType.Solid,
                "WIPEOUT" => StagedType.InvisibleWipeout,
                "RAY" or "3DFACE" or "FACE3D" or "REGION" or "OLE2FRAME" => StagedType.Extended,
                "VIEWPORT" or "MVIEW" => StagedType.Viewport,
                "LWPOLYLINE" => StagedType.Polyline,
                _ when n.StartsWith("POLYLINE", StringComparison.Ordinal) => StagedType.Polyline,
                "MTEXT" => StagedType.MText,
                "TEXT" or "DBTEXT" or "ATTRIB" or "ATTDEF" or "ATTRIBUTE" or "ATTRIBUTEENTITY" or
                "ATTRIBUTEDEFINITION" => StagedType.Text,
                "CIRCLE" => StagedType.Circle,
                "ARC" => StagedType.Arc,
                "LINE" => StagedType.Line,
                "POINT" => StagedType.Point,
                _ => StagedType.Unknown,
            };
        }

        /// <summary>
        /// Name used in diagnostics: a fixed name for most kinds, SPLINE or ELLIPSE for exact
        /// curves, and the object's own normalized name for the remaining kinds.
        /// </summary>
        internal static string CanonicalName(StagedType kind, object e) => kind switch
        {
            StagedType.Line => "LINE",
            StagedType.Point => "POINT",
            StagedType.Dimension => "DIMENSION",
            StagedType.Circle => "CIRCLE",
            StagedType.Arc => "ARC",
            StagedType.Polyline => NormalizedObjectName(e) is "SPLINE" or "ELLIPSE" ? NormalizedObjectName(e) : "POLYLINE",
            StagedType.Text => "TEXT",
            StagedType.MText => "MTEXT",
            StagedType.Insert => "INSERT",
            StagedType.MLine => "MLINE",
            StagedType.Hatch => "HATCH",
            StagedType.Viewport => "VIEWPORT",
            _ => NormalizedObjectName(e),
        };

        /// <summary>
        /// Accepts a color object with an index property or a raw number; null gives -1.
        /// </summary>
        internal static int KnownAci(object item)
        {
            if (item == null) return -1;
            int value = CadAccess.Int(
                CadAccess.TryGet(item, "Index") ?? CadAccess.TryGet(item, "ColorIndex") ??
                CadAccess.TryGet(item, "Aci") ?? item, -1);
            // AutoCAD ACI is ByBlock(0), 1..255, and ByLayer(256) only; other
            // values are ignored.
            return value >= 0 && value <= 256 ? value : -1;
        }

        /// <summary>
        /// Finite and no larger than 1e15 in size; the shared limit for the entity checks.
        /// </summary>
        internal static bool FiniteValue(double d)=>double.IsFinite(d)&&Math.Abs(d)<=1e15;

        /// <summary>
        /// Wraps the document entity collection under an Entities property so it can stand in for
        /// the model space record.
        /// </summary>
        sealed class ModelEntityView { public ModelEntityView(object entities) { Entities = entities; } public object Entities { get; } }
    }
}
