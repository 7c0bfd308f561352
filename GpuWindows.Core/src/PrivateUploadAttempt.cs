/*
 * Prepares and sends a single private evidence upload from a saved test directory. PrepareAsync
 * hashes the directory's files and runs the supplied inspection. It then checks the pairing JSON,
 * run binding, device description and SHA256SUMS manifest against each other and the connection,
 * and builds one JSON body with the event log gzip-compressed, rechecking the hashes along the
 * way. The resulting attempt holds the body, bearer token and hashes; UploadAsync rechecks the
 * hashes and posts the body at most once, and Dispose wipes body and token.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace GpuWindows;
/// <summary>
/// Uploaded reflects the flag given by the caller, while ServerVerificationConfirmed and Issued are
/// fixed at false, so a receipt never claims verification.
/// </summary>
public sealed record PrivateUploadReceipt(bool Uploaded)
{
 public string SchemaVersion=>"report-upload-receipt-v1";
 public bool ServerVerificationConfirmed=>false;
 public bool Issued=>false;
 // Intentionally opaque because Windows console/home alert text can expose
 // attacker-selected response fields. Exact response bytes are never returned.
 public override string ToString()=>"Upload acknowledged; website verification remains separate.";
}
/// <summary>
/// The message is fixed, so no detail of the underlying failure or server reply reaches the user.
/// </summary>
public sealed class PrivateUploadException:IOException{public PrivateUploadException():base("Sharing could not be confirmed. Original evidence is retained. Review status on the website before trying again."){}}
public sealed partial class PrivateUploadAttempt:IDisposable
{
 readonly ConnectedListing connection;
 readonly string directory;
 /// <summary>
 /// Logical file name to lowercase hex SHA-256 taken at preparation; UploadWithHandlerAsync
 /// compares a fresh snapshot against it.
 /// </summary>
 readonly Dictionary<string,string> originals;
 /// <summary>
 /// Both are nulled by Dispose after being zeroed, which makes CanSubmit false.
 /// </summary>
 byte[]? body,token;
 readonly Uri uploadUri;
 readonly Guid session;
 /// <summary>
 /// 0 until the single send is claimed through Interlocked.Exchange, then 1 for good.
 /// </summary>
 int sent;
 public PrivateSharingPreview Preview{get;}
 public bool RequiresOwnerReview{get;private set;}
 /// <summary>
 /// Rechecks consent and connection validity at call time, so an attempt prepared earlier can
 /// expire before it is sent.
 /// </summary>
 public bool CanSubmit=>body is not null&&token is not null&&Volatile.Read(ref sent)==0&&Preview.HasReviewedConsent&&connection.SharingSendAvailable&&connection.SharingContextAvailable(DateTimeOffset.UtcNow);
 // Present only the fixed Windows-owner status URL, never the upload response body.
 public Uri OwnerStatusUri=>new("https://alratix.com/dashboard/certification/"+session.ToString("D"));
 public override string ToString()=>"Private upload attempt; credentials and evidence omitted";
 /// <summary>
 /// The token is kept as ASCII bytes so Dispose can zero it.
 /// </summary>
 PrivateUploadAttempt(ConnectedListing connection,string directory,Dictionary<string,string> originals,byte[] body,string token,Uri uploadUri,Guid session,PrivateSharingPreview preview){this.connection=connection;this.directory=directory;this.originals=originals;this.body=body;this.token=Encoding.ASCII.GetBytes(token);this.uploadUri=uploadUri;this.session=session;Preview=preview;}
 /// <summary>
 /// Any failure after the connection check is wrapped with its classified failure so callers can
 /// show recovery text. The pairing buffer belongs to the caller but is zeroed in every outcome.
 /// </summary>
 internal static async Task<PrivateUploadAttempt> PrepareAsync(ConnectedListing connection,byte[] pairing,string directory,SharingDisclosure disclosure,Func<CancellationToken,Task<string>> inspect,CancellationToken cancellation)
 {
  try
  {
   cancellation.ThrowIfCancellationRequested();
   if(!connection.SharingContextAvailable(DateTimeOffset.UtcNow)||!connection.SharingSendAvailable)
    throw new PrivateUploadPreparationException(PrivateSharingFailure.ConnectionUnavailable);
   // The hashes are taken before inspection runs, and the check after it ensures the projection
   // described these exact file contents.
   var snapshots=Snapshot(directory);var projection=await inspect(cancellation);
   var presentation=ReportPresentation.FromProjection(projection);
   var projected=connection.ExpectedSessionBinding;if(projected is not null)StandardBinding.ValidateProjection(projection,projected);
   // Only a standard run whose termination was confirmed may be shared.
   using(var result=JsonDocument.Parse(projection))
    if(result.RootElement.GetProperty("kind").GetString()!="standard"||!result.RootElement.GetProperty("terminationConfirmed").GetBoolean())throw new IOException();
   AssertUnchanged(directory,snapshots);
   cancellation.ThrowIfCancellationRequested();
   using var pairingJson=JsonDocument.Parse(pairing);var identity=pairingJson.RootElement;BrowserConnectionClient.Unique(identity);
   var id=identity.GetProperty("sessionId").GetGuid();var expectedUrl="https://alratix.com/api/v1/certification/sessions/"+id.ToString("D")+"/evidence";
   // The upload URL must equal the one rebuilt from the session id. The pairing schema depends on
   // the profile: standard_v2 requires certification-pairing-v3, any other profile v2.
   if(id==Guid.Empty||identity.GetProperty("uploadUrl").GetString()!=expectedUrl||identity.GetProperty("schemaVersion").GetString()!=(connection.Validation.ProfileVersion=="standard_v2"?"certification-pairing-v3":"certification-pairing-v2")||identity.GetProperty("profileVersion").GetString()!=connection.Validation.ProfileVersion||identity.GetProperty("evidenceFormat").GetString()!=connection.Validation.EvidenceFormat||identity.GetProperty("platform").GetString()!="windows")throw new IOException();
   // Every logical file except the event log travels as text, read as strict UTF-8; SHA256SUMS is
   // capped at 8192 bytes.
   var files=PrivateSharingPreview.LogicalFiles.Where(n=>n!="screening.events.jsonl").ToDictionary(n=>n,n=>ReadStrict(directory,n,n=="SHA256SUMS"?8192:PrivateSharingPreview.MaximumArtifactBytes),StringComparer.Ordinal);
   var bindingJson=ReadStrict(directory,"report-binding.json",65536);
   using var binding=JsonDocument.Parse(bindingJson);var bindingRoot=binding.RootElement;
   connection.ValidateRunBinding(bindingRoot.GetRawText());
   using var run=JsonDocument.Parse(files["standard.json"]);var runRoot=run.RootElement;
   connection.ValidateStandardRun(files["standard.json"]);
   // The run must match the executable and definition hashes named in the pairing, and a
   // software-fixture run is refused.
   if(runRoot.GetProperty("executableSha256").GetString()!=identity.GetProperty("executableSha256").GetString()||runRoot.GetProperty("definitionSha256").GetString()!=identity.GetProperty("definitionSha256").GetString()||runRoot.GetProperty("screening").GetProperty("softwareFixture").GetBoolean())throw new IOException();
   var started=DateTimeOffset.Parse(bindingRoot.GetProperty("startedAt").GetString()!,CultureInfo.InvariantCulture);
   var completed=DateTimeOffset.Parse(bindingRoot.GetProperty("completedAt").GetString()!,CultureInfo.InvariantCulture);
   // Completion must fall between start and the connection's expiry and be no more than one minute
   // ahead of this clock.
   if(completed<started||completed>connection.Validation.ExpiresAt||completed>DateTimeOffset.UtcNow.AddMinutes(1))throw new IOException();
   var device=bindingRoot.GetProperty("device");var identityDisclosure=ValidateDevice(device,runRoot.GetProperty("selectedAdapter"));ValidateManifest(files["SHA256SUMS"],snapshots);
   string eventGzip;long rawBytes;
   // Caps the compressed log at 12_582_912 bytes. The GZipStream is disposed, flushing its final
   // block, before ToArray; leaveOpen keeps the buffer usable.
   using(var output=new BoundedMemoryStream(12_582_912))
   {
     using(var gzip=new GZipStream(output,CompressionLevel.Optimal,true))
     using(var input=Open(directory,"screening.events.jsonl",PrivateSharingPreview.MaximumEventsBytes)){rawBytes=input.Length;await input.CopyToAsync(gzip,65536,cancellation);}
     eventGzip=Convert.ToBase64String(output.ToArray());
   }
   const string schema="certification-standard-evidence-v2";
   var request=new{schemaVersion=schema,sessionId=id,nonce=identity.GetProperty("nonce").GetString(),startedAt=bindingRoot.GetProperty("startedAt").GetString(),completedAt=bindingRoot.GetProperty("completedAt").GetString(),device,files,compressedEvents=new{encoding="gzip-base64",data=eventGzip,rawBytes,sha256=snapshots["screening.events.jsonl"]}};
   // The serialized body is capped at MaximumPackageBytes, so an oversized package fails here as
   // an IOException.
   byte[] content; using(var output=new BoundedMemoryStream(PrivateSharingPreview.MaximumPackageBytes)){await JsonSerializer.SerializeAsync(output,request,cancellationToken:cancellation);content=output.ToArray();}
   // A final comparison ensures the body was built from the files that were hashed.
   AssertUnchanged(directory,snapshots);
   var sourcePaths=PrivateSharingPreview.LogicalFiles.Select(name=>new SharingEvidenceFile(name,new FileInfo(Path.Combine(directory,name)).Length,snapshots[name]));
   var preview=PrivateSharingPreview.Create("https://alratix.com",connection.Title,sourcePaths,content.Length,disclosure,identityDisclosure);
   // The full path keeps later snapshots on the same directory even if the working directory
   // changes.
   return new PrivateUploadAttempt(connection,Path.GetFullPath(directory),snapshots,content,identity.GetProperty("uploadToken").GetString()!,new(expectedUrl),id,preview);
  }
  catch(OperationCanceledException){throw;}
  catch(Exception error) when(error is IOException or JsonException or InvalidOperationException or ArgumentException or UnauthorizedAccessException or FormatException or OverflowException or KeyNotFoundException or HttpRequestException)
  {
   throw new PrivateUploadPreparationException(PrivateSharingRecovery.Classify(error));
  }
  finally{CryptographicOperations.ZeroMemory(pairing);}
 }
 public async Task<PrivateUploadReceipt> UploadAsync(CancellationToken cancellation=default)=>await UploadWithHandlerAsync(null,cancellation);
 /// <summary>
 /// Sends the prepared body once, with the token, to the fixed upload URL. Nothing is sent when the
 /// originals changed; once the request may have left, any failure needs owner review.
 /// </summary>
 internal async Task<PrivateUploadReceipt> UploadWithHandlerAsync(HttpMessageHandler? handler,CancellationToken cancellation)
 {
  // Eligibility and unchanged originals are both checked before the send is claimed, so failing
  // either leaves the attempt reusable and needs no owner review.
  cancellation.ThrowIfCancellationRequested();
  if(!CanSubmit)throw new InvalidOperationException("This private upload is not available.");
  AssertUnchanged(directory,originals);
  var content=body!;var bearer=Encoding.ASCII.GetString(token!);
  // The atomic exchange lets only one of several concurrent callers proceed.
  if(Interlocked.Exchange(ref sent,1)!=0)throw new InvalidOperationException("This private upload was already sent.");
  try
  {
   // The client disposes the handler; the default handler neither follows redirects nor sends
   // cookies.
   using var http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false},true){Timeout=TimeSpan.FromMinutes(5)};
   using var request=new HttpRequestMessage(HttpMethod.Post,uploadUri){Content=new ByteArrayContent(content)};
   request.Content.Headers.ContentType=new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
   request.Headers.Authorization=new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer",bearer);
   // The reply is copied into a 32768-byte bounded buffer, and a larger reply throws.
   using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);
   using var input=await response.Content.ReadAsStreamAsync();
   using var reply=new BoundedMemoryStream(32768);await input.CopyToAsync(reply,4096,cancellation);
   // The status is checked only after the body has been read, so a failed request is still fully
   // drained.
   if(!response.IsSuccessStatusCode)throw new IOException();
   using var document=JsonDocument.Parse(reply.ToArray());var root=document.RootElement;BrowserConnectionClient.Unique(root);
   BrowserConnectionClient.Fields(root,"schemaVersion","sessionId","state");
   // The receipt must have exactly these three fields, with the fixed schema, this session id and
   // state received.
   if(root.GetProperty("schemaVersion").GetString()!="report-upload-receipt-v1"||root.GetProperty("sessionId").GetString()!=session.ToString("D")||root.GetProperty("state").GetString()!="received")throw new IOException();
   return new PrivateUploadReceipt(true);
  }
  catch(Exception)
  {
   // Any failure here, including cancellation, may happen after the request left, so Describe will
   // show the unconfirmed-outcome text.
   RequiresOwnerReview=true;
   throw new PrivateUploadException();
  }
 }
 /// <summary>
 /// Both the directory and the combined path pass Contract.SafePath, and an empty file or one over
 /// the limit is refused.
 /// </summary>
 static FileStream Open(string directory,string name,long limit)
 {Contract.SafePath(directory);var p=Path.Combine(directory,name);Contract.SafePath(p);var s=new FileStream(p,FileMode.Open,FileAccess.Read,FileShare.Read);if(s.Length<=0||s.Length>limit){s.Dispose();throw new IOException();}return s;}
 static string ReadStrict(string directory,string name,long limit){using var s=Open(directory,name,limit);using var r=new StreamReader(s,new UTF8Encoding(false,true),false);return r.ReadToEnd();}
 /// <summary>
 /// Hashes every logical file plus report-binding.json. Each name gets its own size cap, with
 /// 65_536 bytes for the binding and 8192 for SHA256SUMS.
 /// </summary>
 static Dictionary<string,string> Snapshot(string directory)
 {
  var result=new Dictionary<string,string>(StringComparer.Ordinal);
  foreach(var name in PrivateSharingPreview.LogicalFiles.Append("report-binding.json"))
  {
   using var stream=Open(directory,name,name=="screening.events.jsonl"?PrivateSharingPreview.MaximumEventsBytes:name=="report-binding.json"?65_536:name=="SHA256SUMS"?8192:PrivateSharingPreview.MaximumArtifactBytes);
   result.Add(name,Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant());
  }
  return result;
 }
 /// <summary>
 /// Takes a fresh snapshot and throws when a name was added, lost or changed hash.
 /// </summary>
 static void AssertUnchanged(string directory,IReadOnlyDictionary<string,string> expected)
 {var current=Snapshot(directory);if(current.Count!=expected.Count||current.Any(item=>!expected.TryGetValue(item.Key,out var hash)||hash!=item.Value))throw new IOException("Original evidence changed. Sharing stopped.");}
 /// <summary>
 /// Requires exactly one line per logical file other than SHA256SUMS, as hash, two spaces, name,
 /// with no duplicates. Trailing carriage returns and blank lines are ignored.
 /// </summary>
 static void ValidateManifest(string manifest,IReadOnlyDictionary<string,string> hashes)
 {var lines=manifest.Split('\n',StringSplitOptions.RemoveEmptyEntries).Select(line=>line.TrimEnd('\r')).ToArray();var expected=PrivateSharingPreview.LogicalFiles.Where(n=>n!="SHA256SUMS").Select(n=>hashes[n]+"  "+n).ToHashSet(StringComparer.Ordinal);if(lines.Length!=expected.Count||lines.Distinct(StringComparer.Ordinal).Count()!=expected.Count||lines.Any(line=>!expected.Contains(line)))throw new IOException();}
 static SharingGpuIdentity? ValidateDevice(JsonElement device,JsonElement adapter)
 {
  // Length counts code points through UTF-32 bytes divided by four; a blank or control-bearing
  // label, or one over 160, becomes unknown.
  static string Label(JsonElement adapter,string key){var raw=adapter.GetProperty(key).GetString()?.Trim();return string.IsNullOrWhiteSpace(raw)||Encoding.UTF32.GetByteCount(raw)/4>160||raw.Any(char.IsControl)||raw.ToLowerInvariant()=="unknown"?"unknown":raw;}
  var fixedFields=new[]{"vendor","model","os","driver","memoryMb"};var hasIdentity=device.TryGetProperty("identity",out var identity);BrowserConnectionClient.Fields(device,hasIdentity?[..fixedFields,"identity"]:fixedFields);
  // Vendor ids outside the three known ones must be reported as unknown.
  var expectedVendor=adapter.GetProperty("vendorId").GetUInt32() switch{0x10de=>"NVIDIA",0x1002=>"AMD",0x8086=>"Intel",_=>"unknown"};
  var expectedDriver=Label(adapter,"driverInfo");if(expectedDriver=="unknown")expectedDriver=Label(adapter,"driver");
// Memory is expected only under this telemetry binding. For example, 8589934592 total bytes gives
// 8192 MB; a result of zero or above 1048576 MB means null is expected.
long? expectedMemoryMb=adapter.GetProperty("telemetryBinding").GetString()=="unique_vendor_device_match_not_physical_attestation"&&adapter.GetProperty("totalMemoryBytes").ValueKind==JsonValueKind.Number&&adapter.GetProperty("totalMemoryBytes").TryGetInt64(out var totalBytes)&&totalBytes/1048576 is >0 and <=1048576?totalBytes/1048576:null;
  // Each device field must equal what the selected adapter implies, with null memory matching only
  // a null expectation.
  if(device.GetProperty("vendor").GetString()!=expectedVendor||device.GetProperty("model").GetString()!=Label(adapter,"name")||device.GetProperty("os").GetString()!="windows"||device.GetProperty("driver").GetString()!=expectedDriver||(device.GetProperty("memoryMb").ValueKind==JsonValueKind.Null?(long?)null:device.GetProperty("memoryMb").GetInt64())!=expectedMemoryMb)throw new IOException();
  // Only whether UUID, serial and VBIOS version are present as strings is disclosed, not their
  // values.
  if(!hasIdentity)return null;BuyerGpuIdentity.ValidateIdentity(identity);return new(identity.GetProperty("reportedUuid").ValueKind==JsonValueKind.String,identity.GetProperty("reportedSerial").ValueKind==JsonValueKind.String,identity.GetProperty("vbiosVersion").ValueKind==JsonValueKind.String);
 }
 /// <summary>
 /// Zeroes the arrays before dropping them; calling it twice is harmless because the second call
 /// finds both null.
 /// </summary>
 public void Dispose(){var sourceBody=body;if(sourceBody is not null)CryptographicOperations.ZeroMemory(sourceBody);var sourceToken=token;if(sourceToken is not null)CryptographicOperations.ZeroMemory(sourceToken);body=null;token=null;}

sealed class BoundedMemoryStream(long maximum):MemoryStream
{
 /// <summary>
 /// Checks Length before each write and throws IOException when the total would pass the maximum.
 /// </summary>
 public override void Write(byte[] buffer,int offset,int count){if(Length+count>maximum)throw new IOException();base.Write(buffer,offset,count);}
 /// <summary>
 /// The span is copied to an array and passed through the same length check.
 /// </summary>
 public void Write(ReadOnlySpan<byte> buffer){if(Length+buffer.Length>maximum)throw new IOException();base.Write(buffer.ToArray(),0,buffer.Length);}
 public ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,CancellationToken cancellationToken=default){cancellationToken.ThrowIfCancellationRequested();Write(buffer.Span);return ValueTask.CompletedTask;}
 public override Task WriteAsync(byte[] buffer,int offset,int count,CancellationToken cancellationToken){cancellationToken.ThrowIfCancellationRequested();Write(buffer,offset,count);return Task.CompletedTask;}
}
}
