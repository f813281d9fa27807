/*
 * Keeps a bounded, lock-guarded queue of refresh timings and turns it into a text report. Record
 * appends a sample and drops the oldest ones past Capacity. CreateSummaryLines works on a snapshot
 * taken under the same lock, so reporting never holds the lock while it computes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObjectManager.Outliner;

/// <summary>
/// The summary in this file reads only Reason, TotalMilliseconds, ObjectCount and
/// ProjectedRowCount; the other fields are carried as they were set.
/// </summary>
internal sealed class OutlinerPerformanceSample
{
    public DateTime TimestampUtc { get; set; }
    public string Reason { get; set; }
    public long TotalMilliseconds { get; set; }
    public long[] StageMilliseconds { get; set; }
    public int ObjectCount { get; set; }
    public int LoadedObjectCount { get; set; }
    public int LayerCount { get; set; }
    public int GroupCount { get; set; }
    public int GroupMembershipCount { get; set; }
    public int ProjectedRowCount { get; set; }
    public int HistoryQueryCount { get; set; }
    public int DirtyLayerCount { get; set; }
    public int ChangedObjectCount { get; set; }
    public int RenderedSelectionRowCount { get; set; }
    public int SelectionRowsAdded { get; set; }
    public int SelectionRowsRemoved { get; set; }
    public int ProgrammaticSelectionEventCount { get; set; }
    public string SelectionWriteMode { get; set; }
    public string Cause { get; set; }
    public string FallbackReason { get; set; }
    public int RequestCount { get; set; }
    public bool Deferred { get; set; }
}

/// <summary>
/// Keeps the most recent refresh samples for the ObjectOutlinerPerfReport command.
/// </summary>
internal static class OutlinerPerformanceRecorder
{
    /// <summary>
    /// With a capacity of 200, the 201st Record drops the oldest sample, so the report covers only
    /// the latest 200 refreshes.
    /// </summary>
    private const int Capacity = 200;
    private static readonly Queue<OutlinerPerformanceSample> Samples = new Queue<OutlinerPerformanceSample>();

    /// <summary>
    /// Slow refreshes are logged only while the ObjectOutlinerDebugMode command has turned the
    /// diagnostic mode on.
    /// </summary>
    public static bool VerboseDiagnosticsEnabled => OutlinerDiagnosticMode.IsEnabled;

    public static void Record(OutlinerPerformanceSample sample)
    {
        // A null sample is ignored rather than queued.
        if (sample == null)
            return;
        lock (Samples)
        {
            Samples.Enqueue(sample);
            while (Samples.Count > Capacity)
                Samples.Dequeue();
        }
    }

    /// <summary>
    /// One line for all recorded refreshes, then one per reason with its count, average and
    /// slowest total; nothing when no refresh has been recorded.
    /// </summary>
    public static IEnumerable<string> CreateSummaryLines()
    {
        OutlinerPerformanceSample[] samples;
        // The copy is taken inside the lock so that the LINQ work below runs without blocking
        // Record.
        lock (Samples)
            samples = Samples.ToArray();
        if (samples.Length == 0)
            return Array.Empty<string>();

        // The "0.#" format keeps one decimal: totals of 10, 11 and 11 ms average 10.666…, which
        // prints as 10.7.
        var lines = new List<string>
        {
            string.Format(
                "Object Outliner perf summary: {0} refreshes, average {1:0.#} ms, slowest {2} ms",
                samples.Length,
                samples.Average(sample => sample.TotalMilliseconds),
                samples.Max(sample => sample.TotalMilliseconds))
        };
        // Reasons are listed in ordinal order, so the report has the same order from run to run.
        foreach (var byReason in samples.GroupBy(sample => sample.Reason).OrderBy(group => group.Key, StringComparer.Ordinal))
        {
            // OrderByDescending is stable, so among equal totals the earliest recorded sample
            // supplies the object and row counts. For totals of 5, 12 and 12 ms, the counts come
            // from the first 12 ms sample.
            var slowest = byReason.OrderByDescending(sample => sample.TotalMilliseconds).First();
            lines.Add(string.Format(
                "  [{0}]: count={1}, average={2:0.#} ms, slowest={3} ms (objects={4:N0}, rows={5:N0})",
                byReason.Key,
                byReason.Count(),
                byReason.Average(sample => sample.TotalMilliseconds),
                slowest.TotalMilliseconds,
                slowest.ObjectCount,
                slowest.ProjectedRowCount));
        }
        return lines;
    }
}
