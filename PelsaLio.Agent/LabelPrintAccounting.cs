/*
 * Holds label print jobs in the Windows spooler as they start, records them in a shared usage
 * ledger, and releases them from a polling loop once their spooler state counts as printed.
 * TrackingController runs inside the print pipeline: after the base start it finds the spooled job
 * by document name, sends it command 8 and records it in Ledger. WatchAsync reads the ledger every
 * 250 ms and checks each printer's queue. It asks LabelUsagePolicy whether each job is confirmed,
 * then counts the job, sends command 9 and forgets it. SpoolJobs wraps the winspool calls, and
 * each call opens and closes its own printer handle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using PelsaLio.Protocol;

namespace PelsaLio.Agent;

public static class LabelPrintAccounting
{
    /// <summary>
    /// Returns a new controller on each call, but every controller writes to the one static Ledger.
    /// </summary>
    public static PrintController Controller() => new TrackingController();
    /// <summary>
    /// Created once per process, with its file at PelsaLio\label-usage.json under the user's local
    /// application data folder.
    /// </summary>
    public static LabelUsageLedger Ledger { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PelsaLio", "label-usage.json"));

    private sealed class TrackingController : StandardPrintController
    {
        public override void OnStartPrint(PrintDocument document, PrintEventArgs e)
        {
            base.OnStartPrint(document, e);
            // A cancelled start leaves the job untouched and unrecorded.
            if (e.Cancel)
                return;
            // Set only after command 8 succeeds, so the catch sends command 9 only to a job this
            // method actually changed.
            uint? paused = null;
            try
            {
                // The lookup matches the exact document name among prefixed jobs only, so an
                // unprefixed document lands in the catch below and prints without being tracked.
                var job = SpoolJobs.Find(document.PrinterSettings.PrinterName, document.DocumentName)
                    ?? throw new IOException("Windows не вернула номер задания для учёта этикетки.");
                SpoolJobs.Command(document.PrinterSettings.PrinterName, job.JobId, 8);
                paused = job.JobId;
                // If tracking throws here, the catch sends command 9 so the job does not stay held
                // without a ledger entry.
                Ledger.Track(document.DocumentName, document.PrinterSettings.PrinterName, job.JobId);
            }
            catch (Exception ex) when (ex is Win32Exception or IOException or UnauthorizedAccessException or InvalidOperationException or InvalidDataException)
            {
                // A failing command 9 is swallowed, while exceptions outside the filter list reach
                // the print caller.
                if (paused is { } id)
                {
                    try { SpoolJobs.Command(document.PrinterSettings.PrinterName, id, 9); }
                    catch (Win32Exception) { }
                }
            }
        }
    }

    public static async Task WatchAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Taken once per pass, so jobs tracked after this point wait for the next pass.
                var tracked = Ledger.Snapshot().Jobs;
                foreach (var printer in tracked.Select(j => j.Printer).Distinct())
                {
                    // One printer that cannot be read (removed, spooler error) must not hold back
                    // the others.
                    try
                    {
                        var queue = SpoolJobs.Read(printer);
                        foreach (var job in tracked.Where(j => j.Printer == printer))
                        {
                            // A job gone from the queue before Windows reported it printed counts
                            // as unconfirmed.
                            if (!queue.TryGetValue(job.Document, out var spooled))
                                Ledger.Count(job, false);
                            else if (job.Counted || LabelUsagePolicy.IsConfirmed(
                                         printer, spooled.Status, spooled.TotalPages, spooled.PagesPrinted))
                            {
                                // Counted before the release, so a failed release retries
                                // without counting the label twice.
                                Ledger.Count(job, true);
                                SpoolJobs.Command(printer, job.JobId, 9);
                                Ledger.Forget(job);
                            }
                        }
                    }
                    catch { }
                }
            }
            catch { }
            // On cancellation Task.Delay throws OperationCanceledException outside both try
            // blocks, which ends the method.
            await Task.Delay(250, ct);
        }
    }
}

/// <summary>
/// Reads and commands spooler jobs through `OpenPrinter`, `EnumJobs` and `SetJob`
/// (<https://learn.microsoft.com/en-us/windows/win32/printdocs/openprinter>,
/// <https://learn.microsoft.com/en-us/windows/win32/printdocs/enumjobs>).
/// </summary>
internal static class SpoolJobs
{
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinter(string name, out nint handle, nint defaults);
    [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
    private static extern bool ClosePrinter(nint handle);
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)]
    private static extern bool EnumJobs(nint handle, uint first, uint count, uint level, nint jobs, uint size, out uint needed, out uint returned);
    [DllImport("winspool.drv", EntryPoint = "SetJobW", SetLastError = true)]
    private static extern bool SetJob(nint handle, uint jobId, uint level, nint data, uint command);

    /// <summary>
    /// Field order and types must match the level 1 records that EnumJobs writes, because Read
    /// steps through the buffer in fixed strides of this struct's size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct Job
    {
        public uint JobId; public nint Printer, Machine, User, Document, DataType, StatusText;
        public uint Status, Priority, Position, TotalPages, PagesPrinted;
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    /// <summary>
    /// Returns null when the queue holds no prefixed job with that name, and errors from Read
    /// propagate.
    /// </summary>
    public static Job? Find(string printer, string document) =>
        Read(printer).TryGetValue(document, out var job) ? job : null;

    public static Dictionary<string, Job> Read(string printer)
    {
        if (!OpenPrinter(printer, out var handle, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            // This first call passes no buffer and only learns the size needed for up to 10,000
            // jobs from position 0.
            EnumJobs(handle, 0, 10_000, 1, 0, 0, out var needed, out _);
            if (needed == 0)
            {
                var error = Marshal.GetLastWin32Error();
                // When needed is 0, error 0 or 122 is read as an empty queue and any other error
                // is thrown.
                if (error is 0 or 122)
                    return new Dictionary<string, Job>();
                throw new Win32Exception(error);
            }
            // The cap is 16 × 1024 × 1024 = 16,777,216 bytes, so larger queues are rejected before
            // allocating, which also keeps the int cast in range.
            if (needed > 16 * 1024 * 1024)
                throw new IOException("Слишком большая очередь принтера.");
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (!EnumJobs(handle, 0, 10_000, 1, buffer, needed, out _, out var returned))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // Only documents named with the PelsaLio-label- prefix are kept. Matching is
                // ordinal, so case matters, and a later job with the same name replaces an earlier
                // one.
                var result = new Dictionary<string, Job>(StringComparer.Ordinal);
                var size = Marshal.SizeOf<Job>();
                for (var i = 0; i < returned; i++)
                {
                    // Record i starts at buffer + i × size, so the third job is read at buffer + 2
                    // × size, and its name is copied out before the buffer is freed.
                    var job = Marshal.PtrToStructure<Job>(buffer + i * size);
                    var name = Marshal.PtrToStringUni(job.Document);
                    if (name is not null && name.StartsWith("PelsaLio-label-", StringComparison.Ordinal))
                        result[name] = job;
                }
                return result;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        finally { ClosePrinter(handle); }
    }

    /// <summary>
    /// Level 0 with no data passes only the command, and any failure is thrown as a Win32Exception
    /// carrying the last error.
    /// </summary>
    public static void Command(string printer, uint jobId, uint command)
    {
        if (!OpenPrinter(printer, out var handle, 0))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        try
        {
            if (!SetJob(handle, jobId, 0, 0, command))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { ClosePrinter(handle); }
    }
}
