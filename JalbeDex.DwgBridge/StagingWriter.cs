/*
 * Builds a staging file for a normalized CAD document. The file has a fixed 56-byte header, then a
 * CRC-32-checked body holding layers, blocks and dimension styles, then every entity payload. The
 * payloads are merged in ordinal order out of segment files. WriteSegmentRecord frames each
 * segment record as ordinal, length and payload, using a per-thread scratch buffer when the
 * payload fits in 1 MiB and seek-back length patching when it does not; MergeSegments reads that
 * same framing back. WriteAtomic streams the merge through a checksumming wrapper, patches the CRC
 * into the header and renames a temporary file over the target, deleting the segment files on both
 * success and failure.
 */
using ACadSharp;
using ACadSharp.IO;
using ACadSharp.Tables;
using ACadSharp.Entities;
using ACadSharp.Objects;
using CSMath;

namespace JalbeDex.DwgBridge;

internal static class StagingWriter
{
    /// <summary>
    /// Eight-byte tag that opens every staging file; its last byte is zero.
    /// </summary>
    static readonly byte[] Magic = new byte[] { (byte)'T', (byte)'S', (byte)'D', (byte)'W', (byte)'G', (byte)'0', (byte)'1', 0 };
    /// <summary>
    /// Byte offset of the CRC slot: 8 magic + 4 + 4 + 8 request id + 8 source hash + 8 entity count
    /// + 4 layer count + 4 block count = 48, so the CRC overwrites the first of the two trailing
    /// zero words.
    /// </summary>
    const long CrcOffset = 48;
    /// <summary>
    /// 1 MiB (1,048,576 bytes): the largest entity payload built in memory, also used as the file
    /// buffer size for the output and for segment reads.
    /// </summary>
    const int RetainedPayloadBufferLimit = 1 << 20;
    /// <summary>
    /// Per-thread scratch reused across WriteSegmentRecord calls; [ThreadStatic] gives each thread
    /// its own stream and writer.
    /// </summary>
    [ThreadStatic] static CappedPayloadStream? recordScratch;
    [ThreadStatic] static BinaryWriter? recordScratchWriter;
    /// <summary>
    /// Thrown only by CappedPayloadStream, to send the current entity to the streaming path.
    /// </summary>
    sealed class PayloadNeedsStreaming : Exception { }

    /// <summary>
    /// Memory stream that refuses any write that would move the position past
    /// RetainedPayloadBufferLimit, keeping the scratch buffer bounded.
    /// </summary>
    sealed class CappedPayloadStream : MemoryStream
    {
        internal CappedPayloadStream() : base(1024) { }

        void CheckWrite(int count)
        {
            // Written as limit minus count so Position + count cannot overflow. Example: at
            // position 1,048,570 an 8-byte write throws because 1,048,570 > 1,048,568, while a
            // write ending exactly at 1,048,576 passes.
            if (count < 0 || Position > RetainedPayloadBufferLimit - count)
                throw new PayloadNeedsStreaming();
        }

        /// <summary>
        /// The span, array and single-byte overloads all run the same check, so every BinaryWriter
        /// write into the scratch is capped.
        /// </summary>
        public override void Write(ReadOnlySpan<byte> buffer)
        {
            CheckWrite(buffer.Length);
            base.Write(buffer);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            CheckWrite(count);
            base.Write(buffer, offset, count);
        }

        public override void WriteByte(byte value)
        {
            CheckWrite(1);
            base.WriteByte(value);
        }
    }
    /// <summary>
    /// Writes the whole staging file through a sibling .partial file. On success the segments are
    /// removed after the rename. On any failure the partial file is deleted, the segments are
    /// cleaned up and the exception is rethrown.
    /// </summary>
    public static void WriteAtomic(string output, ulong requestId, string source, NormalizedDocument doc)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output))!);
        string tmp = output + ".partial";
        try
        {
            // FileMode.Create truncates a leftover .partial file; ReadWrite is needed because the
            // CRC is patched later by seeking back.
            using (var file = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite,
                FileShare.None, bufferSize: RetainedPayloadBufferLimit, FileOptions.SequentialScan))
            {
                using (var header = new BinaryWriter(file, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    // Header: magic, two fixed uint values, request id, 64-bit source hash,
                    // entity, layer and block counts, then two zero words. It is 56 bytes in all.
                    header.Write(Magic);
                    header.Write(27u);
                    header.Write(56u);
                    header.Write(requestId);
                    header.Write(SourceHash(source));
                    header.Write((ulong)doc.EntityCount);
                    header.Write((uint)doc.Layers.Count);
                    header.Write((uint)doc.Blocks.Count);
                    header.Write(0u);
                    header.Write(0u);
                    header.Flush();
                }
                // The header went straight to file, not through the wrapper below, so the checksum
                // covers only the body that follows.
                uint crc;
                using (var crcFile = new Crc32WriteStream(file, leaveOpen: true))
                using (var w = new BinaryWriter(crcFile, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    // NaN, infinite, zero, negative or tiny scales (at most 1e-12) are written as
                    // 1.0; e.g. 0.0 becomes 1.0 while 0.5 is kept.
                    w.Write(double.IsFinite(doc.LinetypeScale) && doc.LinetypeScale > 1e-12
                        ? doc.LinetypeScale : 1.0);
                    w.Write(double.IsFinite(doc.CurrentEntityLinetypeScale) && doc.CurrentEntityLinetypeScale > 1e-12
                        ? doc.CurrentEntityLinetypeScale : 1.0);
                    // Layers and blocks have no count prefix in the body; their counts appear only
                    // in the header.
                    foreach (var l in doc.Layers)
                    {
                        Str(w, l.Name);
                        w.Write(l.Color);
                        w.Write(l.Flags);
                        Str(w, l.Linetype);
                        w.Write(l.SourceAci);
                        w.Write(l.SourceTrueColor);
                        w.Write(l.SourceLineweight);
                        w.Write(l.SourceTransparency);
                        Str(w, l.SourcePlotStyleHandle);
                    }
                    foreach (var b in doc.Blocks)
                    {
                        Str(w, b.Name);
                        w.Write(b.X);
                        w.Write(b.Y);
                        Str(w, b.Handle);
                        // Xref is bit 1 and Overlay bit 2, so an overlaid xref writes 3.
                        byte blockFlags = 0;
                        if (b.Xref) blockFlags |= 1;
                        if (b.Overlay) blockFlags |= 2;
                        w.Write(blockFlags);
                        Str(w, b.XrefPath);
                        w.Write(b.DynamicRootBlock);
                        w.Write(b.Z);
                    }
                    // Unlike layers and blocks, dimension styles are prefixed with their count;
                    // checked throws OverflowException instead of wrapping.
                    w.Write(checked((uint)doc.DimStyles.Count));
                    foreach (var style in doc.DimStyles)
                    {
                        Str(w, style.Name);
                        Str(w, style.Handle);
                        Str(w, style.TextStyle);
                        Str(w, style.TextFont);
                        w.Write(checked((uint)style.Properties.Count));
                        foreach (var pair in style.Properties)
                        {
                            Str(w, pair.Key);
                            Str(w, pair.Value);
                        }
                    }
                    // MergeSegments writes directly into crcFile and bypasses w, so w is flushed
                    // first to keep the table bytes ahead of the entity payloads.
                    w.Flush();
                    MergeSegments(crcFile, doc);
                    w.Flush();
                    // Read after the final flush so that every body byte has passed through the
                    // wrapper.
                    crc = crcFile.Value;
                }
                // Seeking back overwrites the zero placeholder at byte 48 with the CRC.
                file.Position = CrcOffset;
                using (var crcWriter = new BinaryWriter(file, System.Text.Encoding.UTF8, leaveOpen: true))
                {
                    crcWriter.Write(crc);
                    crcWriter.Flush();
                }
                // Forced to disk before the rename so that the file appearing under output is
                // fully written.
                file.Flush(flushToDisk: true);
            }
            // The using block has closed the .partial file by now; overwrite replaces any existing
            // output.
            File.Move(tmp, output, overwrite: true);
            CleanupSegments(doc);
        }
        catch
        {
            // The using blocks have already closed the file when control reaches here; a failing
            // delete is ignored so the original exception is the one rethrown.
            try { File.Delete(tmp); } catch { }
            CleanupSegments(doc);
            throw;
        }
    }

    /// <summary>
    /// Path for payloads over 1 MiB. Writes the ordinal and a zero length, serializes the payload
    /// directly into stream, then seeks back to patch in the real length. stream must be seekable
    /// and must be the stream writer writes to.
    /// </summary>
    static void WriteStreamingRecord(BinaryWriter writer, Stream stream, int ordinal, NEntity e)
    {
        writer.Write(ordinal);
        long lenPos = stream.Position;
        writer.Write(0u);
        long start = stream.Position;
        WriteEntityPayload(writer, e);
        writer.Flush();
        long end = stream.Position;
        long payloadLength = end - start;
        // The payload length must fit the uint length field.
        if (payloadLength < 0 || payloadLength > uint.MaxValue)
            throw new InvalidDataException("entity payload exceeds segment record limit");
        stream.Position = lenPos;
        writer.Write((uint)payloadLength);
        writer.Flush();
        // Returning to the end leaves stream positioned for the next record.
        stream.Position = end;
    }

    /// <summary>
    /// Appends one record to stream: ordinal (int), payload length (uint), then the payload.
    /// Payloads up to 1 MiB are built in the thread's scratch so the length is known before
    /// anything is written. Larger ones abandon the scratch and fall back to WriteStreamingRecord,
    /// which produces the same bytes.
    /// </summary>
    internal static void WriteSegmentRecord(BinaryWriter writer, Stream stream,
        int ordinal, NEntity e)
    {
        // Both paths read stream.Position while writing through writer, so the two must be the
        // same stream.
        if (!ReferenceEquals(writer.BaseStream, stream))
            throw new InvalidOperationException("segment stream and writer mismatch");
        var payload = recordScratch ??= new CappedPayloadStream();
        var payloadWriter = recordScratchWriter ??= new BinaryWriter(
            payload, System.Text.Encoding.UTF8, leaveOpen: true);
        // Empties the scratch but keeps its capacity for reuse on this thread.
        payload.Position = 0;
        payload.SetLength(0);
        try
        {
            WriteEntityPayload(payloadWriter, e);
            payloadWriter.Flush();
        }
        catch (PayloadNeedsStreaming)
        {
            // The writer whose write hit the cap is disposed, and a fresh one over the same
            // scratch is stored for later calls. The scratch is emptied so nothing of the
            // abandoned payload carries over.
            payloadWriter.Dispose();
            recordScratchWriter = new BinaryWriter(payload, System.Text.Encoding.UTF8,
                leaveOpen: true);
            payload.Position = 0;
            payload.SetLength(0);
            // Nothing has reached stream yet on this path, so the streaming record starts at
            // stream's current position.
            WriteStreamingRecord(writer, stream, ordinal, e);
            return;
        }
        uint length = checked((uint)payload.Length);
        writer.Write(ordinal);
        writer.Write(length);
        // GetBuffer avoids a copy. Only the first length bytes are valid, and length is at most 1
        // MiB, so the int cast holds.
        writer.Write(payload.GetBuffer().AsSpan(0, checked((int)length)));
    }

    /// <summary>
    /// Checks that WriteSegmentRecord matches a two-pass reference that patches each record's
    /// length. The samples cover non-ASCII text, a polyline, an insert with clip points and an
    /// attribute, a hatch, a text over 1 MiB that forces the streaming path, and the same line at
    /// ordinals 0 and 6. It then checks that this thread's scratch exists and stayed within the
    /// cap.
    /// </summary>
    internal static void RecordSelfTest()
    {
        var line = NEntity.Create(StagedType.Line, -1, "LINE-1");
        var nestedPath = NEntity.Create(StagedType.Hatch, 0, "HATCH-11");
        nestedPath.Paths = new[] { new[] { (0.0, 0.0), (100.0, 0), (100, 100), (0, 100) } };
        nestedPath.HatchLines = new[] { new NHatchLine(0, 0, 0, 10, 10, new[] { 2.0, -1.0 }) };
        var samples = new[]
        {
            line,
            NEntity.Create(StagedType.MText, -1, "TEXT-한글"),
            NEntity.Create(StagedType.Polyline, 0, "PL-7"),
            NEntity.Create(StagedType.Insert, -1, "INS-9"),
            nestedPath,
            NEntity.Create(StagedType.MText, -1, "HUGE-13"),
            line,
        };
        samples[0].Ax = 1234567.125; samples[0].Ay = -93.5;
        samples[0].Bx = 1e8; samples[0].By = 0.0;
        samples[1].Text = "모형 공간\nUnicode ⇄ 中 文"; samples[1].RequestedFont = "굴림.shx";
        samples[1].Height = 2.5; samples[1].Width = 180;
        samples[2].Closed = true;
        samples[2].Points = new[] { (0.0, 0.0, 0.0), (42.0, 0.0, 0.5), (42.0, 44.0, 0.0) };
        samples[3].Ax = 8; samples[3].Ay = 9; samples[3].TargetBlock = 3;
        samples[3].DynamicRootBlock = 2;
        samples[3].ClipEnabled = true;
        samples[3].ClipPoints = new[] { (0.0, 0.0), (1.0, 1.0) };
        samples[3].Attributes = new[] { new NBlockAttribute(
            "태그", "한글 속성", true, 1.0, 2.0, 3.0, 0.0, 20.0) };
        // (1 << 20) + 257 characters exceed the 1 MiB cap, sending this sample down the streaming
        // path; the following sample then reuses the scratch.
        samples[5].Text = new string('x', (1 << 20) + 257); samples[5].RequestedFont = "simplex.shx";
        using var expected = new MemoryStream();
        using var segment = new MemoryStream();
        using var ew = new BinaryWriter(expected, System.Text.Encoding.UTF8, leaveOpen: true);
        using var sw = new BinaryWriter(segment, System.Text.Encoding.UTF8, leaveOpen: true);
        for (int ordinal = 0; ordinal < samples.Length; ordinal++)
        {
            var entity = samples[ordinal];
            // Reference individual-stream grammar versus current segment grammar.
            ew.Write(ordinal);
            long lenPos = expected.Position;
            ew.Write(0u);
            long start = expected.Position;
            WriteEntityPayload(ew, entity);
            ew.Flush();
            long end = expected.Position;
            expected.Position = lenPos;
            ew.Write(checked((uint)(end - start)));
            ew.Flush();
            expected.Position = end;
            WriteSegmentRecord(sw, segment, ordinal, entity);
        }
        // Any byte difference throws, so a format change in one record path must be mirrored in
        // the other.
        if (!expected.ToArray().AsSpan().SequenceEqual(segment.ToArray()))
            throw new InvalidDataException("optimized staging record differs from reference format");
        // After the oversized sample, the scratch must still exist on this thread and be no larger
        // than the cap.
        if (recordScratch == null || recordScratch.Capacity > RetainedPayloadBufferLimit)
            throw new InvalidDataException("oversized staging scratch was retained");
        Console.WriteLine("DWG staging writer byte parity and bounded retention PASS");
    }

    /// <summary>
    /// Serializes one entity in three parts. First comes a common prefix: type byte, flag byte,
    /// linetype, clamped linetype scale, layer, color, owner block, handle and draw order. Then
    /// come the fields for the entity's type, and finally a source tail. A type with no case writes
    /// nothing between the prefix and the tail. The record paths and the self test all use this
    /// method, so its layout defines the payload format.
    /// </summary>
    internal static void WriteEntityPayload(BinaryWriter w, NEntity e)
    {
            w.Write((byte)e.Type);
            byte flags = 0;
            // ByLayer is bit 1, Closed bit 2 and LinetypeByLayer bit 4; a closed by-layer entity
            // writes 3.
            if (e.ByLayer) flags |= 1;
            if (e.Closed) flags |= 2;
            if (e.LinetypeByLayer) flags |= 4;
            w.Write(flags);
            w.Write(e.Linetype);
            w.Write(double.IsFinite(e.LinetypeScale) && e.LinetypeScale > 1e-12
                ? e.LinetypeScale : 1.0);
            w.Write(e.LayerIndex);
            w.Write(e.Color);
            w.Write(e.OwnerBlock);
            Str(w, e.Handle);
            w.Write(e.DrawOrder);
            switch (e.Type)
            {
                // Two points, then a count of paths, each written as a point count followed by x,
                // y pairs; null Paths writes a count of 0.
                case StagedType.Extended:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Bx); w.Write(e.By);
                    var extendedPaths = e.Paths ?? Array.Empty<(double, double)[]>();
                    w.Write((uint)extendedPaths.Length);
                    foreach (var path in extendedPaths)
                    {
                        w.Write((uint)path.Length);
                        foreach (var point in path) { w.Write(point.Item1); w.Write(point.Item2); }
                    }
                    break;
                case StagedType.Solid:
                case StagedType.InvisibleWipeout:
                    // Paths must hold exactly one ring: null raises InvalidDataException, and
                    // Single throws for zero rings or several.
                    var ring = e.Paths?.Single() ?? throw new InvalidDataException("missing face polygon");
                    // Only wipeouts carry the visibility value, and it comes before the ring.
                    if (e.Type == StagedType.InvisibleWipeout)
                        w.Write(e.WipeoutVisible);
                    w.Write((uint)ring.Length);
                    foreach (var point in ring) { w.Write(point.Item1); w.Write(point.Item2); }
                    break;
                case StagedType.Line:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Bx); w.Write(e.By);
                    break;
                case StagedType.Point:
                    w.Write(e.Ax); w.Write(e.Ay);
                    break;
                case StagedType.Dimension:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Bx); w.Write(e.By);
                    w.Write(e.DimX); w.Write(e.DimY); w.Write(e.DimKind); w.Write(e.DimRotation);
                    Str(w, e.DimStyle);
                    Str(w, e.DimTextOverride);
                    w.Write(e.DimPrecision);
                    w.Write(e.DimLinearScale);
                    w.Write(e.DimTextHeight);
                    w.Write(e.DimArrowSize);
                    Str(w, e.DimPrefix);
                    Str(w, e.DimSuffix);
                    w.Write(e.DimTextGap);
                    w.Write(e.DimExtensionOffset);
                    w.Write(e.DimExtensionOverrun);
                    w.Write(e.DimLineExtension);
                    w.Write(e.DimTextWidthFactor);
                    w.Write(e.DimLineAci);
                    w.Write(e.DimExtensionAci);
                    w.Write(e.DimTextAci);
                    w.Write(e.DimSuppressFlags);
                    Str(w, e.DimTextFont);
                    Str(w, e.DimTextStyle);
                    Str(w, e.DimArrowBlock);
                    w.Write((byte)(e.DimHasTextRotation ? 1 : 0));
                    w.Write(e.DimTextRotation);
                    w.Write(e.DimSourceScale);
                    // Missing options default to nine -1 values, and any count other than nine
                    // throws, so exactly nine values are written.
                    var sourceOptions = e.DimSourceOptions ?? new[] { -1, -1, -1, -1, -1, -1, -1, -1, -1 };
                    if (sourceOptions.Length != 9)
                        throw new InvalidDataException("DIMSTYLE metadata option count");
                    foreach (var value in sourceOptions) w.Write(value);
                    break;
                case StagedType.Circle:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Radius);
                    break;
                case StagedType.Arc:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Radius); w.Write(e.Start); w.Write(e.End);
                    break;
                case StagedType.Polyline:
                    var pl = e.Points ?? Array.Empty<(double, double, double)>();
                    w.Write((uint)pl.Length);
                    foreach (var p in pl) { w.Write(p.Item1); w.Write(p.Item2); w.Write(p.Item3); }
                    // One byte tells whether spline data follows.
                    w.Write((byte)(e.Spline != null ? 1 : 0));
                    if (e.Spline != null)
                    {
                        var s = e.Spline;
                        w.Write(s.Degree); w.Write(s.Flags);
                        // Controls and knots are counted, but weights get no count of their own;
                        // every element of Weights is written.
                        w.Write((uint)s.Controls.Length); w.Write((uint)s.Knots.Length);
                        foreach (var c in s.Controls) { w.Write(c.Item1); w.Write(c.Item2); }
                        foreach (var wav in s.Weights) w.Write(wav);
                        foreach (var k in s.Knots) w.Write(k);
                    }
                    break;
                case StagedType.MLine:
                    var ml = e.Paths ?? Array.Empty<(double, double)[]>();
                    w.Write((uint)ml.Length);
                    foreach (var pa in ml)
                    {
                        w.Write((uint)pa.Length);
                        foreach (var p in pa) { w.Write(p.Item1); w.Write(p.Item2); }
                    }
                    break;
                case StagedType.Text:
                case StagedType.MText:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Height); w.Write(e.Rotation); w.Write(e.Width);
                    Str(w, e.Text);
                    // Attribute-definition flag as one byte; a null tag or font is written as an
                    // empty string.
                    w.Write((byte)(e.AttributeDefinition ? 1 : 0));
                    Str(w, e.AttributeTag ?? string.Empty);
                    Str(w, e.RequestedFont ?? string.Empty);
                    break;
                case StagedType.Insert:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.ScaleX); w.Write(e.ScaleY); w.Write(e.Rotation);
                    w.Write(e.TargetBlock);
                    w.Write(e.AxisXx); w.Write(e.AxisXy); w.Write(e.AxisYx); w.Write(e.AxisYy);
                    w.Write(e.Columns); w.Write(e.Rows);
                    w.Write(e.ColumnSpacing); w.Write(e.RowSpacing);
                    // ClipEnabled is bit 1 and ClipInverted bit 2.
                    byte clipFlags = 0;
                    if (e.ClipEnabled) clipFlags |= 1;
                    if (e.ClipInverted) clipFlags |= 2;
                    w.Write(clipFlags);
                    var clip = e.ClipPoints ?? Array.Empty<(double, double)>();
                    w.Write((uint)clip.Length);
                    foreach (var point in clip) { w.Write(point.Item1); w.Write(point.Item2); }
                    var attributes = e.Attributes ?? Array.Empty<NBlockAttribute>();
                    w.Write((uint)attributes.Length);
                    foreach (var attribute in attributes)
                    {
                        Str(w, attribute.Tag);
                        Str(w, attribute.Value);
                        // The five placement values follow only when this byte is 1.
                        w.Write((byte)(attribute.HasPlacement ? 1 : 0));
                        if (attribute.HasPlacement)
                        {
                            w.Write(attribute.X);
                            w.Write(attribute.Y);
                            w.Write(attribute.Height);
                            w.Write(attribute.Rotation);
                            w.Write(attribute.Width);
                        }
                    }
                    w.Write(e.DynamicRootBlock);
                    break;
                case StagedType.Viewport:
                    w.Write(e.Ax); w.Write(e.Ay); w.Write(e.Width); w.Write(e.Height);
                    w.Write(e.ViewCenterX); w.Write(e.ViewCenterY);
                    w.Write(e.ViewTargetX); w.Write(e.ViewTargetY);
                    w.Write(e.ViewHeight); w.Write(e.ViewTwist);
                    w.Write((byte)(e.ViewportOn ? 1 : 0));
                    w.Write(e.ViewportId);
                    w.Write(e.ViewportStatus);
                    w.Write(e.ViewTargetZ);
                    w.Write(e.ViewDirectionX); w.Write(e.ViewDirectionY); w.Write(e.ViewDirectionZ);
                    w.Write(e.ViewSnapBaseX); w.Write(e.ViewSnapBaseY);
                    w.Write(e.ViewSnapSpacingX); w.Write(e.ViewSnapSpacingY);
                    w.Write(e.ViewGridSpacingX); w.Write(e.ViewGridSpacingY);
                    w.Write(e.ViewportFlags);
                    w.Write(e.ViewportRenderMode);
                    // A zero byte and a zero ushort follow the render mode.
                    w.Write((byte)0);
                    w.Write((ushort)0);
                    var frozen = e.ViewportFrozenLayerHandles ?? Array.Empty<string>();
                    w.Write((uint)frozen.Length);
                    foreach (var handle in frozen) Str(w, handle);
                    Str(w, e.ViewportClipBoundaryHandle ?? string.Empty);
                    break;
                case StagedType.Hatch:
                    w.Write(e.Ax); w.Write(e.Ay);
                    w.Write(e.AxisXx); w.Write(e.AxisXy); w.Write(e.AxisYx); w.Write(e.AxisYy);
                    Str(w, e.HatchName); w.Write(e.HatchSolid); w.Write(e.HatchPatternScale); w.Write(e.HatchPatternAngle);
                    var hatchLoops = e.Paths ?? Array.Empty<(double, double)[]>();
                    w.Write((uint)hatchLoops.Length);
                    foreach (var loop in hatchLoops)
                    {
                        w.Write((uint)loop.Length);
                        foreach (var point in loop) { w.Write(point.Item1); w.Write(point.Item2); }
                    }
                    // Each hatch line writes angle, base, offset and a counted dash list; e.g.
                    // dashes {2, -1} write the count 2, then 2.0 and -1.0.
                    var hatchLines = e.HatchLines ?? Array.Empty<NHatchLine>();
                    w.Write((uint)hatchLines.Length);
                    foreach (var hl in hatchLines)
                    {
                        w.Write(hl.Angle); w.Write(hl.BaseX); w.Write(hl.BaseY);
                        w.Write(hl.OffsetX); w.Write(hl.OffsetY);
                        w.Write((uint)hl.Dashes.Length);
                        foreach (var d in hl.Dashes) w.Write(d);
                    }
                    break;
            }
            // Source tail: a kind byte, which is 0 when there is no source. With a source it is
            // followed by a length-prefixed byte block, the preview width and height, and then the
            // preview bytes. Those bytes have no length prefix and are skipped when null.
            w.Write(e.Source?.Kind ?? (byte)0);
            if (e.Source is { } source)
            {
                w.Write((uint)source.Bytes.Length);
                w.Write(source.Bytes);
                w.Write(source.PreviewWidth);
                w.Write(source.PreviewHeight);
                if (source.PreviewBgra is { } preview)
                    w.Write(preview);
            }
    }

    /// <summary>
    /// Reads one segment file in sequence. After each ReadHeader the stream sits at the start of
    /// the current payload. The caller must consume exactly PayloadLength bytes before calling
    /// AdvanceAfterPayload, because the next header is read from the current position.
    /// </summary>
    sealed class SegmentCursor : IDisposable
    {
        internal readonly FileStream Stream;
        internal readonly BinaryReader Reader;
        internal int Ordinal;
        internal uint PayloadLength;
        internal bool HasRecord;

        internal SegmentCursor(string path)
        {
            Stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
                RetainedPayloadBufferLimit, FileOptions.SequentialScan);
            Reader = new BinaryReader(Stream, System.Text.Encoding.UTF8, leaveOpen: true);
            // A header that does not read closes the file, since the caller never gets the cursor.
            try { HasRecord = ReadHeader(); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Returns false only at the exact end of the file. A header shorter than 8 bytes throws,
        /// and so does a length larger than the bytes left.
        /// </summary>
        internal bool ReadHeader()
        {
            if (Stream.Position == Stream.Length) return false;
            if (Stream.Length - Stream.Position < 8)
                throw new InvalidDataException("truncated worker segment header");
            Ordinal = Reader.ReadInt32();
            PayloadLength = Reader.ReadUInt32();
            if (PayloadLength > Stream.Length - Stream.Position)
                throw new InvalidDataException("truncated worker segment payload");
            return true;
        }

        internal void AdvanceAfterPayload()
        {
            HasRecord = ReadHeader();
        }

        public void Dispose()
        {
            Reader.Dispose();
            Stream.Dispose();
        }
    }

    static void MergeSegments(Stream output, NormalizedDocument doc)
    {
        // With no entities, the segment files are neither opened nor checked.
        if (doc.EntityCount == 0) return;
        // Every opened cursor is tracked here so the finally block closes it; a cursor whose
        // constructor throws has already closed itself.
        var cursors = new List<SegmentCursor>(doc.Segments.Count);
        // Each nonempty cursor is queued by the ordinal of its current record, so the smallest
        // pending ordinal across all segments is copied next.
        var queue = new PriorityQueue<SegmentCursor, int>();
        try
        {
            foreach (var segment in doc.Segments)
            {
                var cursor = new SegmentCursor(segment.Path);
                cursors.Add(cursor);
                if (cursor.HasRecord) queue.Enqueue(cursor, cursor.Ordinal);
            }

            int written = 0;
            int previousOrdinal = -1;
            const int copyBufferSize = 1 << 16;
            byte[] copyBuffer = new byte[copyBufferSize];
            while (queue.Count > 0)
            {
                var cursor = queue.Dequeue();
                // Ordinals must rise strictly across all segments. Segments holding 0, 2, 4 and 1,
                // 3 merge as 0 through 4, but a repeated ordinal throws.
                if (cursor.Ordinal <= previousOrdinal)
                    throw new InvalidDataException("worker segment ordinal order is not strictly increasing");
                previousOrdinal = cursor.Ordinal;
                // Only the payload is copied; the record's ordinal and length do not reach the
                // output.
                CopyExactly(cursor.Stream, output, cursor.PayloadLength, copyBuffer);
                written++;
                cursor.AdvanceAfterPayload();
                // Re-queued under its next ordinal; an exhausted cursor drops out of the queue.
                if (cursor.HasRecord) queue.Enqueue(cursor, cursor.Ordinal);
            }
            // The segments must hold exactly the entity count already written into the header.
            if (written != doc.EntityCount)
                throw new InvalidDataException($"worker segment entity count mismatch: expected {doc.EntityCount}, wrote {written}");
        }
        finally
        {
            foreach (var cursor in cursors) cursor.Dispose();
        }
    }

    /// <summary>
    /// Copies exactly byteCount bytes in chunks no larger than the buffer. For example, 150,000
    /// bytes with a 65,536-byte buffer take at least three reads. A read that returns 0 before the
    /// end throws.
    /// </summary>
    static void CopyExactly(Stream input, Stream output, uint byteCount, byte[] buffer)
    {
        long remaining = byteCount;
        while (remaining > 0)
        {
            int request = (int)Math.Min(buffer.Length, remaining);
            int read = input.Read(buffer, 0, request);
            if (read <= 0) throw new EndOfStreamException("truncated worker segment payload");
            output.Write(buffer, 0, read);
            remaining -= read;
        }
    }

    /// <summary>
    /// Deletes the segment directory, ignoring failures, then clears the document's segment
    /// references so that a repeated call returns at once.
    /// </summary>
    static void CleanupSegments(NormalizedDocument doc)
    {
        if (string.IsNullOrWhiteSpace(doc.SegmentDirectory)) return;
        try { Directory.Delete(doc.SegmentDirectory, recursive: true); } catch { }
        doc.SegmentDirectory = string.Empty;
        doc.Segments.Clear();
    }

    /// <summary>
    /// Strings go out as CadUnicodeBoundary's encoded bytes behind a uint byte count, not
    /// BinaryWriter's own length prefix.
    /// </summary>
    static void Str(BinaryWriter w, string s)
    {
        var b = CadUnicodeBoundary.Encode(s);
        w.Write(checked((uint)b.Length));
        w.Write(b);
    }

    /// <summary>
    /// Hashes the whole source file with SHA-256 and keeps the first 8 bytes as a ulong, read in
    /// the machine's byte order.
    /// </summary>
    static ulong SourceHash(string p)
    {
        using var sha = System.Security.Cryptography.SHA256.Create();
        using var fs = File.OpenRead(p);
        return BitConverter.ToUInt64(sha.ComputeHash(fs), 0);
    }

    /// <summary>
    /// Write-only pass-through that folds every forwarded byte into a CRC-32. Reading, seeking and
    /// Position are unsupported, so callers can only write through it.
    /// </summary>
    sealed class Crc32WriteStream : Stream
    {
        static readonly uint[] Table = BuildTable();
        readonly Stream inner;
        readonly bool leaveOpen;
        /// <summary>
        /// Starts from all ones, and Value returns the complement: the usual reflected CRC-32 with
        /// polynomial 0xEDB88320.
        /// </summary>
        uint crc = 0xffffffff;

        public Crc32WriteStream(Stream inner, bool leaveOpen)
        {
            this.inner = inner;
            this.leaveOpen = leaveOpen;
        }

        public uint Value => ~crc;
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count)
        {
            Update(buffer.AsSpan(offset, count));
            inner.Write(buffer, offset, count);
        }

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            Update(buffer);
            inner.Write(buffer);
        }

        /// <summary>
        /// Table-driven update, with one lookup per byte indexed by the low 8 bits of crc XOR the
        /// byte.
        /// </summary>
        void Update(ReadOnlySpan<byte> bytes)
        {
            foreach (byte value in bytes)
            {
                uint index = (crc ^ value) & 0xff;
                crc = Table[index] ^ (crc >> 8);
            }
        }

        protected override void Dispose(bool disposing)
        {
            // With leaveOpen the inner stream survives disposal, which WriteAtomic needs to patch
            // the CRC afterward.
            if (disposing && !leaveOpen) inner.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the 256-entry table by running each byte value through eight shift-and-XOR steps
        /// of the polynomial.
        /// </summary>
        static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < table.Length; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                table[n] = c;
            }
            return table;
        }
    }
}
