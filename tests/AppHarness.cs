using System.Reflection;
using System.Windows.Forms;

namespace GpuWindows.Tests;

/// <summary>
/// The app's main window on a private copy of the built package folder and a private sessions
/// folder, driven through its own members.
/// </summary>
internal sealed class AppHarness : IDisposable
{
    public readonly string Root = Path.Combine(Path.GetTempPath(), "gpuverify-test-" + Guid.NewGuid().ToString("N"));
    public string Package => Path.Combine(Root, "package");
    public MainWindow Window = null!;

    public AppHarness()
    {
        var built = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../GpuWindows/bin/Debug/package"));
        Directory.CreateDirectory(Package);
        foreach (var file in Directory.GetFiles(built)) File.Copy(file, Path.Combine(Package, Path.GetFileName(file)));
    }

    /// <summary>Creates the window on the UI thread, pointed at this harness's folders.</summary>
    public AppHarness Open()
    {
        UiThread.Run(() =>
        {
            Window = new MainWindow(false, null);
            Set("packageDir", Package);
            Set("sessions", new Sessions(Path.Combine(Root, "sessions")));
            _ = Window.Handle;
        });
        return this;
    }

    public void Set(string name, object? value) => typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.SetValue(Window, value);
    public T Get<T>(string name) => (T)typeof(MainWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.GetValue(Window)!;
    public Task Call(string method, params object?[] arguments) => (Task)typeof(MainWindow).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(Window, arguments)!;
    public void Await(string method, params object?[] arguments) => UiThread.Run(() => Call(method, arguments));

    public void Dispose()
    {
        if (Window is not null) UiThread.Run(() => Window.Dispose());
        Directory.Delete(Root, true);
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
