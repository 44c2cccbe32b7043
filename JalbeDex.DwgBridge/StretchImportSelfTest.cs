/*
 * Self-tests entity import by building a lightweight polyline and an ellipse in memory,
 * normalizing each, and decoding the binary source attached to each result. It confirms that
 * bulge, per-vertex widths, constant width and the ellipse center survive, and throws
 * InvalidDataException at the first failed check. It then runs the dimension self-test.
 */
using System.Collections.Concurrent;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;
using System.IO.Compression;
using System.Text.Json;
using System.Numerics;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;
using CSMath;
using Entity = ACadSharp.Entities.Entity;
using ACadText = ACadSharp.Entities.TextEntity;

namespace JalbeDex.DwgBridge {
static class StretchImportSelfTest {
  static void Check(bool ok,string reason){if(!ok)throw new InvalidDataException(reason);}
  /// <summary>
  /// Any normalization failure aborts with the diagnostic's message, or with a generic message when
  /// no diagnostic is returned.
  /// </summary>
  static NEntity Normalize(object entity){var item=WorkClassifier.CreateItem(entity,-1,0,new Dictionary<string,uint>{["0"]=0});var n=EntityNormalizer.TryNormalizeEntity(item,new Dictionary<string,int>(),out NEntity v,out var d);Check(n,d?.Message??"Normalization failed");return v;}
  internal static void Run(){
    var poly=new LwPolyline();poly.Vertices.Add(new(){Location=new(0,0),Bulge=.5,StartWidth=2,EndWidth=3});poly.Vertices.Add(new(){Location=new(10,0),StartWidth=4,EndWidth=5});
    var v=Normalize(poly);Check(v.Points[0].Z==.5,"bulge lost");
    Check(v.Source?.Kind==6,"variable width source missing");
    var w=Read(v.Source!);Check(w["Polyline.StartWidths"].SequenceEqual([2,4])&&w["Polyline.EndWidths"].SequenceEqual([3,5]),"variable widths lost");
    // Setting ConstantWidth after the vertex widths were given must override them, so every start
    // and end width should read back as 6.
    poly.ConstantWidth=6;w=Read(Normalize(poly).Source!);Check(w["Polyline.StartWidths"].All(x=>x==6)&&w["Polyline.EndWidths"].All(x=>x==6),"constant width ignored");
    var e=Normalize(new ACadSharp.Entities.Ellipse(){Center=new(10,20,0),MajorAxisEndPoint=new(8,0,0),RadiusRatio=.5});var ev=Read(e.Source!);
    Check(e.Spline!=null&&ev.ContainsKey("JalbeDex.Ellipse")&&ev["Center"][0]==10,"ellipse identity/source center lost");
    DimensionImportSelfTest.Run();Console.WriteLine("PASS STRETCH import: variable/constant polyline width, bulge, exact ellipse identity");
  }
  /// <summary>
  /// The layout is a uint32 version that must be 1, then a uint32 entry count. Each entry holds a
  /// uint32-length UTF-8 key, one skipped byte, a uint32 value count and that many doubles. A
  /// repeated key keeps its last values.
  /// </summary>
  static Dictionary<string,double[]> Read(NCadSource s){using BinaryReader r=new(new MemoryStream(s.Bytes));Check(r.ReadUInt32()==1,"source version");uint n=r.ReadUInt32();var y=new Dictionary<string,double[]>();
    for(int i=0;i<n;i++){string k=Encoding.UTF8.GetString(r.ReadBytes((int)r.ReadUInt32()));r.ReadByte();uint c=r.ReadUInt32();var d=new double[c];for(int j=0;j<c;j++)d[j]=r.ReadDouble();y[k]=d;}return y;}
}
}
