using System.Globalization;

namespace JalbeDex.DwgBridge;

/// <summary>
/// The options of the main conversion. Parse answers null for an unknown option, a missing or
/// malformed value, or a missing --input or --output.
/// </summary>
internal sealed class Arguments
{
    public string Input = string.Empty;
    public string Output = string.Empty;
    public ulong RequestId;
    /// <summary>0 lets the normalizer choose one worker per processor.</summary>
    public int Workers;
    public bool BoundedMemory;
    public int BatchEntities = 4096;
    public string? DiagnosticsLog;
    public string? Heartbeat;
    public string? ErrorLog;

    public static Arguments? Parse(string[] args)
    {
        var result = new Arguments();
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--bounded-memory") { result.BoundedMemory = true; continue; }
            if (i + 1 >= args.Length) return null;
            string value = args[++i];
            bool ok = args[i - 1] switch
            {
                "--input" => (result.Input = value).Length > 0,
                "--output" => (result.Output = value).Length > 0,
                "--request-id" => ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.RequestId),
                "--workers" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.Workers),
                "--batch-entities" => int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.BatchEntities) && result.BatchEntities > 0,
                "--diagnostics-log" => (result.DiagnosticsLog = value).Length > 0,
                "--heartbeat" => (result.Heartbeat = value).Length > 0,
                "--error-log" => (result.ErrorLog = value).Length > 0,
                _ => false,
            };
            if (!ok) return null;
        }
        return result.Input.Length > 0 && result.Output.Length > 0 ? result : null;
    }
}
