/*
 * Checks EntityNormalizer.ReadBlockBasePoint against the private Point, Record and Block types in
 * four steps. First, the record's base point is used when the block has none. Second, the block's
 * own point wins over the record's. Third, both missing gives (0,0). Fourth, a NaN coordinate must
 * raise InvalidDataException. Only that last case prints PASS and returns; any other outcome
 * throws.
 */
namespace JalbeDex.DwgBridge;

using System;
using System.IO;

internal static class BlockOriginSelfTest
{
    internal static void Run()
    {
        // Both values are nonzero with fractional parts, so a read that drops or truncates the
        // origin fails the 1e-9 tolerance.
        const double expectedX = 1_700_000.25;
        const double expectedY = -385_000.5;
        var record = new Record { BasePoint = new Point { X = expectedX, Y = expectedY } };
        var fallback = new Block();
        var actual = EntityNormalizer.ReadBlockBasePoint(fallback, record, "Test");
        if (Math.Abs(actual.X - expectedX) > 1e-9 ||
            Math.Abs(actual.Y - expectedY) > 1e-9)
        { throw new Exception("BlockRecord BasePoint fallback lost nonzero origin"); }

        var entity = new Block { BasePoint = new Point { X = 5, Y = 7 } };
        actual = EntityNormalizer.ReadBlockBasePoint(entity, record, "Test");
        if (actual.X != 5 || actual.Y != 7)
        { throw new Exception("BlockEntity BasePoint lost precedence"); }

        actual = EntityNormalizer.ReadBlockBasePoint(fallback, new Record(), "Test");
        if (actual.X != 0 || actual.Y != 0)
        { throw new Exception("Missing BasePoint default corrupted"); }

        // The same entity is reused while the record still has a valid base, so the expected throw
        // can only come from the NaN.
        entity.BasePoint = new Point { X = double.NaN, Y = 0 };
        try { EntityNormalizer.ReadBlockBasePoint(entity, record, "Test"); }
        catch (InvalidDataException)
        { Console.WriteLine("BLOCK origin self-test PASS"); return; }
        throw new Exception("Non-finite BLOCK base was silently accepted");
    }

    private sealed class Point { public double X { get; set; } public double Y { get; set; } }
    private sealed class Record { public Point BasePoint { get; set; } }
    private sealed class Block { public Point BasePoint { get; set; } }
}
