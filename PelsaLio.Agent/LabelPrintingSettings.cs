/*
 * Immutable label-printing settings. The defaults describe a disabled printer using a 40 × 20 mm
 * label.
 */
namespace PelsaLio.Agent;

public sealed record LabelPrintingSettings(
    bool Enabled = false,
    string PrinterName = "",
    int LabelWidthMillimeters = 40,
    int LabelHeightMillimeters = 20,
    int DetectionTimeoutMilliseconds = 4500,
    string FooterText = "",
    int PrintDelaySeconds = 0,
    bool TestPagePrintEnabled = false,
    bool PrintProductCode = true,
    string? AppliedRemoteCommandId = null);
