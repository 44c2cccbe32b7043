/*
 * Reads a DWG file with ACadSharp and writes a JSON audit of its dimension-style table and of
 * every dimension entity found in the block records. For each dimension it records two styles: the
 * one the entity names directly and the one DimStyleRegistry resolves. It also records whether the
 * resolved name exists in the table, the geometry kind, the text-style fonts and the scale values.
 * A summary gives counts per geometry kind and lists the handles of dimensions with no table
 * match, a kind outside the linear set, or no font.
 */
namespace JalbeDex.DwgBridge;

internal static class DimStyleAudit
{
    internal static void Run(string input, string output)
    {
        using ACadSharp.IO.DwgReader reader = new(input);
        ACadSharp.CadDocument document = reader.Read();
        DimStyleRegistry registry = DimStyleRegistry.Read(document);
        // Either member name is accepted for the table. Absent numbers become NaN and absent
        // integers -1, so missing data stays distinct from real zeros.
        var styles = CadAccess.Enumerate(CadAccess.TryGet(document, "DimensionStyles") ?? CadAccess.TryGet(document, "DimStyles")).Select(s => new {
                name = CadAccess.String(CadAccess.TryGet(s, "Name")),
                handle = CadAccess.String(CadAccess.TryGet(s, "Handle")),
                text = CadAccess.Double(CadAccess.TryGet(s, "TextHeight"), double.NaN),
                scale = CadAccess.Double(CadAccess.TryGet(s, "ScaleFactor"), double.NaN),
                arrow = CadAccess.Double(CadAccess.TryGet(s, "ArrowSize"), double.NaN),
                style = CadAccess.String(CadAccess.TryGet(CadAccess.TryGet(s, "Style"), "Name")),
                font = CadAccess.String(CadAccess.TryGet(CadAccess.TryGet(s, "Style"), "Filename")),
                textMove = CadAccess.Int(CadAccess.TryGet(s, "TextInsideHorizontal"), -1),
                outsideMove = CadAccess.Int(CadAccess.TryGet(s, "TextOutsideHorizontal"), -1)
            }).ToArray();
        var rows = new List<object>();
        var dimTypeCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        var unresolved = new List<string>();
        var nonStandardExternal = new List<string>();
        var missingFonts = new List<string>();
        // Normalized kind names that count as linear-runtime; any dimension whose kind is not in
        // this set is added to nonStandardExternal.
        HashSet<string> linearNames = new(StringComparer.Ordinal) {
            "ROTATEDDIMENSION", "LINEARDIMENSION", "DIMENSIONLINEAR",
            "ALIGNEDDIMENSION", "DIMENSIONALIGNED",
            "DIMENSIONRADIUS", "RADIALDIMENSION",
            "DIMENSIONDIAMETER", "DIAMETERDIMENSION",
            "DIMENSIONANGULAR2LINE", "ANGULAR2LINEDIMENSION"
        };
        // Every block record is walked, and the block's name is reported as the layout.
        foreach (object block in CadAccess.Enumerate(CadAccess.TryGet(document, "BlockRecords"))) {
            foreach (object entity in CadAccess.Enumerate(CadAccess.TryGet(block, "Entities")))
            {
                if (EntityNormalizer.CanonicalKind(entity) != StagedType.Dimension) continue;
                object? labeledStyle = CadAccess.TryGet(entity, "Style") ?? CadAccess.TryGet(entity, "DimensionStyle");
                // labeledStyle is the reference carried on the entity, while probedStyle is what
                // the registry resolves. All later style, font and scale fields come from
                // probedStyle.
                object? probedStyle = registry.Resolve(entity);
                string geometryKind = EntityNormalizer.NormalizedObjectName(entity);
                // GetValueOrDefault starts an unseen kind at 0, so its first occurrence stores 1.
                dimTypeCounts[geometryKind] = dimTypeCounts.GetValueOrDefault(geometryKind) + 1;
                string handle = CadAccess.String(CadAccess.TryGet(entity, "Handle"));
                // Matches by name, ignoring case, against the style list read above; no match
                // marks the dimension unresolved.
                var style = styles.FirstOrDefault(s => s.name.Equals(CadAccess.String(CadAccess.TryGet(probedStyle, "Name")), StringComparison.OrdinalIgnoreCase));
                bool known = style != null;
                bool linearRuntime = linearNames.Contains(geometryKind);
                object? textStyle = CadAccess.TryGet(probedStyle, "Style") ?? CadAccess.TryGet(probedStyle, "TextStyle");
                string textStyleName = CadAccess.String(CadAccess.TryGet(textStyle, "Name"));
                // Each font field accepts either spelling of the member name.
                string font = CadAccess.String(CadAccess.TryGet(textStyle, "Filename") ?? CadAccess.TryGet(textStyle, "FontFileName"));
                string bigFont = CadAccess.String(CadAccess.TryGet(textStyle, "BigFontFilename") ?? CadAccess.TryGet(textStyle, "BigFontFileName"));
                if (!known) unresolved.Add(handle);
                if (!linearRuntime) nonStandardExternal.Add(handle);
                // A dimension is flagged only when both the main font and the big font are blank;
                // either one alone is enough to avoid the flag.
                if (string.IsNullOrWhiteSpace(font) && string.IsNullOrWhiteSpace(bigFont)) missingFonts.Add(handle);
                rows.Add(new { layout = CadAccess.String(CadAccess.TryGet(block, "Name")),
                    entityHandle = CadAccess.String(CadAccess.TryGet(entity, "Handle")),
                    labeledDimstyle = CadAccess.String(CadAccess.TryGet(labeledStyle, "Name")),
                    labeledDimstyleHandle = CadAccess.String(CadAccess.TryGet(labeledStyle, "Handle")),
                    probedDimstyle = CadAccess.String(CadAccess.TryGet(probedStyle, "Name")),
                    probedDimstyleHandle = CadAccess.String(CadAccess.TryGet(probedStyle, "Handle")),
                    tableResolved = known, geometryKind, linearRuntime,
                    textStyle = textStyleName, sourceFont = font, bigFont,
                    textHeight = CadAccess.Double(CadAccess.TryGet(probedStyle, "TextHeight"), double.NaN),
                    scaleFactor = CadAccess.Double(CadAccess.TryGet(probedStyle, "ScaleFactor"), double.NaN),
                    dimensionTextHeight = CadAccess.Double(CadAccess.TryGet(entity, "TextHeight"), double.NaN),
                    textOverride = CadAccess.String(CadAccess.TryGet(entity, "TextOverride") ?? CadAccess.TryGet(entity, "Text")),
                    userTextRotationRadians = CadAccess.Double(CadAccess.TryGet(entity, "TextRotation"), double.NaN) });
            }
        }
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(output))!);
        // AllowNamedFloatingPointLiterals lets the NaN placeholders serialize as "NaN"; without it
        // System.Text.Json throws on them.
        System.IO.File.WriteAllText(output, System.Text.Json.JsonSerializer.Serialize(new { source = System.IO.Path.GetFileName(input), dimensionStyles = styles.Length, dimensions = rows.Count, styles,
            dimensionRows = rows, summary = new {
                dimTypes = dimTypeCounts,
                missingResolvedStyles = unresolved,
                nonStandardExternal,
                missingResolvedFonts = missingFonts
            }, note = "Original DWG DIMSTYLE table is authoritative; external .dim files are optional and not automatically imported." }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true, NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.AllowNamedFloatingPointLiterals }),
            new System.Text.UTF8Encoding(false));
        Console.WriteLine($"DIMSTYLE audit: table={styles.Length}, dimensions={rows.Count}, output={output}");
    }
}
