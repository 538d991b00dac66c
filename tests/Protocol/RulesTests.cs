using System.Buffers.Binary;
using System.Text.RegularExpressions;
using PelsaLio.Protocol;

namespace PelsaLio.Tests.Protocol;

public class RulesTests
{
    // "*N" stands for N letters; otherwise C# escapes are unescaped, since attribute strings
    // cannot carry control characters or broken surrogates.
    private static string Text(string value)
        => value.StartsWith('*') ? new string('a', int.Parse(value[1..])) : Regex.Unescape(value);

    private static readonly string Hex64 = new('a', 64);

    /// <summary>
    /// Allowed: 1 to 4096 characters, tab, CR and LF, and a full surrogate pair. Refused: empty
    /// text, other control characters and a lone surrogate on either side.
    /// </summary>
    [Theory]
    [InlineData(@"Привет\t\r\n😀", true)]
    [InlineData("*4096", true)]
    [InlineData("*4097", false)]
    [InlineData("", false)]
    [InlineData(@"a\u0007", false)]
    [InlineData(@"a\ud83d", false)]
    [InlineData(@"\ud83da", false)]
    [InlineData(@"\ude00a", false)]
    public void ValidTextRules(string text, bool valid)
        => Assert.Equal(valid, ReliableInputPolicy.ValidText(Text(text)));

    [Fact]
    public void ChordMapsKnownCommandsOnly()
    {
        // Only known command names map to keys, with left Control (0xA2) before V. An unknown name
        // gives an empty chord, not an exception.
        Assert.Equal(new[] { (0xA2, false), (0x56, false) }, ReliableInputPolicy.Chord("ctrl-v"));
        Assert.Equal(new[] { (0x0D, true) }, ReliableInputPolicy.Chord("keypad-enter"));
        Assert.Empty(ReliableInputPolicy.Chord("alt-f4"));
    }

    [Fact]
    public void SequenceGateAcceptsOnlyRisingPositiveSequencesUntilReset()
    {
        // Zero is refused, as is any value not above the last accepted one. Reset lets a low value
        // through again.
        var gate = new InputSequenceGate();

        Assert.False(gate.Accept(0));
        Assert.True(gate.Accept(5));
        Assert.False(gate.Accept(5));
        Assert.False(gate.Accept(3));
        Assert.True(gate.Accept(9));
        gate.Reset();
        Assert.True(gate.Accept(1));
    }

    /// <summary>
    /// Surrounding spaces, 81 characters and a line break each fail.
    /// </summary>
    [Theory]
    [InlineData("ПВЗ 12", true)]
    [InlineData(" a ", false)]
    [InlineData("*81", false)]
    [InlineData(@"ПВЗ\n12", false)]
    public void DeviceNameRules(string name, bool valid)
        => Assert.Equal(valid, SessionText.IsValidDeviceName(Text(name)));

    /// <summary>
    /// The notice limit is passed in. CRLF is allowed; whitespace-only text and ESC are not.
    /// </summary>
    [Theory]
    [InlineData(@"Добрый день\r\nготово", 2000, true)]
    [InlineData("*2001", 2000, false)]
    [InlineData("  ", 2000, false)]
    [InlineData(@"a\u001b", 2000, false)]
    [InlineData("*11", 10, false)]
    public void ChatAndNoticeRules(string text, int noticeLimit, bool valid)
    {
        Assert.Equal(valid, SessionText.IsValidNotice(Text(text), noticeLimit));
        // Chat is only compared at 2000, where its own rule must agree with the notice rule.
        if (noticeLimit == 2000) Assert.Equal(valid, SessionText.IsValidChat(Text(text)));
    }

    /// <summary>
    /// Minutes run from 5 to 240 and the summary up to 300 characters. An undefined kind fails.
    /// Padding alone is allowed (ComposeNotice trims it), so "  abcd  " fails on its trimmed text.
    /// </summary>
    [Theory]
    [InlineData(TechnicalWorkKind.Network, "Замена", 5, true)]
    [InlineData(TechnicalWorkKind.Other, "*300", 240, true)]
    [InlineData(TechnicalWorkKind.Network, "  abcd  ", 30, false)]
    [InlineData(TechnicalWorkKind.Network, "*301", 30, false)]
    [InlineData(TechnicalWorkKind.Network, "Замена", 4, false)]
    [InlineData(TechnicalWorkKind.Network, "Замена", 241, false)]
    [InlineData((TechnicalWorkKind)99, "Замена", 30, false)]
    public void TechnicalWorkPlanBounds(TechnicalWorkKind kind, string summary, int minutes, bool valid)
        => Assert.Equal(valid, TechnicalSupportPolicy.IsValid(new(kind, Text(summary), minutes)));

    [Fact]
    public void ComposeNoticeNamesKindSummaryAndTime()
    {
        // The summary is trimmed in the notice and followed by a line break.
        var notice = TechnicalSupportPolicy.ComposeNotice(new(TechnicalWorkKind.Network, "  Замена роутера ", 30));

        Assert.Contains("Вид работ: Сеть и роутер TP-Link.", notice);
        Assert.Contains("Что будет выполнено: Замена роутера" + Environment.NewLine, notice);
        Assert.Contains("Ориентировочное время: 30 мин.", notice);
    }

    /// <summary>
    /// ComposeNotice throws on an invalid plan rather than writing a notice for it.
    /// </summary>
    [Fact]
    public void ComposeNoticeThrowsOnAnInvalidPlan()
        => Assert.Throws<ArgumentException>(() => TechnicalSupportPolicy.ComposeNotice(new(TechnicalWorkKind.Network, "", 30)));

    [Theory]
    [InlineData("Microsoft-Windows-Kernel-Power", 41, "unexpected_shutdown", "Обнаружено аварийное выключение")]
    [InlineData("Microsoft-Windows-Power-Troubleshooter", 1, "resume", "Выход из сна")]
    [InlineData("Microsoft-Windows-Kernel-Power", 12, null, "Событие питания")]
    public void PowerEventsAreClassifiedAndLabelled(string provider, int id, string? kind, string label)
    {
        // An unclassified event gives null and is labelled through "other".
        Assert.Equal(kind, PowerHistoryPolicy.Classify(provider, id));
        Assert.Equal(label, PowerHistoryPolicy.Label(kind ?? "other"));
    }

    /// <summary>
    /// The status must be ok or unavailable, with 1 to 100 events. The key is 64 hex digits in
    /// either case. Times may reach back 525600 minutes (365 × 24 × 60) but not 11 minutes ahead,
    /// and each kind needs its own event id.
    /// </summary>
    [Theory]
    [InlineData("ok", 1, 64, 'f', 0, "startup", 12, true)]
    [InlineData("unavailable", 100, 64, 'F', -525600, "sleep", 42, true)]
    [InlineData("failed", 1, 64, 'f', 0, "startup", 12, false)]
    [InlineData("ok", 101, 64, 'f', 0, "startup", 12, false)]
    [InlineData("ok", 1, 63, 'f', 0, "startup", 12, false)]
    [InlineData("ok", 1, 64, 'g', 0, "startup", 12, false)]
    [InlineData("ok", 1, 64, 'f', 11, "startup", 12, false)]
    [InlineData("ok", 1, 64, 'f', -525601, "startup", 12, false)]
    [InlineData("ok", 1, 64, 'f', 0, "sleep", 41, false)]
    public void PowerHistoryUploadRules(string status, int count, int keyLength, char keyDigit, int minutes,
        string kind, int eventId, bool valid)
    {
        var now = new DateTimeOffset(2025, 6, 1, 12, 0, 0, TimeSpan.Zero);
        // Identical events repeated up to 100 times are valid, so the rule does not reject
        // duplicates.
        var events = Enumerable.Repeat(new PowerEvent(new string(keyDigit, keyLength), kind, now.AddMinutes(minutes), eventId), count);

        Assert.Equal(valid, PowerHistoryPolicy.Valid(new([.. events], status), now));
    }

    /// <summary>
    /// The name may be up to 200 characters with no control characters. The error id and error code
    /// come together, and the code must be a known one. Both ids must be GUIDs in "N" form.
    /// </summary>
    [Theory]
    [InlineData("ZDesigner GK420d", null, null, null, true)]
    [InlineData("ZDesigner GK420d", "id", "printer_unavailable", "id", true)]
    [InlineData("*201", null, null, null, false)]
    [InlineData(@"Zebra\n", null, null, null, false)]
    [InlineData("Zebra", "id", null, null, false)]
    [InlineData("Zebra", null, "print_failed", null, false)]
    [InlineData("Zebra", "id", "paper_jam", null, false)]
    [InlineData("Zebra", "bad", "print_failed", null, false)]
    [InlineData("Zebra", null, null, "bad", false)]
    public void LabelControlReportRules(string printer, string? errorId, string? errorCode, string? commandId, bool valid)
    {
        // "id" stands for a fresh GUID in "N" form; "bad" is passed on as written.
        string? Id(string? value) => value == "id" ? Guid.NewGuid().ToString("N") : value;

        Assert.Equal(valid, LabelControlPolicy.Valid(new(true, Text(printer), Id(errorId), errorCode, Id(commandId))));
    }

    [Theory]
    [InlineData("good", true)]
    [InlineData("source", false)]
    [InlineData("17 printers", false)]
    [InlineData("short id", false)]
    [InlineData("non-hex id", false)]
    [InlineData("no name", false)]
    [InlineData("printed", false)]
    [InlineData("unconfirmed", false)]
    [InlineData("repeated id", false)]
    public void LabelUsageUploadRules(string @case, bool valid)
    {
        LabelPrinterUsage Printer(string? id = null, string name = "Zebra", long printed = 5, int unconfirmed = 0)
            => new(id ?? Hex64, name, printed, unconfirmed);
        // At most 16 printers, each with a 64-hex id and a name. Printed may be up to
        // 1,000,000,000 and unconfirmed up to 10,000. An upper-case copy of an id counts as a
        // repeat.
        LabelPrinterUsage[] printers = @case switch
        {
            "17 printers" => [.. Enumerable.Range(0, 17).Select(i => Printer(i.ToString("x64")))],
            "short id" => [Printer(new string('a', 63))],
            "non-hex id" => [Printer(new string('g', 64))],
            "no name" => [Printer(name: "")],
            "printed" => [Printer(printed: 1_000_000_001)],
            "unconfirmed" => [Printer(unconfirmed: 10_001)],
            "repeated id" => [Printer(), Printer(Hex64.ToUpperInvariant())],
            _ => [Printer(), Printer(new string('b', 64), printed: 1_000_000_000, unconfirmed: 10_000)],
        };
        // The source id must be a GUID in "N" form; the dashed form fails.
        var source = @case == "source" ? Guid.NewGuid().ToString() : Guid.NewGuid().ToString("N");

        Assert.Equal(valid, LabelUsagePolicy.Valid(new(source, printers)));
    }

    /// <summary>
    /// The rule depends on the printer name, matched case-insensitively: status 0x3000 with 1 of 1
    /// pages confirms for one name and not the other. For that name, two total pages or status
    /// 0x3001 fail.
    /// </summary>
    [Theory]
    [InlineData("HP LaserJet", 0x80u, 0u, 0u, true)]
    [InlineData("HP LaserJet", 0x84u, 1u, 1u, false)]
    [InlineData("zdesigner gk420d", 0x3000u, 1u, 1u, true)]
    [InlineData("ZDesigner GK420d", 0x3000u, 2u, 1u, false)]
    [InlineData("ZDesigner GK420d", 0x3001u, 1u, 1u, false)]
    [InlineData("HP LaserJet", 0x3000u, 1u, 1u, false)]
    public void PrintedJobsAreConfirmed(string printer, uint status, uint totalPages, uint pagesPrinted, bool confirmed)
    {
        Assert.Equal(confirmed, LabelUsagePolicy.IsConfirmed(printer, status, totalPages, pagesPrinted));
        // For these names the status alone decides, so IsPrinted must agree with IsConfirmed.
        if (printer.StartsWith("HP")) Assert.Equal(confirmed, LabelUsagePolicy.IsPrinted(status));
    }

    [Fact]
    public void PrinterUsageWrapsIntoCyclesOfTenThousand()
    {
        // 23456 = 2 × 10000 + 3456, so cycle 2, used 3456 and remaining 10000 − 3456 = 6544.
        var usage = new LabelPrinterUsage(Hex64, "Zebra", 23_456, 2);

        Assert.Equal((2L, 3456, 6544), (usage.Cycle, usage.Used, usage.Remaining));
        Assert.EndsWith("без подтверждения: 2", usage.Display);
    }

    [Fact]
    public void WallpaperModeRevisionAndReceiptRules()
    {
        var revision = Guid.NewGuid();
        Assert.True(WallpaperPolicy.ValidMode("fit"));
        Assert.False(WallpaperPolicy.ValidMode("tile"));
        Assert.True(WallpaperPolicy.ValidRevision(revision.ToString("N")));
        Assert.False(WallpaperPolicy.ValidRevision(revision.ToString()));
        // A failure reason is allowed only with "failed", and only a known reason. The revision
        // must be in "N" form.
        Assert.True(WallpaperPolicy.ValidReceipt(new(revision.ToString("N"), "applied")));
        Assert.True(WallpaperPolicy.ValidReceipt(new(revision.ToString("N"), "failed", "local_io")));
        Assert.False(WallpaperPolicy.ValidReceipt(new(revision.ToString("N"), "applied", "local_io")));
        Assert.False(WallpaperPolicy.ValidReceipt(new(revision.ToString("N"), "failed", "disk_full")));
        Assert.False(WallpaperPolicy.ValidReceipt(new(revision.ToString(), "applied")));
    }

    [Theory]
    [InlineData(0xC0, 640, false, true, true)]
    [InlineData(0xC2, 3840, false, true, true)]
    [InlineData(0xC0, 640, false, false, false)] // no scan segment
    [InlineData(0xC0, 640, true, true, false)] // second frame header
    [InlineData(0xC0, 3841, false, true, false)]
    [InlineData(0xC3, 640, false, true, false)] // lossless frames are not accepted
    public void ValidJpegWalksTheHeaders(int frameMarker, int width, bool secondFrame, bool scan, bool valid)
    {
        // The length is big-endian and counts its own two bytes and the body, but not the marker.
        static byte[] Segment(int marker, params byte[] body)
        {
            var segment = new byte[body.Length + 4];
            segment[0] = 0xFF;
            segment[1] = (byte)marker;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2), (ushort)(body.Length + 2));
            body.CopyTo(segment, 4);
            return segment;
        }
        // The width is written big-endian into the frame header. 3840 is accepted and 3841 is not.
        var frame = Segment(frameMarker, 8, 1, 224, (byte)(width >> 8), (byte)width, 1, 1, 0x11, 0);
        // Image order: start marker, APP0, frame, optional second frame, optional scan with two
        // data bytes, end marker.
        byte[] image =
        [
            0xFF, 0xD8, .. Segment(0xE0, 0, 0), .. frame, .. secondFrame ? frame : [],
            .. scan ? [.. Segment(0xDA, 1, 1, 0, 0, 63, 0), 0x12, 0x34] : Array.Empty<byte>(), 0xFF, 0xD9,
        ];

        Assert.Equal(valid, WallpaperPolicy.ValidJpeg(image));
    }

    [Fact]
    public async Task ReadBoundedThrowsOverItsLimit()
    {
        // Exactly the limit is read; one byte over throws InvalidDataException.
        Assert.Equal(10, (await WallpaperPolicy.ReadBoundedAsync(new MemoryStream(new byte[10]), 10, default)).Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => WallpaperPolicy.ReadBoundedAsync(new MemoryStream(new byte[11]), 10, default));
    }

    /// <summary>
    /// HTTPS is always accepted. HTTP is accepted only for loopback, with any host case. Other
    /// schemes and a missing scheme fail.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example", true)]
    [InlineData("http://127.0.0.1:5000", true)]
    [InlineData("http://LocalHost:5000", true)]
    [InlineData("http://relay.example", false)]
    [InlineData("ftp://relay.example", false)]
    [InlineData("relay.example", false)]
    public void RelayUriNeedsHttpsOutsideLoopback(string value, bool accepted)
        => Assert.Equal(accepted, RelayUri.TryCreate(value, out _));

    [Fact]
    public void ApiBaseKeepsABasePathAndRefusesABadAddress()
    {
        // ApiBase must end in a slash. Otherwise the relative "api/v1/devices" would replace
        // "pelsa" instead of following it.
        Assert.Equal("https://relay.example/pelsa/api/v1/devices",
            new Uri(RelayUri.ApiBase("https://relay.example/pelsa"), "api/v1/devices").AbsoluteUri);
        Assert.Throws<InvalidOperationException>(() => RelayUri.ApiBase("http://relay.example"));
    }

    /// <summary>
    /// https becomes wss and http becomes ws, and any base path is kept before the socket path.
    /// </summary>
    [Theory]
    [InlineData("https://relay.example/", "wss://relay.example/api/v1/agent/ws")]
    [InlineData("http://127.0.0.1:5000", "ws://127.0.0.1:5000/api/v1/agent/ws")]
    [InlineData("https://relay.example/pelsa", "wss://relay.example/pelsa/api/v1/agent/ws")]
    public void WebSocketKeepsTransportSecurity(string relay, string socket)
        => Assert.Equal(socket, RelayUri.WebSocket(relay, "/api/v1/agent/ws").AbsoluteUri);
}
