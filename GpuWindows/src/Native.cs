using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;

namespace GpuWindows.Native;

/// <summary>
/// One running instance per account: the first launch owns a named mutex and listens on a named
/// pipe; a later launch forwards its opening intent (possibly none) there and exits. Where named
/// mutexes are local to a process (Mono), a listening owner also marks the instance as taken.
/// </summary>
internal sealed class BuyerAppActivation : IDisposable
{
    private readonly Mutex mutex;
    private readonly string pipe;
    private readonly CancellationTokenSource stopping = new();

    /// <summary>Null takes this account's instance name.</summary>
    public BuyerAppActivation(string? name)
    {
        name ??= "GPUVerify-" + Environment.UserName;
        pipe = name;
        mutex = new Mutex(true, name + ".instance", out var created);
        OwnsInstance = created && !Listening(name);
    }

    // A connection closed before it sends a line is only this probe; the owner ignores it.
    private static bool Listening(string name)
    {
        try { using var probe = new NamedPipeClientStream(".", name, PipeDirection.InOut); probe.Connect(300); return true; }
        catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
    }

    public bool OwnsInstance { get; }

    /// <summary>
    /// True once the running instance accepted the intent. A connection that the owner dropped
    /// before reading, as it renews its listener, is made again.
    /// </summary>
    public async Task<bool> Forward(BuyerActivationIntent? intent)
    {
        var line = Encoding.ASCII.GetBytes((intent?.Uri ?? "") + "\n");
        for (var attempt = 1; ; attempt++)
        {
            using var client = new NamedPipeClientStream(".", pipe, PipeDirection.InOut);
            try
            {
                await Task.Run(() => client.Connect(5000));
                await client.WriteAsync(line, 0, line.Length);
                await client.FlushAsync();
            }
            catch (IOException) when (attempt < 5) { await Task.Delay(200); continue; }
            catch (Exception error) when (error is IOException or TimeoutException or UnauthorizedAccessException) { return false; }
            try
            {
                var answer = new byte[1];
                return await client.ReadAsync(answer, 0, 1) == 1 && answer[0] == (byte)'1';
            }
            catch (IOException) { return false; }
        }
    }

    /// <summary>Hands each forwarded intent to the handler and answers with its result.</summary>
    public void Listen(Func<BuyerActivationIntent?, Task<bool>> handler) => _ = Task.Run(async () =>
    {
        while (!stopping.IsCancellationRequested)
        {
            try
            {
                using var server = new NamedPipeServerStream(pipe, PipeDirection.InOut, 1);
                using (stopping.Token.Register(server.Dispose)) server.WaitForConnection();
                var accepted = false;
                try
                {
                    if (ReadLine(server) is not { } text) continue;
                    accepted = await handler(text.Length == 0 ? null : BuyerActivation.Parse(text));
                }
                catch (IOException) { }
                server.WriteByte(accepted ? (byte)'1' : (byte)'0');
                server.Flush();
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException) { }
        }
    });

    // An opening link is at most BuyerActivation.MaximumBytes ASCII characters. Null when the
    // connection closed without a line.
    private static string? ReadLine(Stream input)
    {
        var text = new StringBuilder();
        int next;
        while ((next = input.ReadByte()) != '\n')
        {
            if (next < 0) return null;
            if (text.Length >= BuyerActivation.MaximumBytes) throw new IOException("Opening link too long.");
            text.Append((char)next);
        }
        return text.ToString();
    }

    /// <summary>Restores and activates the window; false when it is gone.</summary>
    public static bool BringForward(Form form)
    {
        if (form.IsDisposed) return false;
        if (form.WindowState == FormWindowState.Minimized) form.WindowState = FormWindowState.Normal;
        form.Show();
        form.BringToFront();
        form.Activate();
        return true;
    }

    public void Dispose()
    {
        stopping.Cancel();
        // Only the thread that created the mutex may release it.
        if (OwnsInstance) try { mutex.ReleaseMutex(); } catch (ApplicationException) { }
        mutex.Dispose();
    }
}

/// <summary>Checks of the local folders that hold the package and the private evidence.</summary>
internal static class WindowsHost
{
    /// <summary>
    /// The folder must exist and no other account may write to it: Windows ACLs where the runtime
    /// has them, else its owner and Unix mode bits.
    /// </summary>
    public static void ValidateAcl(string folder)
    {
        Contract.SafePath(folder);
        if (!Directory.Exists(folder)) throw new UserActionException(FailureCategory.Permissions);
        if (Environment.OSVersion.Platform == PlatformID.Win32NT)
        {
            var rules = new DirectoryInfo(folder).GetAccessControl().GetAccessRules(true, true, typeof(System.Security.Principal.SecurityIdentifier));
            var current = System.Security.Principal.WindowsIdentity.GetCurrent().User;
            const System.Security.AccessControl.FileSystemRights write = System.Security.AccessControl.FileSystemRights.Write | System.Security.AccessControl.FileSystemRights.Modify | System.Security.AccessControl.FileSystemRights.FullControl | System.Security.AccessControl.FileSystemRights.ChangePermissions | System.Security.AccessControl.FileSystemRights.TakeOwnership;
            foreach (System.Security.AccessControl.FileSystemAccessRule rule in rules)
            {
                var sid = (System.Security.Principal.SecurityIdentifier)rule.IdentityReference;
                var trusted = sid == current || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.LocalSystemSid) || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.BuiltinAdministratorsSid) || sid.IsWellKnown(System.Security.Principal.WellKnownSidType.CreatorOwnerSid);
                if (rule.AccessControlType == System.Security.AccessControl.AccessControlType.Allow && (rule.FileSystemRights & write) != 0 && !trusted)
                    throw new UserActionException(FailureCategory.Permissions);
            }
            return;
        }
        var info = new Mono.Unix.UnixFileInfo(folder);
        var others = Mono.Unix.FileAccessPermissions.GroupWrite | Mono.Unix.FileAccessPermissions.OtherWrite;
        if ((info.OwnerUserId != Mono.Unix.UnixUserInfo.GetRealUserId() && info.OwnerUserId != 0) || (info.FileAccessPermissions & others) != 0)
            throw new UserActionException(FailureCategory.Permissions);
    }

    /// <summary>Creates the private root, checks its access and that 1 GiB is free on its drive.</summary>
    public static void Preflight(string privateRoot)
    {
        Contract.SafePath(privateRoot);
        Directory.CreateDirectory(privateRoot);
        ValidateAcl(privateRoot);
        if (new DriveInfo(Path.GetPathRoot(Path.GetFullPath(privateRoot))!).AvailableFreeSpace < 1L << 30)
            throw new UserActionException(FailureCategory.Disk);
    }
}

/// <summary>
/// This account's alratix:// opening handler: a verified copy of the package in the account's
/// private folder, under a folder named by the package manifest's SHA-256, registered for the
/// scheme without administrator access.
/// </summary>
internal static class BuyerProtocolSetup
{
    private const string Key = @"Software\Classes\alratix";
    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "GPUVerify", "buyer-app");

    /// <summary>True only when the registered handler is this app's own private copy.</summary>
    public static bool Enabled()
    {
        using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(Key);
        if (key is null) return false;
        using var command = key.OpenSubKey(@"shell\open\command");
        return BuyerOpeningOwnership.IsOwned(key.GetValue("GPUVerifyOwner") as string, key.GetValue("GPUVerifyExecutable") as string, command?.GetValue("") as string, Root);
    }

    public static void Enable(string packageDirectory)
    {
        Package.Verify(packageDirectory);
        WindowsHost.Preflight(Root);
        var target = Path.Combine(Root, Contract.Hash(Path.Combine(packageDirectory, "package.json")));
        if (!Directory.Exists(target))
        {
            // Copied beside the target first, so only a complete, verified copy takes its name.
            var staging = target + ".partial";
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            Directory.CreateDirectory(staging);
            foreach (var file in Directory.GetFiles(packageDirectory, "*", SearchOption.AllDirectories))
            {
                var copy = Path.Combine(staging, file.Substring(packageDirectory.TrimEnd(Path.DirectorySeparatorChar).Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
                File.Copy(file, copy);
            }
            Package.Verify(staging);
            Directory.Move(staging, target);
        }
        Package.Verify(target);
        var executable = Path.Combine(target, "GpuWindows.exe");
        using var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(Key);
        using var command = key.CreateSubKey(@"shell\open\command");
        // Another app's handler is never replaced.
        if (command.GetValue("") is string existing && key.GetValue("GPUVerifyOwner") as string != BuyerOpeningOwnership.Marker && existing.Length > 0)
            throw new IOException("Another app already opens alratix links for this account.");
        key.SetValue("", "URL:AlraTix GPUVerify");
        key.SetValue("URL Protocol", "");
        key.SetValue("GPUVerifyOwner", BuyerOpeningOwnership.Marker);
        key.SetValue("GPUVerifyExecutable", executable);
        command.SetValue("", BuyerOpeningOwnership.Command(executable));
    }
}

/// <summary>
/// Hands a URL to the desktop: the shell on Windows, xdg-open elsewhere, because Mono's shell
/// execution no longer passes URLs to xdg-open.
/// </summary>
internal static class ShellOpen
{
    public static System.Diagnostics.ProcessStartInfo For(string target) => Environment.OSVersion.Platform == PlatformID.Win32NT
        ? new(target) { UseShellExecute = true }
        : new("xdg-open") { UseShellExecute = false, ArgumentList = { target } };
}
