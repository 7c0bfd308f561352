/*
 * Turns a package directory into identity pins. Read first has Package.Verify check the directory
 * and requires the definition file to be listed among the package's files. It then reads that file
 * under a 64 KiB cap and hands the bytes to ParseDefinition. ParseDefinition decodes a wrapper
 * object and checks that its SHA-256 matches the embedded definition JSON. It accepts that
 * definition only if every field holds the value fixed here for standard_v1 or standard_v2.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace GpuWindows;
/// <summary>
/// MaximumBytes is 65,536 bytes (64*1024).
/// </summary>
public static class PackagedStandardIdentity{public const string FileName="standard-definition.json";public const int MaximumBytes=64*1024;
 /// <summary>
 /// The exact property set the outer wrapper must have; StrictObject refuses any missing, extra or
 /// repeated name.
 /// </summary>
 static readonly string[] WrapperFields=["schemaVersion","profile","softwareFixture","networkUsed","hardwareValidated","definitionSha256","definitionJson"];
 /// <summary>
 /// Base string field names of the embedded definition; for standard_v2, ParseDefinition adds three
 /// more strings and one more number to these lists.
 /// </summary>
 static readonly string[] Strings=["profile","schemaVersion","configurationVersion","loadEngine","telemetryCollectionVersion","eventEncoding","correctnessOracle","memoryOracle"];
 static readonly string[] Numbers=["deadlineSeconds","loadWorkingSetMiB","calibrationMs","cycles","idleMs","recoveryIdleMs","computeLoadMs","retainedComputeLoadMs","patternRetentionMs","memoryCapMiB","memoryPasses","memoryReadSweeps"];
 static readonly string[] Booleans=["retainedAllocationAcrossCheckedCompute","engineeringConfiguration","physicallyCalibrated","hardwareValidated"];
 /// <summary>
 /// Verifies the package, then reads its listed definition file and returns the pins it carries.
 /// </summary>
 public static StandardIdentityPins Read(string directory)
 {
  Package package;
  // Verification failures of the listed exception kinds all become PackageIntegrity; other
  // exception types propagate unchanged.
  try{package=Package.Verify(directory);}
  catch(Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or ArgumentException or NotSupportedException){throw new PackagedStandardIdentityException(PackagedStandardIdentityError.PackageIntegrity);}
  // The definition must be one of the files the verified package lists, compared by exact path
  // string; otherwise the error is MissingPin.
  if(!package.Files.Any(file=>file.Path==FileName))throw new PackagedStandardIdentityException(PackagedStandardIdentityError.MissingPin);
  try
  {
   var path=Path.Combine(directory,FileName);Contract.SafePath(path);
   // The whole file is loaded before the size check, so a 65,537-byte file is read and then
   // refused.
   var bytes=File.ReadAllBytes(path);if(bytes.Length>MaximumBytes)throw new InvalidDataException();
   var (sha,profile)=ParseDefinition(bytes);
   // The pins combine the client version and worker hash from the package with the definition hash
   // and profile taken from the wrapper.
   return new(package.ClientVersion,package.WorkerSha256,sha,profile);
  }
  catch(Exception error) when (error is IOException or JsonException or ArgumentException or KeyNotFoundException or UnauthorizedAccessException){throw new PackagedStandardIdentityException(PackagedStandardIdentityError.InvalidDefinition);}
 }
 static (string Sha256,string Profile) ParseDefinition(byte[] bytes)
 {
  // UTF8Encoding(false, true) throws on invalid byte sequences instead of substituting replacement
  // characters; that decoder exception is an ArgumentException subtype, which Read maps to
  // InvalidDefinition.
  string text=new UTF8Encoding(false,true).GetString(bytes);
  using JsonDocument document=JsonDocument.Parse(text,new JsonDocumentOptions{MaxDepth=4});var wrapper=StrictObject(document.RootElement,WrapperFields);var profile=Text(wrapper["profile"]);bool v2=profile=="standard_v2";
  // The three wrapper flags must be the JSON literal false; a null, 0 or string value is refused.
  if(Text(wrapper["schemaVersion"])!="gpuverify-standard-definition-v1"||profile is not("standard_v1" or "standard_v2")||!IsFalse(wrapper["softwareFixture"])||!IsFalse(wrapper["networkUsed"])||!IsFalse(wrapper["hardwareValidated"]))throw new InvalidDataException();
  // The hash must be exactly 64 lowercase hex characters and equal the SHA-256 of the embedded
  // text re-encoded as UTF-8, so uppercase hex naming the same digest is refused.
  var embedded=Text(wrapper["definitionJson"]);var sha=Text(wrapper["definitionSha256"]);if(sha.Length!=64||sha.Any(c=>!char.IsAsciiHexDigitLower(c))||Hash(Encoding.UTF8.GetBytes(embedded))!=sha)throw new InvalidDataException();
  using JsonDocument definition=JsonDocument.Parse(embedded,new JsonDocumentOptions{MaxDepth=4});
  // Because the name lists grow for v2, a standard_v1 definition that carries the v2 fields fails
  // StrictObject.
  string[] names=v2?[..Strings,"preconditioningAnchor","preconditioningPolicy","sessionBindingVersion"]:Strings;
  string[] numberNames=v2?[..Numbers,"preconditioningMs"]:Numbers;
  // The sequence and healthScore fields must be present but are checked only by value further
  // down.
  var values=StrictObject(definition.RootElement,[.. names,.. numberNames,.. Booleans,"sequence","healthScore"]);
  // Every string field must be 1 to 160 characters long with no control characters.
  foreach(string name in names){string s=Text(values[name]);if(s.Length is <1 or >160||s.Any(char.IsControl))throw new InvalidDataException();}
  // Numbers must be non-negative integers that fit in a long; 1.5 or 1e20 fail TryGetInt64.
  foreach(string name in numberNames){if(values[name].ValueKind!=JsonValueKind.Number||!values[name].TryGetInt64(out var n)||n<0)throw new InvalidDataException();}
  foreach(string name in Booleans)if(values[name].ValueKind is not JsonValueKind.True and not JsonValueKind.False)throw new InvalidDataException();
  // The definition's profile must repeat the wrapper's, and its two version strings depend on v2.
  // The sequence must be exactly the five phase names in this order.
  if(Text(values["profile"])!=profile||Text(values["schemaVersion"])!=(v2?"standard-transitions-v4":"standard-transitions-v3")||Text(values["configurationVersion"])!=(v2?"standard-preconditioned-load-v4":"standard-engineering-load-v3")||
  !IsFalse(values["hardwareValidated"])||!IsFalse(values["physicallyCalibrated"])||values["engineeringConfiguration"].ValueKind!=JsonValueKind.True||values["healthScore"].ValueKind!=JsonValueKind.Null||values["sequence"].ValueKind!=JsonValueKind.Array||
  !values["sequence"].EnumerateArray().Select(Text).SequenceEqual(new[]{"idle","compute","memory","mixed_interleaved","recovery"}))throw new InvalidDataException();
  (string key,string expected)[] algorithms=[("loadEngine",v2?"sustained-preconditioned-checked-stream-v1":"sustained-checked-stream-v1"),("telemetryCollectionVersion","standard-200ms-bounded-v1"),
   ("eventEncoding","standard-snapshot-delta-v1"),("correctnessOracle","standard-correctness-dyadic-spatial-v1"),("memoryOracle","strong-memory-v1")];
  // Only loadEngine differs between profiles; the other four identifiers are the same for both.
  foreach((string key,string expected) in algorithms)if(Text(values[key])!=expected)throw new InvalidDataException();
  (string key,long expected)[] durations=[("deadlineSeconds",900),("loadWorkingSetMiB",512),("calibrationMs",15000),("cycles",3),("idleMs",5000),("recoveryIdleMs",5000),("computeLoadMs",15000),
   ("retainedComputeLoadMs",10000),("patternRetentionMs",100),("memoryCapMiB",256),("memoryPasses",136),("memoryReadSweeps",137)];
  // Each numeric setting is pinned to one value; for example, a deadlineSeconds of 899 or 901 is
  // refused and only 900 passes.
  foreach((string key,long expected) in durations)if(!values[key].TryGetInt64(out long actual)||actual!=expected)throw new InvalidDataException();
  if(values["retainedAllocationAcrossCheckedCompute"].ValueKind!=JsonValueKind.True)throw new InvalidDataException();
  // Only v2 definitions reach these checks, which include a preconditioningMs of exactly 2000.
  if(v2&&(Text(values["preconditioningAnchor"])!="first-verified-readback"||Text(values["preconditioningPolicy"])!="fixed-checked-continuous-before-every-active-v1"||Text(values["sessionBindingVersion"])!="standard-session-binding-v1"||!values["preconditioningMs"].TryGetInt64(out long prep)||prep!=2000))throw new InvalidDataException();
  return (sha,profile);
 }
 /// <summary>
 /// Returns the object's properties keyed by ordinal name. A name outside the list, or seen twice,
 /// throws. The count check then catches any listed name that is missing.
 /// </summary>
 static Dictionary<string,JsonElement> StrictObject(JsonElement value,string[] names)
 {
  if(value.ValueKind!=JsonValueKind.Object)throw new InvalidDataException();
  var result=new Dictionary<string,JsonElement>(StringComparer.Ordinal);
  foreach(var property in value.EnumerateObject()){
   if(!names.Contains(property.Name,StringComparer.Ordinal)||!result.TryAdd(property.Name,property.Value))throw new InvalidDataException();
  }
  if(result.Count!=names.Length)throw new InvalidDataException();
  return result;
 }
 static bool IsFalse(JsonElement value)=>value.ValueKind==JsonValueKind.False;
 /// <summary>
 /// Throws for every non-string kind, including JSON null.
 /// </summary>
 static string Text(JsonElement value)=>value.ValueKind==JsonValueKind.String?value.GetString()!:throw new InvalidDataException();
 /// <summary>
 /// Lowercased so the result can be compared directly with the lowercase-only definitionSha256.
 /// </summary>
 static string Hash(byte[] bytes)=>Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
}
