/*
 * Immutable three-component vector with value equality, component-wise addition and subtraction,
 * scalar multiplication, and Euclidean length.
 */
using System;

namespace JalbeDex.DwgBridge;

internal readonly record struct CadVec3(double X, double Y, double Z)
{
    public static CadVec3 operator +(CadVec3 a, CadVec3 b) => new(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    public static CadVec3 operator -(CadVec3 a, CadVec3 b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    public static CadVec3 operator *(CadVec3 a, double s) => new(a.X * s, a.Y * s, a.Z * s);
    internal double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
}
