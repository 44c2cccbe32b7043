/*
 * Copies the SHX font files named by a drawing's text styles from a font tree into an output
 * folder, then writes a JSON manifest listing what was copied, missing or ambiguous. Run reads a
 * DWG file and passes its document to Transfer. Transfer gathers font names from the text styles,
 * locates each one under the root with Find, checks the matches, and only after every name passes
 * does it write files through Publish. NoLinks guards the root, the output and each target path.
 * SelfTest builds a small synthetic tree to exercise a nested, case-insensitive copy and the guard
 * against existing files.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ACadSharp;
using ACadSharp.IO;

namespace JalbeDex.DwgBridge;
internal static class ShxTransfer
{
    /// <summary>
    /// Walks from the full path up through each parent until GetDirectoryName returns null,
    /// checking only components that exist, so a target not yet created passes if none of its
    /// existing ancestors is a reparse point.
    /// </summary>
    private static void NoLinks(string path){for(var p=Path.GetFullPath(path);p is not null;p=Path.GetDirectoryName(p))if((File.Exists(p)||Directory.Exists(p))&&(File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0)throw new IOException("Linked SHX path rejected: "+p);}
    /// <summary>
    /// Depth-first search with an explicit stack; each directory's entries are sorted ordinally so
    /// results come back in a stable order, and n counts entries across the whole search.
    /// </summary>
    private static List<string> Find(string root,string name){var found=new List<string>();var q=new Stack<(string Path,int Depth)>();q.Push((root,0));int n=0;
        while(q.TryPop(out var item))foreach(var path in Directory.EnumerateFileSystemEntries(item.Path).Order(StringComparer.Ordinal)){
            // Entries whose attributes cannot be read for lack of access are skipped rather than
            // failing the search.
            if(++n>100000)throw new InvalidDataException("SHX search entry budget exceeded");FileAttributes a;try{a=File.GetAttributes(path);}catch(UnauthorizedAccessException){continue;}
            if((a&FileAttributes.ReparsePoint)!=0)continue;
            // The root is depth 0, and subdirectories are pushed only while the parent's depth is
            // below 6; deeper levels are skipped without error.
            if((a&FileAttributes.Directory)!=0){if(item.Depth<6)q.Push((path,item.Depth+1));continue;}
            // Names match case-insensitively; one match over 32 MiB, or more than 32 matches,
            // fails the whole search.
            if(string.Equals(Path.GetFileName(path),name,StringComparison.OrdinalIgnoreCase)){if(new FileInfo(path).Length>33554432L)throw new InvalidDataException("SHX size exceeds bound");found.Add(path);if(found.Count>32)throw new InvalidDataException("Too many matching SHX source files");}
        }
        return found;
    }
    /// <summary>
    /// Bytes go to a uniquely named .partial sibling created with CreateNew and flushed to disk,
    /// then moved into place; with replace false the move throws if the path exists, and finally
    /// removes any leftover temp file.
    /// </summary>
    private static void Publish(string path,byte[] bytes,bool replace=false){NoLinks(path);var tmp=path+"."+Guid.NewGuid().ToString("N")+".partial";
        try{using(var o=new FileStream(tmp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){o.Write(bytes);o.Flush(true);}File.Move(tmp,path,replace);}
        finally{if(File.Exists(tmp))File.Delete(tmp);}
    }
    internal static void Run(string drawing,string fontRoot,string output){using var reader=new DwgReader(drawing,null);Transfer(reader.Read(),fontRoot,output);}
    internal static void Transfer(CadDocument doc,string fontRoot,string output)
    {
        var root=Path.GetFullPath(fontRoot);NoLinks(root);NoLinks(output);
        if(!Directory.Exists(root))throw new DirectoryNotFoundException(root);
        var names=new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach(var row in CadAccess.Enumerate(CadAccess.Get(doc,"TextStyles")))
            foreach(string[] attrs in new[]{new[]{"Filename","FontFileName","FontFilename","FontFile","FileName","Font"},new[]{"BigFontFilename","BigFontFileName","BigFontFile","BigFont"}})
            foreach(var attr in attrs){var value=CadAccess.String(CadAccess.TryGet(row,attr)).Replace('\\','/').Trim().Trim('"').Split('/').LastOrDefault()?.Trim()??"";
                if(value.EndsWith(".shx",StringComparison.OrdinalIgnoreCase)){names.Add(value);break;}
                // An extensionless name gets ".shx" appended, e.g. "txt" becomes "txt.shx"; a
                // value such as "arial.ttf" is skipped and the next attribute in that group is
                // tried, and break stops at the first usable one.
                if(value.Length>0&&Path.GetExtension(value).Length==0&&!value.Contains(':')&&!value.Contains('|')){names.Add(value+".shx");break;}}
        var copy=new List<(string Name,byte[] Bytes,string Hash)>();var missing=new List<string>();var ambiguous=new List<string>();
        foreach(var name in names)
        {
            if(name.IndexOfAny(Path.GetInvalidFileNameChars())>=0)throw new InvalidDataException("Invalid SHX filename");
            var found=Find(root,name);if(found.Count==0){missing.Add(name);continue;}
            // Several matches are accepted only if all have the same SHA-256; otherwise the name
            // is recorded as ambiguous and not copied.
            if(found.Select(p=>Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(p)))).Distinct().ToArray().Length!=1){ambiguous.Add(name);continue;}
            var src=found[0];var info=new FileInfo(src);
            if(info.Length is<16 or>33554432L)throw new InvalidDataException("Invalid SHX size: "+name);
            var bytes=File.ReadAllBytes(src);var header=Encoding.ASCII.GetString(bytes,0,Math.Min(64,bytes.Length));
            // The first 64 bytes must begin with "AutoCAD-86 " and contain the 0x1A byte.
            if(!header.StartsWith("AutoCAD-86 ",StringComparison.Ordinal)||!header.Contains('\u001A'))throw new InvalidDataException("Invalid SHX header: "+name);
            var hash=Convert.ToHexString(SHA256.HashData(bytes));var target=Path.Combine(Path.GetFullPath(output),name);NoLinks(target);
            // An existing target with identical bytes is accepted; different bytes abort the run
            // before anything has been written.
            if(File.Exists(target)&&!SHA256.HashData(File.ReadAllBytes(target)).SequenceEqual(SHA256.HashData(bytes)))throw new IOException("SHX target already contains different bytes: "+name);
            copy.Add((name,bytes,hash));
        }
        Directory.CreateDirectory(output);
        // Targets that already exist were checked identical above, so they are left as they are.
        foreach(var item in copy){var dst=Path.Combine(output,item.Name);if(!File.Exists(dst))Publish(dst,item.Bytes);}
        var manifest=new{Copied=copy.Select(x=>new{File=x.Name,Sha256=x.Hash}),Missing=missing,Ambiguous=ambiguous};
        // The manifest is rewritten on every run, since replace is true.
        var json=JsonSerializer.SerializeToUtf8Bytes(manifest,new JsonSerializerOptions{WriteIndented=true});Publish(Path.Combine(output,"JalbeDex.SHX.json"),json,true);
        Console.WriteLine($"SHX transferred={copy.Count}; missing={missing.Count}; ambiguous={ambiguous.Count}; manifest={Path.Combine(output,"JalbeDex.SHX.json")}");
    }
    internal static void SelfTest(string output)
    {
        var source=Path.Combine(output,"source");Directory.CreateDirectory(Path.Combine(source,"Vendor","Fonts"));
        var bytes=Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\u001A synthetic source data");
        File.WriteAllBytes(Path.Combine(source,"Vendor","Fonts","PAIR.SHX"),bytes);
        // The style names the font in lowercase while the file on disk is uppercase and two levels
        // deep.
        var doc=new CadDocument();doc.TextStyles["Standard"].Filename="pair.shx";
        var target=Path.Combine(output,"target");Transfer(doc,source,target);
        if(!File.ReadAllBytes(Path.Combine(target,"pair.shx")).SequenceEqual(bytes))throw new InvalidDataException("nested case-insensitive SHX transfer changed bytes");
        File.WriteAllText(Path.Combine(target,"pair.shx"),"existing file");
        // The second run finds different bytes in the target, so the check in Transfer throws
        // IOException and the file must stay unchanged.
        bool conflictRejected=false;try{Transfer(doc,source,target);}catch(IOException){conflictRejected=true;}
        if(!conflictRejected||File.ReadAllText(Path.Combine(target,"pair.shx"))!="existing file")throw new InvalidDataException("SHX conflict overwrote original");
        Console.WriteLine("SHX transfer PASS: bounded nested support tree, case-insensitive names, byte identity, existing-file guard");
    }
}
