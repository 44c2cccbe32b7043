/*
 * Converts between .NET strings and UTF-8 bytes with an encoder that writes no byte-order mark and
 * throws instead of substituting on unpaired surrogates or malformed bytes. SelfTest checks the
 * round trip and both throwing cases.
 */
using System.Text;

namespace JalbeDex.DwgBridge;

internal static class CadUnicodeBoundary
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    internal static byte[] Encode(string? value) => StrictUtf8.GetBytes(value ?? string.Empty);

    internal static string Decode(ReadOnlySpan<byte> bytes) => StrictUtf8.GetString(bytes);

    internal static void SelfTest()
    {
        string source = "한글𠀋中́😀\\U+D55C";
        byte[] encoded = Encode(source);
        // Besides the round trip, the UTF-8 bytes for é must differ from its Latin-1 byte.
        if (Decode(encoded) != source || Encode("é").AsSpan().SequenceEqual(Encoding.Latin1.GetBytes("é")))
            throw new InvalidDataException("UTF-8 staging changed source Unicode scalars");
        foreach (string bad in new[] { "\uD800", "\uDC00", "a\uD800b", "\uD83D\uD83D" })
        {
            // This InvalidDataException is not an EncoderFallbackException, so it escapes the
            // catch and fails the test.
            try { _ = Encode(bad); throw new InvalidDataException("Unpaired UTF-16 surrogate accepted"); }
            catch (EncoderFallbackException) { }
        }
        foreach (byte[] bad in new[] { new byte[] { 0xC0, 0xAF }, new byte[] { 0xED, 0xA0, 0x80 }, new byte[] { 0xB0, 0xA1 } })
        {
            try { _ = Decode(bad); throw new InvalidDataException("Invalid UTF-8 was replaced"); }
            catch (DecoderFallbackException) { }
        }
        Console.WriteLine("DWG Unicode UTF-16/UTF-8 boundary self-test PASS");
    }
}
