using System.Text.Json;
using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>Sending, macros and the log, through RttyModule on the stand-in host.</summary>
public class SendTests
{
    /// <summary>
    /// Serializes the text into a JSON object so quotes and other characters reach the op escaped.
    /// </summary>
    static string J(string text) => JsonSerializer.Serialize(new { text });

    [Fact]
    public async Task SendsQueuesAndShowsTheLineOnTheBoard()
    {
        await using var d = await Desk.OpenAsync();
        d.St.Radio.TxDrive.Level = 40;
        Assert.False((await d.Op("send", J("cq de n0call"))).Failed);
        await Desk.Until(() => d.St.Radio.Ptt.Keyed == "rtty");
        await d.Op("send", J("QRZ?"));
        var tx = d.Snap().GetProperty("tx");
        // The second send waits behind the first, which is still on the air.
        Assert.Equal(1, tx.GetProperty("queued").GetInt32());
        await Desk.Until(() => d.Snap().GetProperty("tx").GetProperty("done").GetInt32() > 0);
        await Desk.Until(() => !d.Module.Sending);
        Assert.Null(d.St.Radio.Ptt.Keyed);
        var lines = d.Snap().GetProperty("board").GetProperty("qsos")[0].GetProperty("lines");
        Assert.Equal(["CQ DE N0CALL", "QRZ?"], lines.EnumerateArray().Select(l => l.GetProperty("text").GetString()));
        var sent = d.St.Radio.Audio.Transmitted;
        Assert.InRange(sent.Max(s => (int)s), 11900, 12000);
        // Decoding the transmitted audio back shows each message opening with a line break and
        // ending with a space.
        Assert.Equal("\nCQ DE N0CALL \nQRZ? ", CopyTests.Copy(sent).Text);
    }

    [Fact]
    public async Task QueueIsBoundedAndAbortOrADroppedPttStops()
    {
        await using var d = await Desk.OpenAsync();
        await d.Op("send", J("RYRYRYRYRYRYRYRYRYRY"));
        // The long first message keeps the desk sending, so MaxQueued more fill the queue. One
        // past that is refused, and so is a keying change mid-send.
        for (int i = 0; i < RttyModule.MaxQueued; i++) Assert.False((await d.Op("send", J("RY"))).Failed);
        Assert.Equal("RTTY: too many messages waiting", (await d.Op("send", J("RY"))).Error);
        Assert.Equal("RTTY: transmitting", (await d.Op("keying", "{\"id\":\"fsk\"}")).Error);
        await d.Op("abort");
        await Desk.Until(() => !d.Module.Sending);
        Assert.Equal(0, d.Snap().GetProperty("tx").GetProperty("queued").GetInt32());
        Assert.Null(d.St.Radio.Ptt.Keyed);
        await d.Op("send", J("RYRYRYRYRYRYRYRYRYRY"));
        // A dropped PTT from the host stops the send, and its reason shows in the note.
        await d.Module.PttDroppedAsync("PTT hold ran out");
        await Desk.Until(() => !d.Module.Sending);
        Assert.Equal("RTTY: PTT hold ran out", d.Snap().GetProperty("note").GetString());
    }

    [Fact]
    public async Task SendRefusesWhatCannotGoOnTheAir()
    {
        await using var d = await Desk.OpenAsync();
        var cat = d.St.Radio.Cat;
        Assert.Equal("RTTY: the teleprinter has no %", (await d.Op("send", J("50%"))).Error);
        // 300 × "RY " is 900 characters, past the message limit.
        Assert.StartsWith("RTTY: message too long", (await d.Op("send", J(string.Concat(Enumerable.Repeat("RY ", 300))))).Error);
        cat.Mode = "CW";
        // The CW mode is refused, and afterwards the rig is back on PKTUSB.
        Assert.StartsWith("RTTY TX needs the data sideband", (await d.Op("send", J("CQ"))).Error);
        Assert.Equal("PKTUSB", cat.Mode);
        // At 14 349 000 the dial plus the 2125–2295 Hz tones puts the signal above 14 350 000.
        cat.FreqHz = 14_349_000;
        Assert.StartsWith("RTTY: the transmit frequency is outside the band", (await d.Op("send", J("CQ"))).Error);
        cat.Connected = false;
        Assert.Equal("RTTY: the radio is not connected", (await d.Op("send", J("CQ"))).Error);
        Assert.False(d.Module.Sending);
    }

    [Fact]
    public async Task MacrosExpandFieldsAndKeysAreStored()
    {
        await using var d = await Desk.OpenAsync();
        // Macro 2 starts with CALL, so with no dx set it is refused.
        Assert.Equal("RTTY: CALL is empty", (await d.Op("macro", "{\"n\":2}")).Error);
        await d.Op("dx", "{\"call\":\"ea8zz\"}");
        await d.Op("macro", "{\"n\":2}");
        await Desk.Until(() => d.Snap().GetProperty("tx").GetProperty("text").GetString() != "");
        Assert.Equal("EA8ZZ DE N0CALL N0CALL K", d.Snap().GetProperty("tx").GetProperty("text").GetString());
        await d.Op("abort");
        // Keys are numbered from 1. Label and text are uppercased, fields included, and the text
        // is checked for warnings such as 5nn.
        await d.Op("macro-set", "{\"n\":1,\"label\":\"cq\",\"text\":\"cq 5nn {mycall}\"}");
        var key = d.Snap().GetProperty("macros")[0];
        Assert.Equal(("CQ", "CQ 5NN {MYCALL}", "5nn"), (key.GetProperty("l").GetString(), key.GetProperty("t").GetString(), key.GetProperty("warn")[0].GetString()));
        // Edited keys are stored under the set in use, qso here. The set op switches to test and
        // stores that choice.
        Assert.Contains("CQ 5NN {MYCALL}", d.St.Store.Get("macros.qso", ""));
        await d.Op("macro-reset");
        Assert.Equal("CQ CQ CQ DE {MYCALL} {MYCALL} {MYCALL} K", d.Snap().GetProperty("macros")[0].GetProperty("t").GetString());
        Assert.True((await d.Op("set", "{\"id\":\"ragchew\"}")).Failed);
        await d.Op("set", "{\"id\":\"test\"}");
        Assert.Equal("test", d.St.Store.Get("macroSet", ""));
        Assert.Equal("{CALL} {RST} {EXCH} {EXCH}", d.Snap().GetProperty("macros")[1].GetProperty("t").GetString());
    }

    [Fact]
    public async Task LogsTheExchangeAndAdvancesTheSerial()
    {
        await using var d = await Desk.OpenAsync();
        Assert.Equal("RTTY: the log needs the station's call", (await d.Op("log")).Error);
        await d.Op("macro-set", "{\"n\":2,\"label\":\"exch\",\"text\":\"{CALL} {RST} {NR} {EXCH}\"}");
        d.Module.BoardRx("CQ TEST EA8ZZ");
        await d.Op("dx", "{\"call\":\"EA8ZZ\",\"rst\":\"579\",\"rcvd\":\"599 14\",\"name\":\"juan\",\"exch\":\"14\",\"nr\":5}");
        var need = d.Snap().GetProperty("log").GetProperty("need");
        Assert.True(need.GetProperty("newCall").GetBoolean());
        // Logging sends the call, the reports, the uppercased name and the carrier, 14 080 000 Hz,
        // to the book. The comment carries the serial sent as 005 with the exchange, and the
        // serial then steps to 6.
        Assert.Equal("EA8ZZ → LOG", (await d.Op("log")).Flash);
        var q = Assert.Single(d.St.Book.Qsos);
        Assert.Equal(("EA8ZZ", "579", "599", "JUAN", 14_080_000L), (q.Call, q.RstSent, q.RstRcvd, q.Name, q.FreqHz));
        Assert.EndsWith(" · TX 005 14 · RX 14", q.Comment);
        var s = d.Snap();
        Assert.Equal(6, s.GetProperty("exch").GetProperty("nr").GetInt32());
        Assert.Equal("EA8ZZ", s.GetProperty("board").GetProperty("qsos")[0].GetProperty("logged").GetString());
        await d.Op("dx", "{\"call\":\"EA8ZZ\"}");
        Assert.True(d.Snap().GetProperty("log").GetProperty("need").GetProperty("worked").GetBoolean());
        // A repeat of the same call is not logged again: it only sets a note, and the serial stays
        // at 6.
        await d.Op("log");
        Assert.Equal("RTTY: EA8ZZ was already in the log", d.Snap().GetProperty("note").GetString());
        Assert.Equal(6, d.Snap().GetProperty("exch").GetProperty("nr").GetInt32());
        // With the book off, log refuses outright.
        d.St.Book.Enabled = false;
        await d.Op("dx", "{\"call\":\"K1ABC\"}");
        Assert.Equal("RTTY: the log is off", (await d.Op("log")).Error);
    }
}
