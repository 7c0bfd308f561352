namespace GpuWindows;

public static class WebsiteSharingPolicy
{
    // Historical identifiers retain recorded consent choices without
    // redefining the production privacy notice as a staging promise.
    public const string StagingVersion = "staging-private-results-2026-11-17";
    public const string ProductionVersion = "production-private-results-2026-11-28";

    /// <summary>
    /// Always reports ProductionVersion and builds a new instance on every access. StagingVersion
    /// is never returned here.
    /// </summary>
    public static SharingDisclosure Current =>
        new(ProductionVersion,
            "Submitted diagnostic evidence and audit records are retained under an " +
            "engineering hold. No scheduled purge or deletion deadline is provided. " +
            "Some records are immutable; immediate deletion is not promised. " +
            "Privacy information: https://results.example/legal/privacy.", true);
}
