/*
 * Declares a named backend contract and two byte enums: staged entity kinds, whose values 0–15 fit
 * four bits, and scheduling lanes.
 */
namespace JalbeDex.DwgBridge;

internal interface IDwgBackend
{
    string Name { get; }
}

internal enum StagedType : byte
{
    Unknown = 0, Line = 1, Point = 2, Circle = 3, Arc = 4, Polyline = 5,
    Text = 6, MText = 7, Insert = 8, MLine = 9, Hatch = 10, Viewport = 11,
    Dimension = 12, Solid = 13, InvisibleWipeout = 14, Extended = 15
}

internal enum WorkLane : byte { Scalar, Analytic, VariablePayload, Transform, Heavy, Unsupported }
