/*
 * Reads newline-delimited JSON progress reports from a worker stream on a background task and
 * checks each against the session, the profile and the previously accepted report. The latest
 * accepted frame is published through a lock-guarded view. The first fault sticks and stops
 * further acceptance, and the view is marked ended when reading stops. A separate helper builds a
 * plain-language summary of the packaged standard test from a definition whose SHA-256 must match
 * the pinned hash.
 */
namespace GpuWindows;

using System.Text;
using System.Text.Json;

/// <summary>Adversarially verifies an untrusted worker's bounded (4 KiB with its LF) live UTF-8 reports.</summary>
public sealed class LiveStreamReader
{
	public const string Version = "gpuverify-live-v1";
	public const int MaxLineBytes = 4096;
	private readonly object gate = new();
	private readonly string session, profile;
	private readonly bool synthetic;
	/// <summary>
	/// Replaced as a whole on each accepted frame, so readers of View never see a half-updated
	/// state.
	/// </summary>
	private LiveView view = new(null, DateTimeOffset.UtcNow, null, false);
	public LiveView View { get { lock (gate) return view; } }
	public Task Completion { get; }
	/// <summary>
	/// These fields describe the last accepted frame and are touched only by the Drain task. A
	/// sequence of 0 means nothing has been accepted yet.
	/// </summary>
	private long sequence;
	private long elapsed, words, errors, coalesced;
	private long? sampleTime;
	private string phase = "starting";
	private LiveProgress? progress;
	private bool terminal;

	public LiveStreamReader(Stream input, string session, string profile, bool synthetic = false)
	{
		// The session must be exactly 32 lowercase hex characters, so uppercase hex is rejected.
		if (session.Length != 32 || session.Any(c => !char.IsAsciiHexDigitLower(c))
			|| profile is not ("consumer_quick" or "consumer_extended" or "sustained" or "thorough_v1" or "thorough_exposure_v4")) throw new ArgumentException("Invalid live session/profile.");
		this.session = session; this.profile = profile; this.synthetic = synthetic;
		// Reading starts as soon as the object is constructed. The listed exception types end up
		// as faults rather than as a faulted Completion.
		Completion = Task.Run(() => Drain(input));
	}
	/// <summary>
	/// Keeps the earliest reason; later faults never overwrite it.
	/// </summary>
	private void Fault(string reason) { lock (gate) view = view with { Fault = view.Fault ?? reason }; }
	private void Drain(Stream input)
	{
		try
		{
			// Holds at most 4095 content bytes, so a line plus its LF fits in MaxLineBytes.
			var canonicalLine = new List<byte>(MaxLineBytes);
			var chunk = new byte[MaxLineBytes]; bool overflow = false;
			int count;
			while ((count = input.Read(chunk, 0, chunk.Length)) > 0)
				for (int i = 0; i < count; i++)
				{
					byte b = chunk[i];
					// When the 4096th non-LF byte of a line arrives, the line is faulted and
					// dropped, and bytes are skipped until the next LF.
					if (b != (byte)'\n') { if (!overflow) { if (canonicalLine.Count >= MaxLineBytes - 1) { Fault("LIVE_MESSAGE_TOO_LARGE"); canonicalLine.Clear(); overflow = true; } else canonicalLine.Add(b); } continue; }
					// The LF itself is not passed on. Once any fault exists, later lines are
					// ignored.
					if (!overflow && View.Fault == null) { try { Accept(canonicalLine.ToArray()); } catch (Exception ex) when (ex is IOException or JsonException or InvalidOperationException or OverflowException or KeyNotFoundException or ArgumentException) { Fault("LIVE_INCOMPATIBLE_MESSAGE"); } }
					canonicalLine.Clear(); overflow = false;
				}
			// Bytes left without a closing LF mean the stream ended mid-line.
			if (canonicalLine.Count != 0 || overflow) Fault("LIVE_TRUNCATED_MESSAGE");
			if (!terminal) Fault("LIVE_DISCONNECTED_BEFORE_TERMINAL");
		}
		catch (Exception ex) when (ex is IOException or ObjectDisposedException or JsonException or InvalidOperationException or OverflowException or KeyNotFoundException or ArgumentException)
		{ Fault("LIVE_INVALID_OR_DISCONNECTED"); }
		finally { lock (gate) view = view with { Ended = true }; }
	}
	/// <summary>
	/// Requires exactly the listed property names in any order, with none missing, extra or
	/// repeated. JsonDocument keeps duplicate keys, which the Distinct check catches.
	/// </summary>
	private static void Shape(JsonElement element, string[] names)
	{
		var actual = element.EnumerateObject().Select(p => p.Name).ToArray();
		if (actual.Length != names.Length || actual.Distinct().Count() != names.Length || names.Any(n => !actual.Contains(n))) throw new IOException("Invalid live shape.");
	}
	private void Accept(byte[] bytes)
	{
		using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 8 });
		var root = document.RootElement;
		// The exact shape is checked before deserializing, so extra or duplicate keys are rejected
		// no matter how the deserializer would treat them.
		Shape(root, ["schemaVersion", "sessionId", "sequence", "elapsedMs", "kind", "profile", "synthetic", "phase", "progress", "checkedWords", "errorsObserved", "metrics", "coalescedUpdates", "execution", "evidenceReady", "terminationConfirmed", "exitCode"]);
		Shape(root.GetProperty("progress"), ["unit", "completed", "total"]);
		Shape(root.GetProperty("metrics"), ["sampledUnixMs", "coreTempC", "utilizationPercent", "boardPowerMw"]);
		var f = JsonSerializer.Deserialize<LiveFrame>(bytes, Contract.Json) ?? throw new IOException();
		// Each sequence must be exactly one more than the last, the counters never decrease, and
		// nothing is accepted after a terminal frame. Numbers must fall in 0..2^53−1, with a
		// missing sample time counted as 0.
		if (f.SchemaVersion != Version || f.SessionId != session || f.Profile != profile || f.Synthetic != synthetic || terminal
			|| f.Sequence != sequence + 1 || f.ElapsedMs < elapsed || f.CheckedWords < words || f.ErrorsObserved < errors || f.CoalescedUpdates < coalesced
			|| new[] { f.Sequence, f.ElapsedMs, f.CheckedWords, f.ErrorsObserved, f.CoalescedUpdates, f.Progress.Completed, f.Metrics.SampledUnixMs ?? 0 }.Any(n => n is < 0 or > 9_007_199_254_740_991))
			throw new IOException("Invalid live binding/order/count.");
		// The first frame must be "started" in phase "starting" at elapsed 0, and no later frame
		// may be "started".
		if (!(f.Kind is "started" or "update" or "terminal") || (sequence == 0 ? f.Kind != "started" || f.Phase != "starting" || f.ElapsedMs != 0 : f.Kind == "started")) throw new IOException("Invalid live lifecycle.");
		// consumer_quick and consumer_extended share the final list.
		var phases = profile == "thorough_v1" ? new[] { "starting", "preflight", "broad_memory", "targeted_memory", "diverse_compute", "graphics", "transfer", "transitions", "recovery", "finalizing" }
			: profile == "thorough_exposure_v4" ? new[] { "starting", "preflight", "compute", "memory", "graphics", "fp32", "finalizing" }
			: profile == "sustained" ? new[] { "starting", "preflight", "idle", "calibration", "compute", "memory", "mixed", "recovery", "finalizing" }
			: new[] { "starting", "preflight", "compute", "vram", "render", "finalizing" };
		// Phases may repeat or skip ahead but never go back. For example, sustained going from
		// compute (index 4) to idle (index 2) is rejected.
		if (!phases.Contains(f.Phase) || Array.IndexOf(phases, f.Phase) < Array.IndexOf(phases, phase)) throw new IOException("Invalid live phase order.");
		// A null Total passes these comparisons. Unit "none" requires a null Total and Completed
		// 0.
		if (!(f.Progress.Unit is "none" or "elapsed_ms" or "patterns" or "frames") || f.Progress.Total is <= 0 or > 9_007_199_254_740_991 || f.Progress.Completed > f.Progress.Total || (f.Progress.Unit == "none" && (f.Progress.Total != null || f.Progress.Completed != 0))) throw new IOException("Invalid live denominator.");
		// Within one phase that has a real unit, the unit and total stay fixed and Completed
		// cannot fall. A phase change resets this.
		if (progress != null && phase == f.Phase && progress.Unit != "none" && (progress.Unit != f.Progress.Unit || progress.Total != f.Progress.Total || f.Progress.Completed < progress.Completed)) throw new IOException("Nonmonotonic live phase progress.");
		// Null readings compare false and pass. Sample time may not go backwards or run more than
		// 3 s ahead of the local clock.
		if (f.Metrics.CoreTempC > 150 || f.Metrics.UtilizationPercent > 100 || f.Metrics.BoardPowerMw > 10_000_000 || (sampleTime is long seen && f.Metrics.SampledUnixMs < seen) || f.Metrics.SampledUnixMs > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + 3000) throw new IOException("Invalid live telemetry.");
		bool expectedUnit = f.Progress.Unit switch { "none" => true, "patterns" => f.Phase == "vram" && profile != "sustained", "frames" => f.Phase == "render" && profile != "sustained", "elapsed_ms" => profile == "sustained" ? f.Phase is "idle" or "calibration" or "compute" or "memory" or "mixed" or "recovery" : f.Phase == "compute", _ => false };
		// Thorough profiles only report progress as "none".
		if ((profile is "thorough_v1" or "thorough_exposure_v4") && f.Progress.Unit != "none") throw new IOException("Invalid engineering live progress unit.");
		if (!expectedUnit) throw new IOException("Invalid live unit/phase.");
		if (f.Kind == "terminal")
		{
			// A terminal frame must be in "finalizing", have a known execution result and an exit
			// code, and may claim evidence only with termination confirmed.
			if (f.Phase != "finalizing" || f.Execution is not ("completed" or "timed_out" or "incomplete" or "interrupted" or "unsupported" or "worker_failed" or "stopped" or "operational_failure" or "error")
				|| f.ExitCode == null || (f.EvidenceReady && !f.TerminationConfirmed)) throw new IOException("Invalid live terminal.");
			terminal = true;
		}
		else if (f.Execution != null || f.ExitCode != null || f.EvidenceReady || f.TerminationConfirmed)
			throw new IOException("Early live termination claim.");
		// State is committed only after every check passes. A null sample time keeps the previous
		// one for the next comparison.
		sequence = f.Sequence; elapsed = f.ElapsedMs; words = f.CheckedWords; errors = f.ErrorsObserved; coalesced = f.CoalescedUpdates; phase = f.Phase; progress = f.Progress; sampleTime = f.Metrics.SampledUnixMs ?? sampleTime;
		lock (gate) view = new(f, DateTimeOffset.UtcNow, null, false);
	}
}

public static class OwnerStandardSummary
{
	public const string BeforeConnection = "Choose your listing to see its required checks.";
	/// <summary>
	/// The hash covers the UTF-8 bytes of the definitionJson string, re-read after the pins, so a
	/// file swapped between the two reads is caught. Minutes use integer division, so 930 seconds
	/// gives 15.
	/// </summary>
	public static string Read(string directory)
	{
		var pins = PackagedStandardIdentity.Read(directory);
		using var wrapper = JsonDocument.Parse(Contract.BoundedText(Path.Combine(directory, PackagedStandardIdentity.FileName), PackagedStandardIdentity.MaximumBytes));
		string definition = wrapper.RootElement.GetProperty("definitionJson").GetString() ?? throw new IOException("Missing packaged definition.");
		if (Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(definition))).ToLowerInvariant() != pins.DefinitionSha256) throw new IOException("Packaged definition changed while reading.");
		using var document = JsonDocument.Parse(definition);
		var root = document.RootElement;
		return Build(root.GetProperty("cycles").GetInt32(), root.GetProperty("deadlineSeconds").GetInt32() / 60);
	}
	/// <summary>
	/// Uses fixed values of 3 cycles and 15 minutes behind a SYNTHETIC label, with no file read.
	/// </summary>
	public static string SyntheticExample() => "SYNTHETIC — Illustrative only; no listing connected.\n\n" + Build(3, 15);
	private static string Build(int cycles, int minutes) =>
		$"Standard verification: {cycles} checked cycles of idle, compute, GPU memory, mixed compute/memory and recovery checks. The test has a {minutes}-minute limit; this is a safety bound, not an estimated finish time.\n\n" +
		"Checks calculated results and GPU memory patterns for errors, and records test measurements, GPU readings, timing and completion status. Results remain client-reported and unverified; they do not establish hardware health.\n\n" +
		"Results stay on this computer until you choose to share them. The website determines eligibility for a listing report; completing these checks does not issue or publish one.";
}
public sealed record StandardIdentityPins(string ClientVersion, string WorkerSha256, string DefinitionSha256, string ProfileVersion = "standard_v1");
public sealed class PackagedStandardIdentityException : IOException
{
	/// <summary>
	/// The message includes the enum name of the code.
	/// </summary>
	public PackagedStandardIdentityException(PackagedStandardIdentityError code) : base("Packaged Standard identity unavailable: " + code + ".") => Code = code;
	public PackagedStandardIdentityError Code { get; }
}
