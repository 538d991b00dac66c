/*
 * Decides which USB port a printer queue should use by matching its driver name against attached
 * USB printer devices. IsUsbPort gates the work, so Resolve returns null for non-USB ports.
 * Otherwise it returns one port or throws.
 */
namespace PelsaLio.Agent;

public sealed record UsbPrinterDevice(string Id, string Model, string Port);

public static class UsbPrinterPortPolicy
{
    /// <summary>
    /// Requires "USB" plus at least one trailing character, all ASCII digits, compared
    /// case-insensitively: "usb001" passes, "USB" and "USB1a" fail.
    /// </summary>
    public static bool IsUsbPort(string port) => port.Length > 3 && port.StartsWith("USB", StringComparison.OrdinalIgnoreCase) && port[3..].All(char.IsAsciiDigit);
    public static string? Resolve(string currentPort, string driver, IReadOnlyList<UsbPrinterDevice> devices)
    {
        if (!IsUsbPort(currentPort)) return null;
        // Model and driver are compared trimmed and case-insensitively; entries sharing an Id
        // collapse to their first occurrence, so one device listed twice still counts once.
        var candidates = devices.Where(d => string.Equals(d.Model.Trim(), driver.Trim(), StringComparison.OrdinalIgnoreCase)).GroupBy(d => d.Id, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToArray();
        if (candidates.Length == 0) throw new InvalidOperationException("Подключённый USB-принтер не найден. Проверьте питание и кабель. Печать не отправлена.");
        // Two different matching devices, or a single match whose port is empty or not USB-shaped,
        // are rejected rather than guessed.
        if (candidates.Length != 1 || !IsUsbPort(candidates[0].Port)) throw new InvalidOperationException("Нельзя однозначно определить USB-порт принтера. Проверьте выбранный принтер и его порт в Windows.");
        return candidates[0].Port;
    }
}
