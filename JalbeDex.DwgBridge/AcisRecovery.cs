/*
 * Recovers raw ACIS payloads for REGION entities by running a separate reader executable and
 * caching the results for each document. Prepare must run before Get: it runs the tool on the
 * input drawing, parses the file the tool writes into a map from handle to bytes, and attaches
 * that map to the CadDocument. Get looks up a region's handle or throws. Failures in Prepare
 * become warnings and leave no cache entry.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using ACadSharp;
using ACadSharp.Entities;
using ACadSharp.Tables;

namespace JalbeDex.DwgBridge;
internal static class AcisRecovery
{
    private sealed record Payloads(IReadOnlyDictionary<ulong, byte[]> Values);
    /// <summary>
    /// Each cached map lives only as long as its document, with no explicit removal.
    /// </summary>
    private static readonly ConditionalWeakTable<CadDocument, Payloads> Cache = new();
    internal static byte[] Get(Region region)
    {
        if (region.Document != null && Cache.TryGetValue(region.Document, out var cached) && cached.Values.TryGetValue(region.Handle, out var payload)) return payload;
        throw new InvalidDataException("REGION ACIS payload unavailable");
    }
    internal static void Prepare(CadDocument document, string input, ulong request)
    {
        if (!document.BlockRecords.Any(b => b.Entities.Any(e => e is Region))) return;
        // JALBEDEX_ACIS_BRIDGE overrides the default path under the application's tools folder.
        var tool = Environment.GetEnvironmentVariable("JALBEDEX_ACIS_BRIDGE") ?? Path.Combine(AppContext.BaseDirectory, "tools", "acisbridge", OperatingSystem.IsWindows() ? "JalbeDex.AcisBridge.exe" : "JalbeDex.AcisBridge");
        if (!File.Exists(tool)) { Diagnostics.Warn(request, "acis_recovery", "ACIS recovery reader not found; REGION losses remain explicit"); return; }
        var output = Path.Combine(Path.GetTempPath(), "jalbedex-acis-" + Guid.NewGuid().ToString("N") + ".bin");
        try
        {
            var startInfo = new ProcessStartInfo(tool) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true };
            startInfo.ArgumentList.Add(input); startInfo.ArgumentList.Add(output);
            using (var process = Process.Start(startInfo) ?? throw new IOException("Cannot start ACIS recovery reader"))
            {
                // Standard error is drained asynchronously before the wait, so a full pipe cannot
                // stall the tool while this thread blocks.
                var readError = process.StandardError.ReadToEndAsync();
                if (!process.WaitForExit(60000)) { process.Kill(true); throw new IOException("ACIS recovery reader timed out"); }
                if (process.ExitCode != 0) throw new IOException("ACIS recovery reader: " + readError.GetAwaiter().GetResult());
                if (new FileInfo(output).Length > 128 * 1024 * 1024) throw new InvalidDataException("ACIS recovery file exceeds bound");
                using var reader = new BinaryReader(File.OpenRead(output), Encoding.UTF8);
                // The file holds an 8-byte marker, a count of at most 100000, then for each entry
                // a handle, a length of at most 64 MiB and that many bytes, with nothing after.
                if (!reader.ReadBytes(8).SequenceEqual(Encoding.ASCII.GetBytes("TSACIS01"))) throw new InvalidDataException("Invalid ACIS recovery header");
                var count = reader.ReadInt32(); if (count is < 0 or > 100000) throw new InvalidDataException("Invalid ACIS recovery count");
                var values = new Dictionary<ulong, byte[]>();
                for (var i = 0; i < count; i++)
                {
                    var handle = reader.ReadUInt64(); var length = reader.ReadInt32();
                    if (length <= 0 || length > 67_108_864 || length > reader.BaseStream.Length - reader.BaseStream.Position) throw new InvalidDataException("Invalid ACIS recovery length");
                    values.Add(handle, reader.ReadBytes(length));
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length) throw new InvalidDataException("ACIS recovery trailing data");
                // A duplicate handle in values.Add, or a second Cache.Add for the same document,
                // throws and ends up as a warning.
                Cache.Add(document, new(values)); Diagnostics.Info(request, "acis_recovery", $"source_payloads={values.Count}; primary_decoder=3.6.12; isolated_reader=3.6.51");
            }
        }
        catch (Exception ex) { Diagnostics.Warn(request, "acis_recovery", ex.Message); }
        finally { try { File.Delete(output); } catch { } }
    }
}
