/*
 * Builds a text-only report on whether a given printer, the C++ runtime DLLs and the OCR
 * components are ready, without printing anything. Each check appends one block to a list, and the
 * blocks are joined with blank lines into a PrintingCheck. Printer and OCR failures are caught and
 * written into the report, so one failing step never stops the steps after it.
 */
using System.Linq;
using System.Printing;
using PelsaLio.Agent;

namespace ZennoVan.Labels;

internal sealed record PrintingCheck(string Report, bool MissingRuntime, string? PrinterHelpUrl);

internal static class PrintingDiagnostics
{
    public const string RuntimeUrl = "https://aka.ms/vc14/vc_redist.x64.exe";
    public const string XprinterDriverUrl = "https://www.xprinter.net/companyfile/32.html";
    public const string ZebraDriverUrl = "https://www.zebra.com/us/en/support-downloads/printers/desktop/gk420d.html";

    public static PrintingCheck Run(string printer)
    {
        var lines = new List<string>();
        string? helpUrl = null;
        lines.Add(Environment.Is64BitProcess
            ? "Приложение: x64."
            : "Внимание: для OCR требуется сборка x64.");

        try
        {
            using var server = new LocalPrintServer();
            using var queue = server.GetPrintQueue(printer);
            // Refresh re-reads the queue state, so the status and job count shown are current.
            queue.Refresh();
            lines.Add($"Принтер: {queue.Name}\nДрайвер: {queue.QueueDriver.Name}\nПорт: {queue.QueuePort.Name}\nСостояние: {queue.QueueStatus}\nЗаданий: {queue.NumberOfJobs}");
            if (queue.NumberOfJobs > 0)
            {
                lines.Add("Очередь не пуста: задания не удаляются и не повторяются.");
            }

            // The queue details are added before this call, so they stay in the report even if the
            // port check throws.
            UsbPrinterPortResolver.EnsureConnected(printer);
            lines.Add("Проверка подключения и USB-порта выполнена.");
        }
        catch (Exception exception)
        {
            // A name containing both "365" and "Xprinter" picks the first driver page, and
            // otherwise "GK420d" picks the second. Any other name falls back to the Windows
            // printer settings URI.
            helpUrl = printer.Contains("365", StringComparison.OrdinalIgnoreCase)
                && printer.Contains("Xprinter", StringComparison.OrdinalIgnoreCase)
                ? XprinterDriverUrl
                : printer.Contains("GK420d", StringComparison.OrdinalIgnoreCase)
                    ? ZebraDriverUrl
                    : "ms-settings:printers";
            lines.Add($"Принтер/порт: {exception.Message}");
            lines.Add($"Если драйвер не установлен, используйте официальный сайт производителя:\nXprinter XP-365B: {XprinterDriverUrl}\nZebra GK420d: {ZebraDriverUrl}");
        }

        // Each of these three names is looked up in the system directory, and any missing ones are
        // kept in the order they are listed.
        var missing = new[] { "vcruntime140.dll", "vcruntime140_1.dll", "msvcp140.dll" }
            .Where(name => !File.Exists(Path.Combine(Environment.SystemDirectory, name)))
            .ToArray();
        lines.Add(missing.Length == 0
            ? "Visual C++ x64: системные файлы присутствуют."
            : $"Не найдены: {string.Join(", ", missing)}");

        try
        {
            WbScreenOcr.VerifyComponents();
            lines.Add("OCR: языковые модели и движок успешно загружены.");
        }
        catch (Exception exception)
        {
            lines.Add($"OCR не готов ({exception.GetType().Name}): {exception.Message}");
        }

        lines.Add("Размер бумаги проверяется в настройках приложения. Сканер и физическую печать нужно проверить сканированием товара. Эта проверка ничего не печатает.");
        // MissingRuntime depends only on the DLL check, and OCR failures appear only in the report
        // text.
        return new PrintingCheck(string.Join("\n\n", lines), missing.Length != 0, helpUrl);
    }
}
