/*
 * Turns a JSON projection of a test run into seller-facing text. FromProjection reads the checks
 * and the top-level execution, correctness, adequacy and terminationConfirmed fields. It picks one
 * outcome and one next step in a fixed priority order. The Describe helpers map each status string
 * to a phrase, with a catch-all for unknown values, and ReportFormatter's formatted text is kept
 * as Details.
 */
using System.Linq;
using System.Text.Json;

namespace GpuWindows;

/// <summary>
/// Converts a client-generated projection into seller-facing language without replacing the
/// underlying accountable facts.
/// </summary>
public sealed record ReportPresentation(
    string Outcome,
    string NextStep,
    string Execution,
    string Correctness,
    string Adequacy,
    string Assurance,
    string Details)
{
    /// <summary>Returns Outcome, NextStep, and the phase conclusions as one compact snapshot.</summary>
    public string Summary => $"""
        {Outcome}
        {NextStep}

        Execution: {Execution}
        Correctness: {Correctness}
        Workload adequacy: {Adequacy}
        Assurance: {Assurance}
        """;

    public static ReportPresentation FromProjection(string projection)
    {
        // Formatting runs on the raw string before parsing, so the Details text does not depend on
        // the checks below.
        var formatted = ReportFormatter.Format(projection);
        // The document is disposed when the method returns, so every value is read into strings
        // before then. Invalid JSON, or any missing property read below, throws instead of
        // producing a presentation.
        using var document = JsonDocument.Parse(projection);
        var root = document.RootElement;
        var checks = root.GetProperty("checks").EnumerateArray().ToArray();
        // The null-forgiving operator assumes kind is a non-null string.
        var requiredChecks = ReportFormatter.RequiredChecks(root.GetProperty("kind").GetString()!);
        // Only the counts are compared, not the check names. For example, 2 checks against 3
        // required marks the evidence incomplete.
        var incomplete = checks.Length != requiredChecks.Length;
        // Promote only an observed mismatch; never derive failure from absence of a pass or an
        // ordinary deadline.
        var mismatchObserved =
            root.GetProperty("correctness").GetString() is "FAIL" or "mismatch_observed"
            || checks.Any(c => c.GetProperty("status").GetString() == "FAIL");
        // Without confirmed termination, definitePass is false, so the outcome can never be
        // "Defined checks completed".
        var terminated = root.GetProperty("terminationConfirmed").GetBoolean();
        // Do not relabel failed, timed-out, or unsupported executions as correct.
        var definitePass = terminated && root.GetProperty("execution").GetString() == "completed"
            && root.GetProperty("correctness").GetString() is "PASS" or "no_mismatches_observed" or "no_mismatch_observed";

        // Requires a definite pass, the full count and every check at PASS. Example: completed,
        // PASS, terminated, and 3 of 3 checks at PASS gives true, but a single check at SKIP gives
        // false.
        var allChecksPass = definitePass && !incomplete
            && checks.All(c => c.GetProperty("status").GetString() == "PASS");

        // A mismatch outranks everything else, so a failed check is reported even when the
        // execution also failed.
        var outcome = mismatchObserved
            ? "A checked output mismatch was detected"
            : allChecksPass
                ? "Defined checks completed"
                : "Test evidence is incomplete";

        // Unconfirmed termination is checked first, so it replaces the mismatch advice even when a
        // mismatch was seen.
        var nextStep = !terminated
            ? "Worker termination is unconfirmed. Keep another run blocked until this is resolved."
            : mismatchObserved
                ? "Review phase details and retain the report before deciding whether to test again."
                : !allChecksPass
                    ? "Review incomplete phases and execution details before starting another attempt."
                    : "Review workload adequacy and phase details before interpreting these observations.";

        // Assurance is fixed text and does not depend on the projection.
        return new ReportPresentation(
            outcome,
            nextStep,
            DescribeExecution(root),
            DescribeCorrectness(root),
            DescribeAdequacy(root),
            "Client-reported, unverified and unsigned.",
            formatted);
    }

    /// <summary>
    /// A JSON null gives a null string, which falls through to the catch-all phrase.
    /// </summary>
    private static string DescribeExecution(JsonElement root) => root.GetProperty("execution").GetString() switch
    {
        "completed" => "Completed",
        "incomplete" => "Incomplete; retained checks may be partial",
        "interrupted" => "Interrupted; retained checks may be partial",
        "stopped" => "Stopped before completion",
        "timed_out" => "Deadline reached",
        "worker_failed" => "Worker failed",
        "operational_failure" => "Operational failure",
        "unsupported" => "Prerequisites not supported",
        _ => "Unavailable or unrecognized; no completion conclusion"
    };

    /// <summary>
    /// "PASS" and the no-mismatch values get different wording, though both count as a definite
    /// pass above.
    /// </summary>
    private static string DescribeCorrectness(JsonElement root) => root.GetProperty("correctness").GetString() switch
    {
        "PASS" => "No errors detected in checked outputs",
        "no_mismatches_observed" or "no_mismatch_observed" => "No mismatch observed in checked outputs",
        "FAIL" or "mismatch_observed" => "Detected mismatch; retained even if execution later failed",
        "not_measured" => "Not measured",
        "INCOMPLETE" => "Incomplete; no passing conclusion",
        "not_assessed" => "Not assessed",
        "NOT_SUPPORTED" => "Not supported",
        _ => "Unavailable or unrecognized; no completion conclusion"
    };

    /// <summary>
    /// Several codes share the "Did not meet" phrase, and the last literal matches a harness label
    /// exactly.
    /// </summary>
    private static string DescribeAdequacy(JsonElement root) => root.GetProperty("adequacy").GetString() switch
    {
        "adequate" => "Met the defined load criteria",
        "insufficient" or "inadequate" => "Did not meet the defined load criteria",
        "undetermined" => "Undetermined",
        "incomplete" => "Incomplete; required load windows were not completed",
        "insufficient_telemetry" => "Insufficient telemetry to assess the defined load",
        "insufficient_load" => "Did not meet the defined load criteria",
        "not_assessed" => "Not assessed; no load conclusion",
        "not_established" => "Physical stress not established; measured exposure only",
        "Not assessed by quick/extended harness" => "Not assessed by this harness",
        _ => "Unavailable or unrecognized; no completion conclusion"
    };
}
