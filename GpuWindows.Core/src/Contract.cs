/*
 * Holds the GUI contract constants and the checks that decide whether the bundled worker and saved
 * session data are acceptable. The worker's version JSON must advertise the live protocol, the
 * required profiles and the Standard formats. ReadSession caps the size of session metadata,
 * checks it for duplicates, deserialises it strictly and then validates its Standard profile.
 * Hash, SafePath and BoundedText read local files, refusing reparse points and capping sizes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace GpuWindows;

public static class Contract { public const string Version="windows-gui-v1"; public const string ClientVersion="0.1.0-alpha.1";
    public static void RequireWorkerCapabilities(JsonElement version)
    {
        if(!version.TryGetProperty("liveEventVersions",out var versions)||versions.ValueKind!=JsonValueKind.Array||!versions.EnumerateArray().Any(x=>x.GetString()=="gpuverify-live-v1"))
            throw new IOException("Incompatible bundled worker live protocol.");
        if(!version.TryGetProperty("liveEventProfiles",out var profiles)||profiles.ValueKind!=JsonValueKind.Array)
            throw new IOException("Bundled worker engineering profiles unavailable.");
        // Every profile in required must be advertised; extra profiles are allowed.
        var advertised=profiles.EnumerateArray().Select(x=>x.GetString()).ToHashSet(StringComparer.Ordinal);
        var required=new[]{"consumer_quick","consumer_extended","sustained","thorough_v1","thorough_exposure_v4"};
        if(required.Any(profile=>!advertised.Contains(profile)))
            throw new IOException("Bundled worker engineering profiles incompatible. Reinstall the matching reviewed package.");
    }
    public static void RequireStandardCapabilities(JsonElement version)
    {
        // Passes only for an array of one or two distinct strings, all in allowed, that includes
        // required. For example, standard-run-v3 with standard-run-v4 passes, while a repeated v4
        // or v3 alone fails.
        bool Has(string field,string required,string[] allowed)
        {
            if(version.TryGetProperty(field,out var values)&&values.ValueKind==JsonValueKind.Array)
            {
                var count=values.GetArrayLength();
                if(count is>0 and<=2&&values.EnumerateArray().All(v=>v.ValueKind==JsonValueKind.String&&allowed.Contains(v.GetString())))
                {
                    var distinct=values.EnumerateArray().Select(v=>v.GetString()).Distinct(StringComparer.Ordinal).Count();
                    if(distinct==values.GetArrayLength())
                        return values.EnumerateArray().Any(v=>v.GetString()==required);
                }
            }
            return false;
        }
        if(!Has("standardEvidenceFormats","standard-run-v4",new[]{"standard-run-v3","standard-run-v4"})||
            !Has("standardDeviceSelectionVersions","standard-device-selection-v1",new[]{"standard-device-selection-v1"}))
                throw new IOException("Bundled worker lacks local Standard binding support.");
    }

    public static string StandardProfile(SessionRecord record)
    {
        // Records with neither value count as standard_v1; setting only one of the two falls
        // through to the check below and throws.
        if(record.StandardProfileVersion is null&&record.StandardSessionBinding is null)return"standard_v1";
        if(record.Plan!=TestPlan.Standard||record.StandardProfileVersion!="standard_v2"||record.StandardSessionBinding is null||
           record.ListingConnectionOrigin!="https://alratix.com")
            throw new IOException("Invalid saved Standard profile.");
        record.StandardSessionBinding.Validate();
        // The bound device ordinal must still match the record's device.
        if(record.StandardSessionBinding.ExpectedDeviceIndex!=record.Device)
            throw new IOException("Saved Standard session ordinal changed.");
        return"standard_v2";
    }

    public static SessionRecord ReadSession(string json)
    {
        if(Encoding.UTF8.GetByteCount(json)>16_384)throw new IOException("Session metadata exceeds limit.");
        // The text is parsed first only so that Unique can inspect the raw element tree before
        // deserialising.
        using var duplicateGuard=JsonDocument.Parse(json);BrowserConnectionClient.Unique(duplicateGuard.RootElement);
        var record=JsonSerializer.Deserialize<SessionRecord>(json,Json)??throw new IOException("Session metadata missing.");
        // StandardProfile is called only for its checks; its result is discarded.
        StandardProfile(record);return record;
    }
    /// <summary>
    /// Member names are camelCase and case-sensitive, and any unknown JSON member makes
    /// deserialisation fail.
    /// </summary>
    public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=false,MaxDepth=32,UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
    public static string Hash(string path){using var input=File.OpenRead(path);return Convert.ToHexString(SHA256.HashData(input)).ToLowerInvariant();}
    /// <summary>
    /// Walks from the full path up to the root and refuses any existing directory that is a reparse
    /// point, then checks the file itself.
    /// </summary>
    public static void SafePath(string path){for(var item=new DirectoryInfo(Path.GetFullPath(path));item is not null;item=item.Parent)if(item.Exists&&item.Attributes.HasFlag(FileAttributes.ReparsePoint))throw new IOException("Reparse paths are not allowed.");if(File.Exists(path)&&File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))throw new IOException("Reparse files are not allowed.");}
    public static string BoundedText(string path,long max=1_048_576)
    {
        SafePath(path);using var stream=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
        // Bytes are checked here and characters again while reading, because FileShare.ReadWrite
        // lets the file grow after this check.
        if(stream.Length>max)throw new IOException("File exceeds the size limit.");
        using var reader=new StreamReader(stream);var builder=new StringBuilder();
        var buffer=new char[4096];int read;
        while((read=reader.Read(buffer,0,buffer.Length))>0)
        {if(builder.Length+read>max)throw new IOException("File exceeds the size limit.");builder.Append(buffer,0,read);}
        return builder.ToString();
    }
}
