/*
 * Turns a JSON evidence projection into a plain-text GPU self-test report. Format first checks the
 * projection: its size, schema, badge flag and report kind. It then writes the headline lines
 * through Text lookup tables and takes the mandatory check list from RequiredChecks. Standard
 * reports also pass the stricter ValidateStandard rules. Next it writes one section per mandatory
 * check, in list order, with metric values shaped by ReadableValue. Failures found by its own
 * checks raise IOException. A missing property or a wrong JSON kind surfaces as the exceptions
 * JsonDocument raises, while an unknown headline code falls back to a fixed phrase.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace GpuWindows;

public static class ReportFormatter
{
    public static string Format(string projection)
    {
        // The limit counts UTF-16 characters (1,048,576) and runs before parsing, so an oversized
        // input is never parsed.
        if (projection.Length > 1_048_576) throw new IOException("Projection exceeds limit.");
        using var document = JsonDocument.Parse(projection);
        var root = document.RootElement;
        var version = root.GetProperty("schemaVersion");
        // badgeEligible must be a JSON boolean, or GetBoolean throws, and a true value is rejected
        // just like any schema string other than the v1 one.
        if (version.GetString() != "windows-gui-result-v1" || root.GetProperty("badgeEligible").GetBoolean()) throw new IOException("Incompatible evidence projection.");
        var sb = new StringBuilder("GPU Self-Test Report\r\nSelf-Tested / unverified • unsigned • not support-approved\r\n");
        // Codes missing from a table do not throw: Text returns its fallback phrase instead.
        sb.AppendLine("Execution: " + Text(root, "execution", ("completed", "Completed"), ("interrupted", "Interrupted; retained checks may be partial"), ("incomplete", "Incomplete; retained checks may be partial"), ("stopped", "Stopped before completion"), ("timed_out", "Deadline reached"), ("worker_failed", "Worker failed"), ("operational_failure", "Operational failure"), ("unsupported", "Prerequisites not supported")));
        sb.AppendLine("Correctness: " + Text(root, "correctness", ("PASS", "No errors detected in checked outputs"), ("not_measured", "Not measured"), ("no_mismatches_observed", "No mismatch observed in checked outputs"), ("no_mismatch_observed", "No mismatch observed in checked outputs"), ("FAIL", "Detected mismatch; retained even if execution later failed"), ("mismatch_observed", "Detected mismatch; retained even if execution later failed"), ("INCOMPLETE", "Incomplete; no passing conclusion"), ("not_assessed", "Not assessed"), ("NOT_SUPPORTED", "Not supported")));
        sb.AppendLine("Workload adequacy: " + Text(root, "adequacy", ("adequate", "Met the defined load criteria"), ("insufficient", "Did not meet the defined load criteria"), ("inadequate", "Did not meet the defined load criteria"), ("undetermined", "Undetermined"), ("incomplete", "Incomplete; required load windows were not completed"), ("insufficient_telemetry", "Insufficient telemetry to assess the defined load"), ("insufficient_load", "Did not meet the defined load criteria"), ("not_assessed", "Not assessed; no load conclusion"), ("not_established", "Physical stress not established; measured exposure only"), ("Not assessed by quick/extended harness", "Not assessed by this harness")));
        sb.AppendLine("Assurance: Client-reported, unverified and unsigned.");
        sb.AppendLine(root.GetProperty("terminationConfirmed").GetBoolean() ? "Worker termination: Confirmed." : "Worker termination: Unknown; another run must remain blocked until resolved.");
        var kind = root.GetProperty("kind").GetString();
        // A missing or unknown kind hits the discard arm in RequiredChecks and throws before any
        // check is read.
        var mandatory = RequiredChecks(kind!);
        if (kind == "standard") ValidateStandard(root);

        var results = root.GetProperty("checks").EnumerateArray().ToArray();
        // Three rules: no more entries than mandatory ids, every test name must be a mandatory id,
        // and no name may repeat. For example, harness checks [compute, compute] give 1 distinct
        // against a length of 2, so the input is rejected. Checks that are absent are allowed.
        if (results.Length > mandatory.Length || results.Any(c => !mandatory.Contains(c.GetProperty("test").GetString())) || results.Select(c => c.GetProperty("test").GetString()).Distinct().Count() != results.Length)
            throw new IOException("Invalid checks.");
        // The loop walks the mandatory list rather than the results, so section order is fixed and
        // an absent check still gets a section.
        foreach (var id in mandatory)
        {
            sb.AppendLine();
            // Of the non-cycle ids RequiredChecks can yield, only recovery reaches the discard
            // arm.
            sb.AppendLine(id.StartsWith("cycle_", StringComparison.Ordinal) ? StandardLabel(id) : id switch
            {
                "correctness_suite" => "Numeric and graphics correctness suite", "compute" => "Integer compute", "preflight" => "Idle preflight observation",
                "broad_memory" => "Broad virtual memory checks", "targeted_memory" => "Targeted virtual memory checks",
                "diverse_compute" => "Diverse compute outputs", "graphics" => "Graphics outputs", "fp32" => "FP32 outputs", "transfer" => "Transfer outputs", "transitions" => "Load transitions",
                "vram" or "memory" => "Allocated memory", "render" => "Minimal graphics", "idle" => "Idle baseline", "calibration" => "Workload calibration", "mixed" => "Mixed compute and memory", _ => "Recovery observation"
            });
            // FirstOrDefault yields default(JsonElement), whose ValueKind is Undefined, when no
            // entry matches, so this pattern separates found from absent.
            if (results.FirstOrDefault(c => c.GetProperty("test").GetString() == id) is { ValueKind: not JsonValueKind.Undefined } check)
            {
                sb.AppendLine(Text(check, "status", ("PASS", "PASS — specified checks completed without detected errors"), ("FAIL", "FAIL — a mismatch was detected"), ("INCOMPLETE", "INCOMPLETE — checks did not establish completion"), ("NOT_SUPPORTED", "NOT SUPPORTED — prerequisites unavailable")));
                // This array's order sets the metric line order; keys missing from the check are
                // skipped without output.
                foreach (var (key, label) in new (string, string)[] { ("errors", "Detected errors"), ("checkedWords", "Cumulative words checked"), ("checkedValues", "Cumulative values checked"), ("uniqueCheckedBytes", "Unique virtual bytes checked"), ("repeatedCheckedBytes", "Repeated bytes checked"), ("retainedCheckedBytes", "Retained bytes checked"), ("submittedBatches", "Submitted batches"), ("comparedBatches", "Compared batches"), ("verifiedBatches", "Verified batches"), ("mismatchBatches", "Mismatch batches"), ("deviceNs", "Measured device time (ns)"), ("peakPending", "Peak pending batches"), ("wallNs", "Stream host wall time (ns)"), ("submissionNs", "Submission time (ns)"), ("mappingWaitNs", "Mapping wait time (ns)"), ("cpuComparisonNs", "Comparison worker elapsed sum (ns)"), ("admissionStallNs", "Admission stall time (ns)"), ("checkedBytes", "Cumulative bytes checked"), ("uniqueAllocatedBytes", "Virtual allocation bytes"), ("checkedPixels", "Pixels checked"), ("patterns", "Patterns completed"), ("patternCount", "Recorded pattern observations"),
                    ("targetRegionCount", "Target virtual regions"),
                    ("completedPasses", "Completed passes"), ("elapsedMs", "Observed duration (ms)"), ("requestedMs", "Requested duration (ms)"),
                    ("peakCoreTempC", "Peak core temperature (°C)"), ("meanPowerMw", "Mean board power (mW)") })
                {
                    if (!check.TryGetProperty(key, out var exact))
                        continue;
                    // An explicit JSON null is printed as unavailable instead of being rejected.
                    if (exact.ValueKind == JsonValueKind.Null)
                    {
                        sb.AppendLine(label + ": unavailable");
                        continue;
                    }
                    // Only a list made entirely of the six known pattern names is printed as text;
                    // an empty array passes All and prints an empty list. Any other array falls
                    // through to the number check and throws.
                    if (key == "patterns" && exact.ValueKind == JsonValueKind.Array && exact.EnumerateArray().All(p => p.ValueKind == JsonValueKind.String && new[] { "zero", "ones", "address-mix", "alternating-aa", "alternating-55", "inverse-mix" }.Contains(p.GetString())))
                    {
                        sb.AppendLine(label + ": " + string.Join(", ", exact.EnumerateArray().Select(p => p.GetString())));
                        continue;
                    }
                    // Each remaining metric must be a finite, non-negative number; for example, -1
                    // or a quoted string throws.
                    if (exact.ValueKind != JsonValueKind.Number || !exact.TryGetDouble(out var number) || double.IsNaN(number) || double.IsInfinity(number) || number < 0) throw new IOException("Invalid observation count.");
                    // GetRawText keeps the number exactly as written in the JSON, beside any
                    // scaled form.
                    sb.AppendLine(label + ": " + ReadableValue(key, number, exact.GetRawText()));
                }
            }
            else sb.AppendLine("INCOMPLETE — no validated observation retained for this phase.");
        }
        sb.AppendLine("\r\nInterruption detail: see execution status above; private operational logs are available only in the separately labelled diagnostic bundle. Missing checks and metrics remain unavailable.");
        sb.AppendLine("Host intervals and device passes may overlap; do not add them. Comparison worker elapsed sums may exceed wall time and do not measure exclusive CPU time or utilization. Counts describe checked outputs/virtual allocations, not unique physical VRAM coverage. Core temperature alone does not cover hotspot or memory-junction sensors. No health, lifespan, physical identity or warranty conclusion. Local deletion does not delete any uploaded copy. Private sharing requires its own preview and consent.");
        return sb.ToString();
    }

    /// <summary>
    /// Standard gives 3 cycles × 5 stages = 15 ids, ordered cycle_1_idle through cycle_3_recovery,
    /// followed by correctness_suite, for 16 in all.
    /// </summary>
    public static string[] RequiredChecks(string kind) => kind switch
    {
        "standard" => [.. Enumerable.Range(1, 3).SelectMany(cycle => new[] { "idle", "compute", "memory", "mixed_interleaved", "recovery" }.Select(stage => $"cycle_{cycle}_{stage}")), "correctness_suite"],
        "harness" => ["compute", "vram", "render"],
        "sustained" => ["idle", "calibration", "compute", "memory", "mixed", "recovery"],
        "thorough" => ["preflight", "broad_memory", "targeted_memory", "diverse_compute", "graphics", "transfer", "transitions", "recovery"],
        "exposure" => ["compute", "memory", "graphics", "fp32"], _ => throw new IOException("Unknown report kind.")
    };

    private static string StandardLabel(string id)
    {
        // The limit of 3 keeps multi-part stage names whole: cycle_2_mixed_interleaved splits into
        // cycle, 2 and mixed_interleaved.
        var parts = id.Split('_', 3);
        var stage = parts[2] switch { "idle" => "Idle baseline", "compute" => "Checked compute", "memory" => "Retained memory", "mixed_interleaved" => "Mixed compute and memory", "recovery" => "Recovery observation", _ => throw new IOException("Unknown Standard stage.") };
        return "Cycle " + parts[1] + " — " + stage;
    }

    private static void ValidateStandard(JsonElement root)
    {
        // These allowed sets are narrower than Format's tables; for example, a Standard report
        // with execution timed_out is rejected here.
        if (root.GetProperty("assurance").GetString() != "Self-Tested / unverified; unsigned" || root.GetProperty("execution").GetString() is not ("completed" or "incomplete" or "interrupted" or "unsupported") || root.GetProperty("correctness").GetString() is not ("not_measured" or "no_mismatch_observed" or "mismatch_observed") || root.GetProperty("adequacy").GetString() is not ("adequate" or "incomplete" or "insufficient_telemetry" or "insufficient_load" or "not_assessed"))
            throw new IOException("Invalid Standard presentation contract.");
        // Every limitation entry must be a JSON string or null, because GetString throws on other
        // kinds.
        var limitations = root.GetProperty("limitations").EnumerateArray().Select(v => v.GetString()).ToArray();
        if (new[] { "UNVERIFIED_CLIENT_MEASUREMENTS", "NOT_PHYSICAL_ATTESTATION", "NO_HEALTH_OR_WARRANTY_CONCLUSION", "PHYSICAL_STRESS_NOT_ESTABLISHED" }.Any(required => !limitations.Contains(required)))
            throw new IOException("Missing Standard limitations.");
        // Every Standard check must carry an unsigned integer checkedValues, at most 2^53−1 so it
        // stays exact as a double, and errors no larger than checkedValues. PASS needs
        // checkedValues > 0 and zero errors, FAIL needs at least one error, and any errors require
        // root correctness mismatch_observed. A PASS with 0 checked values throws, and so does
        // INCOMPLETE with errors while correctness is no_mismatch_observed. These checks run
        // before the membership and duplicate rules in Format.
        foreach (var check in root.GetProperty("checks").EnumerateArray()) { if (!check.GetProperty("checkedValues").TryGetUInt64(out var checkedValues) || checkedValues > 9007199254740991UL || !check.GetProperty("errors").TryGetUInt64(out var errors) || errors > checkedValues) throw new IOException("Invalid Standard observation count."); var status = check.GetProperty("status").GetString(); if (status is not ("PASS" or "FAIL" or "INCOMPLETE") || status == "PASS" && (checkedValues == 0 || errors > 0) || status == "FAIL" && errors == 0 || (errors > 0 && root.GetProperty("correctness").GetString() != "mismatch_observed")) throw new IOException("Invalid Standard finding."); }
    }

    /// <summary>
    /// Byte keys switch to GiB at 1 GiB: 1610612736 gives "1.50 GiB (exact: 1610612736)" and
    /// 5242880 gives "5.00 MiB". Durations of 90000 give "1.5 min" and 1500 gives "1.50 s".
    /// meanPowerMw 250000 gives "250.0 W". Other keys return the raw text alone. Interpolation
    /// formats with the current culture.
    /// </summary>
    private static string ReadableValue(string key, double value, string exact) => (key switch
    {
        "checkedBytes" or "uniqueAllocatedBytes" or "repeatedCheckedBytes" or "retainedCheckedBytes" or "uniqueCheckedBytes" => value >= 1024d * 1024 * 1024 ? $"{value / (1024 * 1024 * 1024):F2} GiB" : $"{value / (1024 * 1024):F2} MiB",
        "elapsedMs" or "requestedMs" => value >= 60_000 ? $"{value / 60_000:F1} min" : $"{value / 1000:F2} s",
        "meanPowerMw" => $"{value / 1000:F1} W",
        _ => null
    }) is string formatted ? $"{formatted} (exact: {exact})" : exact;

    /// <summary>
    /// The first pair whose code matches wins. A JSON null value matches no pair and gets the
    /// fallback, while a non-string value makes GetString throw.
    /// </summary>
    internal static string Text(JsonElement source, string key, params (string Code, string Text)[] allowed)
    {
        var value = source.GetProperty(key).GetString();
        // With no match, FirstOrDefault returns a default tuple whose Text is null, which triggers
        // the fallback.
        return allowed.FirstOrDefault(pair => pair.Code == value).Text ?? "Unavailable or unrecognized; no completion conclusion";
    }
}
