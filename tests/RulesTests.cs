/*
 * Checks the parts RttyModule builds on through direct calls, with no host. These are Baudot
 * coding, transmit text and timing, tone and dial arithmetic, macros, the AFC pair search, the
 * recorder, the worker queue and the level bars. Most tests trace fixed numbers through one call,
 * so their expected values can be recomputed by hand.
 */
using HamCommandCenter.Modules;
using Hcc.Module.Rtty;

namespace Hcc.Module.Rtty.Tests;

/// <summary>The rules that the desk's jobs rest on, part by part.</summary>
public class RulesTests
{
    /// <summary>
    /// Runs the codes through one decoder in order, so shift state carries from code to code, and
    /// drops the '\0' it returns for codes that print nothing.
    /// </summary>
    static string Decode(IEnumerable<int> codes, bool usos = true)
    {
        var dec = new BaudotDecoder(usos);
        return string.Concat(codes.Select(dec.Push).Where(c => c != '\0'));
    }

    [Fact]
    public void BaudotShiftsAndUnshiftOnSpace()
    {
        Assert.Equal("CQ 599 DE EA8/ZZ?", Decode(Baudot.Encode("cq 599 de ea8/zz?")));
        // With unshift-on-space the encoder sends Figs again after a space, because the receiver
        // drops back to letters there. Without it the digit follows the space directly, and a USOS
        // decoder reads it as T.
        Assert.Equal([Baudot.Figs, 16, Baudot.Space, Baudot.Figs, 16], Baudot.Encode("5 5"));
        Assert.Equal([Baudot.Figs, 16, Baudot.Space, 16], Baudot.Encode("5 5", usos: false));
        Assert.Equal("5 T", Decode([Baudot.Figs, 16, Baudot.Space, 16]));
        Assert.Equal("5 5", Decode([Baudot.Figs, 16, Baudot.Space, 16], usos: false));
        Assert.Equal("", Decode([Baudot.Figs, 5, 32]));            // BEL and codes out of range print nothing
        Assert.Equal("53?5", Baudot.OtherCase("test"));
        Assert.False(Baudot.CanSend('%'));
        Assert.True(Baudot.CanSend('a'));
    }

    [Fact]
    public void TxCleansCodesAndTimesTheText()
    {
        Assert.Equal("CQ CQ\nDE", RttyTx.Clean("  cq\tcq \r\n de  "));
        Assert.Equal("%", RttyTx.Unsendable("50% #1 %"));
        Assert.Equal([31, 31, 8, 2, 3, 8, 2, 25, 4], RttyTx.Codes("a\nb"));
        var key = new RttyKeying(2295, 2125);
        // At 45.45 baud a character takes 7.5 bit times, 7.5 × 1000 / 45.45 ≈ 165.0 ms. "AB" ends
        // at 150 + 7 × 165.0 + 60 ≈ 1365.1 ms, which is ceiled to 1366, and it renders 12 samples
        // per ms.
        double code = 7.5 * 1000 / 45.45;
        Assert.Equal((2, (150 + 6 * code) / 1000), RttyTx.Progress("AB", key)[1]);
        Assert.Equal((int)Math.Ceiling(150 + 7 * code + 60), RttyTx.DurationMs("AB", key));
        Assert.Equal(Math.Ceiling((150 + 7 * code + 60) * 12), RttyTx.Render("AB", key).Length);
    }

    [Fact]
    public void TuneNormalisesAndPlacesTheTones()
    {
        Assert.Equal([45.45, 50, 75], new[] { 45.0, 50.3, 74.6 }.Select(RttyTune.NormBaud));
        Assert.Equal([170, 850], new[] { 300, 850 }.Select(RttyTune.NormShift));
        Assert.Equal([300, 500], new[] { 400, 500 }.Select(RttyTune.NormWidth));
        // Reverse swaps mark and space, and LSB swaps them once more, so reverse in LSB gives the
        // normal order.
        Assert.Equal((2295, 2125), RttyTune.AfskTones(170, false, false));
        Assert.Equal((2125, 2295), RttyTune.AfskTones(170, true, false));
        Assert.Equal((2295, 2125), RttyTune.AfskTones(170, true, true));
        Assert.Equal(14_080_000, RttyTune.DialForToneHz(RttyTune.ToneRfHz(14_080_000, 2125, true), 2125, true));
        Assert.Equal(14_077_875, RttyTune.ToneRfHz(14_080_000, 2125, true));
        Assert.Equal(2040f, RttyTune.RttyAfCenterHz(2125, 170, true));
        Assert.True(RttyTune.IsRtty("rtty-r") && RttyTune.IsAfskMode("PKTLSB") && !RttyTune.IsAfskMode("RTTY"));
    }

    [Fact]
    public void MacrosLoadExpandAndWarn()
    {
        var defaults = RttyMacros.Sets[0].Keys;
        // Load falls back to the defaults on broken JSON or a non-array. Inside an array, a
        // non-object slot keeps its default and the other keys are uppercased.
        Assert.Equal(defaults, RttyMacros.Load("{not json", defaults));
        Assert.Equal(defaults, RttyMacros.Load("{\"label\":\"X\"}", defaults));
        var keys = RttyMacros.Load("[1, {\"label\":\"two\",\"text\":\"two\"}]", defaults);
        Assert.Equal((defaults[0], new RttyMacro("TWO", "TWO")), (keys[0], keys[1]));
        Assert.Equal(keys, RttyMacros.Load(RttyMacros.Save(keys), defaults));
        Assert.Equal(new RttyMacro("AB CD EF", "X"), RttyMacros.Clean("  ab   cd efgh ", "x", defaults[0]));
        Assert.Equal("CQ", RttyMacros.Clean("", "x", defaults[0]).Label);
        var values = new Dictionary<string, string> { ["CALL"] = "ea8zz", ["RST"] = " ", ["NAME"] = "" };
        // Field names match in any case, and values are uppercased. A blank value counts as
        // missing, in which case Expand returns empty and names the first missing field.
        Assert.Equal("EA8ZZ 599", RttyMacros.Expand("{call}  599", values, out var none));
        Assert.Equal("", none);
        Assert.Equal("", RttyMacros.Expand("{NAME} {RST}", values, out var missing));
        Assert.Equal("NAME", missing);
        RttyMacros.Expand("{FOO}", values, out missing);
        Assert.Equal("FOO", missing);
        Assert.Equal(["5nn", "dash", "badChar"], RttyMacros.Warnings("5nn {rst}-{exch} 50%"));
        Assert.Empty(RttyMacros.Warnings("UP-DOWN {CALL}"));
        Assert.Equal([true, false, false, false], new[] { "EA8/DL1ABC/P", "CQ", "599", "/EA8" }.Select(RttyMacros.LooksLikeCall));
    }

    static RttyAfc Afc(params double[] tones)
    {
        var afc = new RttyAfc();
        for (int n = 0; n < 8000; n++) afc.Push((float)tones.Sum(f => Math.Sin(2 * Math.PI * f * n / 8000)));
        return afc;
    }

    [Fact]
    public void AfcFindsThePairAndNotASingleCarrier()
    {
        var afc = Afc(2155, 2325);
        var (low, presence) = afc.Best(2125, 170, 100);
        Assert.InRange(low, 2153, 2157);
        Assert.True(presence > 3 && afc.Presence(2155, 170) > 3);
        Assert.True(afc.Presence(2500, 170) < 3);
        // A lone carrier gives no pair, so Best returns the search start, 2125, with zero
        // presence, and an empty AFC also reads zero.
        Assert.Equal((2125.0, 0.0), Afc(2155).Best(2125, 170, 100));
        Assert.Equal(0, new RttyAfc().Presence(2155, 170));
    }

    [Fact]
    public void RecorderStampsWordsAndSavesOnlyASecondOrMore()
    {
        var rec = new RttyRecorder(8000, 300) { StartedUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc), MarkRfHz = 14_080_000 };
        string folder = Directory.CreateTempSubdirectory("rec").FullName;
        rec.Push(new short[4000]);
        rec.AddText("CQ  CQ\nDE EA");
        // 4000 samples at 8000 Hz is half a second, too short to save, so Save returns empty.
        Assert.Equal("", rec.Save(folder, 0, 0));
        rec.Push(new short[4000]);
        rec.AddText("8ZZ ");
        // Words carry the time their first letters arrived, 0.5 s, so EA split across two AddText
        // calls still forms EA8ZZ at 0.5.
        Assert.Equal([("CQ", 0.5), ("CQ", 0.5), ("DE", 0.5), ("EA8ZZ", 0.5)], rec.Words);
        rec.AddText("K");
        Assert.Equal(Path.Combine(folder, "20260102-030405-14080_00.wav"), rec.Save(folder, 0, 0));
        string copia = File.ReadAllText(Path.Combine(folder, rec.Name + ".copia.txt"));
        Assert.Contains("\nCQ CQ DE EA8ZZ K\n", copia);
        Assert.EndsWith("# pendiente: K\n", copia);
        var capped = new RttyRecorder(1000, 1);
        capped.Push(new short[6000]);
        Assert.Equal((5.0, true), (capped.Seconds, capped.Full));
    }

    [Fact]
    public async Task WorkerDropsTheOldestPastItsCapAndSurvivesAFault()
    {
        var gate = new ManualResetEventSlim();
        var taken = new ManualResetEventSlim();
        var seen = new List<int>();
        // The handler blocks on gate after setting taken, so the first block is held inside it
        // while the rest queue up. It throws on the 4000-sample block.
        using var worker = new RttyWorker(b => { taken.Set(); gate.Wait(); lock (seen) seen.Add(b.Length); if (b.Length == 4000) throw new Exception(); }, 0);
        worker.Enqueue(new short[100]);
        Assert.True(taken.Wait(5000));
        foreach (int n in new[] { 1, 2000, 3000, 4000 }) worker.Enqueue(new short[n]);   // the cap is 4800
        gate.Set();
        await Desk.Until(() => worker.Idle);
        worker.Enqueue(new short[7]);
        await Desk.Until(() => worker.Idle);
        Assert.Equal([100, 4000, 7], seen);
        // 1 + 2000 + 3000 + 4000 = 9001 samples exceed 4800, so the three oldest blocks, 5001
        // samples, are dropped. The 4000 block still runs and throws, and the 7 that follows shows
        // the worker kept going.
        Assert.Equal(5001, worker.Drops);
    }

    [Fact]
    public void AfLevelsPutTheFloorAt8AndFullScaleAt100()
    {
        var level = new byte[400];
        Array.Fill(level, (byte)55);
        level[212] = 255;
        level[229] = 155;
        // 400 bins over 4000 Hz and 24 bars from 2100 Hz are 10 Hz each, so bin 212 (2120 Hz)
        // lands in bar 2 and bin 229 (2290 Hz) in bar 19. The floor 55 maps to 8 and 255 to 100,
        // linearly: 155 gives 8 + 100 × 92 / 200 = 54.
        var levels = RttyModule.AfLevels(new AfLine(level, 4000), 2100, 2340, 24);
        Assert.Equal(8, levels[0]);
        Assert.Equal([100, 54], new[] { levels[2], levels[19] });
        Assert.Equal(new int[5], RttyModule.AfLevels(null, 0, 100, 5));
    }
}
