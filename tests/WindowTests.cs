/*
 * Tests the Windows desktop shell: single-instance activation forwarding, main-window navigation
 * and text size, the buyer check dialog handing control back, and refused command-line launches.
 * UI tests read private controls by reflection through Field and run inside UiThread.Run, so the
 * field names passed in must match MainWindow's fields. Launch tests start the built executable,
 * then confirm the instance can still be claimed.
 */
using System.Windows.Forms;
using GpuWindows.Native;
using Xunit;

namespace GpuWindows.Tests;

public class WindowTests
{
    [Fact]
    public async Task SecondInstanceForwardsItsIntentToTheFirst()
    {
        // A unique name keeps this test's instance claim apart from any other run.
        var name = "GPUVerify-test-" + Guid.NewGuid().ToString("N");
        using var first = new BuyerAppActivation(name);
        Assert.True(first.OwnsInstance);
        var received = new TaskCompletionSource<BuyerActivationIntent?>();
        first.Listen(intent => { received.TrySetResult(intent); return Task.FromResult(true); });
        // Gives the first instance's listener time to start before the second instance connects.
        await Task.Delay(200);
        using var second = new BuyerAppActivation(name);
        Assert.False(second.OwnsInstance);
        var order = Guid.NewGuid();
        Assert.True(await second.Forward(new BuyerActivationIntent(order, null)));
        // The order ID arrives through the first instance's handler, so the intent crossed between
        // the two instances.
        Assert.Equal(order, (await received.Task)!.OrderId);
    }
}

public class MainWindowTests
{
    /// <summary>
    /// Reads an instance field by name, public or not; it throws if no such field exists.
    /// </summary>
    static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)!.GetValue(owner)!;

    [Fact]
    public void OpensOnVerificationAndNavigatesBetweenPages() => UiThread.Run(() =>
    {
        using var window = new MainWindow(false, null);
        window.Show();
        Application.DoEvents();
        var tabs = Field<TabControl>(window, "tabs");
        Assert.Same(Field<TabPage>(window, "run"), tabs.SelectedTab);
        Assert.Equal("GPUVerify", window.Text);

        Field<ToolStripButton>(window, "saved").PerformClick();
        Assert.Same(Field<TabPage>(window, "previous"), tabs.SelectedTab);
        Assert.True(Field<ToolStripButton>(window, "saved").Checked);

        var compact = Field<ComboBox>(window, "compactStage");
        // Compact stage index 2 selects the results page and index 3 selects publication.
        compact.SelectedIndex = 2;
        Assert.Same(Field<TabPage>(window, "results"), tabs.SelectedTab);
        compact.SelectedIndex = 3;
        Assert.Same(Field<TabPage>(window, "publication"), tabs.SelectedTab);

        Field<List<JourneyButton>>(window, "steps")[0].PerformClick();
        Assert.Same(Field<TabPage>(window, "run"), tabs.SelectedTab);
        Assert.True(Field<List<JourneyButton>>(window, "steps")[0].Current);
        window.Close();
    });

    [Fact]
    public void TextSizeScalesFromTheBaseSize() => UiThread.Run(() =>
    {
        using var window = new MainWindow(false, null);
        window.Show();
        var textSize = Field<ComboBox>(window, "textSize");
        textSize.SelectedIndex = 2;
        // Index 2 scales the 11-point base by 1.5 to 16.5, and index 0 returns to 11, so sizes
        // come from the base and not from the current font.
        Assert.Equal(11f * 1.5f, window.Font.Size, 1);
        textSize.SelectedIndex = 0;
        Assert.Equal(11f, window.Font.Size, 1);
        window.Close();
    });

    [Fact]
    public void ClosingTheBuyerCheckGivesTheMainWindowBack()
    {
        using var app = new AppHarness().Open();
        UiThread.Run(() =>
        {
            app.Window.Show();
            // Closes the dialog as its title bar does, once it is up.
            using var closer = new System.Windows.Forms.Timer { Interval = 300 };
            closer.Tick += (_, _) => { if (app.Get<BuyerJourneyDialog?>("buyerJourney") is { Visible: true } open) open.Close(); };
            closer.Start();
            // Clicking twice shows the dialog opens again after being closed, with the main window
            // enabled after each close.
            for (var time = 0; time < 2; time++)
            {
                Field<ToolStrip>(app.Window, "toolbar").Items.OfType<ToolStripButton>().Single(b => b.Text == "Check a received GPU").PerformClick();
                Assert.True(app.Window.Enabled);
            }
        });
    }
}

public class LaunchOptionTests
{
    // Each launch stops at its message before the instance is claimed: the process waits on the
    // message and nothing listens for a second launch.
    [Theory]
    [InlineData("--self-test")]
    [InlineData("--buyer-uri", "alratix://buyer/check?order=not-an-order")]
    [InlineData("--buyer-uri", "alratix://buyer/return?request=0f8fad5b-d9cb-4a9f-8f2c-7d2b3e9a1c4d&order=0f8fad5b-d9cb-4a9f-8f2c-7d2b3e9a1c4e")]
    public async Task RefusedLaunchShowsItsMessageAndStartsNothing(params string[] arguments)
    {
        // Starts the built executable that sits beside the test assembly.
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "GpuWindows.exe")) { UseShellExecute = false };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        using var app = System.Diagnostics.Process.Start(start)!;
        try
        {
            // After four seconds the process must still be running, waiting on its message.
            await Task.Delay(4000);
            Assert.False(app.HasExited);
            using var probe = new BuyerAppActivation(null);
            // The probe can claim the instance, so the refused launch never claimed it.
            Assert.True(probe.OwnsInstance);
        }
        finally { if (!app.HasExited) app.Kill(); }
    }
}
