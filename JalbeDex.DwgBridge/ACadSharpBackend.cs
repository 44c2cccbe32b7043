/*
 * Declares the backend named ACadSharp and an immutable record that holds source bytes, a kind
 * byte and an optional BGRA preview with its size.
 */
namespace JalbeDex.DwgBridge;

internal sealed class ACadSharpBackend : IDwgBackend { public string Name => "ACadSharp"; }
internal sealed record NCadSource(byte Kind, byte[] Bytes, uint PreviewWidth = 0, uint PreviewHeight = 0, byte[]? PreviewBgra = null);
