/*
 * Converts region, ray, 3D face and OLE frame entities into an NEntity. It fills in planar
 * geometry plus an NCadSource whose first argument tags the kind (3, 1, 2, 4) and whose bytes keep
 * the exact source values. The ray, face and OLE payloads share the encoding built by Encode and
 * WritePoint, while a region keeps its recovered SAT data as its source. Any other entity throws
 * InvalidDataException.
 */
using ACadSharp.Entities;
namespace JalbeDex.DwgBridge;
internal static class ExtendedEntityNormalizer{
    /// <summary>
    /// Each payload starts with a uint32 version of 1, followed by whatever the callback writes.
    /// </summary>
    internal static byte[] Encode(Action<BinaryWriter> write){using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,System.Text.Encoding.UTF8,leaveOpen:true);writer.Write(1u);write(writer);return stream.ToArray();}
    /// <summary>
    /// Each point takes 24 bytes: the X, Y and Z doubles in that order.
    /// </summary>
    internal static void WritePoint(BinaryWriter writer,CadVec3 p){writer.Write(p.X);writer.Write(p.Y);writer.Write(p.Z);}
    internal static void Normalize(object entity,ref NEntity result){switch(entity){
        case Region r:{var sat=AcisRecovery.Get(r);result.Source=new NCadSource(3,sat,0,0,null);result.Paths=AcisPlanarRegion.Project(sat);result.Closed=true;break;}
        // Only the XY length of the direction is tested, so a purely vertical ray is rejected. A
        // holds the origin and B holds the direction itself, not an endpoint.
        case Ray ray:{var o=EntityNormalizer.ReadRequiredCoordinate(ray.StartPoint,"RAY start");var v=EntityNormalizer.ReadRequiredCoordinate(ray.Direction,"RAY direction");if(Math.Sqrt(v.X*v.X+v.Y*v.Y)<1e-15)throw new InvalidDataException("RAY has no planar direction");result.Ax=o.X;result.Ay=o.Y;result.Bx=v.X;result.By=v.Y;result.Source=new NCadSource(1,Encode(w=>{WritePoint(w,o);WritePoint(w,v);}),0,0,null);break;}
        // A fourth corner equal to the third in XY is dropped, which turns the path into a
        // triangle. The source still keeps all four 3D corners and the flags.
        case Face3D face:{var corners=new[]{face.FirstCorner,face.SecondCorner,face.ThirdCorner,face.FourthCorner}.Select(p=>EntityNormalizer.ReadRequiredCoordinate(p,"3DFACE corner")).ToList();var poly=corners.Select(p=>(p.X,p.Y)).ToList();if(poly.Count==4&&poly[2]==poly[3])poly.RemoveAt(3);result.Paths=[poly.ToArray()];result.Closed=true;result.Source=new NCadSource(2,Encode(w=>{foreach(var p in corners)WritePoint(w,p);w.Write((uint)face.Flags);}),0,0,null);break;}
        // Frames narrower or shorter than 1e-12 and payloads over 64<<20 bytes (64 MiB) are
        // refused before decoding. The decoded bitmap's width, height and BGRA pixels are carried
        // along with the source.
        case Ole2Frame ole:{var a=EntityNormalizer.ReadRequiredCoordinate(ole.UpperLeftCorner,"OLE upper left");var b=EntityNormalizer.ReadRequiredCoordinate(ole.LowerRightCorner,"OLE lower right");if(Math.Abs(a.X-b.X)<1e-12||Math.Abs(a.Y-b.Y)<1e-12||ole.BinaryData==null||ole.BinaryData.Length>64<<20)throw new InvalidDataException("OLE frame/payload invalid");var img=OleBitmapCache.Decode(ole.BinaryData);result.Paths=[[(a.X,a.Y),(b.X,a.Y),(b.X,b.Y),(a.X,b.Y)]];result.Closed=true;var payload=Encode(w=>{WritePoint(w,a);WritePoint(w,b);w.Write(ole.Version);w.Write((ushort)ole.OleObjectType);w.Write(ole.IsPaperSpace);var src=System.Text.Encoding.UTF8.GetBytes(ole.SourceApplication??"");w.Write((uint)src.Length);w.Write(src);w.Write((uint)ole.BinaryData.Length);w.Write(ole.BinaryData);});result.Source=new NCadSource(4,payload,img.Width,img.Height,img.Bgra);break;}
        default:throw new InvalidDataException("extended CAD entity not recognized");
    }}
}
