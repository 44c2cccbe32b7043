/*
 * Reads the command line from left to right into one Arguments object. Every option except the
 * --bounded-memory flag takes the next argument as its value, and a repeated option keeps its last
 * value.
 */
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
            // This flag takes no value, so it is tested before the length check and may be the
            // last argument.
            if (args[i] == "--bounded-memory") { result.BoundedMemory = true; continue; }
            // An option that needs a value but comes last has nothing to read, so the whole line
            // is rejected. For example, "--input a --output" returns null once it reaches
            // --output.
            if (i + 1 >= args.Length) return null;
            string option = args[i], value = args[++i];
            switch (option)
            {
                case "--input": result.Input = value; break;
                case "--output": result.Output = value; break;
                case "--diagnostics-log": result.DiagnosticsLog = value; break;
                case "--heartbeat": result.Heartbeat = value; break;
                case "--error-log": result.ErrorLog = value; break;
                // NumberStyles.None accepts digits only, so a sign, spaces or separators fail the
                // when clause and fall through to default. TryParse writes directly into the
                // field.
                case "--request-id" when ulong.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.RequestId): break;
                case "--workers" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.Workers): break;
                // Only the syntax is checked here: 0 is accepted, while a value above int.MaxValue
                // fails TryParse and rejects the line.
                case "--batch-entities" when int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result.BatchEntities): break;
                default: return null;
            }
        }
        // An empty value, as in --input "", counts as missing.
        return result.Input.Length > 0 && result.Output.Length > 0 ? result : null;
    }
}
