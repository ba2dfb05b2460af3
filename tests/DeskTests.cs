/*
 * Drives RttyModule through Desk, which opens it with the dial at 14 080 000 − 2295 Hz, so the
 * default 2295 Hz mark sits on a 14.080 MHz carrier. Tests send ops as JSON and play rendered
 * RTTY. They read the results from the serialized snapshot, the host's CAT and store, and the
 * recording files. Desk.PlayAsync raises the 12 kHz render to 48 kHz and waits for the module to
 * go idle, so a snapshot taken right after it already holds the copy.
 */
using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>Each job of the desk, through RttyModule on the stand-in host.</summary>
public class DeskTests
{
    /// <summary>
    /// 12 kHz RTTY on the desk's default 2295/2125 Hz at 45.45 baud, unless a test passes shifted
    /// or swapped tones.
    /// </summary>
    static short[] Rtty(string text, int mark = 2295, int space = 2125, double baud = 45.45) =>
        RttyTx.Render(text, new RttyKeying(mark, space, baud));

    [Fact]
    public async Task StartsAndSnapshotsFromTheModule()
    {
        await using var d = await Desk.OpenAsync();
        var s = d.Snap();
        Assert.Equal("afsk", s.GetProperty("keying").GetString());
        Assert.Equal(2295, s.GetProperty("markTone").GetSingle());
        // Eight bands and no 60m, which the band op refuses in TunesBandsModesAndKeying.
        Assert.Equal(["80m", "40m", "30m", "20m", "17m", "15m", "12m", "10m"],
            s.GetProperty("bands").EnumerateArray().Select(b => b.GetString()));
    }

    [Fact]
    public async Task CopiesReceivedAudioToTextBoardAndTuner()
    {
        await using var d = await Desk.OpenAsync();
        await d.PlayAsync(Rtty("CQ CQ DE EA8ZZ EA8ZZ K"));
        var s = d.Snap();
        Assert.Contains("CQ CQ DE EA8ZZ EA8ZZ K", s.GetProperty("text").GetString());
        var qso = s.GetProperty("board").GetProperty("qsos")[0];
        Assert.Contains("EA8ZZ", qso.GetProperty("lines")[0].GetProperty("text").GetString());
        // After a clean, full-strength signal the test expects quality over 0.9, the mark level
        // pinned at 100 and some tuner bin over 50.
        Assert.True(s.GetProperty("q").GetDouble() > 0.9);
        Assert.Equal(100, s.GetProperty("levels").GetProperty("mark").GetInt32());
        Assert.True(s.GetProperty("tuner").GetProperty("levels").EnumerateArray().Max(l => l.GetInt32()) > 50);
        await d.Op("clear");
        s = d.Snap();
        Assert.Equal("", s.GetProperty("text").GetString());
        Assert.Equal(0, s.GetProperty("board").GetProperty("qsos").GetArrayLength());
    }

    [Fact]
    public async Task CopySettingsAreStoredAndReachTheCopy()
    {
        await using var d = await Desk.OpenAsync();
        await d.Op("shift", "{\"hz\":850}");
        await d.Op("baud", "{\"bd\":75}");
        await d.Op("width", "{\"hz\":500}");
        await d.Op("afc", "{\"on\":false}");
        await d.Op("sql", "{\"on\":false}");
        // Settings are stored as text, with the two switches off stored as "0".
        Assert.Equal(["850", "75", "500", "0", "0"], new[] { "shift", "baud", "width", "afc", "sql" }.Select(k => d.St.Store.Get(k, "")));
        // 2975/2125 is the 850 Hz shift at 75 baud, and the reported tone 2550 is their midpoint.
        await d.PlayAsync(Rtty("RYRY DE EA8ZZ", 2975, 2125, 75));
        var s = d.Snap();
        Assert.Contains("RYRY DE EA8ZZ", s.GetProperty("text").GetString());
        Assert.Equal(2550, s.GetProperty("tone").GetSingle());
        Assert.False(s.GetProperty("afc").GetBoolean());
    }

    [Fact]
    public async Task AutoRevFlipsTheSenseOnAReversedSignal()
    {
        await using var d = await Desk.OpenAsync();
        await d.Op("autorev", "{\"on\":true}");
        // Mark and space are swapped against the desk's tones, so autorev must flip the sense,
        // store it and move the mark to 2125.
        await d.PlayAsync(Rtty("CQ CQ DE EA8ZZ EA8ZZ EA8ZZ K", 2125, 2295));
        await Desk.Until(() => d.Snap().GetProperty("rev").GetBoolean());
        Assert.Equal("1", d.St.Store.Get("rev", ""));
        Assert.Equal(2125, Math.Round(d.Snap().GetProperty("markTone").GetSingle()));
    }

    [Fact]
    public async Task TunesBandsModesAndKeying()
    {
        await using var d = await Desk.OpenAsync();
        var cat = d.St.Radio.Cat;
        // The dial sits one mark tone under the carrier: 14 085 000 gives 14 082 705. A 100 Hz
        // step shrinks the offset to 2195, which raises the dial by 100.
        Assert.Equal("RTTY 14085.000", (await d.Op("tune", "{\"hz\":14085000}")).Flash);
        Assert.Equal(14085000 - 2295, cat.FreqHz);
        await d.Op("step", "{\"hz\":100}");
        Assert.Equal(14085000 - 2195, cat.FreqHz);
        await d.Op("band", "{\"band\":\"40 m\"}");
        Assert.Equal(7080000 - 2295, cat.FreqHz);
        Assert.True((await d.Op("band", "{\"band\":\"60m\"}")).Failed);
        Assert.Equal("RTTY 7085.000", (await d.Op("qsy-band", "{\"carrier\":7085000}")).Flash);
        await d.Op("mode", "{\"mode\":\"RTTY-R\"}");
        Assert.True(d.Snap().GetProperty("rev").GetBoolean());
        await d.Op("sense", "{\"reverse\":false}");
        Assert.False(d.Snap().GetProperty("rev").GetBoolean());
        Assert.Equal("mode CW: not on this desk", (await d.Op("mode", "{\"mode\":\"CW\"}")).Error);
        // FSK puts the rig in RTTY, and a tune then lands the dial on the carrier itself, with
        // RTTY-R becoming RTTYR. AFSK brings back the data sideband, PKTUSB.
        Assert.True((await d.Op("keying", "{\"id\":\"rtty\"}")).Failed);
        Assert.Equal("RTTY 300 Hz", (await d.Op("keying", "{\"id\":\"fsk\"}")).Flash);
        Assert.Equal("RTTY", cat.Mode);
        await d.Op("tune", "{\"hz\":14085000,\"mode\":\"RTTY-R\"}");
        Assert.Equal((14085000, "RTTYR"), (cat.FreqHz, cat.Mode));
        Assert.Equal("fsk", d.Snap().GetProperty("keying").GetString());
        Assert.Equal("RTTY AFSK", (await d.Op("keying", "{\"id\":\"afsk\"}")).Flash);
        Assert.Equal("PKTUSB", cat.Mode);
        Assert.Equal("RTTY AFSK", (await d.Op("arm")).Flash);
    }

    [Fact]
    public async Task NetMovesTheDialToTheCarrier()
    {
        await using var d = await Desk.OpenAsync();
        var cat = d.St.Radio.Cat;
        long dial = cat.FreqHz;
        // The move is the clicked tone minus the mark: 2310 − 2295 = +15 Hz. A tone as low as 100
        // Hz is refused.
        Assert.Equal("NET +15 Hz", (await d.Op("net", "{\"af\":2310}")).Flash);
        Assert.Equal(dial + 15, cat.FreqHz);
        Assert.Equal("net: af?", (await d.Op("net", "{\"af\":100}")).Error);
        // LSB inverts audio against RF, so a click 10 Hz under the mark raises the dial 10 Hz
        // more, +25 in all.
        cat.Mode = "LSB";
        await d.Op("net", "{\"af\":2115}");          // LSB: mark 2125, the click 10 Hz under it
        Assert.Equal(dial + 25, cat.FreqHz);
        cat.Mode = "USB";
        // Assist off stops the desk from netting by itself, which the next test shows it does. The
        // signal is 30 Hz above the desk tones, so afcHz reads about 30 and a bare net applies
        // that offset.
        await d.Op("assist", "{\"on\":false}");
        d.Snap();                                        // the panel sees the new dial
        await d.PlayAsync(Rtty("RYRYRYRYRY RYRYRYRYRY", 2325, 2155));
        Assert.InRange(d.Snap().GetProperty("afcHz").GetInt32(), 27, 33);
        await d.Op("net");
        Assert.InRange(cat.FreqHz - dial, 25 + 27, 25 + 33);
        // FSK has no audio tone to click, so net with af fails.
        await d.Op("keying", "{\"id\":\"fsk\"}");
        Assert.True((await d.Op("net", "{\"af\":2310}")).Failed);
    }

    [Fact]
    public async Task AssistNetsByItselfWhenTheAfcOffsetHolds()
    {
        await using var d = await Desk.OpenAsync();
        long dial = d.St.Radio.Cat.FreqHz;
        await d.PlayAsync(Rtty("RYRYRY", 2325, 2155));    // long enough for one NET, not for two
        await Desk.Until(() => d.St.Radio.Cat.FreqHz != dial);
        // With assist left on, the desk nets the roughly 30 Hz AFC offset without any op.
        Assert.InRange(d.St.Radio.Cat.FreqHz - dial, 27, 33);
        Assert.StartsWith("NET +", d.Snap().GetProperty("assist").GetProperty("note").GetString());
    }

    [Fact]
    public async Task BoardKeepsAQsoPerCarrierAndPartner()
    {
        await using var d = await Desk.OpenAsync();
        // Lines go straight onto the board, and the leading space of the received one is trimmed.
        // dx then names the partner for the lines so far.
        d.Module.BoardRx("CQ DE EA8ZZ");
        d.Module.BoardTx("EA8ZZ DE N0CALL");
        d.Module.BoardRx(" R R 599");
        await d.Op("dx", "{\"call\":\"EA8ZZ\"}");
        var qso = d.Snap().GetProperty("board").GetProperty("qsos")[0];
        Assert.Equal("EA8ZZ", qso.GetProperty("call").GetString());
        Assert.Equal([(false, "CQ DE EA8ZZ"), (true, "EA8ZZ DE N0CALL"), (false, "R R 599")],
            qso.GetProperty("lines").EnumerateArray().Select(l => (l.GetProperty("tx").GetBoolean(), l.GetProperty("text").GetString())));
        await d.Op("dx", "{\"call\":\"K1ABC\"}");                  // another partner on the carrier
        d.Module.BoardRx("K1ABC DE DL1XYZ");
        // QSOs are keyed by carrier and partner. K1ABC opens a second QSO on 14080, and the new
        // carrier, still with K1ABC, opens a third even though OH2BH is the one heard.
        await d.Op("tune", "{\"hz\":14090000}");                   // another carrier
        d.Module.BoardRx("CQ DE OH2BH");
        var qsos = d.Snap().GetProperty("board").GetProperty("qsos");
        Assert.Equal([("EA8ZZ", 14080.0), ("K1ABC", 14080.0), ("K1ABC", 14090.0)],
            qsos.EnumerateArray().Select(q => (q.GetProperty("call").GetString(), q.GetProperty("khz").GetDouble())));
        // BoardMax carriers 200 Hz apart overflow the board. The oldest QSOs go first, leaving
        // only these, the first at 14 090 200 Hz.
        for (int i = 1; i <= RttyModule.BoardMax; i++)
        {
            await d.Op("tune", $"{{\"hz\":{14090000 + i * 200}}}");
            d.Module.BoardRx("RY");
        }
        qsos = d.Snap().GetProperty("board").GetProperty("qsos");
        Assert.Equal(RttyModule.BoardMax, qsos.GetArrayLength());
        Assert.Equal(14090.2, qsos[0].GetProperty("khz").GetDouble());
    }

    [Fact]
    public async Task RecordsWavTranscriptAndSidecar()
    {
        // The desk is disposed by hand below, because that dispose is what saves the second
        // recording.
        var d = await Desk.OpenAsync();
        await d.Op("rec", "{\"on\":true}");
        var played = Rtty("CQ DE EA8ZZ K");
        await d.PlayAsync(played);
        await d.Op("rec", "{\"on\":false}");
        string wav = Assert.Single(Directory.GetFiles(d.Module.RecFolder, "*.wav"));
        // Four 48 kHz samples for each 12 kHz sample played.
        Assert.Equal(played.Length * 4, RttyModule.ReadPcm16(wav, out int rate).Length);
        Assert.Equal(48000, rate);
        string name = Path.ChangeExtension(wav, null);
        Assert.Contains("CQ DE EA8ZZ K", File.ReadAllText(name + ".copia.txt"));
        Assert.Equal("CQ DE EA8ZZ K", JsonDocument.Parse(File.ReadAllText(name + ".json")).RootElement.GetProperty("copia").GetString());
        await Task.Delay(1100);                                      // the next recording gets its own name
        // File names carry the start time to the second, as the recorder test in RulesTests shows,
        // so the wait keeps the two WAVs apart.
        await d.Op("rec", "{\"on\":true}");
        await d.PlayAsync(played);
        await d.DisposeAsync();                                       // closing the desk saves it
        Assert.Equal(2, Directory.GetFiles(d.Module.RecFolder, "*.wav").Length);
    }
}
