/*
 * Talks to the buyer connection endpoints of a fixed HTTPS service through one HttpClient and
 * checks each reply field by field. BeginAsync creates a request with a random code verifier and a
 * SHA-256 code challenge in the style of PKCE. PollAsync sends that verifier until the server
 * returns an upload grant. SubmitAsync posts a validated observation under the grant and checks
 * the saved comparison, and CancelAsync revokes a request. All four send through Post, which
 * enforces the URL prefix, a 32 KiB reply cap and the mapping of HTTP failures to recovery hints.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace GpuWindows;

public sealed class BuyerGpuConnectionClient : IDisposable
{
    /// <summary>
    /// Every request URI must equal this prefix or start with it plus a slash, and Post checks this
    /// before sending anything.
    /// </summary>
    private const string Prefix="https://alratix.com/api/v1/desktop-connections/buyer";
    /// <summary>
    /// Sent when the request is created, and the upload grant must return it unchanged.
    /// </summary>
    private const string ExecutableSha256=BuyerGpuIdentity.WorkerSha256;
    private readonly HttpClient http;
    public BuyerGpuConnectionClient(HttpMessageHandler? handler=null){
        // Redirects and cookies are off, so each reply comes from the URI that was asked and no
        // cookie state is kept between calls; a supplied handler is used as given.
        var primary=handler??new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false};
        // Passing true makes the client dispose the handler, including one supplied by the caller;
        // the 15 seconds bound each request on top of the caller's token.
        http=new HttpClient(primary,true){Timeout=TimeSpan.FromSeconds(15)};
    }

    public async Task<BrowserConnectionRequest> BeginAsync(
        int device,CancellationToken cancellation,Guid? preferredOrderId=null)
    {
        // Only device ordinals 0 through 31 are accepted; the same value is sent and must come
        // back in the grant.
        if(device is<0 or>31)throw new ArgumentOutOfRangeException(nameof(device));
        // These 32 random bytes are the secret verifier: only their hash is sent here, and
        // PollAsync and CancelAsync send the verifier itself later.
        var verifier=System.Security.Cryptography.RandomNumberGenerator.GetBytes(32);
        try{
        // The challenge is the Base64 of the SHA-256 of the ASCII bytes of the Base64-encoded
        // verifier, so the server can later check the verifier against it.
        var challenge=BrowserConnectionClient.Base64(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.ASCII.GetBytes(BrowserConnectionClient.Base64(verifier))));
        // An explicit empty GUID is refused, while null means no preferred order; the check sits
        // inside try so the verifier is still zeroed.
        if(preferredOrderId==Guid.Empty)
            throw new ArgumentOutOfRangeException(nameof(preferredOrderId));
        var body=new Dictionary<string,object?>{
            ["schemaVersion"]="buyer-gpu-connection-request-v1",["codeChallenge"]=challenge,
            ["platform"]="windows",["clientVersion"]=Contract.ClientVersion,
            ["executableSha256"]=ExecutableSha256,
            ["expectedDeviceIndex"]=device};
        // The key is added only when an order is preferred, written in hyphenated D form.
        if(preferredOrderId!=null)body["preferredOrderId"]=preferredOrderId.Value.ToString("D");
        using var document=await Post(Prefix,body,cancellation);
        var root=document.RootElement;
        BrowserConnectionClient.Fields(root,"id","authorizationUrl","expiresAt","pollAfterSeconds");
        var id=root.GetProperty("id").GetGuid();var expires=root.GetProperty("expiresAt").GetDateTimeOffset();
        var url="https://alratix.com/desktop/buyer-connect?request="+id.ToString("D");
        // The reply must echo a URL built locally from the id, a poll interval of exactly 3
        // seconds and an expiry after now but at most 6 minutes ahead; an expiry 7 minutes out is
        // rejected.
        if(id==Guid.Empty||root.GetProperty("authorizationUrl").GetString()!=url||
            root.GetProperty("pollAfterSeconds").GetInt32()!=3||expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddMinutes(6))
                throw new IOException("Invalid buyer connection request.");
        // On success the verifier array goes into the returned request; on any failure the catch
        // below zeroes it before rethrowing.
        return new BrowserConnectionRequest(id,new Uri(url),expires,verifier,device,
            preferredOrderId,"standard_v1");
        }catch{System.Security.Cryptography.CryptographicOperations.ZeroMemory(verifier);throw;}
    }

    public async Task<ConnectedBuyerGpu?> PollAsync(BrowserConnectionRequest request,CancellationToken cancellation)
    {
        // An expired request fails locally with a Reconnect hint and never contacts the server.
        if(request.ExpiresAt<=DateTimeOffset.UtcNow)throw new BuyerGpuConnectionException(BuyerGpuRecovery.Reconnect);
        using var document=await Post(
            Prefix+"/"+request.Id.ToString("D")+"/exchange",
            new{codeVerifier=request.Verifier},cancellation);
        var root=document.RootElement;
        // A pending reply must repeat the original expiry and the 3-second interval; returning
        // null tells the caller to poll again.
        if(root.GetProperty("state").GetString()=="pending"){
            BrowserConnectionClient.Fields(root,"state","expiresAt","pollAfterSeconds");
            if(root.GetProperty("expiresAt").GetDateTimeOffset()!=request.ExpiresAt||root.GetProperty("pollAfterSeconds").GetInt32()!=3)
                throw new IOException("Invalid pending connection.");return null;}
        // Any other reply must be in the connected state and carry both the grant and the order.
        BrowserConnectionClient.Fields(root,"state","grant","order");
        if(root.GetProperty("state").GetString()!="connected")throw new IOException("Invalid buyer connection.");
        var grant=root.GetProperty("grant");var order=root.GetProperty("order");
        BrowserConnectionClient.Fields(grant,"schemaVersion","connectionId","orderId","attemptId","challenge","uploadToken","expiresAt","expectedDeviceIndex","executableSha256","clientVersion","uploadUrl");
        BrowserConnectionClient.Fields(order,"id","title","gpuLabel","deliveredAt");
        var orderId=grant.GetProperty("orderId").GetGuid();var attempt=grant.GetProperty("attemptId").GetGuid();
        var expires=grant.GetProperty("expiresAt").GetDateTimeOffset();
        // The upload URL is rebuilt from the request id rather than taken from the reply, and the
        // grant's uploadUrl must equal it exactly.
        var uploadPath=Prefix+"/"+request.Id.ToString("D")+"/observations";
        var challenge=grant.GetProperty("challenge").GetString()!;var token=grant.GetProperty("uploadToken").GetString()!;
        // These checks tie the grant to this request: the same connection id, non-empty ids, an
        // order id that matches the order object and any preferred order, a hex challenge and
        // token, the same device, executable hash and client version, and an expiry within 61
        // minutes.
        if(grant.GetProperty("schemaVersion").GetString()!="buyer-gpu-upload-grant-v1"||grant.GetProperty("connectionId").GetGuid()!=request.Id
            ||orderId==Guid.Empty||attempt==Guid.Empty||order.GetProperty("id").GetGuid()!=orderId
            ||request.PreferredOrderId is Guid preferred&&preferred!=orderId
            ||!order.GetProperty("deliveredAt").TryGetDateTimeOffset(out _)
            ||!BuyerGpuIdentity.Hex(challenge)||!BuyerGpuIdentity.Hex(token)||grant.GetProperty("uploadUrl").GetString()!=uploadPath
            ||grant.GetProperty("expectedDeviceIndex").GetInt32()!=request.Device
            ||grant.GetProperty("executableSha256").GetString()!=ExecutableSha256
            ||grant.GetProperty("clientVersion").GetString()!=Contract.ClientVersion
            ||expires<=DateTimeOffset.UtcNow||expires>DateTimeOffset.UtcNow.AddMinutes(61))
                throw new IOException("Invalid buyer upload grant.");
        return new ConnectedBuyerGpu(
            request.Id,orderId,attempt,
            BuyerGpuIdentity.SafeLabel(order.GetProperty("title"),240),BuyerGpuIdentity.SafeLabel(order.GetProperty("gpuLabel"),240),
            challenge,token,expires,request.Device,new Uri(uploadPath));
    }

    public async Task<BuyerIdentityResult> SubmitAsync(ConnectedBuyerGpu grant,string json,CancellationToken cancellation)
    {
        // The observation is first checked against the grant and the current time, and that result
        // is posted with the upload token instead of the raw json.
        var observation=BuyerGpuIdentity.ValidateObservation(json,grant,DateTimeOffset.UtcNow);
        using var document=await Post(grant.UploadUri.AbsoluteUri,new{uploadToken=grant.UploadToken,observation},cancellation);
        var root=document.RootElement;
        BrowserConnectionClient.Fields(root,"id","submittedAt","comparison");
        var comparison=root.GetProperty("comparison");
        BrowserConnectionClient.Fields(comparison,"schemaVersion","status","fields","firmwareMayHaveChanged","trust");
        var status=comparison.GetProperty("status").GetString()!;
        // ToArray forces the lazy Select, so a bad entry throws here. Each entry needs a known
        // name and status, and unavailableOn must be set exactly when the status is unavailable;
        // for example, status unavailable with unavailableOn null is rejected.
        var fields=comparison.GetProperty("fields").EnumerateArray().Select(f=>{
            BrowserConnectionClient.Fields(f,"field","status","unavailableOn");
            var name=f.GetProperty("field").GetString();var fieldStatus=f.GetProperty("status").GetString();var side=f.GetProperty("unavailableOn").GetString();
            if(name is not("reportedUuid"or"reportedSerial"or"vbiosVersion")||fieldStatus is not("match"or"mismatch"or"unavailable")||side is not(null or"both"or"seller"or"buyer")
                ||(fieldStatus=="unavailable")!=(side is not null))throw new IOException("Invalid identity comparison field.");
            return new BuyerIdentityField(name,fieldStatus,side);
        }).ToArray();
        // Recomputes the overall status: any mismatch wins, then any unavailable, else
        // matches_report. For example, match, unavailable, match gives unavailable, and the
        // server's status must agree.
        var expected=fields.Any(f=>f.Status=="mismatch")?"mismatch":fields.Any(f=>f.Status=="unavailable")?
            "unavailable":"matches_report";
        // Three entries with three distinct names means each field appears exactly once;
        // firmwareMayHaveChanged must be true exactly when vbiosVersion mismatches, and the saved
        // id must be this grant's attempt id.
        if(root.GetProperty("id").GetGuid()!=grant.AttemptId||comparison.GetProperty("schemaVersion").GetString()!="gpu-identity-comparison-v1"||
            comparison.GetProperty("trust").GetString()!="unverified_client_reported"||fields.Length!=3||
            fields.Select(f=>f.Name).Distinct().Count()!=3||status!=expected||
            comparison.GetProperty("firmwareMayHaveChanged").GetBoolean()!=fields.Any(f=>f.Name=="vbiosVersion"&&f.Status=="mismatch"))
                throw new IOException("Invalid saved identity comparison.");
        return new BuyerIdentityResult(grant.AttemptId,root.GetProperty("submittedAt").GetDateTimeOffset(),status,fields);
    }

    public async Task CancelAsync(BrowserConnectionRequest request)
    {
        // Uses its own 5-second token, so the call has a time bound without needing a token from
        // the caller.
        using var timeout=new CancellationTokenSource(TimeSpan.FromSeconds(5));
        using var document=await Post(Prefix+"/"+request.Id.ToString("D")+"/cancel",
            new{codeVerifier=request.Verifier},timeout.Token);
        BrowserConnectionClient.Fields(document.RootElement,"state");
        // Only an explicit cancelled state counts as confirmation; any other state throws.
        if(document.RootElement.GetProperty("state").GetString()!="cancelled")
            throw new IOException("AlraTix did not confirm revocation.");
    }

    private async Task<JsonDocument> Post(string uri,object body,CancellationToken cancellation)
    {
        // The check is ordinal and includes the slash, so the prefix followed directly by other
        // characters is refused.
        if(!uri.StartsWith(Prefix+"/",StringComparison.Ordinal)&&uri!=Prefix)throw new IOException("Untrusted buyer connection destination.");
        using var request=new HttpRequestMessage(HttpMethod.Post,uri){Content=JsonContent.Create(body)};
        // Asks caches not to store the request or the reply, since the bodies carry verifiers and
        // tokens.
        request.Headers.CacheControl=new System.Net.Http.Headers.CacheControlHeaderValue{NoStore=true};
        // ResponseHeadersRead lets the size checks run before the body is buffered.
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellation);
        // A declared length over 32768 bytes is refused at once; a missing length compares false,
        // which leaves the loop below to enforce the cap.
        if(response.Content.Headers.ContentLength>32*1024)throw new IOException("Buyer response exceeds its limit.");
        using var input=await response.Content.ReadAsStreamAsync(cancellation);
        using var output=new MemoryStream();var block=new byte[4096];int count;
        // Counts bytes as they arrive: eight full 4096-byte blocks reach exactly 32768, and any
        // further byte throws. Error bodies are bounded the same way, since this runs before the
        // status check.
        while((count=await input.ReadAsync(block,cancellation))>0){
            if(output.Length+count>32*1024)throw new IOException("Buyer response exceeds its limit.");
            output.Write(block,0,count);
        }
        if(!response.IsSuccessStatusCode){
            string? code=null;
            try{
                // The error body is parsed only to pick out a string code; a parse or shape
                // failure leaves code null, so the general arm for that status applies.
                using var problem=JsonDocument.Parse(output.ToArray(),default(JsonDocumentOptions));BrowserConnectionClient.Unique(problem.RootElement);
                if(problem.RootElement.TryGetProperty("code",out var property)&&property.ValueKind==JsonValueKind.String)
                    code=property.GetString();
            }catch(Exception error)when(error is JsonException or IOException or InvalidOperationException){}
            // Arms are tried from top to bottom, so the code-specific BadRequest and Conflict
            // cases must stay above their general ones; unlisted statuses such as 500 map to
            // Retry.
            throw new BuyerGpuConnectionException(response.StatusCode switch
            {HttpStatusCode.RequestEntityTooLarge=>BuyerGpuRecovery.Recapture,
             HttpStatusCode.BadRequest when code=="CAPTURE_TIME_INVALID"=>BuyerGpuRecovery.CheckClock,
             HttpStatusCode.BadRequest=>BuyerGpuRecovery.Recapture,
             HttpStatusCode.Conflict when code=="DEVICE_MISMATCH"=>BuyerGpuRecovery.SelectGpu,
             HttpStatusCode.Conflict or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.Gone=>BuyerGpuRecovery.Reconnect,
             (HttpStatusCode)429=>BuyerGpuRecovery.Wait,
             _=>BuyerGpuRecovery.Retry});
        }
        // Successful bodies are parsed with a depth limit of 8 and with trailing commas refused.
        var document=JsonDocument.Parse(output.ToArray(),new JsonDocumentOptions{MaxDepth=8,AllowTrailingCommas=false});
        // The document is disposed if Unique throws; otherwise the caller owns it and must dispose
        // it.
        try{BrowserConnectionClient.Unique(document.RootElement);return document;}catch{document.Dispose();throw;}
    }

    public void Dispose()=>http.Dispose();
}
