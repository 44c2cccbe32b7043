/*
 * Builds dimension entities in memory with ACadSharp, runs them through WorkClassifier and
 * EntityNormalizer, and throws InvalidDataException at the first property that comes out wrong.
 * The first part changes one linear dimension and its style between runs to check scaling, fonts,
 * prefix and suffix, text overrides and the stored source bytes. The second part registers a style
 * in a document table and checks that an entity holding only a same-named placeholder style picks
 * up the table's values. It also checks that an unknown style name is kept as it is.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;
using CSMath;

namespace JalbeDex.DwgBridge;

internal static class DimensionImportSelfTest
{
    private static void Check(bool ok, string reason)
    {
        if (!ok) throw new InvalidDataException(reason);
    }

    private static NEntity Normalize(Dimension d)
    {
        // Every item normalized by this helper gets a single-layer map with layer "0" at index 0.
        EntityWorkItem item = WorkClassifier.CreateItem(d, -1, 0, new Dictionary<string, uint> { ["0"] = 0 });
        bool ok = EntityNormalizer.TryNormalizeEntity(item, new Dictionary<string, int>(), out NEntity n, out PendingDiagnostic? ex);
        Check(ok, ex?.Message ?? "DIM normalization failed");
        return n;
    }

    internal static void Run()
    {
        TextStyle style = new("DIM-SHX")
        {
            Filename = "romans.shx",
            BigFontFilename = "whgtxt.shx",
            Width = 0.7
        };
        DimensionStyle dimensionStyle = new("DIM-200")
        {
            TextHeight = 3, ScaleFactor = 200, ArrowSize = 2,
            LinearScaleFactor = 2.5, PostFix = "L=<>mm", Style = style,
            DimensionLineGap = 1
        };
        DimensionLinear dim = new()
        {
            FirstPoint = new XYZ(0,0,0), SecondPoint = new XYZ(100,0,0),
            DefinitionPoint = new XYZ(0,30,0), TextMiddlePoint = new XYZ(50,36,0),
            Style = dimensionStyle
        };
        NEntity n = Normalize(dim);
        // DIMSCALE 200 multiplies the style distances: text 3×200=600, arrow 2×200=400 and gap
        // 1×200=200.
        Check(n.DimTextHeight == 600 && n.DimArrowSize == 400 && n.DimTextGap == 200,
            "DIMSCALE distances lost");
        Check(n.DimTextWidthFactor == 0.7, "STYLE width lost");
        // The linear factor must come through as 2.5, unchanged by DIMSCALE.
        Check(n.DimLinearScale == 2.5, "DIMSCALE changed DIMLFAC measurement");
        Check(n.DimTextFont == "romans.shx,whgtxt.shx" &&
              n.DimTextStyle == "DIM-SHX", "source SHX/BigFont identity lost");
        // The "<>" in PostFix splits it into prefix "L=" and suffix "mm".
        Check(n.DimPrefix == "L=" && n.DimSuffix == "mm", "PostFix ignored");
        Check((int?)n.Source?.Kind == 5 &&
              n.Source!.Bytes.Length == 193,
              "ordinary linear DIM text position/source not retained");
        // The stored source bytes must hold the text middle point's X and Y as doubles at offsets
        // 125 and 133.
        Check(BitConverter.ToDouble(n.Source!.Bytes, 125) == 50 &&
              BitConverter.ToDouble(n.Source.Bytes, 133) == 36,
              "text middle point lost");
        // Normalization must only read the style; the scaled values live on the output entity.
        Check(dimensionStyle.TextHeight == 3 && dimensionStyle.ScaleFactor == 200,
            "source style mutated");

        style.Height = 4;
        // A nonzero text-style height replaces the dimension style's height before scaling, so
        // 4×200=800. Setting it back to 0 restores the style height for the following checks.
        Check(Normalize(dim).DimTextHeight == 800, "fixed STYLE height ignored");
        style.Height = 0;
        dim.Text = "1400";
        Check(Normalize(dim).DimTextOverride == "1400", "literal override changed");
        // A single space must survive as it is rather than be trimmed or treated as no override.
        // It also stays set for the remaining checks.
        dim.Text = " ";
        Check(Normalize(dim).DimTextOverride == " ", "explicit suppression changed");
        dimensionStyle.ScaleFactor = 0; // automatic, not zero height/distances
        Check(Normalize(dim).DimTextHeight == 3, "automatic DIMSCALE erased text");
        dimensionStyle.ScaleFactor = 1;
        Check(Normalize(dim).DimTextHeight == 3, "unit DIMSCALE changed");
        dimensionStyle.Style = new TextStyle("DIM-TTF") { Filename = "arial.ttf" };
        // A TrueType source font is expected with a "ttf:" prefix, unlike the SHX names checked
        // above.
        Check(Normalize(dim).DimTextFont!.StartsWith("ttf:arial.ttf"),
            "true source TTF changed");

        // Production path cannot be satisfied by direct entity fields alone:
        // a DIM may reference a DIMSTYLE record whose scale/style are read from
        // the canonical table while the intermediate entity has null/default fields.
        CadDocument document = new();
        DimensionStyle hospital = new("HOSPITAL-DIM")
        {
            TextHeight = 2.5,
            ScaleFactor = 75,
            ArrowSize = 1.5,
            Style = new TextStyle("HOSPITAL-FONT")
            {
                Filename = "architect.shx",
                Width = 0.85
            }
        };
        document.DimensionStyles.Add(hospital);
        DimStyleRegistry registry = DimStyleRegistry.Read(document);
        DimensionLinear fromTable = new()
        {
            FirstPoint = new XYZ(0,0,0), SecondPoint = new XYZ(100,0,0),
            DefinitionPoint = new XYZ(0,30,0), TextMiddlePoint = new XYZ(50,36,0),
            Style = new DimensionStyle("HOSPITAL-DIM") // ACadSharp 3.3.13 DXF reader shape
        };
        EntityWorkItem tableItem = WorkClassifier.CreateItem(fromTable, -1, 0,
            new Dictionary<string, uint> { ["0"] = 0 });
        // Passing the registry lets normalization replace the default-valued placeholder style
        // with the table record of the same name.
        Check(EntityNormalizer.TryNormalizeEntity(tableItem, new Dictionary<string, int>(), out NEntity fromTableOut,
            out PendingDiagnostic? tableEx, null, registry),
            tableEx?.Message ?? "table DIMSTYLE resolution failed");
        // Table values are scaled by the table's DIMSCALE of 75: 2.5×75=187.5 and 1.5×75=112.5.
        // With no big font, the font string is the single file name.
        Check(fromTableOut.DimStyle == "HOSPITAL-DIM" &&
              fromTableOut.DimTextHeight == 187.5 &&
              fromTableOut.DimArrowSize == 112.5 &&
              fromTableOut.DimTextWidthFactor == 0.85 &&
              fromTableOut.DimTextFont == "architect.shx",
              "DIMSTYLE table metadata lost");
        DimensionLinear unresolved = new()
        {
            FirstPoint = new XYZ(0,0,0), SecondPoint = new XYZ(100,0,0),
            DefinitionPoint = new XYZ(0,30,0), TextMiddlePoint = new XYZ(50,36,0),
            Style = new DimensionStyle("MISSING-STYLE")
        };
        // Normalization must still succeed for a name absent from the table, and must keep that
        // name instead of substituting another style.
        Check(EntityNormalizer.TryNormalizeEntity(WorkClassifier.CreateItem(unresolved,
            -1, 0, new Dictionary<string, uint> { ["0"] = 0 }), new Dictionary<string, int>(), out NEntity unresolvedOut,
            out _, null, registry),
            "unresolved DIM must remain visible");
        Check(unresolvedOut.DimStyle == "MISSING-STYLE",
            "unresolved DIMSTYLE was silently changed to Standard");
        Console.WriteLine("PASS DIM import: DIMSCALE 0/1/200, DIMLFAC, SHX/BigFont, " +
            "source TTF, PostFix, text position, literal/suppressed text");
    }
}
