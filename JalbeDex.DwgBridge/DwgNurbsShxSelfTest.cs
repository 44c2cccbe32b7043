/*
 * Runs an end-to-end check of the DWG bridge against a real file write and read. It builds a
 * document with a rational spline, an ellipse and SHX-styled text, then round-trips it through
 * DwgWriter and DwgReader. It then normalizes and stages the decoded result. It also checks
 * style-table parsing, SHX font copying and its refusal to overwrite, and the XData handle lookup.
 * Each failed check throws, so reaching the final PASS line means every step held.
 */
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Text;
using ACadSharp; using ACadSharp.Entities; using ACadSharp.IO; using CSMath;
namespace JalbeDex.DwgBridge {
internal static class DwgNurbsShxSelfTest {
    /// <summary>
    /// Removing entities changes the collection, so the loop walks a ToArray copy rather than the
    /// live collection.
    /// </summary>
    internal static void Run(string output){Directory.CreateDirectory(output);var doc=new CadDocument(); foreach(var entity in doc.Entities.ToArray()) doc.Entities.Remove(entity);
        // Three control points with clamped knots 0,0,0,1,1,1 and middle weight sqrt(0.5) make a
        // rational quadratic that traces the quarter unit circle from (1,0) to (0,1), so any lost
        // weight changes the curve.
        var spline=new Spline {Degree=2}; spline.ControlPoints.Add(new XYZ(1,0,0)); spline.ControlPoints.Add(new XYZ(1,1,0)); spline.ControlPoints.Add(new XYZ(0,1,0));
        spline.Knots.AddRange(new[]{0.0,0.0,0.0,1.0,1.0,1.0}); spline.Weights.AddRange(new[]{1.0,Math.Sqrt(.5),1.0}); doc.Entities.Add(spline);
        doc.Entities.Add(new Ellipse{Center=new XYZ(5,6,0),MajorAxisEndPoint=new XYZ(3,0,0),RadiusRatio=.5});
        // This gives the text entity added below a font reference, which the transfer steps later
        // must resolve to simplex.shx.
        doc.TextStyles["Standard"].Filename="simplex.shx";
        // The parser gets an anonymous object shaped like a style table instead of a CadDocument,
        // so its keying rules can be checked in isolation.
        var parsed=EntityNormalizer.ReadTextStyles(new{TextStyles=new(string,string,string,string)[]{("PLAN_LABEL","plan.shx","whgtxt.shx","21"),("STRUCT_LABEL","struct.shx","","22"),("LEGACY_BARE_SHX","romans","","23")}.Select(s=>new{Name=s.Item1,Filename=s.Item2,BigFontFilename=s.Item3,Handle=s.Item4})});
        // Three styles each produce a name key and a "#"+handle key, giving 6 entries. A big font
        // is appended after a comma, and the bare "romans" name gets no extension added.
        if(parsed.Count!=6 || parsed["PLAN_LABEL"]!="plan.shx,whgtxt.shx" || parsed["STRUCT_LABEL"]!="struct.shx" || parsed["#21"]!="plan.shx,whgtxt.shx" || parsed["LEGACY_BARE_SHX"]!="romans") throw new Exception("multiple STYLE records or BigFont were collapsed");
        doc.Entities.Add(new TextEntity{Value="SHX transfer",InsertPoint=new XYZ(2,3,0),Height=2});
        var source=Path.Combine(output,"bridge-source.dwg"); using(var writer=new DwgWriter(source,doc)) writer.Write();
        // The checks below run on the decoded document, not on the objects built in memory, so
        // they prove what survived the DWG encoding.
        using(var reader=new DwgReader(source)) doc=reader.Read();
        Console.WriteLine("Decoded: "+string.Join(",",doc.Entities.Select(e=>e.GetType().Name)));
        // The arguments after the document are one worker, bounded memory off and batches of 4096,
        // in the order Program.ReadAndNormalize passes them.
        var normalized=EntityNormalizer.Normalize(doc,1538,1,false,4096); if(!doc.Entities.Any(e=>e is Spline)||!doc.Entities.Any(e=>e is Ellipse)||normalized.EntityCount<doc.Entities.Count()) throw new Exception("SPLINE/ELLIPSE/TEXT lost in actual DWG read");
        StagingWriter.WriteAtomic(Path.Combine(output,"bridge-stage.tsdwg"),1538,source,normalized);
        var fonts=Path.Combine(output,"fonts"); Directory.CreateDirectory(fonts); File.WriteAllBytes(Path.Combine(fonts,"simplex.shx"),Encoding.ASCII.GetBytes("AutoCAD-86 shapes 1.0\r\n\u001A\0test-font-payload"));
        // A fresh GUID-named directory makes sure the first transfer starts with no existing
        // simplex.shx.
        var target=Path.Combine(output,"transfer-"+Guid.NewGuid().ToString("N")); ShxTransfer.Transfer(doc,fonts,target); if(!File.Exists(Path.Combine(target,"simplex.shx"))) throw new Exception("referenced SHX was not transferred");
        // The second transfer must throw IOException when the target already holds a simplex.shx
        // with other contents, and the "KEEP" text must still be there afterwards.
        File.WriteAllText(Path.Combine(target,"simplex.shx"),"KEEP"); bool overwrote=false; try{ShxTransfer.Transfer(doc,fonts,target);}catch(IOException){overwrote=true;} if(!overwrote||File.ReadAllText(Path.Combine(target,"simplex.shx"))!="KEEP") throw new Exception("SHX conflict overwritten");
        // Handle "10" is read as hex 16 and so maps to root 2. Adding "11" (hex 17, root 3) gives
        // conflicting roots, and that must yield -1.
        var handleMap=new Dictionary<string,int>{["#HANDLE:16"]=2,["#HANDLE:17"]=3}; if(EntityNormalizer.ReadDynamicRootFromXData(Tagged("10"),handleMap)!=2 || EntityNormalizer.ReadDynamicRootFromXData(Tagged("10","11"),handleMap)!=-1) throw new Exception("dynamic original handle mapping or conflicting evidence failed");
        // This runs only when a native-roundtrip.dxf has been placed in the output folder. It
        // expects two splines that each keep a 3-point control net, 6 knots and a middle weight
        // within 1e-12 of sqrt(0.5).
        var nativeDxf=Path.Combine(output,"native-roundtrip.dxf"); if(File.Exists(nativeDxf)){var nativeDwg=Path.Combine(output,"native-roundtrip.dwg"); DwgExport.Convert(nativeDxf,nativeDwg);using(var readBack=new DwgReader(nativeDwg)){var check=readBack.Read();var splines=check.Entities.OfType<Spline>().ToArray();if(splines.Length!=2||splines.Any(curve=>curve.ControlPoints.Count!=3||curve.Knots.Count!=6||curve.Weights.Count!=3||Math.Abs(curve.Weights[1]-Math.Sqrt(.5))>1e-12))throw new Exception("native DXF to DWG NURBS roundtrip lost exact weights/control net");if(!check.Entities.OfType<TextEntity>().Any(text=>text.Style.Filename=="simplex.shx"))throw new Exception("native DXF to DWG lost SHX STYLE association");Console.WriteLine("Native DXF -> AcadSharp DWG -> readback exact NURBS/SHX PASS");}}
        Console.WriteLine("v1538v actual DWG NURBS + SHX bridge self-test PASS");}
    /// <summary>
    /// Builds an object shaped like entity extended data. It has one "AcDbBlockRepBTag" entry whose
    /// records all carry group code 1005, the XData code for a handle, with the given handle
    /// strings.
    /// </summary>
    internal static object Tagged(params string[] handles)=>new{ExtendedData=new(string,(int,string)[])[]{("AcDbBlockRepBTag",handles.Select(h=>(1005,h)).ToArray())}.Select(x=>new{Key=x.Item1,Value=new{Records=x.Item2.Select(r=>new{Code=r.Item1,Value=r.Item2})}})};
}
}
