/*
 * Reads a DWG file, gathers the ACIS bytes of every Region entity across all block records, and
 * writes them, keyed by entity handle, to a binary file. Output is built in a ".partial" file and
 * moved over the destination only after a full flush. Exit codes are 0 for success, 2 for a wrong
 * argument count, 3 for any failure, and 4 for a self-test version mismatch.
 */
using System.Text;
using ACadSharp.Entities;
using ACadSharp.IO;

return Run(args);

static int Run(string[] args)
{
    if (args.Length == 1 && args[0] == "--selftest") {
        Console.WriteLine($"JalbeDex isolated ACIS reader {typeof(Region).Assembly.GetName().Version}; protocol TSACIS01");
        return typeof(Region).Assembly.GetName().Version is { } version && version.ToString().StartsWith("3.6.51.") ? 0 : 4;
    }
    if (args.Length != 2) return 2;
    var destination = Path.GetFullPath(args[1]);
    var temporary = destination + ".partial";
    try {
        // ACadSharp parses the DWG. Only ACIS-bearing Region entities cross
        // this boundary; unsupported DWG objects do not leave the process.
        using var reader = new DwgReader(args[0]);
        var document = reader.Read();
        var records = new Dictionary<ulong, byte[]>();
        long total = 0;
        foreach (Region region in document.BlockRecords.SelectMany(block => block.Entities.OfType<Region>())) {
            var data = region.AcisData ?? Array.Empty<byte>();
            // A Region without inline ACIS bytes falls back to the document's data storage, looked
            // up by the same handle.
            if (data.Length == 0 && document.DataStorage != null && document.DataStorage.TryGetDataByHandle(region.Handle, out var stored)) data = stored;
            if (data.Length == 0) continue;
            total += data.Length;
            // The limits are 64 MiB per region and 128 MiB in total; the exception leads to exit
            // code 3.
            if (data.Length > 64 << 20 || total > 128 << 20) throw new InvalidDataException("ACIS recovery byte bound exceeded");
            records.Add(region.Handle, data);
        }
        using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
        using (var writer = new BinaryWriter(stream, Encoding.UTF8)) {
            // The layout is 8 magic bytes, an int32 count, then a ulong handle, an int32 length
            // and the bytes for each record, in ascending handle order.
            writer.Write(Encoding.ASCII.GetBytes("TSACIS01"));
            writer.Write(records.Count);
            foreach (var kv in records.OrderBy(x => x.Key)) {
                writer.Write(kv.Key);
                writer.Write(kv.Value.Length);
                writer.Write(kv.Value);
            }
            writer.Flush();
            // Flushing to disk before the move keeps the destination from ever holding a truncated
            // file.
            stream.Flush(true);
        }
        File.Move(temporary, destination, true);
        return 0;
    } catch (Exception error) {
        Console.Error.WriteLine($"{error.GetType().Name}: {error.Message}");
        // Removing the leftover lets the next run's CreateNew succeed.
        try { File.Delete(temporary); } catch { }
        return 3;
    }
}
