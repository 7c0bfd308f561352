/*
 * Builds and recognises the registered command line that opens buyer links, accepting only
 * GpuWindows.exe inside a 64-character lowercase hex folder directly under a given root.
 */
namespace GpuWindows;

public static class BuyerOpeningOwnership
{
    public const string Marker="AlraTix.GPUVerify.UserProtocol.v1";
    public static string Command(string executable)
    {
        // Quotes, NUL and line breaks could break out of the quoted path, so they are rejected.
        if(executable.Any(c=>c is '\0'or'\r'or'\n'or'"'))throw new IOException("Invalid application path.");
        return "\""+executable+"\" --buyer-uri \"%1\"";
    }
    public static bool TrustedExecutable(string executable,string root)
    {
        try{
            var folder=Path.GetDirectoryName(executable);
            return Path.GetFileName(executable)=="GpuWindows.exe" && folder is not null
                &&string.Equals(Path.GetDirectoryName(folder),root,StringComparison.OrdinalIgnoreCase)
                &&Path.GetFileName(folder) is string hash && hash.Length==64
                &&hash.All(c=>c is>='0'and<='9'or>='a'and<='f');
        }catch(ArgumentException){return false;}
    }
    public static bool IsOwned(string? marker,string? executable,string? command,string root)
    {
        if(marker!=Marker||(executable is not null&&!TrustedExecutable(executable,root)))return false;
        if(command is null)return true;
        if(!command.StartsWith('\"')||!command.EndsWith("\" --buyer-uri \"%1\"",StringComparison.Ordinal))return false;
        // The path between the leading quote and the fixed suffix must rebuild the identical
        // command.
        var path=command[1..^"\" --buyer-uri \"%1\"".Length];
        return TrustedExecutable(path,root)&&Command(path)==command;
    }
}
