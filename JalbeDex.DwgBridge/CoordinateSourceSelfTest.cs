namespace JalbeDex.DwgBridge;

internal static class CoordinateSourceSelfTest
{
    private sealed class Point
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    private sealed class MissingY
    {
        public double X { get; set; }
    }

    /// <summary>
    /// Checks that a real coordinate, including the origin, passes through unchanged, while a
    /// missing or non-finite X or Y throws.
    /// </summary>
    internal static void Run()
    {
        // WCS control points may have large nonzero X/Y. Reading X as the missing-source
        // sentinel would silently translate a valid fabrication mark into Seoul's origin.
        CadVec3 wcs = EntityNormalizer.ReadRequiredCoordinate(
            new Point { X = 232787.25, Y = 331665.44 }, "test");
        if (wcs.X != 232787.25 || wcs.Y != 331665.44)
            throw new Exception("WCS origin shifted");
        // The all-zero point is a valid coordinate and must not be treated as missing.
        CadVec3 origin = EntityNormalizer.ReadRequiredCoordinate(new Point(), "test");
        if (origin.X != 0.0 || origin.Y != 0.0)
            throw new Exception("Legitimate zero origin rejected");
        ExpectInvalid(null); // CAD point with no X element
        ExpectInvalid(new MissingY { X = 120 }); // CAD point with no Y element
        ExpectInvalid(new Point { X = double.NaN, Y = 10 });
        ExpectInvalid(new Point { X = 10, Y = double.PositiveInfinity });
        Console.WriteLine("DWG required-coordinate self-test PASS");
    }

    /// <summary>
    /// Passes only when InvalidDataException is thrown; any return without it counts as the invalid
    /// point being accepted.
    /// </summary>
    private static void ExpectInvalid(object? point)
    {
        try
        {
            EntityNormalizer.ReadRequiredCoordinate(point, "test");
        }
        catch (InvalidDataException)
        {
            return;
        }
        throw new Exception("Missing or invalid point silently mapped to zero");
    }
}
