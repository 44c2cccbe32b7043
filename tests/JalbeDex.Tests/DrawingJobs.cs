/*
 * Drives the DWG bridge's command-line modes against real drawings and checks the files and text
 * they produce. EveryKindDrawing converts one DXF fixture to DWG once, and DrawingJobs shares that
 * DWG across its tests, each writing under its own file name in the shared folder.
 * DrawingSelfTests copies fixtures into fresh folders or writes small DXF text inline, so those
 * tests share no files. Most checks run Cli.Run and then assert on the exit code, stdout, or
 * report files. A few open the DWG with ACadSharp's DwgReader and call EntityNormalizer and
 * CadAccess directly.
 */
using System.Text.Json;
using ACadSharp.Entities;
using ACadSharp.IO;
using JalbeDex.DwgBridge;

namespace JalbeDex.Tests;

/// <summary>The hand-written DXF with one of each entity kind, converted once to a stand-in DWG with --convert-dxf.</summary>
public sealed class EveryKindDrawing
{
    public readonly string Folder = Cli.TempDir();
    public readonly string Dwg;
    public readonly (int Exit, string Out, string Error) Conversion;

    public EveryKindDrawing()
    {
        Dwg = Path.Combine(Folder, "every-kind.dwg");
        // The relative Data path resolves against the current directory, so the fixture must be
        // copied next to the test binaries. The result is stored, not asserted, so a failed
        // conversion shows up in the first test with its stderr.
        Conversion = Cli.Run(Cli.Bridge, "--convert-dxf", "--input", Path.Combine("Data", "every-kind.dxf"), "--output", Dwg);
    }
}

/// <summary>
/// xUnit builds one EveryKindDrawing for the whole class, so every test here reads the same
/// converted DWG.
/// </summary>
public class DrawingJobs : IClassFixture<EveryKindDrawing>
{
    private readonly EveryKindDrawing drawing;
    public DrawingJobs(EveryKindDrawing drawing) => this.drawing = drawing;

    [Fact]
    public void ConvertDxfWritesAReadableDwg()
    {
        Assert.True(drawing.Conversion.Exit == 0, drawing.Conversion.Error);
        // The DWG is read as text and must begin with the version string AC1032 and a newline.
        Assert.StartsWith("AC1032\n", File.ReadAllText(drawing.Dwg));
    }

    /// <summary>
    /// The first row passes no options, so the params array is empty; the second forces the
    /// bounded-memory path with two workers and batches of 600 entities, and both must stage the
    /// same result.
    /// </summary>
    [Theory]
    [InlineData("parallel")]
    [InlineData("bounded", "--bounded-memory", "--workers", "2", "--batch-entities", "600")]
    public void ConversionStagesEveryEntityAndTheGroupAsABlock(string mode, params string[] options)
    {
        // File names carry the mode so both rows can write into the shared fixture folder without
        // overwriting each other.
        var output = Path.Combine(drawing.Folder, mode + ".tsdwg");
        var log = Path.Combine(drawing.Folder, mode + ".jsonl");
        var heartbeat = Path.Combine(drawing.Folder, mode + ".heartbeat.json");
        var (exit, stdout, error) = Cli.Run(Cli.Bridge, new[] { "--input", drawing.Dwg, "--output", output, "--request-id", "42",
            "--diagnostics-log", log, "--heartbeat", heartbeat }.Concat(options).ToArray());
        Assert.True(exit == 0, error);
        // 27 model entities, 4 in block definitions and the INSERT of the converted GROUP.
        Assert.Equal("32 32", File.ReadLines(output + ".coverage").First());
        var staging = File.ReadAllBytes(output);
        Assert.Equal("TSDWG01\0"u8.ToArray(), staging[..8]);
        // The eight bytes at offset 16 must hold the request id passed on the command line, read
        // with the machine's byte order.
        Assert.Equal(42UL, BitConverter.ToUInt64(staging, 16));
        Assert.Equal(5u, BitConverter.ToUInt32(staging, 44));
        // The converted GROUP reaches stdout as a block with its two members.
        Assert.Contains("BLOCK WALLSET members=2", stdout);
        Assert.Contains("\"code\":\"complete\"", File.ReadAllText(log));
        // The heartbeat file must end in the complete phase, matching the complete record in the
        // JSON-lines log.
        Assert.Equal("complete", JsonDocument.Parse(File.ReadAllText(heartbeat)).RootElement.GetProperty("phase").GetString());
    }

    [Fact]
    public void InsertKeepsClipAttributesArrayAndDrawOrder()
    {
        using var reader = new DwgReader(drawing.Dwg);
        var document = reader.Read();
        // Single throws unless exactly one INSERT references the DOOR block.
        var insert = document.Entities.OfType<Insert>().Single(i => i.Block.Name == "DOOR");
        // The normalizer resolves an INSERT's block through this name-to-index map, so DOOR must
        // be listed for the insert to stage.
        var blocks = new Dictionary<string, int> { ["DOOR"] = 0 };
        // The failure's message becomes the assertion text, so a refused entity reports why.
        Assert.True(EntityNormalizer.TryNormalizeEntity(WorkClassifier.CreateItem(insert, -1, 0, new Dictionary<string, uint>()), blocks, out var staged, out var failure), failure?.Message);
        Assert.True(staged.ClipEnabled);
        Assert.Equal(new[] { (0.0, 0.0), (8.0, 0.0), (8.0, 6.0), (0.0, 6.0) }, staged.ClipPoints);
        // A boundary transform that moves clip space by (2, 1) moves the staged boundary with it.
        insert.SpatialFilter.InsertTransform = new CSMath.Matrix4 { M03 = 2, M13 = 1 };
        Assert.True(EntityNormalizer.TryNormalizeEntity(WorkClassifier.CreateItem(insert, -1, 0, new Dictionary<string, uint>()), blocks, out var moved, out failure), failure?.Message);
        Assert.Equal(new[] { (2.0, 1.0), (10.0, 1.0), (10.0, 7.0), (2.0, 7.0) }, moved.ClipPoints);
        Assert.Equal(("NUMBER", "D-101"), (staged.Attributes.Single().Tag, staged.Attributes.Single().Value));
        // The insert is an array of 2 columns by 3 rows, spaced 20 across and 15 up.
        Assert.Equal((2, 3, 20.0, 15.0), (staged.Columns, staged.Rows, staged.ColumnSpacing, staged.RowSpacing));
        // The sort table gives the SOLID key 0x90 and the first LINE key 0x500: the SOLID paints first.
        var solid = document.Entities.OfType<Solid>().Single();
        var line = document.Entities.OfType<Line>().First();
        Assert.True(CadAccess.DrawingOrder(solid) < CadAccess.DrawingOrder(line));
    }

    [Fact]
    public void DecoderSmokeCountsReservedBlocks()
    {
        var (exit, output, error) = Cli.Run(Cli.Bridge, "--decoder-smoke", "--input", drawing.Dwg);
        Assert.True(exit == 0, error);
        // The DWG must decode with one model and one paper reserved block and six records.
        Assert.Contains("PASS: DWG decoded; reserved blocks model=1, paper=1; records=6", output);
    }

    [Fact]
    public void DimstyleAuditReportsEveryDimension()
    {
        var report = Path.Combine(drawing.Folder, "dimstyles.json");
        // This mode takes the input and report paths as positional arguments, not --input and
        // --output.
        Assert.Equal(0, Cli.Run(Cli.Bridge, "--dimstyle-audit", drawing.Dwg, report).Exit);
        var root = JsonDocument.Parse(File.ReadAllText(report)).RootElement;
        Assert.Equal(5, root.GetProperty("dimensions").GetInt32());
        var linear = root.GetProperty("dimensionRows").EnumerateArray().Single(r => r.GetProperty("geometryKind").GetString() == "DIMENSIONLINEAR");
        Assert.Equal(("ISO-25", "romans.shx", "whgtxt.shx"), (linear.GetProperty("probedDimstyle").GetString(), linear.GetProperty("sourceFont").GetString(), linear.GetProperty("bigFont").GetString()));
    }

    [Fact]
    public void FontAuditFindsShxAndBigFontEncoding()
    {
        // The font sits one folder below the root handed to the audit, so the lookup must search
        // subfolders.
        var fonts = Directory.CreateDirectory(Path.Combine(drawing.Folder, "audit-fonts", "nested")).FullName;
        // Only the SHX signature text is written, and the name is upper case while the drawing
        // asks for romans.shx, so a match also needs case-insensitive names.
        File.WriteAllText(Path.Combine(fonts, "ROMANS.SHX"), "AutoCAD-86 shapes 1.0\r\n\u001A");
        var report = Path.Combine(drawing.Folder, "fonts.json");
        Assert.Equal(0, Cli.Run(Cli.Bridge, "--font-audit", "--input", drawing.Dwg, "--output", report, "--font-root", Path.GetDirectoryName(fonts)!).Exit);
        // Findings are keyed by style name; ToDictionary throws if two findings share a style.
        var findings = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("Findings").EnumerateArray().ToDictionary(f => f.GetProperty("Style").GetString()!);
        Assert.Equal(("romans.shx,whgtxt.shx", "CP949"), (findings["KOR"].GetProperty("Font").GetString(), findings["KOR"].GetProperty("ImplicitEncoding").GetString()));
        Assert.True(findings["KOR"].GetProperty("Candidates")[0].GetProperty("Found").GetBoolean());
        Assert.Equal("TrueType", findings["ARIAL"].GetProperty("Type").GetString());
    }

    [Fact]
    public void ShxTransferCopiesFonts()
    {
        var fonts = Directory.CreateDirectory(Path.Combine(drawing.Folder, "transfer-fonts")).FullName;
        File.WriteAllText(Path.Combine(fonts, "romans.shx"), "AutoCAD-86 shapes 1.0\r\n\u001A romans");
        var target = Path.Combine(drawing.Folder, "transferred");
        Assert.Equal(0, Cli.Run(Cli.Bridge, "--shx-transfer", "--input", drawing.Dwg, "--font-root", fonts, "--output", target).Exit);
        Assert.True(File.Exists(Path.Combine(target, "romans.shx")));
        // Only romans.shx exists in the font root, yet the written JSON must still name the big
        // font whgtxt.shx.
        Assert.Contains("whgtxt.shx", File.ReadAllText(Path.Combine(target, "JalbeDex.SHX.json")));
    }
}

public class DrawingSelfTests
{
    /// <summary>
    /// Each call makes a new folder; File.Copy throws if a fixture is missing from Data.
    /// </summary>
    private static string FolderWith(params string[] fixtures)
    {
        var folder = Cli.TempDir();
        foreach (var fixture in fixtures) File.Copy(Path.Combine("Data", fixture), Path.Combine(folder, fixture));
        return folder;
    }

    /// <summary>Copies a DXF fixture into a new folder and converts it with --convert-dxf; answers the DWG's path.</summary>
    private static string Converted(string fixture)
    {
        var input = Path.Combine(FolderWith(fixture), fixture);
        // The DWG lands beside the copied DXF with only the extension changed.
        var dwg = Path.ChangeExtension(input, ".dwg");
        var converted = Cli.Run(Cli.Bridge, "--convert-dxf", "--input", input, "--output", dwg);
        Assert.True(converted.Exit == 0, converted.Error);
        return dwg;
    }

    [Theory]
    [InlineData("--partial-coverage-selftest", "coverage-native.dxf", "real DWG staging PASS")]
    [InlineData("--v1538v-selftest", "native-roundtrip.dxf", "readback exact NURBS/SHX PASS")]
    public void SelfTestPassesWithItsNativeFixture(string mode, string fixture, string pass)
    {
        // These self-tests take the fixture folder as their only argument after the mode.
        var (exit, output, error) = Cli.Run(Cli.Bridge, mode, FolderWith(fixture));
        Assert.True(exit == 0, error);
        Assert.Contains(pass, output);
    }

    [Fact]
    public void ExportSelfTestPasses()
    {
        var (exit, output, error) = Cli.Run(Cli.Bridge, "--export-selftest");
        Assert.True(exit == 0, error);
        Assert.Contains("export/import staging self-test PASS", output);
    }

    [Fact]
    public void MissingInputFailsWithErrorLog()
    {
        var folder = Cli.TempDir();
        // The logs subfolder does not exist beforehand, so reading the log proves the program
        // created its folder.
        var log = Path.Combine(folder, "logs", "error.txt");
        // A missing input file must end with exit code 3 rather than an unhandled exception.
        Assert.Equal(3, Cli.Run(Cli.Bridge, "--input", Path.Combine(folder, "missing.dwg"), "--output", Path.Combine(folder, "a.tsdwg"), "--error-log", log).Exit);
        Assert.Contains("FileNotFoundException", File.ReadAllText(log));
    }

    [Fact]
    public void DxfWithAMalformedValueFailsConversion()
    {
        var folder = Cli.TempDir();
        var input = Path.Combine(folder, "bad.dxf");
        // Group code 62, the colour number, carries the word red instead of an integer.
        File.WriteAllText(input, "  0\nSECTION\n  2\nENTITIES\n  0\nLINE\n 10\n0\n 11\n1\n 62\nred\n  0\nENDSEC\n  0\nEOF\n");
        var log = Path.Combine(folder, "error.txt");
        Assert.Equal(3, Cli.Run(Cli.Bridge, "--convert-dxf", "--input", input, "--output", Path.Combine(folder, "bad.dwg"), "--error-log", log).Exit);
        Assert.Contains("DXF decode errors", File.ReadAllText(log));
    }

    [Fact]
    public void PaperSpaceEntitiesAreNotCountedAsModelEntityLoss()
    {
        var folder = Cli.TempDir();
        var input = Path.Combine(folder, "sheet.dxf");
        // The second LINE carries group code 67 set to 1, which puts it in paper space in DXF.
        File.WriteAllText(input, "  0\nSECTION\n  2\nENTITIES\n  0\nLINE\n 10\n0\n 11\n1\n  0\nLINE\n 67\n1\n 10\n0\n 11\n420\n  0\nENDSEC\n  0\nEOF\n");
        var converted = Cli.Run(Cli.Bridge, "--convert-dxf", "--input", input, "--output", Path.Combine(folder, "sheet.dwg"));
        Assert.True(converted.Exit == 0, converted.Error);
        using var reader = new DwgReader(Path.Combine(folder, "sheet.dwg"));
        var document = reader.Read();
        // Each space keeps one line, so the paper-space line is neither dropped nor moved into
        // model space.
        Assert.Equal((1, 1), (document.Entities.Count(), document.PaperSpace.Entities.Count()));
    }

    [Fact]
    public void KindsWithoutAModelConvertAndStageAsNamedLosses()
    {
        var dwg = Converted("kept-kinds.dxf");
        var staged = Cli.Run(Cli.Bridge, "--input", dwg, "--output", Path.ChangeExtension(dwg, ".tsdwg"));
        Assert.True(staged.Exit == 0, staged.Error);
        var coverage = File.ReadAllLines(Path.ChangeExtension(dwg, ".tsdwg.coverage"));
        // The first coverage line for this drawing is 7 2, unlike the 32 32 of the every-kind
        // drawing.
        Assert.Equal("7 2", coverage[0]);
        // Some kinds are named in quotes in the coverage file, so the quotes are part of the
        // match.
        foreach (var loss in new[] { "XLINE", "TRACE", "LEADER", "'DIMENSIONORDINATE'", "'DIMENSIONANGULAR3POINT'" })
            Assert.Contains(coverage, line => line.Contains(loss));
        using var reader = new DwgReader(dwg);
        var sky = reader.Read().Layers["SKY"];
        Assert.False(sky.IsOff);
        // The layer's true colour must survive the DXF conversion unchanged.
        Assert.Equal(0x1E90FF, sky.Color.TrueColor);
    }

    [Fact]
    public void R12DimensionStyleAndTextRotationReachTheAudit()
    {
        var dwg = Converted("r12-dimstyle.dxf");
        var report = Path.ChangeExtension(dwg, ".json");
        Assert.Equal(0, Cli.Run(Cli.Bridge, "--dimstyle-audit", dwg, report).Exit);
        var row = JsonDocument.Parse(File.ReadAllText(report)).RootElement.GetProperty("dimensionRows")[0];
        Assert.Equal("NARROW", row.GetProperty("probedDimstyle").GetString());
        // The text rotation must equal pi/6 radians, 30 degrees, to 12 decimal places.
        Assert.Equal(Math.PI / 6, row.GetProperty("userTextRotationRadians").GetDouble(), 12);
    }
}
