/*
 * Writes JSON diagnostic lines to the console and to an optional trace file. It also keeps a
 * heartbeat file refreshed once a second with the current request, phase and process memory
 * figures. A single lock guards the trace writer and all heartbeat state, so timer callbacks,
 * phase changes and log lines from different threads take turns. StartHeartbeat returns a lease;
 * disposing it stops the timer and clears the path, after which phase updates write nothing.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace JalbeDex.DwgBridge;

internal static class Diagnostics
{
    private static readonly object Gate = new();
    private static string? heartbeatPath;
    private static ulong heartbeatRequest;
    private static string heartbeatPhase = "startup";
    private static Timer? heartbeatTimer;
    private static StreamWriter? traceWriter;

    public static void StartTrace(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        lock (Gate)
        {
            try
            {
                // FileMode.Create truncates any earlier trace. If opening fails, tracing is left
                // off instead of throwing.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                traceWriter?.Dispose();
                traceWriter = new StreamWriter(
                    new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read),
                    new UTF8Encoding(false)) { AutoFlush = true };
            }
            catch
            {
                traceWriter = null;
            }
        }
    }

    private static void Emit(ulong id, string level, string code, string message)
    {
        // The line is serialized before taking the lock, so the lock covers only the write. The
        // console copy is written whether or not a trace file is open.
        string line = JsonSerializer.Serialize(new { id, level, code, message });
        lock (Gate)
        {
            try { traceWriter?.WriteLine(line); }
            catch { }
        }
        Console.WriteLine(line);
    }

    public static void Info(ulong id, string code, string message) => Emit(id, "info", code, message);

    public static void Warn(ulong id, string code, string message) => Emit(id, "warning", code, message);

    public static void Error(ulong id, string code, string message) => Emit(id, "error", code, message);

    public static void Memory(ulong id, string code, string message)
    {
        try
        {
            using Process process = Process.GetCurrentProcess();
            GCMemoryInfo info = GC.GetGCMemoryInfo();
            // Ratio of current memory load to the GC high-load threshold; for example, a load of 6
            // GB against an 8 GB threshold gives 0.750. It is 0 when no threshold is reported.
            double pressure = info.HighMemoryLoadThresholdBytes > 0
                ? (double)info.MemoryLoadBytes / info.HighMemoryLoadThresholdBytes
                : 0.0;
            Emit(id, "info", code,
                $"{message}; private={process.PrivateMemorySize64}; working={process.WorkingSet64}; gc_heap={GC.GetTotalMemory(false)}; memory_pressure={pressure:F3}");
        }
        catch
        {
            // If any process or GC query fails, the message is still logged, just without figures.
            Emit(id, "info", code, message);
        }
    }

    public static void SetHeartbeatPhase(ulong requestId, string? phase)
    {
        if (string.IsNullOrWhiteSpace(phase)) return;
        TouchHeartbeat(requestId, phase);
    }

    public static IDisposable StartHeartbeat(ulong requestId, string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return new Lease(false);
        lock (Gate)
        {
            heartbeatRequest = requestId;
            heartbeatPath = path;
            heartbeatPhase = "startup";
            heartbeatTimer?.Dispose();
            // A due time of zero writes a heartbeat at once. The callback passes a null phase, so
            // it keeps whatever phase was last set.
            heartbeatTimer = new Timer(_ => TouchHeartbeat(requestId, null), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
        }
        return new Lease(true);
    }

    private static void TouchHeartbeat(ulong requestId, string? phase)
    {
        lock (Gate)
        {
            // Drops a callback or phase update that belongs to a request other than the current
            // one, or that arrives after a lease cleared the path.
            if (heartbeatPath == null || heartbeatRequest != requestId) return;
            if (!string.IsNullOrWhiteSpace(phase)) heartbeatPhase = phase;
            try
            {
                using Process process = Process.GetCurrentProcess();
                string json = JsonSerializer.Serialize(new
                {
                    requestId,
                    phase = heartbeatPhase,
                    timestamp = DateTimeOffset.UtcNow,
                    workingSet = process.WorkingSet64,
                    privateBytes = process.PrivateMemorySize64,
                    gcHeap = GC.GetTotalMemory(false),
                    gen0 = GC.CollectionCount(0),
                    gen1 = GC.CollectionCount(1),
                    gen2 = GC.CollectionCount(2),
                    threads = process.Threads.Count
                });
                // Writing to a temporary file and then moving it over the target lets a reader get
                // a complete JSON file rather than a half-written one.
                string temp = heartbeatPath + ".tmp";
                File.WriteAllText(temp, json);
                File.Move(temp, heartbeatPath, true);
            }
            catch
            {
            }
        }
    }

    private sealed class Lease : IDisposable
    {
        private bool active;

        public Lease(bool active)
        {
            this.active = active;
        }

        public void Dispose()
        {
            // A lease made for a blank path never started a timer, so disposing it leaves the
            // heartbeat state alone.
            if (!active) return;
            lock (Gate)
            {
                heartbeatTimer?.Dispose();
                heartbeatTimer = null;
                heartbeatPath = null;
            }
        }
    }
}
