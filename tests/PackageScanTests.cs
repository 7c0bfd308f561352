using System.Reflection;
using System.Windows.Forms;
using GpuWindows.Native;
using Xunit;

namespace GpuWindows.Tests;

public class PackageScanTests : IDisposable
{
    private readonly string package = Path.Combine(Path.GetTempPath(), "gpuverify-package-" + Guid.NewGuid().ToString("N"));

    public PackageScanTests()
    {
        // A copy of the package folder that the build lays out.
        var built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../002_GpuWindows/bin/Debug/package"));
        Directory.CreateDirectory(package);
        foreach (var file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(package, Path.GetFileName(file)));
    }

    public void Dispose() => Directory.Delete(package, true);

    private static T Member<T>(object owner, string name) => (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(owner)!;

    // The window and its scan run on one UI thread, as in the app.
    private MainWindow Scan()
    {
        MainWindow? window = null;
        UiThread.Run(() =>
        {
            window = new MainWindow(false, null);
            typeof(MainWindow).GetField("packageDir", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(window, package);
            return (Task)typeof(MainWindow).GetMethod("Discover", BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(window, null)!;
        });
        return window!;
    }

    [Fact]
    public void ScanDetectsTheStandInAdapterOfThePackagedWorker()
    {
        using var window = Scan();
        var inventory = Member<Inventory>(window, "inventory");
        Assert.Equal("Stand-in Vulkan GPU (no hardware)", Assert.Single(inventory.Devices).Name);
        Assert.Equal("", inventory.Devices[0].Blocker);
        Assert.True(Member<bool>(window, "standardAvailable"));
        Assert.StartsWith("GPU detected automatically", Member<Label>(window, "status").Text);
        Assert.Equal(inventory.Devices[0].ToString(), Member<Label>(window, "detectedDevice").Text);
    }

    [Fact]
    public void ScanRefusesAPackageChangedAfterPackaging()
    {
        File.AppendAllText(Path.Combine(package, "standard-definition.json"), " ");
        using var window = Scan();
        Assert.Null(Member<Inventory?>(window, "inventory"));
        Assert.True(Member<bool>(window, "packageSetupHelpNeeded"));
        Assert.Equal(UserFeedback.For(FailureCategory.Package).Text, Member<string>(window, "discoveryFailure"));
    }

    [Fact]
    public void HostRefusesAFolderOthersCanWriteOrOneThatIsMissing()
    {
        WindowsHost.ValidateAcl(package);
        new Mono.Unix.UnixFileInfo(package).FileAccessPermissions |= Mono.Unix.FileAccessPermissions.OtherWrite;
        Assert.Equal(FailureCategory.Permissions, Assert.Throws<UserActionException>(() => WindowsHost.ValidateAcl(package)).Category);
        Assert.Equal(FailureCategory.Permissions, Assert.Throws<UserActionException>(() => WindowsHost.ValidateAcl(Path.Combine(package, "missing"))).Category);
    }
}

/// <summary>
/// Runs window work on one STA thread with a Windows Forms message loop, shared by all tests:
/// Mono's Windows Forms keeps to the first thread that shows a window.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<Control> Marshal = new(() =>
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    });

    public static void Run(Func<Task> body)
    {
        var done = new TaskCompletionSource<bool>();
        Marshal.Value.BeginInvoke(new Action(async () =>
        {
            try { await body(); done.SetResult(true); }
            catch (Exception error) { done.SetException(error); }
        }));
        done.Task.GetAwaiter().GetResult();
    }

    public static void Run(Action body) => Run(() => { body(); return Task.CompletedTask; });
}
