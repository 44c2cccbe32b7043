/*
 * Reads a DWG file, looks up each text style's font metadata and writes an indented JSON report on
 * which font files exist under the drawing's folder and an optional extra root. For each style it
 * splits the metadata into font names and searches each root breadth-first, with limits on depth
 * and entry count. It records up to eight matches per font. It also maps the style's BigFont name
 * to an implied code page through ImplicitEncoding, and lists styles that map to UNKNOWN
 * separately.
 */
using ACadSharp;using ACadSharp.Tables;using ACadSharp.IO;using System.Text.Json;
namespace JalbeDex.DwgBridge;
internal static class FontAudit
{
    /// <summary>
    /// Findings and Candidates are typed as object, so System.Text.Json writes the anonymous
    /// candidate objects with their runtime properties.
    /// </summary>
    private sealed record FontFinding(string Style,string Font,string Type,string BigFont,string ImplicitEncoding,IReadOnlyList<object> Candidates);
    private sealed record UnknownBigFont(string Style,string Font);
    private sealed record Report(string Document,int TextStyles,IReadOnlyList<object> Findings,IReadOnlyList<object> UnknownBigFonts,string Policy);
    internal static void Run(string drawing,string output,string? extraFontRoot)
    {
        using var reader=new DwgReader(drawing);var doc=reader.Read();
        var metadata=EntityNormalizer.ReadTextStyles(doc);
        var roots=new List<string>();if(Path.GetDirectoryName(Path.GetFullPath(drawing))is {} dir)roots.Add(dir);
        if(!string.IsNullOrWhiteSpace(extraFontRoot))roots.Add(Path.GetFullPath(extraFontRoot));
        var rows=new List<object>();var unknown=new List<object>();var duplicates=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Tries the TextStyles member first and uses Styles only when that yields null.
        foreach(var style in CadAccess.Enumerate(CadAccess.TryGet(doc,"TextStyles")??CadAccess.TryGet(doc,"Styles")))
        {
            var name=CadAccess.String(CadAccess.TryGet(style,"Name")).Trim();if(name.Length==0)continue;
            // A style missing from the metadata gets an empty source, which yields no candidates
            // and the UNRESOLVED_METADATA type.
            metadata.TryGetValue(name,out var source);source??=string.Empty;
            bool ttf=source.StartsWith("ttf:",StringComparison.OrdinalIgnoreCase);
            // TrueType metadata keeps only the part before the first '|', so "ttf:arial.ttf|x"
            // gives "arial.ttf". Other metadata is treated as a comma-separated list.
            var names=ttf?new[]{source[4..].Split('|')[0]}:source.Split(',');
            var candidates=new List<object>();
            foreach(var raw in names)
            {
                string font=Path.GetFileName(raw.Trim().Replace('\\','/'));if(string.IsNullOrWhiteSpace(font))continue;
                // Extensionless names are taken to be SHX, so "txt" becomes "txt.shx".
                if(!ttf&&Path.GetExtension(font).Length==0)font+=".shx";
                // Each style/font pair is searched only once, compared case-insensitively, even if
                // the name is listed twice.
                if(!duplicates.Add(name+"/"+font))continue;
                var found=new List<string>();
                foreach(var root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    // The 12,000-entry budget restarts for each root and each font, and scanning
                    // stops once it is spent.
                    var queue=new Queue<(string Path,int Depth)>();queue.Enqueue((root,0));int scanned=0;
                    while(queue.TryDequeue(out var item)&&scanned<12_000)
                    {
                        // Folders that cannot be read or that vanish are skipped silently, and the
                        // queue carries on.
                        try
                        {
                            foreach(var path in Directory.EnumerateFileSystemEntries(item.Path))
                            {
                                if(++scanned>=12_000)break;
                                // Reparse points are skipped, so linked folders are not followed,
                                // and a subdirectory is queued only while its parent is shallower
                                // than depth 5.
                                var attributes=File.GetAttributes(path);if((attributes&FileAttributes.ReparsePoint)!=0)continue;
                                if((attributes&FileAttributes.Directory)!=0){if(item.Depth<5)queue.Enqueue((path,item.Depth+1));continue;}
                                if(Path.GetFileName(path).Equals(font,StringComparison.OrdinalIgnoreCase))found.Add(path);
                            }
                        }catch(UnauthorizedAccessException){}catch(IOException){}
                    }
                }
                // Ambiguous marks more than one match, and at most eight paths are reported.
                candidates.Add(new{Name=font,Found=found.Count>0,Ambiguous=found.Count>1,Paths=found.Take(8).ToArray()});
            }
            // The BigFont name is read under three spellings, and the first non-null one wins.
            var bigFontField=CadAccess.String(CadAccess.TryGet(style,"BigFontFilename")??CadAccess.TryGet(style,"BigFontFileName")??CadAccess.TryGet(style,"BigFontFile"));
            var implicitEncoding=string.IsNullOrWhiteSpace(bigFontField)?"NONE":ImplicitEncoding(bigFontField);
            if(implicitEncoding=="UNKNOWN")unknown.Add(new UnknownBigFont(name,bigFontField));
            rows.Add(new FontFinding(name,source,source.Length==0?"UNRESOLVED_METADATA":ttf?"TrueType":"SHX",bigFontField,implicitEncoding,candidates));
        }
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        File.WriteAllText(output,JsonSerializer.Serialize(new Report(Path.GetFileName(drawing),rows.Count,rows,unknown,"Only supplied font roots are checked for file presence. UNKNOWN BigFont encoding requires source-specific mapping; never assume CP949."),new JsonSerializerOptions{WriteIndented=true}));
        Console.WriteLine($"JalbeDex DWG font audit: styles={rows.Count}; report={output}");
    }
    internal static string ImplicitEncoding(string font)
    {
        // Only the lowercased file name matters, and a missing extension defaults to .shx. For
        // example, "C:\Fonts\GBCBIG" becomes "gbcbig.shx" and maps to CP936, while any name not
        // listed maps to UNKNOWN.
        string name=Path.GetFileName(font.Replace('\\','/')).ToLowerInvariant();if(Path.GetExtension(name).Length==0)name+=".shx";
        return name switch
        {
            "whgdtxt.shx" or "whtgtxt.shx" or "whtmtxt.shx" or "whgtxt.shx" => "CP949",
            "gbcbig.shx" => "CP936",
            "chineset.shx" => "CP950",
            "bigfont.shx" or "extfont.shx" or "extfont2.shx" => "CP932",
            _ => "UNKNOWN"
        };
    }
}
