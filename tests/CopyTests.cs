/*
 * Runs RttyCopy over audio rendered by RttyTx and checks the copied text, the framing quality, the
 * AFC offset, the one-time AUTO REV flip and the squelch on noise. Copy configures a decoder with
 * squelch on and pushes the audio to it in blocks of 4800 samples.
 */
using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>RttyCopy on text sent by the module's own transmitter, at the tones the desk uses on USB.</summary>
public class CopyTests
{
    const string Msg = "CQ CQ DE N0CALL 599 73 RYRYRY";

    internal static RttyCopy Copy(short[] pcm12, int mark = 2295, int shift = 170, double baud = 45.45,
        bool afc = false, bool autoRev = false)
    {
        var copy = new RttyCopy { Squelch = true, Afc = afc, AutoReverse = autoRev };
        // With lsb true the space tone sits below the mark, so the defaults give 2295 − 170 =
        // 2125.
        copy.Configure(mark, shift, true, baud);
        var x = Desk.Up(pcm12);
        for (int i = 0; i < x.Length; i += 4800) copy.Push(x[i..Math.Min(x.Length, i + 4800)]);
        return copy;
    }

    [Theory]
    [InlineData(170, 45.45)]
    [InlineData(850, 75.0)]
    public void CopiesWhatTheTransmitterSent(int shift, double baud)
    {
        var copy = Copy(RttyTx.Render(Msg, new RttyKeying(2125 + shift, 2125, baud)), 2125 + shift, shift, baud);
        Assert.Equal("\n" + Msg + " ", copy.Text);
        Assert.Equal(1, copy.Quality);
        Assert.Contains(Msg, copy.TakeFresh());
        Assert.Equal("", copy.TakeFresh());
    }

    [Fact]
    public void AfcFollowsAnOffPairAndResetDropsIt()
    {
        // The keyed pair sits 30 Hz above the configured 2295/2125 pair, so AfcHz, the best pair's
        // lower tone minus 2125, should land near 30.
        var copy = Copy(RttyTx.Render(Msg, new RttyKeying(2325, 2155)), afc: true);
        Assert.InRange(copy.AfcHz, 27, 33);
        Assert.True(copy.Locked);
        Assert.Contains(Msg, copy.Text);
        copy.ResetAfc();
        Assert.Equal(0, copy.AfcHz);
        Assert.Contains(Msg, copy.Text);
    }

    [Fact]
    public void AutoReverseFlipsOnceOnASwappedPair()
    {
        var swapped = RttyTx.Render(Msg + " " + Msg, new RttyKeying(2125, 2295));
        var copy = Copy(swapped, autoRev: true);
        // TakeFlip clears the flag, but the latched flip stops it from rising again, so a second
        // read is false.
        Assert.True(copy.TakeFlip());
        Assert.False(copy.TakeFlip());
        Assert.False(Copy(swapped).TakeFlip());
        Assert.False(Copy(RttyTx.Render(Msg + " " + Msg, new RttyKeying(2295, 2125)), autoRev: true).TakeFlip());
    }

    [Fact]
    public void SquelchPrintsNothingOnNoise()
    {
        // A fixed seed gives the same noise on every run. With squelch on, no character prints
        // unless a carrier is detected.
        var rnd = new Random(7);
        var noise = new short[12000 * 5];
        for (int i = 0; i < noise.Length; i++) noise[i] = (short)rnd.Next(-8000, 8000);
        var copy = Copy(noise);
        Assert.False(copy.Carrier);
        Assert.Equal("", copy.Text);
    }
}
