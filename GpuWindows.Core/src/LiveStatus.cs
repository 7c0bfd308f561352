/*
 * Immutable records for one live status frame (progress, sensor metrics and execution state), plus
 * a view pairing a frame with its receipt time and any fault.
 */
using System;
using System.Text.Json;

namespace GpuWindows;

/// <summary>
/// Total is nullable, so progress can be reported without a known total.
/// </summary>
public sealed record LiveProgress(
    string Unit,
    long Completed,
    long? Total);

/// <summary>
/// Every reading is nullable, so a frame can omit unavailable ones.
/// </summary>
public sealed record LiveMetrics(
    long? SampledUnixMs,
    uint? CoreTempC,
    uint? UtilizationPercent,
    uint? BoardPowerMw);

public sealed record LiveFrame(
    string SchemaVersion,
    string SessionId,
    long Sequence,
    long ElapsedMs,
    string Kind,
    string Profile,
    bool Synthetic,
    string Phase,
    LiveProgress Progress,
    long CheckedWords,
    long ErrorsObserved,
    LiveMetrics Metrics,
    long CoalescedUpdates,
    string Execution,
    bool EvidenceReady,
    bool TerminationConfirmed,
    byte? ExitCode);

public sealed record LiveView(
    LiveFrame Frame,
    DateTimeOffset ReceivedAt,
    string? Fault,
    bool Ended);
