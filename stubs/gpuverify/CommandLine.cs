// Stand-in for the bundled GPU worker gpuverify.exe: strict parsing of the flags the app sends.
// Every command declares the flags it accepts; an unknown, repeated or malformed flag is a usage
// error (exit 64), so a change in the app's command lines shows up instead of being ignored.
using System.Globalization;

namespace GpuVerifyStandIn;

internal sealed class UsageException(string message) : Exception(message);

/// <summary>One accepted flag: a switch, or a flag followed by exactly one value.</summary>
internal sealed record Flag(string Name, bool TakesValue, bool Required = false);

internal sealed class Options
{
    private readonly Dictionary<string, string?> values = new(StringComparer.Ordinal);

    /// <summary>Parses args[1..] (args[0] is the command) against the command's flag table.</summary>
    public static Options Parse(string[] args, IReadOnlyList<Flag> flags)
    {
        var options = new Options();
        var known = flags.ToDictionary(flag => flag.Name, StringComparer.Ordinal);
        for (var index = 1; index < args.Length; index++)
        {
            var name = args[index];
            if (!known.TryGetValue(name, out var flag)) throw new UsageException($"{args[0]}: unknown argument '{name}'.");
            if (options.values.ContainsKey(name)) throw new UsageException($"{args[0]}: '{name}' given twice.");
            string? value = null;
            if (flag.TakesValue)
            {
                if (index + 1 >= args.Length || args[index + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new UsageException($"{args[0]}: '{name}' needs a value.");
                value = args[++index];
            }
            options.values.Add(name, value);
        }
        foreach (var flag in flags.Where(flag => flag.Required && !options.values.ContainsKey(flag.Name)))
            throw new UsageException($"{args[0]}: '{flag.Name}' is required.");
        return options;
    }

    public bool Has(string name) => values.ContainsKey(name);

    public string? Text(string name) => values.TryGetValue(name, out var value) ? value : null;

    public int Int(string name, int min, int max)
    {
        var text = Text(name) ?? throw new UsageException($"'{name}' is required.");
        // Plain decimal digits only: no sign, spaces, or exponent.
        if (text.Length is 0 or > 9 || !text.All(c => c is >= '0' and <= '9')
            || !int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var value) || value < min || value > max)
            throw new UsageException($"'{name}' must be an integer from {min} to {max}.");
        return value;
    }

    /// <summary>
    /// The live flags come as a pair: --events-jsonl asks for gpuverify-live-v1 frames on stdout,
    /// --session-id names the app's session (32 lowercase hex digits). Null when neither is given.
    /// </summary>
    public string? LiveSession()
    {
        var session = Text("--session-id");
        if (Has("--events-jsonl") != (session is not null)) throw new UsageException("'--events-jsonl' and '--session-id' go together.");
        if (session is not null && (session.Length != 32 || session.Any(c => c is not ((>= '0' and <= '9') or (>= 'a' and <= 'f')))))
            throw new UsageException("'--session-id' must be 32 lowercase hex digits.");
        return session;
    }

    /// <summary>The evidence folder; created by the run, and refused if it already holds anything.</summary>
    public string Output()
    {
        var output = Text("--output");
        if (string.IsNullOrWhiteSpace(output)) throw new UsageException("'--output' needs a folder.");
        return Path.GetFullPath(output);
    }

    public static readonly Flag Device = new("--device", true, true);
    public static readonly Flag OutputFolder = new("--output", true, true);
    public static readonly Flag ConfirmIdle = new("--confirm-idle", false, true);
    public static readonly Flag NoNetwork = new("--no-network", false, true);
    public static readonly Flag EventsJsonl = new("--events-jsonl", false);
    public static readonly Flag SessionId = new("--session-id", true);
}
