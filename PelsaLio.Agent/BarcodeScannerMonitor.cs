using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;

namespace PelsaLio.Agent;

/// <summary>
/// Watches every key-down through a low-level keyboard hook on its own thread and reports the
/// bursts that <see cref="BarcodeScanClassifier"/> takes for a scanner. It only observes: every
/// key still reaches the focused window.
/// </summary>
public sealed class BarcodeScannerMonitor : IDisposable
{
    private const int KeyboardLowLevel = 13;
    private const int KeyDown = 0x0100;
    private const int SystemKeyDown = 0x0104;
    private const int Quit = 0x0012;
    private const uint Injected = 0x10;

    private readonly object _gate = new();
    private readonly BarcodeScanClassifier _classifier = new();
    private readonly StringBuilder _burst = new();
    private HookProc? _callback;
    private Thread? _thread;
    private uint _threadId;
    private long _lastCharacterAt;

    public event Action? BurstStarted;
    public event Action<string>? ScanDetected;

    public void Start()
    {
        lock (_gate)
        {
            if (_thread is not null) return;
            // Kept in a field: the hook calls back into it for as long as it is set.
            _callback ??= OnKey;
            var callback = _callback;
            nint hook = 0;
            int error = 0;
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // Creates this thread's message queue before Stop can post WM_QUIT to it.
                PeekMessage(out _, 0, 0, 0, 0);
                _threadId = GetCurrentThreadId();
                hook = SetWindowsHookEx(KeyboardLowLevel, callback, GetModuleHandle(null), 0);
                error = Marshal.GetLastWin32Error();
                ready.Set();
                if (hook == 0) return;
                // A low-level hook is called on the thread that set it, from its message loop.
                while (GetMessage(out _, 0, 0, 0) > 0) { }
                UnhookWindowsHookEx(hook);
            })
            { IsBackground = true, Name = "Barcode scanner hook" };
            thread.Start();
            ready.Wait();
            if (hook == 0) throw new Win32Exception(error);
            _thread = thread;
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            if (_thread is null) return;
            PostThreadMessage(_threadId, Quit, 0, 0);
            _thread.Join();
            _thread = null;
            _classifier.Reset();
            _burst.Clear();
        }
    }

    public void Dispose() => Stop();

    private nint OnKey(int code, nint message, nint data)
    {
        if (code >= 0 && message is KeyDown or SystemKeyDown)
        {
            var key = Marshal.PtrToStructure<KeyboardHookData>(data);
            // Keys sent by a program (the remote-control session's SendInput among them) are no scanner.
            if ((key.Flags & Injected) == 0) Observe((int)key.VirtualKey, key.Time);
        }
        return CallNextHookEx(0, code, message, data);
    }

    private void Observe(int key, long time)
    {
        if (_classifier.Observe(key, time))
        {
            var scanned = _burst.ToString();
            _burst.Clear();
            ScanDetected?.Invoke(scanned);
        }
        else if (BarcodeScanClassifier.IsScannerCharacterKey(key))
        {
            // The classifier's own idle limit: a character key after a longer pause begins a new burst.
            if (_burst.Length == 0 || time - _lastCharacterAt is < 0 or > BarcodeScanClassifier.BurstIdleMilliseconds)
            {
                _burst.Clear();
                BurstStarted?.Invoke();
            }
            _burst.Append(Character(key));
            _lastCharacterAt = time;
        }
        else if (key == BarcodeScanClassifier.EnterKey || !BarcodeScanClassifier.IsModifierKey(key))
        {
            _burst.Clear();
        }
    }

    /// <summary>The character a US layout gives the key: scanners send these keys whatever
    /// layout (Russian too) is active.</summary>
    private static char Character(int key) => key switch
    {
        >= 0x30 and <= 0x39 or >= 0x41 and <= 0x5A => (char)key,
        >= 0x60 and <= 0x69 => (char)('0' + key - 0x60),
        0x6A => '*',
        0x6B => '+',
        0x6D or 0xBD => '-',
        0x6E or 0xBE => '.',
        0x6F or 0xBF => '/',
        0xBA => ';',
        _ => '=',
    };

    private delegate nint HookProc(int code, nint message, nint data);

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardHookData
    {
        public uint VirtualKey;
        public uint ScanCode;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeMessage
    {
        public nint Window;
        public uint Message;
        public nint WParam;
        public nint LParam;
        public uint Time;
        public int X;
        public int Y;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int id, HookProc callback, nint module, uint threadId);

    [DllImport("user32.dll")]
    private static extern bool UnhookWindowsHookEx(nint hook);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hook, int code, nint message, nint data);

    [DllImport("user32.dll")]
    private static extern int GetMessage(out NativeMessage message, nint window, uint first, uint last);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out NativeMessage message, nint window, uint first, uint last, uint remove);

    [DllImport("user32.dll")]
    private static extern bool PostThreadMessage(uint thread, int message, nint wParam, nint lParam);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string? name);
}
