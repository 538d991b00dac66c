/*
 * A window for choosing a Windows printer, label size, print delay and print mode, and for
 * starting or stopping an automatic label-printing service while showing a printed-label counter.
 * The constructor subscribes to the printing service and to the shared ledger. The Loaded handler
 * fills the controls from saved settings and lists printers, and only then sets _ready, which
 * every action checks first. Button handlers share _busy through SetBusy, validate the controls
 * with ReadSettings and send a new settings record through ApplyAsync. UpdateControls stores the
 * printing state in _displayedPrinting so Start/Stop can tell when another window changed it in
 * the meantime.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PelsaLio.Agent;

namespace ZennoVan.Labels;

public partial class LabelsWindow : Window
{
    /// <summary>
    /// The printing service is disposed by the Closed handler only when _ownsPrinting is true; a
    /// service passed in by a host stays alive after the window closes.
    /// </summary>
    private readonly LabelPrintingAutomation _printing;
    /// <summary>
    /// Created only when this window owns the printing service; otherwise it stays null, and every
    /// use goes through the null-conditional operator.
    /// </summary>
    private readonly TestPagePrintListener? _testPageListener;
    private readonly bool _ownsPrinting;
    private readonly Func<Task>? _updateHost;
    /// <summary>
    /// Becomes true at the end of a successful LoadAsync; until then, button handlers return early
    /// and status events are ignored.
    /// </summary>
    private bool _ready;
    private bool _busy;
    /// <summary>
    /// True while the printer list's ItemsSource is being replaced, so the transient cleared
    /// selection does not make SettingsChanged redraw the ready status.
    /// </summary>
    private bool _refreshingPrinters;
    /// <summary>
    /// Stops overlapping refreshes in this window, for example when the dropdown is opened while
    /// LoadAsync is still listing printers.
    /// </summary>
    private bool _printerLookupInProgress;
    private bool _closed;
    /// <summary>
    /// The printing state that the buttons currently show, captured in UpdateControls and compared
    /// with IsPrinting by StartStopClicked.
    /// </summary>
    private bool _displayedPrinting;
    /// <summary>
    /// Static, so every window in the process shares it: a lookup that is still running is awaited
    /// again rather than started a second time.
    /// </summary>
    private static Task<IReadOnlyList<string>>? _printerLookup;
    /// <summary>
    /// True in either mode, whether scan printing (Enabled) or test-page printing.
    /// </summary>
    private bool IsPrinting => _printing.Settings.Enabled || _printing.Settings.TestPagePrintEnabled;

    /// <summary>
    /// A window built this way owns the service, so it initializes the service in LoadAsync and
    /// disposes it when closed.
    /// </summary>
    public LabelsWindow() : this(new LabelPrintingAutomation(), ownsPrinting: true) { }

    public LabelsWindow(LabelPrintingAutomation printing, bool ownsPrinting = false, Func<Task>? updateHost = null)
    {
        _printing = printing;
        _ownsPrinting = ownsPrinting;
        _updateHost = updateHost;
        if (ownsPrinting) _testPageListener = new TestPagePrintListener(_printing);
        InitializeComponent();
        // The assembly name builds the pack URI for the embedded icon resource.
        var asm = typeof(LabelsWindow).Assembly.GetName().Name;
        // Само приложение называется PelsaLio; в нём печатают этикетки.
        Title = "PelsaLio — Печать этикеток";
        ProductTitle.Text = "PelsaLio · Печать этикеток";
        BrandIcon.Source = BitmapFrame.Create(
            new Uri($"pack://application:,,,/{asm};component/Assets/PelsaLio.ico"));
        Icon = BrandIcon.Source;
        // Keeps the designed size within the screen's work area on small displays.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        // «Свой размер» — последний элемент списка.
        foreach (var paper in new[] { (30,20),(40,20),(40,30),(43,25),(50,30),(58,40),(58,60),(75,50),(100,50),(100,70),(100,100),(100,150) })
            PaperSize.Items.Add(new Paper(paper.Item1, paper.Item2));
        // A plain string rather than a Paper, so PaperChanged treats it as the custom option and
        // shows the width and height fields.
        PaperSize.Items.Add("Свой размер");
        // Runs while _ready is still false, so every action control starts disabled until loading
        // finishes.
        UpdateControls();
        _printing.StatusChanged += OnPrintingStatusChanged;
        // Этикеточник мог напечатать в другом окне или при open mode; окно
        // обновляет счётчик по событию, а не по фоновому опросу.
        LabelPrintAccounting.Ledger.Changed += RefreshLabelUsage;
        RefreshLabelUsage();
        Loaded += async (_, _) => await LoadAsync();
        // Sets _closed first, so awaits in LoadAsync and RefreshPrintersAsync that finish later
        // stop without touching the window.
        Closed += (_, _) =>
        {
            _closed = true;
            _printing.StatusChanged -= OnPrintingStatusChanged;
            LabelPrintAccounting.Ledger.Changed -= RefreshLabelUsage;
            _testPageListener?.Dispose();
            if (_ownsPrinting) _printing.Dispose();
        };
    }

    /// <summary>
    /// The service can raise this event off the UI thread, so the update is marshalled through the
    /// dispatcher unless the dispatcher is already shutting down.
    /// </summary>
    private void OnPrintingStatusChanged(string value)
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Skipped during loading and during the window's own operations, because those paths
            // set the status themselves when they finish.
            if (_closed || !_ready || _busy) return;
            // Основной сервис запускает печать в том же процессе. Если другое окно
            // только что включило её, текущее должно перейти без закрытия/открытия.
            if (value.StartsWith("Автопечать", StringComparison.Ordinal))
            {
                // Matches the mode selector to the running mode: index 1 is test-page printing and
                // index 0 is scan printing.
                if (IsPrinting)
                    PrintMode.SelectedIndex = _printing.Settings.TestPagePrintEnabled ? 1 : 0;
                ShowReadyStatus();
            }
            else SetStatus(value.Replace("Напечатано:", "Передано принтеру:"));
        });
    }

    /// <summary>
    /// Called on ledger changes and on settings edits, so the counter always follows the printer
    /// currently selected.
    /// </summary>
    private void RefreshLabelUsage()
    {
        if (Dispatcher.HasShutdownStarted) return;
        Dispatcher.BeginInvoke(() =>
        {
            LabelUsageText.Visibility = Visibility.Visible;
            try
            {
                var printers = LabelPrintAccounting.Ledger.Snapshot().Printers;
                // Before a printer is chosen, the saved printer name is used. If both are null,
                // the empty string is used for the ID lookup.
                var selected = Printer.SelectedItem as string ?? _printing.Settings.PrinterName;
                var usage = printers.FirstOrDefault(printer => printer.PrinterId == PelsaLio.Agent.LabelUsageLedger.PrinterId(selected ?? ""));
                // With no ledger entry, the text shows zero used. Otherwise the counts are
                // formatted with N0 in the current culture, and an unconfirmed count is added only
                // when it is above zero.
                LabelUsageText.Text = (usage == null
                    ? "Напечатано 0 / 10 000 · Осталось 10 000"
                    : $"Напечатано {usage.Used:N0} / 10 000 · Осталось {usage.Remaining:N0}" +
                      (usage.Unconfirmed > 0 ? $" · без подтверждения: {usage.Unconfirmed}" : "")) + "\nПо подтверждениям Windows";
                LabelUsageText.ToolTip = "Счётчик по статусу «Напечатано» Windows; точность зависит от драйвера принтера.";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Only read errors of these three types are caught here; any other exception
                // propagates from the dispatcher callback.
                LabelUsageText.Text = "Не удалось прочитать счётчик. Требуется проверка.";
            }
        });
    }

    /// <summary>
    /// Order matters: initialize the service, start the test-page listener, list printers, fill the
    /// fields, and only then mark the window ready.
    /// </summary>
    private async Task LoadAsync()
    {
        try
        {
            SetStatus("Ищем принтеры Windows…");
            // A service passed in by a host is not initialized here.
            if (_ownsPrinting)
                await _printing.InitializeAsync();
            // The window may have been closed while initialization was awaited.
            if (_closed) return;
            _testPageListener?.Start();
            var settings = _printing.Settings;
            var listed = await RefreshPrintersAsync(settings.PrinterName);
            if (_closed) return;
            LabelWidth.Text = settings.LabelWidthMillimeters.ToString();
            LabelHeight.Text = settings.LabelHeightMillimeters.ToString();
            // A saved size matches a preset only when both dimensions are equal; for example,
            // 58×40 selects that preset, while 60×40 falls back to the custom option.
            PaperSize.SelectedItem = PaperSize.Items.OfType<Paper>().FirstOrDefault(p =>
                p.Width == settings.LabelWidthMillimeters && p.Height == settings.LabelHeightMillimeters)
                ?? (object)"Свой размер";
            PrintDelay.Text = settings.PrintDelaySeconds.ToString();
            PrintMode.SelectedIndex = settings.TestPagePrintEnabled ? 1 : 0;
            PrintCode.IsChecked = settings.PrintProductCode;
            // Set after the fields are filled, so the change handlers fired by filling them do not
            // draw the ready status early.
            _ready = true;
            UpdateControls();
            // When the printer list could not be read, the error status set by
            // RefreshPrintersAsync is left in place.
            if (listed)
            {
                var status = _printing.Status;
                if (status.StartsWith("Автопечать", StringComparison.Ordinal))
                    ShowReadyStatus();
                else
                    SetStatus(status);
            }
        }
        catch (Exception)
        {
            if (!_closed) SetStatus("Не удалось открыть настройки. Закройте приложение и запустите снова.", error: true);
        }
    }

    /// <summary>
    /// Returns true only when the list was actually replaced. The caller's preferred name is used
    /// only when nothing is selected yet.
    /// </summary>
    private async Task<bool> RefreshPrintersAsync(string? preferred = null)
    {
        if (_printerLookupInProgress || _closed) return false;
        _printerLookupInProgress = true;
        try
        {
            try
            {
                if (_printerLookup == null || _printerLookup.IsCompleted)
                    _printerLookup = Task.Run(ThermalLabelPrinter.InstalledPrinters);
                // Gives up waiting after eight seconds with a TimeoutException, but the shared
                // lookup keeps running and a later refresh can await it.
                var found = await _printerLookup.WaitAsync(TimeSpan.FromSeconds(8));
                if (_closed) return false;
                var previous = Printer.SelectedItem as string ?? preferred;
                _refreshingPrinters = true;
                Printer.ItemsSource = found;
                // An exact name match only; if the previous printer is gone, the selection becomes
                // null.
                Printer.SelectedItem = found.FirstOrDefault(p => p == previous);
                // Picks the only installed printer automatically, but only when there was no
                // earlier choice; an earlier choice that disappeared stays unselected.
                if (Printer.SelectedItem == null && string.IsNullOrWhiteSpace(previous) && found.Count == 1)
                    Printer.SelectedIndex = 0;
                if (_ready && !_busy) ShowReadyStatus();
                return true;
            }
            catch (TimeoutException)
            {
                if (!_closed) SetStatus("Windows долго ищет принтеры. Проверьте службу печати и откройте список снова.", error: true);
                return false;
            }
            catch (Exception)
            {
                if (!_closed) SetStatus("Принтеры не найдены. Проверьте подключение и снова откройте список.", error: true);
                return false;
            }
        }
        finally
        {
            // Cleared in finally so that a timeout or failure does not block later refreshes.
            _refreshingPrinters = false;
            _printerLookupInProgress = false;
        }
    }

    /// <summary>
    /// Opening the dropdown lists printers again, picking up ones connected after the window
    /// opened.
    /// </summary>
    private async void PrinterOpened(object sender, EventArgs e) => await RefreshPrintersAsync();

    private void PaperChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Обработчик срабатывает во время InitializeComponent, до создания
        // дочерних элементов. Настоящий выбор происходит после загрузки окна.
        if (LabelWidth is null || CustomDimensions is null) return;
        // A preset overwrites the width and height fields; choosing the custom option keeps
        // whatever they already hold.
        if (PaperSize.SelectedItem is Paper paper)
        {
            LabelWidth.Text = paper.Width.ToString();
            LabelHeight.Text = paper.Height.ToString();
        }
        CustomDimensions.Visibility = PaperSize.SelectedItem is Paper ? Visibility.Collapsed : Visibility.Visible;
        SettingsChanged(sender, e);
    }

    /// <summary>
    /// Index 1 is test-page mode, which shows the button that opens the test page and changes the
    /// hint.
    /// </summary>
    private void ModeChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // ModeHint is null while InitializeComponent is still building the controls.
        if (ModeHint == null) return;
        var testMode = PrintMode.SelectedIndex == 1;
        TestPageButton.Visibility = testMode ? Visibility.Visible : Visibility.Collapsed;
        ModeHint.Text = testMode
            ? "Нажмите «Начать печать», затем откройте тестовую страницу."
            : "Оставьте окно с ячейкой открытым и сканируйте товар.";
        SettingsChanged(sender, e);
    }

    private void SettingsChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LabelUsageText != null) RefreshLabelUsage();
        if (CodePreview != null && PrintCode != null)
            CodePreview.Visibility = PrintCode.IsChecked == true ? Visibility.Visible : Visibility.Hidden;
        // Между обновлением списка и началом печати элементы временно не
        // являются проверенными настройками. Очищенный выбор не должен стирать
        // сохранённый принтер; подходящее имя восстанавливается в LoadAsync.
        if (_ready && !_busy && !_refreshingPrinters && !IsPrinting) ShowReadyStatus();
    }

    /// <summary>
    /// Validates the controls and throws InvalidOperationException with a user-facing message,
    /// which callers show as is. When start is false, both print flags are off, so a check or test
    /// never switches printing on.
    /// </summary>
    private LabelPrintingSettings ReadSettings(bool start)
    {
        var printer = Printer.SelectedItem as string;
        if (printer == null)
            throw new InvalidOperationException("Выберите принтер. Если список пуст, проверьте его подключение.");
        // The ranges are inclusive: a width of 20 passes and 19 fails, and a height of 200 passes
        // and 201 fails.
        if (!int.TryParse(LabelWidth.Text, out var width) || width is < 20 or > 120 ||
            !int.TryParse(LabelHeight.Text, out var height) || height is < 20 or > 200)
            throw new InvalidOperationException("Введите размер: ширина от 20 до 120 мм, высота от 20 до 200 мм.");
        if (!int.TryParse(PrintDelay.Text, out var delay) || delay is < 0 or > 600)
            throw new InvalidOperationException("Введите паузу от 0 до 600 секунд. Для печати сразу укажите 0.");
        // The with expression keeps every other field of the current settings and replaces only
        // those listed.
        return _printing.Settings with
        {
            Enabled = start && PrintMode.SelectedIndex == 0,
            TestPagePrintEnabled = start && PrintMode.SelectedIndex == 1,
            PrinterName = printer,
            LabelWidthMillimeters = width,
            LabelHeightMillimeters = height,
            PrintDelaySeconds = delay,
            PrintProductCode = PrintCode.IsChecked == true
        };
    }
    private async void StartStopClicked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _busy) return;
        // If printing was toggled elsewhere since the buttons were last drawn, the click only
        // refreshes the display, so it never does the opposite of what its label said.
        if (IsPrinting != _displayedPrinting)
        {
            ShowReadyStatus();
            return;
        }
        SetBusy(true);
        try
        {
            var starting = !_displayedPrinting;
            // Stopping skips validation and clears both print flags while keeping the other
            // current settings.
            var settings = starting ? ReadSettings(true) : _printing.Settings with { Enabled = false, TestPagePrintEnabled = false };
            await _printing.ApplyAsync(settings);
            ShowReadyStatus();
        }
        catch (Exception ex)
        {
            SetStatus(ex is InvalidOperationException ? ex.Message : "Не удалось изменить настройки печати. Проверьте принтер и повторите.", error: true);
        }
        finally { SetBusy(false); }
    }

    private async void CheckSettingsClicked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _busy || IsPrinting) return;
        SetBusy(true);
        try
        {
            string settingsReport;
            // Invalid settings do not stop the check; the validation message becomes the first
            // part of the report instead.
            try
            {
                var settings = ReadSettings(false);
                settingsReport = $"Размер: {settings.LabelWidthMillimeters}×{settings.LabelHeightMillimeters} мм; пауза: {settings.PrintDelaySeconds} с.";
            }
            catch (InvalidOperationException invalid)
            {
                settingsReport = invalid.Message;
            }
            var printer = Printer.SelectedItem as string ?? "";
            // Diagnostics run on a thread-pool thread so the window stays responsive.
            var result = await Task.Run(() => PrintingDiagnostics.Run(printer));
            result = result with { Report = settingsReport + "\n\n" + result.Report };
            MessageBox.Show(this, result.Report, "Проверка настроек", MessageBoxButton.OK, MessageBoxImage.Information);
            // The runtime setup prompt appears only when the diagnostics report a missing runtime
            // and the user agrees.
            if (result.MissingRuntime && MessageBox.Show(this,
                    "Для распознавания WB требуется Microsoft Visual C++ x64. Скачать с сайта Microsoft, проверить подпись и установить недостающий компонент? Подтвердите запрос Windows и условия Microsoft. Автоматической перезагрузки не будет.",
                    "Подготовить печать", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                PrintingComponentSetup.Run(this);
            }
            // A help link is opened in the shell only when the diagnostics provide one and the
            // user confirms.
            if (result.PrinterHelpUrl != null &&
                MessageBox.Show(this, "Обнаружена проблема принтера или порта. Открыть официальный раздел драйверов для известной модели либо настройки принтеров Windows? Драйвер не будет заменён автоматически.",
                    "Проверить принтер", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                Process.Start(new ProcessStartInfo(result.PrinterHelpUrl) { UseShellExecute = true });
            SetStatus("Проверка завершена. Этикетки не печатались. После исправлений повторите проверку.");
        }
        catch (Exception ex)
        {
            var detail = PelsaLio.Agent.WbScreenOcr.DescribeException(ex);
            MessageBox.Show(this, "Проверка не завершена; печать не запускалась.\n\n" + detail,
                "Ошибка проверки настроек", MessageBoxButton.OK, MessageBoxImage.Error);
            SetStatus("Проверка не завершена. Откройте сообщение с причиной ошибки.", error: true);
        }
        finally { SetBusy(false); }
    }

    private async void TestClicked(object sender, RoutedEventArgs e)
    {
        // Not allowed while printing is on, so IsPrinting below is false unless another window
        // started printing during the confirmation dialog.
        if (!_ready || _busy || IsPrinting) return;
        SetBusy(true);
        try
        {
            var settings = ReadSettings(false);
            if (MessageBox.Show(this,
                    $"Напечатать одну пробную этикетку {settings.LabelWidthMillimeters} × {settings.LabelHeightMillimeters} мм на принтере «{settings.PrinterName}»?",
                    "Проверить принтер", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            // The service receives the validated settings, with both print flags off, before the
            // test label is printed.
            if (!IsPrinting)
                await _printing.ApplyAsync(settings);
            await _printing.PrintTestAsync("А-12", "2037781100012", settings);
            SetStatus("Пробная этикетка передана принтеру. Проверьте результат на бумаге.");
        }
        catch (Exception ex)
        {
            SetStatus(ex is InvalidOperationException ? ex.Message
                : "Не удалось напечатать. Проверьте подключение принтера и бумагу.", error: true);
        }
        finally { SetBusy(false); }
    }

    private async void UpdateClicked(object sender, RoutedEventArgs e)
    {
        if (!_ready || _busy) return;
        SetBusy(true);
        try
        {
            // Without a host callback, nothing runs and only the completion message is shown.
            if (_updateHost != null) await _updateHost();
            SetStatus("Проверка обновления PelsaLio завершена. Подробности — в основном окне агента.");
        }
        catch (Exception)
        {
            SetStatus("Не удалось обновить. Проверьте интернет и попробуйте ещё раз.", error: true);
        }
        finally { SetBusy(false); }
    }

    private void OpenTestPageClicked(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is needed to open a URL in the default browser from Process.Start.
            Process.Start(new ProcessStartInfo("https://labels.example/scan/test/") { UseShellExecute = true });
        }
        catch (Exception)
        {
            SetStatus("Не удалось открыть браузер. Откройте labels.example/scan/test вручную.", error: true);
        }
    }

    /// <summary>
    /// Shows the last OCR diagnostic text in a read-only modal window owned by this one; nothing is
    /// printed.
    /// </summary>
    private void OcrDiagnosticClicked(object sender, RoutedEventArgs e)
    {
        var box = new System.Windows.Controls.TextBox
        {
            Text = PelsaLio.Agent.WbScreenOcr.LastDiagnostic,
            IsReadOnly = true,
            TextWrapping = System.Windows.TextWrapping.Wrap,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
            Margin = new System.Windows.Thickness(12)
        };
        var window = new Window
        {
            Owner = this,
            Title = "Диагностика OCR — без печати",
            Width = 620,
            Height = 480,
            Content = box,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner
        };
        window.ShowDialog();
    }

    private void ShowReadyStatus()
    {
        UpdateControls();
        // The message depends on the state: printing in test mode, printing in scan mode, no
        // printer selected, or ready to start.
        SetStatus(IsPrinting
            ? (_printing.Settings.TestPagePrintEnabled ? "Печать включена. Нажмите кнопку на тестовой странице." : "Печать включена. Можно сканировать товары.")
            : Printer.SelectedItem == null ? "Выберите принтер. Если список пуст, подключите его и снова откройте список."
            : "Выберите настройки и нажмите «Начать печать». Они сохранятся автоматически.");
    }

    /// <summary>
    /// Each change of _busy also refreshes the enabled state of the controls.
    /// </summary>
    private void SetBusy(bool value) { _busy = value; UpdateControls(); }

    private void UpdateControls()
    {
        // This snapshot is what StartStopClicked later compares against the live state.
        _displayedPrinting = IsPrinting;
        SettingsPanel.IsEnabled = _ready && !_busy && !_displayedPrinting;
        // Start/Stop stays enabled while printing so it can stop printing; settings, test and
        // check are locked until printing is stopped.
        StartStopButton.IsEnabled = UpdateButton.IsEnabled = _ready && !_busy;
        TestButton.IsEnabled = _ready && !_busy && !_displayedPrinting;
        CheckSettingsButton.IsEnabled = _ready && !_busy && !_displayedPrinting;
        StartStopButton.Content = _displayedPrinting ? "Остановить печать" : "Начать печать";
        SettingsPanel.ToolTip = _displayedPrinting ? "Чтобы изменить настройки, сначала остановите печать." : null;
    }

    private void SetStatus(string value, bool error = false)
    {
        StatusText.Text = value;
        // Errors are shown in firebrick; other messages use the window's Muted brush resource.
        StatusText.Foreground = error ? Brushes.Firebrick : (SolidColorBrush)FindResource("Muted");
    }
    private void MinimizeClicked(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClicked(object sender, RoutedEventArgs e) => Close();
    /// <summary>
    /// A record, so two Paper values with the same dimensions are equal; ToString gives the text
    /// shown in the size list.
    /// </summary>
    private sealed record Paper(int Width, int Height) { public override string ToString() => $"{Width} × {Height} мм"; }
}
