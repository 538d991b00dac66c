/*
 * Turns each barcode scan into a printed cell label by pairing it with screen readings taken just
 * before and after the scan. A background observation loop keeps publishing the latest reading
 * into an atomically swapped state object. The scanner's burst-start event snapshots a baseline
 * from that state, and the scan event starts a matching task. The task waits for a newer frame
 * showing a changed cell or, on a WB card window, for OCR confirmation. Matched cells go into a
 * bounded channel drained by one printer worker, and the current settings reference acts as a
 * generation token: work built with an older settings object is dropped.
 */
namespace PelsaLio.Agent;

/// <summary>
/// Joins Ozon or WB screen data with one fresh scan and queues the matching
/// cell label for the thermal printer.
/// </summary>
public sealed class LabelPrintingAutomation : IDisposable
{
    private readonly BarcodeScannerMonitor _scanner = new();
    /// <summary>
    /// Holds at most 32 jobs in Wait mode, so writers await when the printer falls behind and no
    /// job is dropped. SingleReader matches the one RunPrinterAsync loop, while scan tasks and
    /// test-page requests write concurrently.
    /// </summary>
    private readonly System.Threading.Channels.Channel<PrintJob> _printJobs =
        System.Threading.Channels.Channel.CreateBounded<PrintJob>(
            new System.Threading.Channels.BoundedChannelOptions(32)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = System.Threading.Channels.BoundedChannelFullMode.Wait,
            });
    /// <summary>
    /// One token cancels the three background workers and all pending scan processing; Dispose
    /// cancels and disposes it.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();
    /// <summary>
    /// Serializes ApplyAsync so that the save and apply steps of two settings changes cannot
    /// interleave.
    /// </summary>
    private readonly SemaphoreSlim _settingsGate = new(1, 1);
    /// <summary>
    /// Starts at zero; each Release wakes the observation loop early from its interval wait.
    /// Releases accumulate, so several requests can produce several back-to-back passes.
    /// </summary>
    private readonly SemaphoreSlim _observeSoon = new(0);
    /// <summary>
    /// ScanStarted's result above 1 marks a trigger as overlapping another scan, and
    /// ProcessScanSafelyAsync pairs every ScanStarted with ScanFinished. IntervalMilliseconds sets
    /// the observation loop's wait.
    /// </summary>
    private readonly LabelObservationCadence _cadence = new();
    private readonly WbScreenOcr _screenOcr = new();
    private readonly object _claimedPrintsGate = new();
    /// <summary>
    /// The queue keeps insertion order for eviction, and the set answers membership; both are
    /// guarded by _claimedPrintsGate.
    /// </summary>
    private readonly Queue<PrintClaim> _claimedPrints = new();
    private readonly HashSet<PrintClaim> _claimedPrintSet = [];
    /// <summary>
    /// Never mutated, only replaced, so reference equality with a captured copy tells whether
    /// settings changed since that copy was taken.
    /// </summary>
    private volatile LabelPrintingSettings _settings = new();
    /// <summary>
    /// Written only by the observation loop and by ApplySettings, and read through Volatile by the
    /// scanner handlers and scan tasks.
    /// </summary>
    private ObservationState? _observations;
    /// <summary>
    /// Set in CapturePreScanObservation and consumed once by OnScanDetected, which clears it so a
    /// later scan cannot reuse it.
    /// </summary>
    private ObservationFrame? _baselineBeforeBurst;
    private nint _burstWindow;
    /// <summary>
    /// Incremented per accepted scan; a scan task compares its own Id with this value to learn
    /// whether a newer scan has started.
    /// </summary>
    private long _lastScanId;
    private Task? _printWorker;
    private Task? _observationWorker;
    private Task? _accountingWorker;
    private bool _disposed;

    public string Status { get; private set; } = "Автопечать выключена";

    public LabelPrintingAutomation()
    {
        // Required before unsolicited keystrokes from the USB scanner can arrive.
        _scanner.BurstStarted += CapturePreScanObservation;
        _scanner.ScanDetected += OnScanDetected;
    }

    public LabelPrintingSettings Settings => _settings;

    public event Action<string>? StatusChanged;

    /// <summary>
    /// Workers are started with ??=, so a repeated call does not start duplicates. The scanner is
    /// started only after all three workers exist.
    /// </summary>
    public async Task InitializeAsync()
    {
        var settings = await LabelPrintingSettingsStore.LoadAsync();
        // Catches a Dispose that happened while the settings load was awaited.
        if (_disposed) throw new ObjectDisposedException(nameof(LabelPrintingAutomation));
        // The snapshot result is discarded. Only I/O, access and invalid-data failures are
        // tolerated; any other exception leaves InitializeAsync before any worker starts.
        try { LabelPrintAccounting.Ledger.Snapshot(); }
        catch (Exception error) when (
            error is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
        {
            // An unreadable ledger must not disable label printing.
        }
        _accountingWorker ??= Task.Run(() => LabelPrintAccounting.WatchAsync(_lifetime.Token));
        _observationWorker ??= Task.Run(() => ObserveScreenAsync(_lifetime.Token));
        // Create the sole printer queue before any real or remote scan can enqueue work.
        _printWorker ??= Task.Run(() => RunPrinterAsync(_lifetime.Token));
        // Starting the scanner before ApplySettings means a Win32 failure skips ApplySettings, so
        // the catch block publishes settings and status itself.
        try
        {
            if (settings.Enabled) _scanner.Start();
            ApplySettings(settings);
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            // Preserve the explicit operator choice to print; scanner recovery
            // must not rewrite settings or initialize another print worker.
            _settings = settings with { Enabled = false };
            SetStatus(
                $"Сканер не запустился (Windows {error.NativeErrorCode}). "
                + "Нажмите «Начать печать», чтобы повторить.");
        }
    }

    /// <summary>Persisted settings are authoritative; failed persistence changes nothing.</summary>
    public async Task ApplyAsync(LabelPrintingSettings settings)
    {
        await _settingsGate.WaitAsync();
        try
        {
            if (_disposed) throw new ObjectDisposedException(nameof(LabelPrintingAutomation));
            // A null AppliedRemoteCommandId inherits the current one, so an update that omits it
            // does not forget the last applied remote command.
            settings = LabelPrintingSettingsStore.Normalize(
                settings with { AppliedRemoteCommandId = settings.AppliedRemoteCommandId
                    ?? _settings.AppliedRemoteCommandId });
            // The scanner starts before saving, so a scanner failure throws before anything is
            // persisted. If the save fails, the scanner is stopped again only when the previous
            // settings were disabled; a scanner that was already running stays on.
            if (settings.Enabled) _scanner.Start();
            try { await LabelPrintingSettingsStore.SaveAsync(settings); }
            catch
            {
                if (!_settings.Enabled)
                {
                    // Persistence failure must leave no durable implicit consent.
                    _scanner.Stop();
                }
                throw;
            }
            // If Dispose ran during the awaited save, the new settings are stored on disk but are
            // not applied.
            if (!_disposed) ApplySettings(settings);
        }
        finally
        {
            _settingsGate.Release();
        }
    }

    /// <summary>Prints only the operator-provided cell and never changes automation state.</summary>
    public Task PrintTestAsync(string cell, LabelPrintingSettings settings) =>
        PrintTestAsync(cell, string.Empty, settings);

    /// <summary>
    /// Prints directly on the thread pool and bypasses the job channel and the settings-generation
    /// check; false means the job is not card-data-only.
    /// </summary>
    public Task PrintTestAsync(string cell, string scannedCode, LabelPrintingSettings settings) =>
        Task.Run(() => ThermalLabelPrinter.Print(
            NormalizeManualCell(cell), settings,
            ScannedCodeFormatter.NormalizeForPrint(scannedCode), false));

    /// <summary>
    /// Accepted only while test-page mode is on and automatic printing is off. The cell and code
    /// are validated, the print delay is waited out if there is one, and the job then goes through
    /// the same channel as scanned labels.
    /// </summary>
    public async Task QueueTestPagePrintAsync(
        string cell, string scannedCode, CancellationToken cancellationToken = default)
    {
        var settings = _settings;
        if (!settings.TestPagePrintEnabled)
        {
            throw new InvalidOperationException(
                "В Bobr Scan выберите режим «Из тестовой страницы» и нажмите «Начать печать».");
        }
        if (settings.Enabled)
        {
            throw new InvalidOperationException(
                "Остановите печать в Bobr Scan, выберите «Из тестовой страницы» "
                + "и снова нажмите «Начать печать».");
        }
        if (string.IsNullOrWhiteSpace(settings.PrinterName))
            throw new InvalidOperationException("Выберите принтер в Bobr Scan.");
        var normalizedCell = NormalizeManualCell(cell);
        var normalizedCode = ScannedCodeFormatter.NormalizeForPrint(scannedCode);
        if (string.IsNullOrWhiteSpace(normalizedCode))
            throw new InvalidOperationException("Тестовая витрина не передала код товара.");
        var delay = PrintDelayPolicy.Duration(settings.PrintDelaySeconds);
        // A zero delay queues the job at once with no intermediate status.
        if (delay > TimeSpan.Zero)
        {
            SetStatus(
                $"Тестовая витрина: ячейка {normalizedCell} · печать через "
                + $"{settings.PrintDelaySeconds} с");
            await Task.Delay(delay, cancellationToken);
        }
        // Any settings change during the delay invalidates the request. RunPrinterAsync still
        // drops the job if settings change after it is queued.
        if (!ReferenceEquals(_settings, settings))
        {
            throw new InvalidOperationException(
                "Настройки печати изменились до отправки задания.");
        }
        await _printJobs.Writer.WriteAsync(new PrintJob(
            normalizedCell, settings, normalizedCode,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            false), cancellationToken);
        SetStatus($"Тестовая витрина: ячейка {normalizedCell} добавлена в очередь печати");
    }

    /// <summary>
    /// Publishing the new reference first invalidates in-flight triggers, test requests and queued
    /// jobs built with the old one. Enabling wakes the observation loop at once. Disabling stops
    /// the scanner and clears observations, so a later enable cannot compare against frames taken
    /// before.
    /// </summary>
    private void ApplySettings(LabelPrintingSettings settings)
    {
        _settings = settings;
        if (settings.Enabled)
        {
            RequestObservationSoon();
            SetStatus($"Автопечать включена · {settings.PrinterName}");
        }
        else
        {
            _scanner.Stop();
            Volatile.Write(ref _observations, null);
            SetStatus("Автопечать выключена");
        }
    }

    /// <summary>
    /// Runs when a keystroke burst begins, before the scan completes, so the saved frame shows the
    /// screen before any change the scan causes. Example: an OCR Ozon baseline started 4 s before
    /// the burst is kept under its 5 s limit. A non-OCR one of the same age fails its 3 s limit,
    /// and the code then falls back to the latest frame only if that frame is at most 2 s old.
    /// </summary>
    private void CapturePreScanObservation()
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        _burstWindow = WbScreenOcr.ForegroundWindow();
        var current = Volatile.Read(ref _observations);
        var ozon = current?.OzonBaseline;
        var latest = current?.Current;
        // An OCR-read Ozon baseline gets a wider pre-scan grace; otherwise
        // fall back to the latest frame if it is recent enough.
        _baselineBeforeBurst = IsFresh(ozon, _burstWindow, started,
                                       TimeSpan.FromSeconds(ozon?.FromOcr == true ? 5 : 3))
            ? ozon
            : IsFresh(latest, _burstWindow, started, TimeSpan.FromSeconds(2))
                ? latest
                : null;
    }

    /// <summary>
    /// The frame must come from the same window and must have completed before the burst. OCR
    /// frames are aged from StartedAt, others from CompletedAt. Example: an OCR frame that started
    /// 5.5 s and completed 1 s before the burst is stale under a 5 s limit.
    /// </summary>
    private static bool IsFresh(
        ObservationFrame? frame, nint window, long started, TimeSpan maxAge) =>
        frame is not null && frame.Window == window && frame.CompletedAt <= started
        && System.Diagnostics.Stopwatch.GetElapsedTime(
            frame.FromOcr ? frame.StartedAt : frame.CompletedAt, started) <= maxAge;

    /// <summary>
    /// Scans are ignored while printing is disabled, when no window is in the foreground, or when
    /// the foreground window changed since the burst began. The Stopwatch time orders the scan
    /// against frames; the local DateTime is passed to SelectChange. The task is not awaited;
    /// ProcessScanSafelyAsync handles its own errors.
    /// </summary>
    private void OnScanDetected(string scannedCode)
    {
        var window = WbScreenOcr.ForegroundWindow();
        if (!_settings.Enabled || window == 0 || window != _burstWindow) return;
        var now = System.Diagnostics.Stopwatch.GetTimestamp();
        var trigger = new ScanTrigger(
            _baselineBeforeBurst, _settings, scannedCode, now, DateTime.Now, window,
            System.Threading.Interlocked.Increment(ref _lastScanId),
            _cadence.ScanStarted() > 1);
        _baselineBeforeBurst = null;
        RequestObservationSoon();
        _ = ProcessScanSafelyAsync(trigger);
    }

    /// <summary>
    /// Continuity numbers an unbroken run of frames with the same window and mode. Revision changes
    /// whenever the content differs. Both counters only grow, and scan tasks compare them against
    /// the baseline's values.
    /// </summary>
    private async Task ObserveScreenAsync(CancellationToken cancellationToken)
    {
        long revision = 0, continuity = 0;
        try
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                var settings = _settings;
                // While disabled, the loop clears state and waits up to 350 ms or until a wake-up.
                if (!settings.Enabled)
                {
                    Volatile.Write(ref _observations, null);
                    await _observeSoon.WaitAsync(350, cancellationToken);
                    continue;
                }
                var window = WbScreenOcr.ForegroundWindow();
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                var detectionRead = await CellLabelDetector.DetectAsync(window, cancellationToken);
                var priorState = Volatile.Read(ref _observations);
                var priorOzon = priorState?.OzonBaseline;
                // A saved Ozon baseline is reused only if it belongs to the window now in the
                // foreground.
                var previousOzon = priorOzon?.Window == window ? priorOzon : null;
                // Retain the last verified Ozon baseline across delayed empty
                // frames, but never let those frames compare WB or stale Ozon rows.
                bool ozonHistory = detectionRead.IsOzon &&
                                   (detectionRead.Detection?.Mode != CellObservationMode.OzonIntake ||
                                    (previousOzon?.FromOcr == true && _cadence.IntervalMilliseconds < LabelObservationCadence.NormalIntervalMilliseconds));
                // A settings change during DetectAsync skips the OCR pass; the check below then
                // discards the frame.
                if (ozonHistory && ReferenceEquals(_settings, settings))
                {
                    // Precede the whole adaptive OCR read: under Windows.Media.Ocr
                    // contention the full sample can exceed its own 180 ms interval.
                    started = System.Diagnostics.Stopwatch.GetTimestamp();
                    // Historical rows are what make a one-row increment distinguishable
                    // from a delayed full-page read after a scan burst.
                    var historicalRead = await _screenOcr.ReadOzonAsync(
                        window, cancellationToken);
                    // A saturated Media.Ocr queue may preempt this pass even though
                    // every branch waited for its real timeout. Retry without
                    // blinking or remembering a possibly degraded sample.
                    detectionRead = historicalRead.Retryable
                        ? new CellDetectionRead(null, Retryable: true, false)
                        : new CellDetectionRead(
                            historicalRead.Detection ??
                            new(CellObservationMode.OzonIntake,
                                Array.Empty<CellObservation>(), null),
                            false, false);
                }
                // If settings or the foreground window changed during the reads, the reading
                // cannot be tied to one window and generation, so all state is cleared.
                if (!ReferenceEquals(_settings, settings)
                    || window != WbScreenOcr.ForegroundWindow())
                {
                    Volatile.Write(ref _observations, null);
                }
                else
                {
                    var detection = detectionRead.Detection;
                    // A retryable miss keeps the previous Ozon baseline with no current frame; a
                    // definite miss clears everything.
                    if (detection is null)
                    {
                        // Negative evidence is also a window-change barrier above.
                        Volatile.Write(
                            ref _observations,
                            detectionRead.Retryable
                                ? new ObservationState(null, previousOzon)
                                : null);
                    }
                    else
                    {
                        // A complete Ozon intake is compared with the last baseline first, so
                        // empty or incomplete frames in between do not break its continuity.
                        var prior = detection.Mode == CellObservationMode.OzonIntake
                            ? previousOzon ?? priorState?.Current
                            : priorState?.Current;
                        // A new window or a mode switch, such as a WB window becoming an Ozon
                        // intake, starts a new continuity, and scan tasks whose baseline has the
                        // old one stop matching.
                        bool unchanged =
                            prior is not null && prior.Window == window
                            && prior.Detection.Mode == detection.Mode;
                        long continuityId = unchanged
                            ? prior!.Continuity
                            : ++continuity;
                        // Values of different parser generations are not comparable; a
                        // semantic combination is reused to give equal regions one identity.
                        long revisionId = unchanged && prior!.FromOcr == ozonHistory
                            && prior.Detection.FoundCount == detection.FoundCount
                            && prior.Detection.Cells.SequenceEqual(detection.Cells)
                            ? prior.Revision
                            : ++revision;
                        // StartedAt may have been reset just before the OCR pass, so OCR frames
                        // are stamped with the start of that read.
                        var current = new ObservationFrame(
                            window, started, System.Diagnostics.Stopwatch.GetTimestamp(),
                            revisionId, continuityId, detection, ozonHistory);
                        // A complete intake becomes the new Ozon baseline, an incomplete one keeps
                        // the previous baseline, and any other mode drops it.
                        Volatile.Write(ref _observations, new ObservationState(
                            current,
                            detection.Mode switch
                            {
                                CellObservationMode.OzonIntake => current,
                                CellObservationMode.OzonIntakeIncomplete => previousOzon,
                                _ => null
                            }));
                    }
                }
                // OCR-derived frames wait 750 ms at normal or slower cadence and 100 ms when
                // faster; other frames use the cadence interval. A Release from a scan ends any of
                // these waits early.
                var interval = _cadence.IntervalMilliseconds;
                // A lost cross-process capture is a stale sample, not an intentional
                // fast polling setting. Stabilize its retry, while still allowing a
                // scan burst to supersede the wait immediately.
                await _observeSoon.WaitAsync(
                    ozonHistory
                        ? (interval >= LabelObservationCadence.NormalIntervalMilliseconds ? 750 : 100)
                        : interval,
                    cancellationToken);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// ScanFinished runs in a finally block, so the cadence's scan count is decremented even when
    /// matching throws. Errors are shown only while the trigger's settings are still current;
    /// cancellation is silent.
    /// </summary>
    private async Task ProcessScanSafelyAsync(ScanTrigger trigger)
    {
        var token = _lifetime.Token;
        try
        {
            MatchedCell? match;
            try { match = await MatchScanAsync(trigger, token); }
            finally { _cadence.ScanFinished(); }
            if (match is not null)
            {
                await QueueDetectedAsync(
                    match.Cell, trigger, match.Source, token,
                    match.CardCode);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception error) when (
            error is not OutOfMemoryException and not AccessViolationException)
        {
            if (ReferenceEquals(_settings, trigger.Settings))
                SetStatus($"Не удалось обработать скан ({error.GetType().Name}). Этикетка не отправлена.");
        }
    }

    /// <summary>
    /// Polls every 25 ms until the deadline passes or settings change. Every failure path sets a
    /// status and returns null.
    /// </summary>
    private async Task<MatchedCell?> MatchScanAsync(
        ScanTrigger trigger, CancellationToken cancellationToken)
    {
        if (!trigger.Settings.Enabled || !ReferenceEquals(_settings, trigger.Settings))
            return null;
        SetStatus("Товар отсканирован · ожидаю ячейку…");
        // The detached adapter's bounded cold start can legitimately outlive
        // the normal five-second post-scan window.
        var timeout = trigger.Baseline?.FromOcr == true
            ? Math.Max(8000, trigger.Settings.DetectionTimeoutMilliseconds)
            : trigger.Settings.DetectionTimeoutMilliseconds;
        var deadline = Environment.TickCount64 + timeout;
        bool isWbCard = WbScreenOcr.IsTargetWindow(trigger.Window);
        // Ozon can be absent before the first negative OCR completes. WB never
        // has that dependency, so the primitive-tree parser may still confirm it.
        if (!isWbCard && trigger.Baseline is null)
        {
            SetStatus("Не удалось прочитать экран до сканирования. Этикетка не отправлена.");
            return null;
        }
        bool baselineUnavailable = !isWbCard &&
                               trigger.Baseline?.Detection.Mode == CellObservationMode.OzonUnavailable;
        if (baselineUnavailable)
        {
            SetStatus(trigger.Baseline!.FromOcr
                ? "Экран «Приёмки» Ozon не распознан. Этикетка не отправлена."
                : "Для печати Ozon откройте «Приёмка» и дождитесь появления списка ячеек.");
            return null;
        }
        bool baselineIncomplete = !isWbCard &&
                                  trigger.Baseline?.Detection.Mode
                                  == CellObservationMode.OzonIntakeIncomplete;
        if (baselineIncomplete)
        {
            SetStatus("«Приёмка» Ozon открыта, но список ячеек прочитан не полностью."
                      + " Этикетка не отправлена.");
            return null;
        }
        // Only a complete intake baseline takes the Ozon path; other non-WB screens use the
        // Windows detection rules below.
        bool isOzon = trigger.Baseline?.Detection.Mode == CellObservationMode.OzonIntake;
        var confirmation = new WbOcrConfirmation();
        (PrintClaim Claim, CellObservation CellObservation, long ConfirmedAt)? firstMatch = null;
        ObservationFrame? lastIntakeFrame = null;
        // The first WB OCR read happens 400 ms after matching starts, and each later one 250 ms
        // after the previous read returns.
        var nextOcrAt = Environment.TickCount64 + 400;
        string? ocrError = null;
        while (Environment.TickCount64 < deadline
               && ReferenceEquals(_settings, trigger.Settings))
        {
            var current = Volatile.Read(ref _observations)?.Current;
            // Until user scroll can be reconciled with revisions, never mix the
            // first fresh capture after a manual scroll with a pre-scroll sample.
            bool userScrolled = !isWbCard
                && (WbScreenOcr.ForegroundWindow() != trigger.Window
                    || (!isOzon
                        && (trigger.Overlaps
                            || Volatile.Read(ref _lastScanId) != trigger.Id)));
            if (userScrolled) break;
            // An Ozon window that reports unavailable in a frame started after the scan ends the
            // wait early.
            if (isOzon && current?.Detection.Mode
                == CellObservationMode.OzonUnavailable
                && current.Window == trigger.Window
                && current.StartedAt >= trigger.StartedAt)
            {
                // The client UI is stale. Do not wait for its old five-second timeout.
                break;
            }
            // Frames are compared only when they come from the same window, started after the
            // scan, and share the baseline's source and continuity.
            if (!isWbCard
                && trigger.Baseline is { } baseline && current is not null
                && current.Window == trigger.Window
                && current.StartedAt >= trigger.StartedAt
                && current.FromOcr == baseline.FromOcr
                && current.Continuity == baseline.Continuity)
            {
                if (isOzon && current.Detection.Mode
                    == CellObservationMode.OzonIntake)
                    lastIntakeFrame = current;
                // An OCR baseline is comparable only if it read every found row,
                // or if the new frame shows at least three rows.
                bool sameBaselineEvidence = !current.FromOcr
                    || baseline.Detection.FoundCount == baseline.Detection.Cells.Count
                    || current.Detection.Cells.Count >= 3;
                // A local label says the scan happened before this frame.
                // Ozon's signed UTC time must then be within a short processing
                // window; never require that Ozon entered the same local minute.
                var change = sameBaselineEvidence && current.Revision > baseline.Revision
                    ? baseline.Detection.SelectChange(
                        current.Detection, trigger.ScannedCode,
                        trigger.Overlaps
                            || Volatile.Read(ref _lastScanId) != trigger.Id
                            ? null
                            : trigger.LocalTime)
                    : null;
                if (change is not null)
                {
                    // Pairing/debounce is intentionally adjacent to the
                    // transition decision; persistence is checked after the
                    // resulting cell is known.
                    var claim = isOzon
                        && current.Detection.FoundCount is { } foundCount
                        && change.AcceptedAt is { } intakeTime
                        ? new PrintClaim(0,
                            new OzonReceipt(
                                current.Continuity, foundCount, intakeTime))
                        // WB and deprecated no-time Ozon have no restart-stable
                        // receipt; never let one sequential revision collide.
                        : new PrintClaim(current.Revision);
                    // A new or different candidate restarts the pairing. The same candidate in a
                    // later frame is claimed, and a false result from TryClaimPrint means it was
                    // already printed, so polling continues.
                    if (firstMatch is not { } pending
                        || (pending.Claim != claim || pending.CellObservation != change))
                    {
                        // Windows frequently presents the new image before
                        // the adapter's next capture epoch. Hold the unique
                        // candidate across just that boundary, never across
                        // another independent frame or any other label.
                        firstMatch = (claim, change, current.CompletedAt);
                    }
                    else if (pending.ConfirmedAt != current.CompletedAt
                             && TryClaimPrint(claim))
                    {
                        return new MatchedCell(
                            change.Cell,
                            current.FromOcr ? "экран Ozon" :
                            isOzon ? "Приёмка Ozon" : "Windows");
                    }
                }
                // False capture impurities and incomplete rows are an ignored
                // miss. Preserve the confirmed baseline and never repair it.
                else if (!isOzon || current.Detection.Mode
                         != CellObservationMode.OzonIntakeIncomplete)
                {
                    firstMatch = null;
                }
            }
            else
            {
                // Frames that cannot be compared reset the candidate only outside Ozon.
                if (!isOzon) firstMatch = null;
            }
            // For WB cards, OCR confirmation decides instead of frame comparison. A confirmed cell
            // is used only if it arrived before the deadline and the window is still in the
            // foreground.
            if (isWbCard && Environment.TickCount64 >= nextOcrAt)
            {
                var read = await _screenOcr.ReadAsync(
                    trigger.Window, trigger.ScannedCode, cancellationToken);
                nextOcrAt = Environment.TickCount64 + 250L;
                ocrError = read.Error;
                var confirmed = confirmation.Observe(read.Match, Environment.TickCount64);
                if (confirmed is not null
                    && Environment.TickCount64 < deadline
                    && WbScreenOcr.ForegroundWindow() == trigger.Window)
                    return new MatchedCell(
                        confirmed.Cell, "экран WB", confirmed.ProductCode);
            }
            await Task.Delay(25, cancellationToken);
        }
        // A settings change during matching returns null without replacing the status.
        if (!ReferenceEquals(_settings, trigger.Settings)) return null;
        // An OCR error recorded during matching takes precedence over the generic reason.
        ocrError ??= isWbCard
            ? "Ячейка не подтверждена: оставьте открытой текущую карточку WB с кодом товара."
            : !isOzon
                ? "Новая ячейка не определена однозначно. Этикетка не отправлена."
                : DescribeOzonFailure(
                    trigger.Baseline!.Detection, lastIntakeFrame?.Detection,
                    firstMatch is not null);
        SetStatus(ocrError);
        return null;
    }

    /// <summary>
    /// Detection time runs from the scan timestamp to this point, before the print delay. A card
    /// code from WB OCR replaces the scanned code and marks the job card-data-only.
    /// </summary>
    private async Task QueueDetectedAsync(
        string cell, ScanTrigger trigger, string source,
        CancellationToken ct, string? cardCode = null)
    {
        double detectionMs = System.Diagnostics.Stopwatch.GetElapsedTime(trigger.StartedAt).TotalMilliseconds;
        var delay = PrintDelayPolicy.Duration(trigger.Settings.PrintDelaySeconds);
        if (delay > TimeSpan.Zero)
        {
            SetStatus($"Ячейка {cell} найдена · печать через {trigger.Settings.PrintDelaySeconds} с");
            await Task.Delay(delay, ct);
        }
        // Cancellation and the settings check come after the delay, so stopping or changing
        // settings during the wait prevents the job.
        ct.ThrowIfCancellationRequested();
        if (!ReferenceEquals(_settings, trigger.Settings)) return;
        SetStatus($"Ячейка {cell} определена · {source} · распознавание {detectionMs:F0} мс");
        await _printJobs.Writer.WriteAsync(new PrintJob(
            cell, trigger.Settings, cardCode ?? trigger.ScannedCode,
            System.Diagnostics.Stopwatch.GetTimestamp(),
            cardCode is not null), ct);
    }

    /// <summary>
    /// Returns the first reason that applies, in order: no comparable intake frame after the scan,
    /// only one confirmation, a top row with a product code, an unread Found counter, an unchanged
    /// counter, an unread top-row time. Otherwise it returns the generic mismatch.
    /// </summary>
    private static string DescribeOzonFailure(
        CellDetection baseline, CellDetection? result, bool hasFirstConfirmation)
    {
        var reason = result is null
            ? "экран после скана не прочитан"
            : hasFirstConfirmation
                ? "получено только одно подтверждение новой строки"
                : result.Cells.FirstOrDefault()?.ProductCode is not null
                    ? "штрихкод верхней строки или порядок истории не совпали"
                    : result.FoundCount is null || baseline.FoundCount is null
                        ? "счётчик «Найдено» не прочитан"
                    : result.FoundCount == baseline.FoundCount
                        ? "счётчик «Найдено» не изменился"
                    : result.Cells.FirstOrDefault()?.AcceptedAt is null
                        ? "время верхней строки не прочитано"
                    : "новая строка не совпала со сканом и видимой историей";
        return $"Приёмка Ozon: {reason}. Этикетка не отправлена.";
    }

    private void RequestObservationSoon() => _observeSoon.Release();

    /// <summary>
    /// Returns false for a claim already held, so one receipt or revision prints at most once while
    /// it remains remembered. Example: the 129th claim evicts the oldest, which could then be
    /// accepted again.
    /// </summary>
    private bool TryClaimPrint(PrintClaim claim)
    {
        lock (_claimedPrintsGate)
        {
            if (!_claimedPrintSet.Add(claim)) return false;
            _claimedPrints.Enqueue(claim);
            // Bound memory over very long sessions; frame revisions are monotonic.
            if (_claimedPrints.Count > 128)
                _claimedPrintSet.Remove(_claimedPrints.Dequeue());
            return true;
        }
    }

    /// <summary>
    /// The single consumer of the channel. It skips jobs whose settings are stale, prints on the
    /// thread pool and reports failures without stopping the loop; only shutdown cancellation ends
    /// it.
    /// </summary>
    private async Task RunPrinterAsync(CancellationToken cancellationToken)
    {
        try
        {
            await foreach (var job in _printJobs.Reader.ReadAllAsync(cancellationToken))
            {
                // Skipped jobs get no status, because ApplySettings has already set one.
                if (!ReferenceEquals(_settings, job.Settings)) continue;
                try
                {
                    double queueMs = System.Diagnostics.Stopwatch.GetElapsedTime(job.QueuedAt).TotalMilliseconds;
                    var transmissionStarted = System.Diagnostics.Stopwatch.GetTimestamp();
                    await Task.Run(() => ThermalLabelPrinter.Print(
                        job.Cell, job.Settings, job.ScannedCode,
                        job.CardDataOnly),
                        cancellationToken);
                    double printMs = System.Diagnostics.Stopwatch.GetElapsedTime(
                        transmissionStarted).TotalMilliseconds;
                    SetStatus($"Передано принтеру: {job.Cell} · очередь {queueMs:F0} мс"
                              + $" · передача {printMs:F0} мс");
                }
                catch (Exception error) when (
                    error is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
                {
                    LabelPrintingHealth.Failed(job.Settings.PrinterName, "print_failed");
                    SetStatus($"Ошибка печати: {error.Message}");
                }
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Runs on whatever thread called it, so StatusChanged subscribers receive the value on that
    /// thread.
    /// </summary>
    private void SetStatus(string value)
    {
        Status = value;
        StatusChanged?.Invoke(value);
    }

    /// <summary>
    /// Example: " a-12 " becomes "A-12". An empty or whitespace-only value, more than 16
    /// characters, or a character other than a letter, digit, '-', '_', '/' or '.' throws.
    /// </summary>
    private static string NormalizeManualCell(string value)
    {
        var cell = value.Trim().ToUpperInvariant();
        if (cell.Length is < 1 or > 16 || cell.Any(c =>
                !char.IsLetterOrDigit(c) && c is not '-' and not '_' and not '/' and not '.'))
        {
            throw new InvalidOperationException(
                "Введите номер ячейки: до 16 букв и цифр.");
        }
        return cell;
    }

    /// <summary>
    /// The scanner is disposed first, so no new scans arrive. Completing the writer makes later
    /// queue writes fail, and cancellation then stops the workers and pending scans.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _scanner.Dispose();
        _printJobs.Writer.TryComplete();
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// StartedAt and CompletedAt are Stopwatch timestamps. FromOcr marks frames produced by the OCR
    /// pass rather than the fast detector.
    /// </summary>
    private sealed record ObservationFrame(
        nint Window, long StartedAt, long CompletedAt,
        long Revision, long Continuity, CellDetection Detection, bool FromOcr);
    // Atomic views: Current may advance while the scan is waiting. OzonBaseline
    // retains the prior settled Ozon sample even through no-scroll frames.
    private sealed record ObservationState(
        ObservationFrame? Current, ObservationFrame? OzonBaseline);
    /// <summary>
    /// Captures everything a scan task needs at scan time, so later changes to shared fields do not
    /// alter it.
    /// </summary>
    private sealed record ScanTrigger(
        ObservationFrame? Baseline, LabelPrintingSettings Settings,
        string ScannedCode, long StartedAt, DateTime LocalTime, nint Window,
        long Id, bool Overlaps);
    private sealed record MatchedCell(
        string Cell, string Source, string? CardCode = null);
    private readonly record struct OzonReceipt(
        long Continuity, int FoundCount, OzonIntakeTime Time);
    /// <summary>
    /// Record-struct value equality lets the HashSet and the pairing check treat two claims built
    /// from equal data as the same claim.
    /// </summary>
    private readonly record struct PrintClaim(
        long Revision, OzonReceipt? Receipt = null);
    /// <summary>
    /// QueuedAt is a Stopwatch timestamp used to report the time the job spent in the queue.
    /// </summary>
    private sealed record PrintJob(
        string Cell, LabelPrintingSettings Settings, string ScannedCode,
        long QueuedAt,
        bool CardDataOnly = false);
}
