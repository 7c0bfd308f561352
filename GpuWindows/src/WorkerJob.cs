using System.Diagnostics;

namespace GpuWindows;

/// <summary>A bundled worker process: its standard output, exit and a confirmed stop.</summary>
internal sealed class WorkerJob : IDisposable
{
    private readonly Process process;

    public WorkerJob(string path, IEnumerable<string> arguments)
    {
        Contract.SafePath(path);
        var start = new ProcessStartInfo(path) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(path)! };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        process = Process.Start(start) ?? throw new IOException("Cannot start bundled worker.");
    }

    public Stream StandardOutput => process.StandardOutput.BaseStream;
    public bool Stopped => process.HasExited;
    public int ExitCode => process.ExitCode;

    /// <summary>Kills the worker and its children; true once their exit is confirmed.</summary>
    public async Task<bool> Stop()
    {
        try { if (!process.HasExited) process.Kill(true); }
        catch (InvalidOperationException) { }
        catch (System.ComponentModel.Win32Exception) { }
        return await Task.Run(() => process.WaitForExit(10_000));
    }

    public void Dispose() => process.Dispose();
}
