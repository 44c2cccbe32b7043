/*
 * Converts CAD entity coordinates into 2D drawing coordinates by building an orthonormal basis
 * from an entity's normal and projecting through it. Normal reads the entity's normal or extrusion
 * direction and falls back to +Z when that is missing, zero-length or non-finite. BasisFromNormal
 * derives the X and Y axes from that normal, and the basis then turns points, vectors and
 * rotations into world X/Y, dropping Z.
 */
namespace JalbeDex.DwgBridge;

internal readonly record struct CadOcsBasis(CadVec3 X, CadVec3 Y, CadVec3 N)
{
    internal (double X, double Y) Point(CadVec3 p)
    {
        // Weights each axis by the matching component of p and keeps only the X and Y of the sum,
        // so the +Z basis returns p.X, p.Y unchanged.
        CadVec3 q = X * p.X + Y * p.Y + N * p.Z;
        return (q.X, q.Y);
    }

    internal (double X, double Y) Vector(double x, double y, double z = 0.0)
    {
        CadVec3 v = X * x + Y * y + N * z;
        return (v.X, v.Y);
    }

    /// <summary>
    /// The sign shows whether the projected axes keep or mirror orientation. Normal (0,0,-1) gives
    /// X axis (-1,0,0) and Y axis (0,1,0), so the value is -1.
    /// </summary>
    internal double ProjectedDeterminant => X.X * Y.Y - X.Y * Y.X;
    internal bool DefaultXY =>
        Math.Abs(X.X - 1) < 1e-12 && Math.Abs(X.Y) < 1e-12 &&
        Math.Abs(Y.X) < 1e-12 && Math.Abs(Y.Y - 1) < 1e-12 &&
        Math.Abs(N.X) < 1e-12 && Math.Abs(N.Y) < 1e-12 && Math.Abs(N.Z - 1) < 1e-12;
    internal bool PlanarXY =>
        Math.Abs(N.X) < 1e-12 && Math.Abs(N.Y) < 1e-12 && Math.Abs(Math.Abs(N.Z) - 1) < 1e-12;
}

internal static class CadCoordinateTransform
{
    internal static CadVec3 Vec(object? value)
    {
        (double x, double y, double z) = CadAccess.XYZ(value);
        return new(x, y, z);
    }

    internal static CadVec3 Normal(object entity)
    {
        CadVec3 n = Vec(CadAccess.Get(entity, "Normal") ?? CadAccess.Get(entity, "ExtrusionDirection"));
        if (!Finite(n) || n.Length < 1e-15) n = new CadVec3(0, 0, 1);
        return Normalize(n);
    }

    internal static CadOcsBasis Basis(object entity) => BasisFromNormal(Normal(entity));

    internal static CadOcsBasis BasisFromNormal(CadVec3 normal)
    {
        CadVec3 z = Normalize(normal.Length < 1e-15 ? new CadVec3(0, 0, 1) : normal);
        // When the normal lies near the Z axis (X and Y both under 1/64), it is crossed with world
        // Y; otherwise it is crossed with world Z, so the cross product never collapses to zero.
        // For (0,0,1) this yields X=(1,0,0) and Y=(0,1,0).
        CadVec3 cross = Math.Abs(z.X) < 1.0 / 64.0 && Math.Abs(z.Y) < 1.0 / 64.0
            ? Cross(new CadVec3(0, 1, 0), z)
            : Cross(new CadVec3(0, 0, 1), z);
        CadVec3 x = Normalize(cross);
        CadVec3 y = Normalize(Cross(z, x));
        return new CadOcsBasis(x, y, z);
    }

    internal static (double X, double Y) OcsPoint(object entity, object point, double? elevationOverride = null)
    {
        CadVec3 p = Vec(point);
        // The override only fills in a Z that is effectively zero; a point that carries its own Z
        // keeps it.
        if (elevationOverride is double e && Math.Abs(p.Z) < 1e-15) p = p with { Z = e };
        return Basis(entity).Point(p);
    }

    internal static (double X, double Y) OcsPoint(CadOcsBasis basis, CadVec3 p) => basis.Point(p);

    internal static (double X, double Y) WorldPoint(object? point) => CadAccess.XY(point);

    internal static double WorldRotation(CadOcsBasis basis, double rotation, out double heightScale, out double widthScale)
    {
        double cos = Math.Cos(rotation), sin = Math.Sin(rotation);
        var local = basis.Vector(cos, sin);
        var height = basis.Vector(-sin, cos);
        widthScale = Math.Sqrt(local.X * local.X + local.Y * local.Y);
        heightScale = Math.Sqrt(height.X * height.X + height.Y * height.Y);
        // An axis that projects to nothing reports scale 1 rather than 0. For example, normal
        // (1,0,0) makes the Y axis (0,0,1), so the height projection is (0,0).
        if (widthScale < 1e-15) widthScale = 1;
        if (heightScale < 1e-15) heightScale = 1;
        // Rotation 0 on the (0,0,-1) basis maps to direction (-1,0), which gives angle π with
        // width scale 1.
        return Math.Atan2(local.Y, local.X);
    }

    internal static bool Finite(CadVec3 p) =>
        double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) &&
        Math.Abs(p.X) <= 1e15 &&
        Math.Abs(p.Y) <= 1e15 &&
        Math.Abs(p.Z) <= 1e15;

    private static CadVec3 Normalize(CadVec3 v)
    {
        double len = v.Length;
        return len < 1e-15 ? new CadVec3(0, 0, 1) : v * (1 / len);
    }

    private static CadVec3 Cross(CadVec3 a, CadVec3 b)
        => new(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
}
