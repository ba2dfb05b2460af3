using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>Each job of the desk, through RttyModule on the stand-in host.</summary>
public class DeskTests
{
    static short[] Rtty(string text, int mark = 2295, int space = 2125, double baud = 45.45) =>
        RttyTx.Render(text, new RttyKeying(mark, space, baud));

    [Fact]
    public async Task StartsAndSnapshotsFromTheModule()
    {
        await using var d = await Desk.OpenAsync();
        var s = d.Snap();
        Assert.Equal("afsk", s.GetProperty("keying").GetString());
        Assert.Equal(2295, s.GetProperty("markTone").GetSingle());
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
        Assert.True(s.GetProperty("q").GetDouble() > 0.9);
        Assert.Equal(100, s.GetProperty("levels").GetProperty("mark").GetInt32());
        Assert.True(s.GetProperty("tuner").GetProperty("levels").EnumerateArray().Max(l => l.GetInt32()) > 50);
        await d.Op("clear");
        s = d.Snap();
        Assert.Equal("", s.GetProperty("text").GetString());
        Assert.Equal(0, s.GetProperty("board").GetProperty("qsos").GetArrayLength());
    }
}
