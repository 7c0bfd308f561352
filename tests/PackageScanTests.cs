/*
 * Drives the application through AppHarness against a packaged folder and reads its named state to
 * check device discovery and folder permission checks. The first test expects one testable device
 * with matching status and device labels. The second appends a byte to a packaged file before
 * opening, so discovery fails as a package fault. The third checks that the folder check rejects
 * other-write permission and a missing path.
 */
using System.Windows.Forms;
using GpuWindows.Native;
using Xunit;

namespace GpuWindows.Tests;

public class PackageScanTests
{
    [Fact]
    public void ScanDetectsTheStandInAdapterOfThePackagedWorker()
    {
        using var app = new AppHarness().Open();
        app.Await("Discover");
        var inventory = app.Get<Inventory>("inventory");
        Assert.Equal("Stand-in Vulkan GPU (no hardware)", Assert.Single(inventory.Devices).Name);
        Assert.Equal("", inventory.Devices[0].Blocker);
        Assert.True(app.Get<bool>("standardAvailable"));
        Assert.StartsWith("GPU detected automatically", app.Get<Label>("status").Text);
        Assert.Equal(inventory.Devices[0].ToString(), app.Get<Label>("detectedDevice").Text);
    }

    [Fact]
    public void ScanRefusesAPackageChangedAfterPackaging()
    {
        using var app = new AppHarness();
        // The file is changed before Open, so discovery runs against a package whose contents no
        // longer match.
        File.AppendAllText(Path.Combine(app.Package, "standard-definition.json"), " ");
        app.Open().Await("Discover");
        Assert.Null(app.Get<Inventory?>("inventory"));
        Assert.True(app.Get<bool>("packageSetupHelpNeeded"));
        Assert.Equal(UserFeedback.For(FailureCategory.Package).Text, app.Get<string>("discoveryFailure"));
    }

    [Fact]
    public void HostRefusesAFolderOthersCanWriteOrOneThatIsMissing()
    {
        using var app = new AppHarness();
        WindowsHost.ValidateAcl(app.Package);
        new Mono.Unix.UnixFileInfo(app.Package).FileAccessPermissions |= Mono.Unix.FileAccessPermissions.OtherWrite;
        Assert.Equal(FailureCategory.Permissions, Assert.Throws<UserActionException>(() => WindowsHost.ValidateAcl(app.Package)).Category);
        Assert.Equal(FailureCategory.Permissions, Assert.Throws<UserActionException>(() => WindowsHost.ValidateAcl(Path.Combine(app.Package, "missing"))).Category);
    }
}
