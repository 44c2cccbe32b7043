/*
 * Extracts a cached bitmap from OLE data as top-down BGRA pixels. Decode takes the streams that
 * Streams returns and scans the start of each for a BMP file header or a 40-byte DIB header.
 * Streams returns either the whole input, when it is a bare BMP file, or every stream of a
 * compound file found by its signature. Bitmap then checks the header and converts uncompressed 1,
 * 4, 8, 24 or 32-bit rows into 4 bytes per pixel, with alpha set to 255. Dimensions, palette size,
 * stream size and output size are capped, and malformed input is mostly rejected with
 * InvalidDataException.
 */
namespace JalbeDex.DwgBridge;

using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

internal static class OleBitmapCache
{
    /// <summary>
    /// Height is stored as a positive row count, and Bgra holds Width*Height*4 bytes, top row
    /// first.
    /// </summary>
    internal sealed record Image(uint Width, uint Height, byte[] Bgra);
    private sealed record StreamData(string Name, byte[] Data);

    /// <summary>
    /// An out-of-range offset becomes InvalidDataException, so truncation is handled like any other
    /// format error.
    /// </summary>
    private static uint U32(byte[] bytes, int offset)
    {
        if (offset < 0 || offset > bytes.Length - 4) throw new InvalidDataException("OLE truncated integer");
        return BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset, 4));
    }
    private static ushort U16(byte[] bytes, int offset)
    {
        if (offset < 0 || offset > bytes.Length - 2) throw new InvalidDataException("OLE truncated integer");
        return BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset, 2));
    }

    internal static Image Decode(byte[] bytes)
    {
        foreach (var stream in Streams(bytes).OrderBy(x => x.Name.StartsWith("\u0002OlePres", StringComparison.Ordinal) ? 0 : 1))
        for (int i = 0; i < Math.Min(1024, stream.Data.Length - 40); i++)
        {
            // A failed candidate only ends this offset, so a stray 'BM' or 40 in other data does
            // not stop the search.
            try
            {
                // A BMP file header is 14 bytes, and its value at +10 is the pixel offset from the
                // 'BM'. For example, 'BM' at 8 with value 54 puts the header at 22 and the pixels
                // at 62.
                if (i + 14 < stream.Data.Length && stream.Data[i] == 'B' && stream.Data[i + 1] == 'M')
                    return Bitmap(stream.Data, i + 14, checked(i + (int)U32(stream.Data, i + 10)));
                // Without a file header, a 40 followed by a planes field of 1 is read as a bare
                // info header whose pixels follow its palette.
                if (U32(stream.Data, i) == 40 && U16(stream.Data, i + 12) == 1)
                    return Bitmap(stream.Data, i);
            }
            catch (InvalidDataException) { }
            catch (OverflowException) { }
        }
        throw new InvalidDataException("OLE has no supported cached bitmap presentation");
    }

    private static Image Bitmap(byte[] bytes, int dib, int? pixelStart = null)
    {
        int size = checked((int)U32(bytes, dib));
        if (size is not 40 and not 108 and not 124) throw new InvalidDataException("OLE bitmap header unsupported");
        int width = (int)U32(bytes, dib + 4), height = (int)U32(bytes, dib + 8);
        // A negative height means top-down rows. int.MinValue is refused because Math.Abs would
        // overflow on it. There must be one plane, and compression must be zero.
        if (width <= 0 || height == 0 || height == int.MinValue || width > 16384 || Math.Abs(height) > 16384 || U16(bytes, dib + 12) != 1 || U32(bytes, dib + 16) != 0)
            throw new InvalidDataException("OLE bitmap dimensions/compression invalid");
        int h = Math.Abs(height);
        ushort bits = U16(bytes, dib + 14);
        if (bits is not 1 and not 4 and not 8 and not 24 and not 32) throw new InvalidDataException("OLE bitmap depth unsupported");
        // The palette length at +32 applies only to indexed depths, and zero means 2^bits: 4 bits
        // with 0 gives 16 four-byte entries.
        int colors = bits <= 8 ? checked((int)(U32(bytes, checked(dib + 32)) == 0 ? 1u << bits : U32(bytes, checked(dib + 32)))) : 0;
        if (colors > 256) throw new InvalidDataException("OLE bitmap palette exceeds bound");
        // Rows are padded to 32 bits, so width 3 at 24 bits gives (72+31)/32*4 = 12 bytes per row.
        int stride = checked((width * bits + 31) / 32 * 4), p = pixelStart ?? checked(dib + size + colors * 4);
        long end = p + (long)stride * h, need = (long)width * h * 4;
        // Pixels may not start inside the header or palette and must end within the array. The 64
        // MiB cap also bounds the allocation below.
        if (p < dib + size + colors * 4 || end > bytes.Length || need > 64L * 1024 * 1024) throw new InvalidDataException("OLE bitmap data truncated/oversized");
        var output = new byte[(int)need];
        for (int y = 0; y < h; y++)
        for (int x = 0; x < width; x++)
        {
            // With a positive height the bottom row is stored first, so output row y reads source
            // row h-y-1.
            int s = p + (height > 0 ? h - y - 1 : y) * stride;
            int d = (y * width + x) * 4;
            // Only B, G and R are copied, so the fourth byte of a 32-bit pixel is ignored.
            if (bits >= 24)
            { s += x * (bits / 8); output[d] = bytes[s]; output[d + 1] = bytes[s + 1]; output[d + 2] = bytes[s + 2]; }
            else
            {
                // Indexed pixels pack from the high bits: at 4 bits an even x uses the high
                // nibble, and at 1 bit x=0 is bit 7.
                int idx = bits == 8 ? bytes[s + x] : bits == 4 ? (bytes[s + x / 2] >> (x % 2 == 0 ? 4 : 0)) & 15 : (bytes[s + x / 8] >> (7 - x % 8)) & 1;
                if (idx >= colors) throw new InvalidDataException("OLE bitmap palette index invalid");
                int co = dib + size + idx * 4;
                output[d] = bytes[co]; output[d + 1] = bytes[co + 1]; output[d + 2] = bytes[co + 2];
            }
            output[d + 3] = 255;
        }
        return new Image((uint)width, (uint)h, output);
    }

    private static IEnumerable<StreamData> Streams(byte[] data)
    {
        // Inputs under 512 bytes are refused. A bare BMP is returned as one stream so that Decode
        // finds 'BM' at offset 0.
        if (data.Length < 512) throw new InvalidDataException("OLE storage truncated");
        if (data[0] == 'B' && data[1] == 'M') return [new StreamData("bitmap", data)];
        byte[] signature = [0xd0, 0xcf, 0x11, 0xe0, 0xa1, 0xb1, 0x1a, 0xe1];
        int offset = -1;
        // The signature may follow up to 4096 bytes of leading data, and every later offset is
        // relative to it.
        for (int k = 0; k <= Math.Min(4096, data.Length - 512); k++)
            if (data.AsSpan(k, 8).SequenceEqual(signature)) { offset = k; break; }
        // 0xFFFE is the byte-order mark. The sector shift must give 512 or 4096-byte sectors, and
        // mini sectors must be 64 bytes.
        if (offset < 0 || U16(data, offset + 28) != 0xfffe) throw new InvalidDataException("OLE compound storage signature/order invalid");
        int shift = U16(data, offset + 30), sector = 1 << shift;
        if (shift is not (9 or 12) || U16(data, offset + 32) != 6) throw new InvalidDataException("OLE sector size unsupported");
        // The header fills one sector-sized slot, and only whole sectors after it are counted.
        int sectorCount = (data.Length - offset) / sector - 1;

        uint sat = U32(data, offset + 44);
        if (sat > 4096) throw new InvalidDataException("OLE FAT count exceeds bound");
        var fatSectors = new List<uint>();
        // The header holds the first 109 FAT sector ids. Values from 0xFFFFFFFA upward are
        // markers, not sectors.
        for (int i = 0; i < 109; i++) { uint s = U32(data, offset + 76 + i * 4); if (s < 0xfffffffa) fatSectors.Add(s); }
        uint difat = U32(data, offset + 68), extra = U32(data, offset + 72);
        var seenDifat = new HashSet<uint>();
        // Each extra DIFAT sector holds sector/4-1 ids, and its last 4 bytes give the next sector.
        // A repeated id stops a loop.
        for (uint i=0;i<extra;i++)
        {
            if (!seenDifat.Add(difat)) throw new InvalidDataException("OLE DIFAT cycle");
            int sp = SectorOffset(difat);
            for (int n = 0; n < sector / 4 - 1; n++) { uint s = U32(data, sp + n * 4); if (s < 0xfffffffa) fatSectors.Add(s); }
            difat = U32(data, sp + sector - 4);
        }
        // The FAT is the concatenation of the listed sectors' next-sector entries.
        if (fatSectors.Count != sat) throw new InvalidDataException("OLE FAT count mismatch");
        var fat = new List<uint>();
        foreach (uint s in fatSectors) { int sp = SectorOffset(s); for (int n=0;n<sector/4;n++) fat.Add(U32(data, sp + n*4)); }

        // Sector id N starts at offset + (N+1)*sector. For example, with 512-byte sectors and the
        // signature at 0, id 3 starts at byte 2048.
        int SectorOffset(uint id)
        {
            if (id >= (uint)sectorCount) throw new InvalidDataException("OLE sector reference out of range");
            return checked(offset + ((int)id + 1) * sector);
        }
        // Whole sectors are appended until 0xFFFFFFFE, so the result can be longer than the stream
        // it holds. Ids outside the table, repeated ids or more than 64 MiB raise an error.
        byte[] Chain(uint first)
        {
            using var ms = new MemoryStream();
            var seen = new HashSet<uint>();
            for (uint id=first; id != 0xfffffffe; id = fat[(int)id])
            {
                if (id >= fat.Count || !seen.Add(id) || ms.Length > 64L*1024*1024) throw new InvalidDataException("OLE FAT chain invalid");
                int sp = SectorOffset(id); ms.Write(data, sp, sector);
            } return ms.ToArray();
        }
        // Each 128-byte directory entry has a UTF-16 name whose length at +64 counts the
        // terminator, a type at +66, a start at +116 and a size at +120.
        byte[] dir = Chain(U32(data, offset + 48));
        var entries = new List<(string Name,byte Type,uint Start,ulong Size)>();
        for (int p=0;p+128<=dir.Length;p+=128)
        {
            int nameLen = U16(dir,p+64); byte type = dir[p+66];
            if (type == 0) continue;
            if (nameLen < 2 || nameLen > 64 || nameLen % 2 != 0) throw new InvalidDataException("OLE directory name invalid");
            string name = Encoding.Unicode.GetString(dir,p,nameLen-2);
            // The high size word is used only with 4096-byte sectors.
            ulong size = U32(dir,p+120); if (shift == 12) size |= (ulong)U32(dir,p+124)<<32;
            entries.Add((name,type,U32(dir,p+116),size));
        }
        // Single throws unless exactly one entry has type 5. That entry's chain holds the mini
        // stream, and the mini FAT is read only if its sector count at +64 is nonzero.
        var root = entries.Single(e=>e.Type==5);
        byte[] miniStream = Chain(root.Start), miniFatData = U32(data, offset + 64) > 0 ? Chain(U32(data, offset + 60)) : [];
        byte[] Read((string Name,byte Type,uint Start,ulong Size) entry)
        {
            if (entry.Size > 64UL*1024*1024) throw new InvalidDataException("OLE stream too large");
            // Streams at or above the cutoff at +56 come from regular sectors. Smaller ones are
            // read in 64-byte mini sectors by following the mini FAT.
            if (entry.Size >= U32(data, offset + 56))
            { var all = Chain(entry.Start); if ((ulong)all.LongLength < entry.Size) throw new InvalidDataException("OLE stream truncated"); return all.AsSpan(0,(int)entry.Size).ToArray(); }
            using var output = new MemoryStream();
            uint id = entry.Start;
            var seen = new HashSet<uint>();
            while (id != 0xfffffffe && output.Length < (long)entry.Size)
            {
                // Each mini id needs a mini FAT entry, must not repeat, and must lie wholly inside
                // the mini stream.
                if (id >= miniFatData.Length / 4 || !seen.Add(id) || (ulong)id*64+64 > (ulong)miniStream.LongLength) throw new InvalidDataException("OLE mini stream invalid");
                output.Write(miniStream, (int)id * 64, 64);
                id = U32(miniFatData, (int)id * 4);
            }
            if (output.Length < (long)entry.Size) throw new InvalidDataException("OLE mini stream truncated");
            return output.ToArray().AsSpan(0,(int)entry.Size).ToArray();
        }
        // Only stream entries are returned, read eagerly, so errors surface before Decode scans
        // and only entry names remain.
        return entries.Where(e=>e.Type==2).Select(e=>new StreamData(e.Name,Read(e))).ToArray();
    }
}
