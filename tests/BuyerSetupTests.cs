/*
 * Checks, against the current user's registry, that enabling the custom link handler never
 * overwrites a command another program registered, and otherwise registers an executable whose
 * folder passes package verification. The key tree is cleared before the test, between its two
 * halves and after it.
 */
using GpuWindows.Native;
using Microsoft.Win32;
using Xunit;

namespace GpuWindows.Tests;

/// <summary>This account's alratix:// handler, written to the account registry and removed after.</summary>
[Collection("Account registry")]
public class BuyerSetupTests
{
    private const string Key = @"Software\Classes\alratix";

    [Fact]
    public void EnableRegistersAVerifiedPrivateCopyButNeverAnotherAppsHandler()
    {
        using var app = new AppHarness();
        Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        try
        {
            using (var other = Registry.CurrentUser.CreateSubKey(Key + @"\shell\open\command")) other.SetValue("", "\"/opt/other/app\" \"%1\"");
            Assert.False(BuyerProtocolSetup.Enabled());
            // Enable must throw instead of replacing the foreign command, and the next line
            // confirms that command is unchanged.
            Assert.Throws<IOException>(() => BuyerProtocolSetup.Enable(app.Package));
            using (var command = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command")) Assert.Equal("\"/opt/other/app\" \"%1\"", command!.GetValue(""));

            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            BuyerProtocolSetup.Enable(app.Package);
            Assert.True(BuyerProtocolSetup.Enabled());
            using var registered = Registry.CurrentUser.OpenSubKey(Key + @"\shell\open\command");
            // The command has the form "path" "%1", so splitting on quotes puts the executable
            // path at index 1.
            var executable = ((string)registered!.GetValue("")).Split('"')[1];
            Package.Verify(Path.GetDirectoryName(executable)!);
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(Key, false); }
    }
}
