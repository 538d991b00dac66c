/*
 * Checks that a printer queue on a USB port points at the port of the attached device with the
 * same driver, and rebinds it when it does not. EnsureConnected serialises calls under one lock
 * and turns Win32, access and security failures into a single InvalidOperationException.
 * EnsureCore first reads the port with USE access only, then reads the driver name from the
 * registry. It then enumerates present USBPRINT devices and asks UsbPrinterPortPolicy for the
 * target port. Only when that differs does it reopen with ADMINISTER rights. It rechecks the port,
 * the queue and the device list before writing the new port through level-5 SetPrinter and reading
 * it back.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PelsaLio.Agent;

public static class UsbPrinterPortResolver
{
    /// <summary>
    /// Process-wide lock so concurrent print requests cannot inspect and rewrite the same queue at
    /// once.
    /// </summary>
    private static readonly object Gate = new();
    public static void EnsureConnected(string printer)
    {
        lock (Gate)
        {
            try
            {
                EnsureCore(printer);
            }
            catch (Win32Exception cause)
            {
                Fail(cause);
            }
            catch (UnauthorizedAccessException cause)
            {
                Fail(cause);
            }
            catch (System.Security.SecurityException cause)
            {
                Fail(cause);
            }
        }
    }

    /// <summary>
    /// Lets flow analysis treat calls to Fail as terminating, so the catch blocks need no return.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.DoesNotReturn]
    private static void Fail(Exception cause) =>
        throw new InvalidOperationException("Не удалось проверить или исправить USB-порт. Проверьте подключение принтера; для изменения порта запустите приложение от имени администратора. Печать не отправлена.", cause);

    private static void EnsureCore(string printer)
    {
        var defaults = new Defaults { Access = 0x8 };
        if (!OpenPrinter(printer, out var handle, ref defaults)) throw Error();
        string current;
        try { (current, _) = Read(handle); }
        finally { ClosePrinter(handle); }
        // Non-USB ports are left untouched, so no registry or device access and no admin rights
        // are needed for them.
        if (!UsbPrinterPortPolicy.IsUsbPort(current)) return;

        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Print\Printers\" + printer);
        // A missing queue key, a non-string value or a blank driver name all stop here.
        if (key?.GetValue("Printer Driver") is not string driver || string.IsNullOrWhiteSpace(driver))
            throw new InvalidOperationException("Не удалось определить модель USB-принтера. Проверьте драйвер Windows.");
        var resolved = UsbPrinterPortPolicy.Resolve(current, driver, Devices());
        // Resolve cannot return null here because current already passed IsUsbPort, so a match
        // means the queue is already correct.
        if (string.Equals(current, resolved, StringComparison.OrdinalIgnoreCase)) return;

        defaults.Access = 0x4 | 0x8; // ADMINISTER | USE
        if (!OpenPrinter(printer, out handle, ref defaults)) throw Error();
        try
        {
            var (secondPort, info) = Read(handle);
            // Guards against the port being changed by someone else between the first read and
            // this privileged open.
            if (!string.Equals(secondPort, current, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Порт принтера изменился во время проверки. Повторите печать.");
            // With no buffer, EnumJobs succeeds when the queue is empty and fails with 122
            // (insufficient buffer) when a job exists. Any other error is rethrown.
            if (!EnumJobs(handle, 0, 1, 1, 0, 0, out var needed, out var count) && Marshal.GetLastWin32Error() != 122) throw Error();
            if (needed != 0 || count != 0) throw new InvalidOperationException("Найден новый USB-порт, но очередь содержит задания. Проверьте очередь Windows перед сменой порта, чтобы избежать повторной печати.");
            // Devices are enumerated again so a cable change since the first resolution aborts
            // instead of writing a stale port.
            if (!string.Equals(UsbPrinterPortPolicy.Resolve(current, driver, Devices()), resolved, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("USB-подключение изменилось. Проверьте кабель и повторите печать.");
            var namePtr = Marshal.StringToHGlobalUni(printer);
            var portPtr = Marshal.StringToHGlobalUni(resolved);
            try
            {
                // The Name and Port pointers returned by Read point into a buffer that Read has
                // already freed. They are replaced with fresh strings, while Attributes and the
                // timeouts are kept as read.
                info.Name = namePtr; info.Port = portPtr;
                if (!SetPrinter(handle, 5, ref info, 0)) throw Error();
                // Reads the port back so success is reported only when the spooler actually stores
                // the new port.
                if (!string.Equals(Read(handle).Port, resolved, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Windows не подтвердила новый порт. Печать не отправлена.");
            }
            finally { Marshal.FreeHGlobal(namePtr); Marshal.FreeHGlobal(portPtr); }
        }
        finally { ClosePrinter(handle); }
    }

    private static (string Port, Info5 Info) Read(IntPtr handle)
    {
        // The first call only sizes the buffer. A reported size of zero or above 1 MiB is treated
        // as failure.
        GetPrinter(handle, 5, IntPtr.Zero, 0, out var needed);
        if (needed == 0 || needed > 1024 * 1024) throw Error();
        var ptr = Marshal.AllocHGlobal((int)needed);
        try
        {
            if (!GetPrinter(handle, 5, ptr, needed, out _)) throw Error();
            var info = Marshal.PtrToStructure<Info5>(ptr);
            return (Marshal.PtrToStringUni(info.Port) ?? "", info);
        }
        finally { Marshal.FreeHGlobal(ptr); }
    }
    private static IReadOnlyList<UsbPrinterDevice> Devices()
    {
        // Flags 0x2 | 0x4 request present devices across all setup classes, limited to the
        // USBPRINT enumerator.
        var set = SetupDiGetClassDevs(IntPtr.Zero, "USBPRINT", IntPtr.Zero, 0x2 | 0x4);
        // SetupDiGetClassDevs signals failure with the invalid handle value -1.
        if (set == new IntPtr(-1)) throw Error();
        try
        {
            var result = new List<UsbPrinterDevice>();
            for (uint i = 0; ; i++)
            {
                var data = new DeviceInfo { Size = (uint)Marshal.SizeOf<DeviceInfo>() };
                // Error 259 (no more items) is the normal end of enumeration; any other failure
                // aborts.
                if (!SetupDiEnumDeviceInfo(set, i, ref data)) { if (Marshal.GetLastWin32Error() == 259) break; throw Error(); }
                var id = new StringBuilder(1024);
                if (!SetupDiGetDeviceInstanceId(set, ref data, id, id.Capacity, out _)) throw Error();
                using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id);
                using var device = key?.OpenSubKey("Device Parameters");
                var model = key?.GetValue("FriendlyName") as string;
                var port = device?.GetValue("PortName") as string;
                // FriendlyName is preferred. Without it, DeviceDesc is used, keeping only the text
                // after its last ';', so "x;Model" becomes "Model".
                if (string.IsNullOrWhiteSpace(model))
                {
                    model = key?.GetValue("DeviceDesc") as string;
                    if (model?.Contains(';') == true) model = model[(model.LastIndexOf(';') + 1)..];
                }
                // Devices with no usable name are skipped. A missing PortName becomes "", which
                // the policy rejects as a port.
                if (!string.IsNullOrWhiteSpace(model)) result.Add(new UsbPrinterDevice(id.ToString(), model, port ?? ""));
            }
            return result;
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }
    /// <summary>
    /// Must run directly after the failing P/Invoke, since it reads the last error that call
    /// recorded.
    /// </summary>
    private static Win32Exception Error() => new(Marshal.GetLastWin32Error());
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Defaults { public IntPtr DataType, DevMode; public uint Access; }
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceInfo { public uint Size; public Guid Class; public uint DevInst; public UIntPtr Reserved; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Info5 { public IntPtr Name, Port; public uint Attributes, DeviceTimeout, RetryTimeout; }
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool OpenPrinter(string name, out IntPtr handle, ref Defaults defaults);
    [DllImport("winspool.drv")] private static extern bool ClosePrinter(IntPtr handle);
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)] private static extern bool GetPrinter(IntPtr handle, uint level, IntPtr data, uint size, out uint needed);
    [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)] private static extern bool SetPrinter(IntPtr handle, uint level, ref Info5 data, uint command);
    [DllImport("winspool.drv", EntryPoint = "EnumJobsW", SetLastError = true)] private static extern bool EnumJobs(IntPtr handle, uint first, uint count, uint level, IntPtr data, uint size, out uint needed, out uint returned);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern IntPtr SetupDiGetClassDevs(IntPtr guid, string enumerator, IntPtr parent, uint flags);
    [DllImport("setupapi.dll", SetLastError = true)] private static extern bool SetupDiEnumDeviceInfo(IntPtr set, uint index, ref DeviceInfo data);
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool SetupDiGetDeviceInstanceId(IntPtr set, ref DeviceInfo data, StringBuilder id, int size, out uint required);
    [DllImport("setupapi.dll")] private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);
}
