/*
 * Outcome types of a pairing import: a refusal exception carrying its error code, a result whose
 * Status text depends on profile and bound GPU index, and a record of values a pairing is expected
 * to match.
 */
namespace GpuWindows;
public sealed class PairingImportException:IOException{public PairingImportException(PairingImportError code):base("The pairing file was refused: "+code+".")=>Code=code;public PairingImportError Code{get;}}
/// <summary>
/// CanStartVerification is always false. Status uses the session-bound text only for standard_v2
/// with an index; standard_v1 with index 0 gives the v4 text for GPU 0.
/// </summary>
public sealed record PairingImportResult(DateTimeOffset ExpiresAt,string EvidenceFormat="standard-run-v3",string? AdapterVersion=null,int? ExpectedDeviceIndex=null,string ProfileVersion="standard_v1")
{public bool CanStartVerification=>false;public string Status=>ProfileVersion=="standard_v2"&&ExpectedDeviceIndex is int bound?$"Session-bound Standard pairing imported for GPU {bound}; listing connection and verification remain unavailable.":ExpectedDeviceIndex is int index?$"Standard v4 pairing imported for GPU {index}; listing connection and verification remain unavailable.":"Pairing imported; listing connection and verification remain unavailable.";public override string ToString()=>Status;}
public sealed record PairingExpectations(string Origin,string ClientVersion,string WorkerSha256,string DefinitionSha256,string? WorkerCapabilitiesJson=null,string ProfileVersion="standard_v1",string? WorkerStandardDefinitionJson=null);
