// Part of the stand-in for the ACadSharp library: the CSMath vector and matrix types.
namespace CSMath;

public struct XYZ
{
	public double X { get; set; }
	public double Y { get; set; }
	public double Z { get; set; }
	public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
	public static readonly XYZ Zero = new(0, 0, 0);
	public static readonly XYZ AxisZ = new(0, 0, 1);
	public static XYZ operator +(XYZ a, XYZ b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
	public static XYZ operator -(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
	public static XYZ operator *(XYZ a, double s) => new(a.X * s, a.Y * s, a.Z * s);
	public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
}

public struct XY
{
	public double X { get; set; }
	public double Y { get; set; }
	public XY(double x, double y) { X = x; Y = y; }
}

/// <summary>A 4x4 row-major matrix; a new one is the identity.</summary>
public class Matrix4
{
	public double M00 { get; set; } = 1; public double M01 { get; set; } public double M02 { get; set; } public double M03 { get; set; }
	public double M10 { get; set; } public double M11 { get; set; } = 1; public double M12 { get; set; } public double M13 { get; set; }
	public double M20 { get; set; } public double M21 { get; set; } public double M22 { get; set; } = 1; public double M23 { get; set; }
	public double M30 { get; set; } public double M31 { get; set; } public double M32 { get; set; } public double M33 { get; set; } = 1;
}
