/*
 * Keeps outside processes and evidence files inside fixed limits. ChildCommand runs a bundled
 * executable, reads stdout and stderr at the same time under one deadline, and caps each at 1 MiB.
 * EvidenceFiles walks an evidence tree with limits on depth, entry count and size, then copies the
 * files found into a new ZIP, reporting progress and honouring cancellation. It also reads event
 * files strictly line by line. FinalJsonDrain reads a stream to its end on a background task and
 * only counts the bytes, clamping the count one past its limit.
 */
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace GpuWindows;

public static class ChildCommand
{
    /// <summary>
    /// Returns stdout only, once the process exits with code 0. On timeout the reads and the wait
    /// throw OperationCanceledException, and the finally kills the whole process tree.
    /// </summary>
    public static async Task<string> Read(string exe, IEnumerable<string> args, TimeSpan timeout)
    {
        Contract.SafePath(exe);
        var start = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe)! };
        foreach (var a in args) start.ArgumentList.Add(a);
        using var process = Process.Start(start) ?? throw new IOException("Cannot start bundled executable.");
        using var deadline = new CancellationTokenSource(timeout);
        // Both pipes are drained at once so that a child blocked writing to a full stderr pipe
        // cannot stall the stdout read. stderr text is discarded.
        async Task<string> Read(StreamReader reader)
        {
            var text = new StringBuilder();
            var buffer = new char[4096];
            int count;
            while ((count = await reader.ReadAsync(buffer.AsMemory(), deadline.Token)) > 0)
            {
                // Cancelling the shared deadline also stops the other reader and the exit wait.
                if (text.Length + count > 1_048_576) { deadline.Cancel(); throw new IOException("Worker response too large."); }
                text.Append(buffer, 0, count);
            }
            return text.ToString();
        }
        try
        {
            var output = Read(process.StandardOutput);
            var error = Read(process.StandardError);
            await Task.WhenAll(output, error, process.WaitForExitAsync(deadline.Token));
            if (process.ExitCode != 0) throw new IOException("Bundled worker rejected the operation. Inspect private evidence if present.");
            return await output;
        }
        finally { if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(CancellationToken.None); } }
    }
}

public static class EvidenceFiles
{
    public const long MaximumBytes = 256L * 1024 * 1024;
    /// <summary>
    /// Returns absolute paths of regular files only. Directories count toward maximumEntries too.
    /// Any reparse point, a depth past 16, too many entries or too many total bytes aborts the
    /// whole walk with IOException.
    /// </summary>
    public static string[] Inspect(string root, int maximumEntries = 1024, long maximumBytes = MaximumBytes)
    {
        Contract.SafePath(root);
        var files = new List<string>(); int entries = 0; long bytes = 0;
        void Visit(string directory, int depth)
        {
            if (depth > 16) throw new IOException("Evidence directory depth exceeds the limit.");
            Contract.SafePath(directory);
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                if (++entries > maximumEntries) throw new IOException("Evidence entry count exceeds the limit.");
                var attributes = File.GetAttributes(path);
                if ((attributes & FileAttributes.ReparsePoint) != 0) throw new IOException("Evidence contains a reparse path.");
                if ((attributes & FileAttributes.Directory) != 0) Visit(path, depth + 1); else { bytes = checked(bytes + new FileInfo(path).Length); if (bytes > maximumBytes) throw new IOException("Evidence size exceeds the limit."); files.Add(path); }
            }
        }
        Visit(Path.GetFullPath(root), 0); return [.. files];
    }
    /// <summary>
    /// Blocks the calling thread until the export finishes, with no progress reporting and no
    /// cancellation.
    /// </summary>
    public static void Export(string root, string destination) => ExportAsync(root, destination, cancellationToken: CancellationToken.None).GetAwaiter().GetResult();
    public sealed record ExportProgress(int FilesCompleted, int TotalFiles, long BytesCopied, long TotalBytes);
    public static Task ExportAsync(string root, string destination, IProgress<ExportProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        return Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            Contract.SafePath(destination);
            var source = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); var target = Path.GetFullPath(destination);
            // The trimmed source plus a separator blocks nested targets. With source C:\ev, the
            // target C:\ev\out.zip is rejected, while C:\evidence.zip passes.
            if (target.Equals(source, StringComparison.OrdinalIgnoreCase) || target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Cannot export into original evidence.");
            var files = Inspect(root, 1024, MaximumBytes);
            cancellationToken.ThrowIfCancellationRequested();
            // File sizes are checked again after Inspect, since files may have grown in between.
            var totalBytes = files.Sum(file => new FileInfo(file).Length);
            if (totalBytes > MaximumBytes) throw new IOException("Evidence size exceeds the limit.");
            // CreateNew is the symlink/hardlink substitution defense, while
            // FileShare.None prevents a concurrent reader from observing a
            // partially written ZIP.
            using var output = new FileStream(target, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            try
            {
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true))
                {
                    long copied = 0;
                    int done = 0; var buffer = new byte[65536]; var clock = Stopwatch.StartNew();
                    progress?.Report(new(0, files.Length, 0, totalBytes));
                    foreach (var file in files)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        Contract.SafePath(file);
                        using var input = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
                        var relative = Path.GetRelativePath(source, file).Replace('\\', '/');
                        // Entry names are paths relative to the source root with forward slashes,
                        // so the folder layout is kept inside the archive.
                        var entry = archive.CreateEntry(relative);
                        using (var destinationEntry = entry.Open())
                        {
                            int count;
                            while ((count = input.Read(buffer)) > 0)
                            {
                                cancellationToken.ThrowIfCancellationRequested();
                                // Written as a subtraction so the guard cannot overflow; the limit
                                // covers the whole export, not each file.
                                if (copied > MaximumBytes - count) throw new IOException("Evidence grew beyond the export limit.");
                                copied += count; destinationEntry.Write(buffer, 0, count);
                                // Progress is throttled to about one report per 100 ms while
                                // copying, plus one report after each file finishes.
                                if (clock.ElapsedMilliseconds >= 100) { progress?.Report(new(done, files.Length, copied, totalBytes)); clock.Restart(); }
                            }
                        }
                        done++; progress?.Report(new(done, files.Length, copied, totalBytes));
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch
            {
                // The archive is disposed inside the try, so a failure while writing the ZIP's end
                // records also reaches this cleanup. The stream is closed first so the delete can
                // succeed.
                output.Dispose();
                // Never leave an apparently complete but invalid support export.
                try { File.Delete(target); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
                throw;
            }
        }, cancellationToken);
    }
    // Yields complete newline-terminated records only; an oversized or
    // unterminated line is rejected.
    public static IEnumerable<string> Lines(string path)
    {
        Contract.SafePath(path);
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > 64L * 1024 * 1024) throw new IOException("Event limit exceeded.");
        using var reader = new StreamReader(stream);
        var line = new StringBuilder();
        long consumed = 0; int next;
        while ((next = reader.Read()) >= 0)
        {
            if (++consumed > 64L * 1024 * 1024) throw new IOException("Event limit exceeded.");
            if (next == '\n') { yield return line.ToString().TrimEnd('\r'); line.Clear(); continue; }
            if (line.Length >= 65536) throw new IOException("Event line limit exceeded.");
            line.Append((char)next);
        }
        if (line.Length != 0) throw new IOException("Truncated original event line.");
    }
}

// Bounded, best-effort sink that counts and discards a stream's bytes.
public sealed class FinalJsonDrain
{
    /// <summary>
    /// Upper bound for the per-instance limit; larger values are refused in the constructor.
    /// </summary>
    public const long MaximumBytes = 8_388_609;
    private int fault;
    private long observed;
    public bool Faulted => Volatile.Read(ref fault) != 0;
    public long ObservedBytes => Interlocked.Read(ref observed);
    public Task Completion { get; }
    public FinalJsonDrain(Stream input, long maximumBytes = MaximumBytes)
    {
        if (maximumBytes < 0 || maximumBytes > MaximumBytes) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // Reading continues after the limit is passed, so the writer on the other end is never
        // left blocked.
        Completion = Task.Run(async () =>
        {
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = await input.ReadAsync(buffer)) != 0)
                {
                    // The count is clamped at limit plus one. Example: with a limit of 10, reads
                    // of 8 and then 5 give 11 and set the fault flag.
                    var next = Math.Min(maximumBytes + 1, ObservedBytes + count);
                    Interlocked.Exchange(ref observed, next);
                    if (next > maximumBytes) Interlocked.Exchange(ref fault, 1);
                }
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException)
            {
                Interlocked.Exchange(ref fault, 1);
            }
        });
    }
}
