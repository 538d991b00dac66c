using System.Drawing;
using System.Drawing.Printing;

namespace PelsaLio.Agent;

/// <summary>Prints one cell label on a Windows thermal printer through System.Drawing.Printing.</summary>
public static class ThermalLabelPrinter
{
    public static IReadOnlyList<string> InstalledPrinters() =>
        PrinterSettings.InstalledPrinters.Cast<string>().ToArray();

    /// <summary>
    /// Draws the cell large, the code under it when PrintProductCode is set, and the footer. A
    /// scanner's code is printed in its normalized form; with cardDataOnly the code is the one the
    /// WB card showed and OCR confirmed, printed as read.
    /// </summary>
    public static void Print(string cell, LabelPrintingSettings settings, string scannedCode, bool cardDataOnly)
    {
        UsbPrinterPortResolver.EnsureConnected(settings.PrinterName);
        var code = !settings.PrintProductCode ? ""
            : cardDataOnly ? scannedCode : ScannedCodeFormatter.NormalizeForPrint(scannedCode);
        using var document = new PrintDocument
        {
            // Unique, and with the prefix SpoolJobs keeps, so the accounting finds this very job.
            DocumentName = "PelsaLio-label-" + Guid.NewGuid().ToString("N"),
            PrintController = LabelPrintAccounting.Controller()
        };
        document.PrinterSettings.PrinterName = settings.PrinterName;
        // PaperSize is in hundredths of an inch.
        document.DefaultPageSettings.PaperSize = new PaperSize(
            "PelsaLio", Hundredths(settings.LabelWidthMillimeters), Hundredths(settings.LabelHeightMillimeters));
        document.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        document.PrintPage += (_, e) =>
        {
            var graphics = e.Graphics!;
            // The drawing origin sits at the printer's hard margin; shift it back to the paper's corner.
            graphics.TranslateTransform(-e.PageSettings.HardMarginX, -e.PageSettings.HardMarginY);
            var page = (RectangleF)e.PageBounds;
            page.Inflate(-page.Width * 0.04f, -page.Height * 0.04f);
            var codeHeight = code.Length > 0 ? page.Height * 0.22f : 0;
            var footerHeight = settings.FooterText.Length > 0 ? page.Height * 0.16f : 0;
            var cellHeight = page.Height - codeHeight - footerHeight;
            DrawFitted(graphics, cell, new(page.X, page.Y, page.Width, cellHeight), FontStyle.Bold);
            DrawFitted(graphics, code, new(page.X, page.Y + cellHeight, page.Width, codeHeight), FontStyle.Regular);
            DrawFitted(graphics, settings.FooterText,
                new(page.X, page.Bottom - footerHeight, page.Width, footerHeight), FontStyle.Regular);
        };
        document.Print();
        LabelPrintingHealth.Recovered(settings.PrinterName);
    }

    private static int Hundredths(int millimeters) => (int)Math.Round(millimeters / 25.4 * 100);

    // Scales the font so the one-line text fills its area, whatever the label size.
    private static void DrawFitted(Graphics graphics, string text, RectangleF area, FontStyle style)
    {
        if (text.Length == 0 || area.Height <= 0) return;
        using var probe = new Font("Arial", 100, style);
        var size = graphics.MeasureString(text, probe);
        var scale = Math.Min(area.Width / size.Width, area.Height / size.Height);
        using var font = new Font("Arial", Math.Max(1, 100 * scale), style);
        using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
        graphics.DrawString(text, font, Brushes.Black, area, format);
    }
}
