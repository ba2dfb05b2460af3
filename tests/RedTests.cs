using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>RED on the stand-in model, whose token is the loudest bin: with the desk on 2295/2125 Hz
/// and red.json's 1400/1230 Hz, a received tone at 2105 Hz lands in bin 121 (code 1, E) and one at
/// 2255 Hz in bin 136 (code 16, T). Silence between them is the blank.</summary>
public class RedTests
{
    static short[] Tones(params double[] hz)
    {
        var x = new List<short>();
        double phase = 0;
        foreach (double f in hz)
        {
            for (int i = 0; i < 48000 * 4 / 10; i++)
            {
                phase += 2 * Math.PI * f / 48000;
                x.Add((short)(8000 * Math.Sin(phase)));
            }
            x.AddRange(new short[48000 / 5]);
        }
        return x.ToArray();
    }

    /// <summary>The desk with the AFC off and RED on and loaded.</summary>
    static async Task<Desk> OpenWithRedAsync()
    {
        var d = await Desk.OpenAsync();
        await d.Op("afc", "{\"on\":false}");
        await d.Op("red", "{\"on\":true}");
        await Desk.Until(() => d.Snap().GetProperty("red").GetProperty("loaded").GetBoolean());
        return d;
    }

    /// <summary>Plays E and T in turn until RED's text holds ETETETETE.</summary>
    static async Task CopiesEtAsync(Desk d)
    {
        await d.Play48Async(Tones(2105, 2255, 2105, 2255, 2105, 2255, 2105, 2255, 2105, 2255));
        await Desk.Until(() => d.Snap().GetProperty("red").GetProperty("text").GetString().Contains("ETETETETE"));
    }

    [Fact]
    public async Task DecodesLiveAndReadsTheRecording()
    {
        await using var d = await OpenWithRedAsync();
        await d.Op("rec", "{\"on\":true}");
        await CopiesEtAsync(d);
        await d.Op("rec", "{\"on\":false}");
        string red = Path.Combine(d.Module.RecFolder, d.Snap().GetProperty("rec").GetProperty("file").GetString()!.Replace(".wav", ".red.txt"));
        await Desk.Until(() => File.Exists(red));
        Assert.Contains("ETETETETE", File.ReadAllText(red));
    }

    [Fact]
    public async Task CopiesAgainAfterTheBaudChangesWhileItIsBehind()
    {
        await using var d = await OpenWithRedAsync();
        await d.Play48Async(new short[48000 * 60]);   // a minute of audio at once: RED is still decoding it
        await d.Op("baud", "{\"bd\":75}");
        await d.Play48Async(new short[4800]);
        await d.Op("baud", "{\"bd\":45.45}");
        await CopiesEtAsync(d);
        Assert.Equal("", d.Snap().GetProperty("red").GetProperty("error").GetString());
    }

    [Fact]
    public async Task WithoutTheModelTheSnapshotSaysItIsMissing()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "red"), off = folder + ".off";
        Directory.Move(folder, off);
        try
        {
            await using var d = await Desk.OpenAsync();
            await d.Op("red", "{\"on\":true}");
            await Desk.Until(() => d.Snap().GetProperty("red").GetProperty("error").GetString() != "");
            Assert.StartsWith("no red/model.onnx in", d.Snap().GetProperty("red").GetProperty("error").GetString());
        }
        finally { Directory.Move(off, folder); }
    }

    [Fact]
    public void RedRulesFramesPercentilesGreedyAndText()
    {
        using var red = RttyRed.TryLoad(Path.Combine(AppContext.BaseDirectory, "red"), out string error);
        Assert.Equal("", error);
        Assert.Equal([12, 1], new[] { 1000, 10 }.Select(red.FramesFor));
        Assert.Equal(3, RttyRed.Percentile([5, 1, 4, 2, 3], 0.5));
        Assert.Equal(9, RttyRed.Percentile([10, 0], 0.9), 5);
        Assert.Equal([(1, 5), (4, 5), (5, 7)], red.Greedy([0, 5, 5, 0, 5, 7, 7]));
        Assert.Equal("5 T\n", RttyRed.Text([Baudot.Figs, 16, Baudot.Space, 16, Baudot.Cr, Baudot.Lf]));
        Assert.True(RttyRed.Reads(45.45, 170) && !RttyRed.Reads(75, 170) && !RttyRed.Reads(45.45, 850));
        Assert.Throws<ArgumentException>(() => new RttyRed.DeskTones(44100, red.Rate, red.MarkHz, red.SpaceHz));
    }
}
