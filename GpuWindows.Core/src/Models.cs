/*
 * Enumerations naming test plans, worker output modes, recovery actions offered to a buyer for a
 * GPU problem, and the reasons a pairing import is rejected.
 */
namespace GpuWindows;

public enum TestPlan { Quick, Full, Thorough, Exposure, Comprehensive, Standard }
public enum WorkerOutputMode { LiveV1, FinalJson }

public enum BuyerGpuRecovery
{
    Retry,
    Reconnect,
    Recapture,
    CheckClock,
    Wait,
    UpdatePackage,
    CheckDriver,
    SelectGpu
}

public enum PairingImportError
{
    FileUnavailable,
    SizeLimit,
    InvalidSchema,
    Expired,
    UntrustedEndpoint,
    ArtifactMismatch,
    UnsupportedVersion,
    UnsupportedCapability
}
