/*
 * Times one Outliner refresh: a total stopwatch runs from construction, Measure adds the elapsed
 * ticks of each wrapped stage into a per-stage slot, and callers fill the count and cause
 * properties as the refresh proceeds. ReportIfSlow converts the ticks to milliseconds and hands a
 * sample to OutlinerPerformanceRecorder on its first call. It writes a console breakdown only when
 * verbose diagnostics are on and the total reached the threshold. Each instance reports once, so
 * one object serves one refresh.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Rhino;

namespace ObjectManager.Outliner;

internal sealed class OutlinerRefreshMetrics
{
    /// <summary>
    /// One tick counter per refresh stage, indexed by the stage cast to int; the array is sized by
    /// OutlinerRefreshStage.Count, so every stage used as an index must lie below Count.
    /// </summary>
    private readonly long[] _elapsedTicks = new long[(int)OutlinerRefreshStage.Count];
    /// <summary>
    /// Starts at construction, so the reported total covers everything between creating the metrics
    /// and calling ReportIfSlow, not only the measured stages.
    /// </summary>
    private readonly Stopwatch _total = Stopwatch.StartNew();
    private readonly long _slowRefreshThresholdMilliseconds;
    /// <summary>
    /// Set by the first ReportIfSlow call; later calls return at once, so a refresh is recorded and
    /// printed at most once.
    /// </summary>
    private bool _reported;

    public OutlinerRefreshMetrics(string reason, int requestCount, long slowRefreshThresholdMilliseconds = 250)
    {
        // A null, empty or whitespace reason becomes "refresh"; a request count of 0 or below
        // becomes 1, and a negative threshold becomes 0, which makes every verbose report print.
        Reason = string.IsNullOrWhiteSpace(reason) ? "refresh" : reason;
        RequestCount = Math.Max(1, requestCount);
        _slowRefreshThresholdMilliseconds = Math.Max(0, slowRefreshThresholdMilliseconds);
    }

    public string Reason { get; }
    public int RequestCount { get; }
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
    public bool Deferred { get; set; }

    /// <summary>
    /// Calls for the same stage accumulate, so a stage measured three times reports the sum of the
    /// three durations.
    /// </summary>
    public T Measure<T>(OutlinerRefreshStage stage, Func<T> action)
    {
        var stopwatch = Stopwatch.StartNew();
        // The finally block books the elapsed time even when action throws; the exception still
        // reaches the caller.
        try
        {
            return action();
        }
        finally
        {
            stopwatch.Stop();
            _elapsedTicks[(int)stage] += stopwatch.ElapsedTicks;
        }
    }

    public void Measure(OutlinerRefreshStage stage, Action action)
    {
        // Wraps the action so both overloads share one timing path; the true result is discarded.
        Measure(stage, () =>
        {
            action();
            return true;
        });
    }

    public void ReportIfSlow()
    {
        if (_reported)
        {
            return;
        }
        _reported = true;
        // Stopping here freezes the total, so the recorder sample and the console line see the
        // same value.
        _total.Stop();
        var milliseconds = new long[(int)OutlinerRefreshStage.Count];
        for (var index = 0; index < milliseconds.Length; index++)
        {
            // Integer division truncates: if Stopwatch.Frequency were 10,000,000, then 25,000,000
            // ticks give 2,500 ms and 9,999 ticks give 0 ms.
            milliseconds[index] = _elapsedTicks[index] * 1000 / Stopwatch.Frequency;
        }

        // The sample is recorded whether or not the refresh was slow; only the console line below
        // depends on the threshold.
        OutlinerPerformanceRecorder.Record(new OutlinerPerformanceSample
        {
            TimestampUtc = DateTime.UtcNow,
            Reason = Reason,
            TotalMilliseconds = _total.ElapsedMilliseconds,
            StageMilliseconds = milliseconds,
            ObjectCount = ObjectCount,
            LoadedObjectCount = LoadedObjectCount,
            LayerCount = LayerCount,
            GroupCount = GroupCount,
            GroupMembershipCount = GroupMembershipCount,
            ProjectedRowCount = ProjectedRowCount,
            HistoryQueryCount = HistoryQueryCount,
            DirtyLayerCount = DirtyLayerCount,
            ChangedObjectCount = ChangedObjectCount,
            RenderedSelectionRowCount = RenderedSelectionRowCount,
            SelectionRowsAdded = SelectionRowsAdded,
            SelectionRowsRemoved = SelectionRowsRemoved,
            ProgrammaticSelectionEventCount = ProgrammaticSelectionEventCount,
            SelectionWriteMode = SelectionWriteMode,
            Cause = Cause,
            FallbackReason = FallbackReason,
            RequestCount = RequestCount,
            Deferred = Deferred
        });

        if (!OutlinerPerformanceRecorder.VerboseDiagnosticsEnabled || _total.ElapsedMilliseconds < _slowRefreshThresholdMilliseconds)
        {
            return;
        }

        // Time spent outside all measured stages. Summing ticks before converting avoids adding up
        // per-stage truncation, and the clamp to 0 covers nested or overlapping Measure calls
        // whose sum exceeds the total.
        var measuredMilliseconds = _elapsedTicks.Sum() * 1000 / Stopwatch.Frequency;
        var otherMilliseconds = Math.Max(0, _total.ElapsedMilliseconds - measuredMilliseconds);
        // Placeholder {31} appends ", deferred" right after the request count only when Deferred
        // is set; blank SelectionWriteMode, Cause and FallbackReason print as "none".
        RhinoApp.WriteLine(string.Format(
            "Object Outliner perf [{0}]: total={1} ms, count={2}, layers={3}, enumerate={4}, present={5}, groups={6}, history={7}, maintain={8}, project={9}, datastore={10}, selection={11}, customcells={12}, selectedrows={13}, invalidate={14}, other={15}; objects={16:N0}, loadedObjects={17:N0}, layerCount={18:N0}, groups={19:N0}, memberships={20:N0}, rows={21:N0}, selected={22:N0}, add={23:N0}, remove={24:N0}, selectionWrite={25}, selectionEvents={26:N0}, historyQueries={27:N0}, dirtyLayers={28:N0}, changedObjects={29:N0}, requests={30}{31}, cause={32}, fallback={33}",
            Reason, _total.ElapsedMilliseconds,
            GetMilliseconds(OutlinerRefreshStage.ObjectCount),
            GetMilliseconds(OutlinerRefreshStage.Layers),
            GetMilliseconds(OutlinerRefreshStage.ObjectEnumeration),
            GetMilliseconds(OutlinerRefreshStage.ObjectPresentation),
            GetMilliseconds(OutlinerRefreshStage.Groups),
            GetMilliseconds(OutlinerRefreshStage.History),
            GetMilliseconds(OutlinerRefreshStage.Maintenance),
            GetMilliseconds(OutlinerRefreshStage.Projection),
            GetMilliseconds(OutlinerRefreshStage.DataStore),
            GetMilliseconds(OutlinerRefreshStage.Selection),
            GetMilliseconds(OutlinerRefreshStage.CustomCells),
            GetMilliseconds(OutlinerRefreshStage.SelectedRows),
            GetMilliseconds(OutlinerRefreshStage.Invalidate),
            otherMilliseconds,
            ObjectCount,
            LoadedObjectCount,
            LayerCount,
            GroupCount,
            GroupMembershipCount,
            ProjectedRowCount,
            RenderedSelectionRowCount,
            SelectionRowsAdded,
            SelectionRowsRemoved,
            string.IsNullOrWhiteSpace(SelectionWriteMode) ? "none" : SelectionWriteMode,
            ProgrammaticSelectionEventCount,
            HistoryQueryCount,
            DirtyLayerCount,
            ChangedObjectCount,
            RequestCount,
            Deferred ? ", deferred" : string.Empty,
            string.IsNullOrWhiteSpace(Cause) ? "none" : Cause,
            string.IsNullOrWhiteSpace(FallbackReason) ? "none" : FallbackReason));
    }

    /// <summary>
    /// Same truncating tick-to-millisecond conversion as the loop in ReportIfSlow, read from the
    /// live tick array.
    /// </summary>
    private long GetMilliseconds(OutlinerRefreshStage stage)
    {
        return _elapsedTicks[(int)stage] * 1000 / Stopwatch.Frequency;
    }
}
