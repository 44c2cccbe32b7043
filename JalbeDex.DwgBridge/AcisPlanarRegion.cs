/*
 * Parses an ACIS binary stream taken from a REGION and flattens each planar face's boundary loops
 * into 2D polygons, keeping X and Y and dropping Z. A first pass checks the fixed header and turns
 * the tag-prefixed token stream into records, each a kind name plus its value tokens, stopping at
 * an End- or Begin- marker. A second pass follows integer record indices from face to loop,
 * coedge, edge and curve. Straight edges become their two vertices and ellipse arcs become chords.
 * Any unexpected tag, reference or geometry throws InvalidDataException instead of returning
 * partial loops.
 */
using System.Text;
using ACadSharp.Entities;

namespace JalbeDex.DwgBridge;

internal static class AcisPlanarRegion
{
    internal static (double X, double Y)[][] Project(byte[] bytes)
    {
        using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.ASCII);
        // Only this 15-byte signature followed by version 700 is accepted; the three ints after
        // the version are read only to advance the stream.
        if (Encoding.ASCII.GetString(reader.ReadBytes(15)) != "ACIS BinaryFile") throw new InvalidDataException("REGION requires supported ACIS SAB signature");
        var version = reader.ReadInt32(); if (version != 700) throw new InvalidDataException($"REGION SAB version {version} not yet supported");
        reader.ReadInt32(); reader.ReadInt32(); reader.ReadInt32();
        // Three tagged strings and three tagged finite doubles follow; their values are discarded.
        for (var i = 0; i < 3; i++) { if (reader.ReadByte() != 7) throw new InvalidDataException("SAB header string tag"); ReadString(reader.ReadByte()); }
        for (var i = 0; i < 3; i++) if (reader.ReadByte() != 6 || !double.IsFinite(reader.ReadDouble())) throw new InvalidDataException("SAB header tolerance tag");
        var records = new List<Record>(); var current = new List<Token>(); var names = new List<string>(); var currentKind = ""; var ended = false;
        while (!ended && reader.BaseStream.Position < reader.BaseStream.Length)
        {
            var tag = reader.ReadByte(); object? value = null;
            switch (tag)
            {
                case 4 or 12 or 21: value = reader.ReadInt32(); break;
                case 6 or 23: value = reader.ReadDouble(); if (!double.IsFinite((double)value)) throw new InvalidDataException("non-finite SAB scalar"); break;
                case 7: value = ReadString(reader.ReadByte()); break;
                // Tag 14 adds a name fragment and tag 13 adds the last one and joins them, so
                // fragments "straight" then "curve" give the kind "straight-curve".
                case 13 or 14:
                    names.Add(ReadString(reader.ReadByte()));
                    if (tag == 13)
                    {
                        currentKind = string.Join('-', names); names.Clear();
                        if (currentKind.StartsWith("End-") || currentKind.StartsWith("Begin-")) ended = true;
                    }
                    break;
                case 18: value = ReadString(reader.ReadInt32()); break;
                case 19 or 20: value = new V(reader.ReadDouble(), reader.ReadDouble(), reader.ReadDouble()); break;
                // A record's position in records is the number other records use to point at it,
                // so records are appended strictly in stream order; a record without a kind, or
                // more than 100000 records, is rejected.
                case 17:
                    if (currentKind.Length == 0 || records.Count > 100000) throw new InvalidDataException("invalid SAB record");
                    records.Add(new(currentKind, current)); current = []; currentKind = "";
                    break;
                // These tags have no payload but are still stored, so they keep their slot in
                // Data; 13, 14 and 17 are the only tags left out of Data.
                case 10 or 11 or 15 or 16: break;
                default: throw new InvalidDataException($"unsupported SAB token {tag}");
            }
            if (tag is not (13 or 14 or 17)) current.Add(new(tag, value));
        }
        // Points are used as stored, so a body whose index-5 pointer is not -1 is refused.
        foreach (var body in records.Where(x => x.Kind == "body")) if (Pointer(body, 5) != -1) throw new InvalidDataException("REGION body transform not supported");
        // visited is shared across all faces, so a loop reached twice, from any face or through a
        // cycle of next-loop pointers, is rejected.
        var loops = new List<(double X, double Y)[]>(); var visited = new HashSet<int>();
        foreach (var face in records.Where(x => x.Kind == "face"))
        {
            // The surface only has to be a plane-surface; none of its data is read.
            Ref(Pointer(face, 7), "plane-surface");
            var loopIndex = Pointer(face, 4);
            while (loopIndex >= 0)
            {
                if (!visited.Add(loopIndex)) throw new InvalidDataException("cyclic/duplicate REGION loop");
                // Loop token 4 points to the first coedge, and the walk follows each coedge's
                // token-3 pointer until it returns to that first one.
                var loop = Ref(loopIndex, "loop"); var first = Pointer(loop, 4); var coedge = first; var seen = new HashSet<int>(); var points = new List<V>();
                do
                {
                    if (!seen.Add(coedge) || seen.Count > 100000) throw new InvalidDataException("invalid REGION coedge cycle");
                    var c = Ref(coedge, "coedge"); var edge = Ref(Pointer(c, 6), "edge");
                    var a = Point(Pointer(edge, 3)); var b = Point(Pointer(edge, 5));
                    var curveIndex = Pointer(edge, 8); if (curveIndex < 0 || curveIndex >= records.Count) throw new InvalidDataException("invalid SAB curve reference");
                    var curve = records[curveIndex];
                    var sub = new List<V>();
                    if (curve.Kind == "straight-curve") { sub.Add(a); sub.Add(b); }
                    else if (curve.Kind == "ellipse-curve")
                    {
                        var origin = Vector(curve, 3); var normal = Vector(curve, 4); var majorAxis = Vector(curve, 5); var ratio = Number(curve, 6);
                        if (normal.Length < 1e-15 || majorAxis.Length < 1e-15 || ratio <= 0) throw new InvalidDataException("invalid REGION ellipse basis");
                        // Crossing the normal with the major axis and scaling by ratio/|normal|
                        // gives a minor axis of length ratio·|major| when the normal is
                        // perpendicular to the major axis.
                        var minorAxis = normal.Cross(majorAxis) * (ratio / normal.Length);
                        V At(double u) => origin + majorAxis * Math.Cos(u) + minorAxis * Math.Sin(u);
                        var u0 = Number(edge, 4); var u1 = Number(edge, 6); var toleranceScale = 1e-6 * Math.Max(1, majorAxis.Length);
                        // The edge's parameters must land on its vertices within 1e-6 times max(1,
                        // |major|); if they match only when swapped, they are swapped so that
                        // sampling still runs from a to b.
                        if ((At(u0) - a).Length > toleranceScale || (At(u1) - b).Length > toleranceScale)
                        {
                            if ((At(u1) - a).Length <= toleranceScale && (At(u0) - b).Length <= toleranceScale) (u0, u1) = (u1, u0);
                            else throw new InvalidDataException("REGION ellipse endpoints disagree with ACIS vertices");
                        }
                        const double maximumTurn = 0.5 * Math.PI / 72; var maximumRadius = Math.Max(majorAxis.Length, minorAxis.Length);
                        // The step keeps the chord sag r·θ²/8 near 1e-6 and never exceeds π/144;
                        // r=1 gives θ≈0.00283, about 2221 pieces for a full turn, while r=100
                        // would need about 22214 pieces and is clamped to 8192.
                        var turn = Math.Min(maximumTurn, Math.Sqrt(8e-6 / Math.Max(maximumRadius, 1e-12)));
                        var pieces = Math.Clamp((int)Math.Ceiling(Math.Abs(u1 - u0) / turn), 2, 8192);
                        // The end samples are the exact vertex points, so neighbouring edges meet
                        // without drift.
                        for (var i = 0; i <= pieces; i++) sub.Add(i == 0 ? a : i == pieces ? b : At(u0 + (u1 - u0) * i / pieces));
                    }
                    else throw new InvalidDataException("REGION curve unsupported: " + curve.Kind);
                    // Coedge token 7 sets the direction: tag 10 reverses the sampled points, tag
                    // 11 keeps them, and anything else throws.
                    if (c.Data[7].Tag == 10) sub.Reverse();
                    else if (c.Data[7].Tag != 11) throw new InvalidDataException("REGION coedge sense missing");
                    if (points.Count > 0 && (points[^1] - sub[0]).Length > 1e-5) throw new InvalidDataException("REGION loop is disconnected");
                    // Each later segment must start within 1e-5 of where the previous one ended,
                    // and its duplicate first point is dropped.
                    if (points.Count > 0) sub.RemoveAt(0);
                    points.AddRange(sub);
                    coedge = Pointer(c, 3);
                } while (coedge != first);
                // The loop must end back at its first point; that repeated point is removed, and
                // at least three points must remain.
                if (points.Count < 3 || (points[^1] - points[0]).Length > 1e-5) throw new InvalidDataException("REGION loop is open");
                points.RemoveAt(points.Count - 1); if (points.Count < 3) throw new InvalidDataException("REGION loop degenerate");
                loops.Add([.. points.Select(p => (p.X, p.Y))]);
                // A loop's token 3 points to the face's next loop, and a negative value ends the
                // chain.
                loopIndex = Pointer(loop, 3);
            }
        }
        if (loops.Count == 0) throw new InvalidDataException("REGION has no supported planar face");
        return [.. loops];

        string ReadString(int length)
        {
            if (length < 0 || length > 1024 * 1024 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("SAB string exceeds bound");
            return Encoding.ASCII.GetString(reader.ReadBytes(length));
        }
        Record Ref(int i, string k)
        {
            // Checking the kind here makes a pointer to the wrong record type fail at the point of
            // use.
            if (i < 0 || i >= records.Count || records[i].Kind != k) throw new InvalidDataException($"invalid SAB {k} reference");
            return records[i];
        }
        V Point(int i)
        {
            var vertex = Ref(i, "vertex");
            // A vertex's last token points to its point record, whose token 3 holds the
            // coordinates.
            return Vector(Ref(Pointer(vertex, vertex.Data.Count - 1), "point"), 3);
        }
    }
    private static int Pointer(Record r, int i)
    {
        // Tag 12 marks an integer pointer; negative values are returned unchanged so callers can
        // read them as absent.
        if (i >= r.Data.Count || r.Data[i].Tag != 12) throw new InvalidDataException("SAB pointer expected");
        return (int)r.Data[i].Value!;
    }
    private static double Number(Record r, int i)
    {
        if (i >= r.Data.Count || r.Data[i].Tag != 6) throw new InvalidDataException("SAB scalar expected");
        return (double)r.Data[i].Value!;
    }
    private static V Vector(Record r, int i)
    {
        if (i >= r.Data.Count || r.Data[i].Tag is not (19 or 20)) throw new InvalidDataException("SAB vector expected");
        var v = (V)r.Data[i].Value!; if (!double.IsFinite(v.X) || !double.IsFinite(v.Y) || !double.IsFinite(v.Z)) throw new InvalidDataException("SAB vector not finite");
        return v;
    }
    private readonly record struct V(double X, double Y, double Z)
    {
        public static V operator +(V a, V b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static V operator -(V a, V b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static V operator *(V a, double s) => new(a.X * s, a.Y * s, a.Z * s);
        internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        internal V Cross(V b) => new(Y * b.Z - Z * b.Y, Z * b.X - X * b.Z, X * b.Y - Y * b.X);
    }
    private sealed record Token(byte Tag, object? Value);
    private sealed record Record(string Kind, List<Token> Data);
}
