/*
 * Runs an in-process self test of the CAD staging path and throws InvalidDataException at the
 * first failed check. It first builds a 3000-line drawing whose sort-entities table holds sparse,
 * tied and duplicate keys. It then compares the library's sorted order and timing with CadAccess's
 * indexed order. Next it normalizes a LINE, a 3DFACE, a RAY and three dimension kinds and inspects
 * their source payload bytes. It confirms that zero-filled OLE and ACIS inputs are rejected, and
 * finally stages the same entities through EntityNormalizer and StagingWriter into the output
 * folder.
 */
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using System.Diagnostics;
using System.Text;
namespace JalbeDex.DwgBridge;
internal static class ExtendedCadSelfTest
{
    private static void Check(bool condition, string reason) { if (!condition) throw new InvalidDataException(reason); }
    /// <summary>
    /// Wraps one entity with the arguments -1 and 0 and a layer map holding only "0". A failed
    /// normalization becomes an exception carrying the diagnostic message, so each check below gets
    /// a usable NEntity.
    /// </summary>
    private static NEntity Normalize(object entity) { if (!EntityNormalizer.TryNormalizeEntity(WorkClassifier.CreateItem(entity,-1,0,new Dictionary<string,uint>{{"0",0u}}),new Dictionary<string,int>(),out var n,out var d))throw new InvalidDataException(d?.Message??"normalization failed");return n; }
    internal static void Run(string output)
    {
        Directory.CreateDirectory(output);
        CadDocument large=new();for(int i=0;i<3000;i++)large.Entities.Add(new Line{StartPoint=new(i,0,0),EndPoint=new(i,1,0)});
        if(((Line)large.Entities.First()).Owner is not BlockRecord block)throw new InvalidDataException("paint order block missing");
        var sdk=block.CreateSortEntitiesTable();var ents=block.Entities.ToArray();
        // Only even-indexed entities get a sorter key, so odd ones fall back to their handles.
        // Integer division by 3 makes neighbours tie: i=2 gives 2998/3=999, while i=4 and i=6 both
        // give 998.
        for(int i=0;i<ents.Length;i+=2)sdk.Add(ents[i],(ulong)(ents.Length-i)/3UL);
        // A second key for the first entity exercises duplicate sorters, and its handle is
        // captured so the later check can prove that ordering left it unchanged.
        sdk.Add(ents[0],0);var firstKey=sdk.GetSorterHandle(ents[0]);
        // The library's order is the reference result, and both calls are timed only for the
        // console report.
        var sw=Stopwatch.StartNew();var expected=block.GetSortedEntities().ToArray();var classic=sw.Elapsed.TotalMilliseconds;sw.Restart();
        var actualOrder=CadAccess.SortedEntities(block).ToArray();var indexed=sw.Elapsed.TotalMilliseconds;
        Check(expected.SequenceEqual(actualOrder)&&sdk.GetSorterHandle(ents[0])==firstKey,"indexed painter order changed ties, fallback handles, or duplicate sorters");
        // Drawing order is 1-based, so the entity at position i must report i+1, and this is
        // queried concurrently from parallel iterations.
        Parallel.For(0,ents.Length,i=>Check(CadAccess.DrawingOrder(actualOrder[i])==(ulong)i+1,"parallel painter cache changed order"));
        Console.WriteLine($"Painter order: 3000 entities, missing/tied/duplicate keys exact; SDK {classic:F3} ms, indexed {indexed:F3} ms");
        var line=new Line{StartPoint=new(1,2,0.018999999996362038),EndPoint=new(3,4,-1e-70)};var n=Normalize(line);Check(n.Source?.Kind==6&&n.Ax==1&&n.Bx==3,"LINE source Z not retained");
        // Walks the LINE source layout: a uint32 version of 1, then a field count, then for each
        // field a length-prefixed UTF-8 key, one skipped byte, a value count and that many
        // doubles. The third double of StartPoint must match the input Z bit for bit.
        using(var reader=new BinaryReader(new MemoryStream(n.Source!.Bytes))){Check(reader.ReadUInt32()==1,"spatial source version");uint count=reader.ReadUInt32();bool found=false;for(uint i=0;i<count;i++){var key=Encoding.UTF8.GetString(reader.ReadBytes((int)reader.ReadUInt32()));reader.ReadByte();uint n2=reader.ReadUInt32();for(uint j=0;j<n2;j++){var v=reader.ReadDouble();if(key=="StartPoint"&&j==2){Check(BitConverter.DoubleToInt64Bits(v)==BitConverter.DoubleToInt64Bits(0.018999999996362038),"source Z bits changed");found=true;}}}Check(found,"source Z field missing");}
        // Offset 20 skips the 4-byte version and the first corner's X and Y (8 bytes each) and
        // lands on its Z. The (4,3) third vertex shows that the perimeter kept corner order.
        var face=new Face3D(){FirstCorner=new(0,0,0.018999999996362038),SecondCorner=new(4,0,0.018999999996362038),ThirdCorner=new(4,3,0.018999999996362038),FourthCorner=new(0,3,0.018999999996362038)};var nf=Normalize(face);Check(nf.Source?.Kind==2&&nf.Paths[0][2]==(4,3)&&BitConverter.ToDouble(nf.Source!.Bytes,20)==0.018999999996362038,"3DFACE Z or perimeter changed");
        var ray=new Ray(){StartPoint=new(0,0,3.125),Direction=new(-1,0,0)};var nr=Normalize(ray);Check(nr.Source?.Kind==1&&nr.Bx==-1&&nr.By==0,"RAY became a segment");
        // The normalized segment must run from AngleVertex (3,4) to DefinitionPoint (0,0), not the
        // other way round.
        var radial=new DimensionRadius{DefinitionPoint=new(0,0,0.018999999996362038),AngleVertex=new(3,4,0.018999999996362038),TextMiddlePoint=new(2,2,0.018999999996362038)};var nrd=Normalize(radial);Check(nrd.DimKind==4&&nrd.Source?.Kind==5&&nrd.Source.Bytes.Length==193,"radial dimension type/source lost");Check(nrd.Ax==3&&nrd.Ay==4&&nrd.Bx==0&&nrd.By==0,"radial center and arrow were reversed");
        var angular=new DimensionAngular2Line{FirstPoint=new(0,0,0),SecondPoint=new(1,0,0),DefinitionPoint=new(0,0,0),AngleVertex=new(1,1,0),DimensionArc=new(1,.5,0),TextMiddlePoint=new(1,.5,0)};var na=Normalize(angular);Check(na.DimKind==2&&na.Source?.Kind==5,"angular dimension source lost");
        // All three geometric points coincide, so this zero-length dimension must still yield a
        // source and a degenerate segment.
        var zero=new DimensionAligned{FirstPoint=new(8,8,0),SecondPoint=new(8,8,0),DefinitionPoint=new(8,8,0),TextMiddlePoint=new(10,8,0)};var nz=Normalize(zero);Check(nz.Source?.Kind==5&&nz.Ax==nz.Bx,"zero dimension discarded");
        // Zero-filled 512-byte buffers must raise InvalidDataException from both decoders, and any
        // other outcome fails the test.
        bool rejected=false;try{OleBitmapCache.Decode(new byte[512]);}catch(InvalidDataException){rejected=true;}Check(rejected,"malformed OLE cache accepted");
        rejected=false;try{AcisPlanarRegion.Project(new byte[512]);}catch(InvalidDataException){rejected=true;}Check(rejected,"malformed ACIS accepted");
        var document=new CadDocument();foreach(var entity in new Entity[]{line,face,ray,radial,angular,zero})document.Entities.Add(entity);
        // All six entities built above must survive staging, so the staged and candidate counts
        // must be equal.
        var staged=EntityNormalizer.Normalize(document,154723,1,false,4096);Check(staged.EntityCount==staged.CandidateEntities,"synthetic source entities lost");
        // The marker file is written before WriteAtomic, which receives its path along with the
        // staged result.
        var marker=Path.Combine(output,"synthetic-source.marker");File.WriteAllText(marker,"JalbeDex extended CAD staging fixture");var path=Path.Combine(output,"extended-source.tsdwg");StagingWriter.WriteAtomic(path,154723,marker,staged);
        Console.WriteLine("Extended CAD staging PASS: exact source Z bits, 3DFACE, RAY, radius/angular/zero dimensions, malformed ACIS/OLE rejection");
    }
}
