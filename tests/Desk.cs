using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Rtty;

// The desk keys, sends and nets against the wall clock: one test at a time keeps that clock honest.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hcc.Module.Rtty.Tests;

/// <summary>The module on the stand-in host, started and activated as the host does it.</summary>
sealed class Desk : IAsyncDisposable
{
    public readonly HostServices St = new();
    public readonly RttyModule Module = new();

    public static async Task<Desk> OpenAsync(Action<HostServices> setup = null)
    {
        ThreadPool.SetMinThreads(16, 16);   // the test host's own threads must not hold up the send loop
        var d = new Desk();
        d.St.Info.MyCall = "N0CALL";
        d.St.Info.MyGrid = "JN11";
        d.St.Info.DataRoot = Directory.CreateTempSubdirectory("rtty").FullName;
        d.St.Radio.Cat.FreqHz = 14_080_000 - 2295;
        setup?.Invoke(d.St);
        await d.Module.StartAsync(d.St, default);
        await d.Module.ActivateAsync(ActivationReason.Rearm, default);
        await Until(() => d.St.LastFlash.Length > 0);   // the desk has armed the radio
        d.Snap();
        return d;
    }

    public Task<ModuleReply> Op(string op, string json = "{}") =>
        Module.OpAsync(op, JsonDocument.Parse(json).RootElement, default);

    public JsonElement Snap() => JsonSerializer.SerializeToElement(Module.Snapshot());

    /// <summary>12 kHz audio brought up to 48 kHz and played into the radio's audio in 0.1 s blocks.</summary>
    public Task PlayAsync(short[] pcm12) => Play48Async(Up(pcm12));

    public async Task Play48Async(short[] x)
    {
        for (int i = 0; i < x.Length; i += 4800)
            St.Radio.Audio.Receive(x.AsSpan(i, Math.Min(4800, x.Length - i)));
        await Until(() => Module.Idle);
    }

    public static short[] Up(short[] pcm12)
    {
        var x = new short[pcm12.Length * 4];
        for (int i = 0; i < x.Length; i++)
        {
            int a = i / 4; double f = i % 4 / 4.0;
            x[i] = (short)(pcm12[a] * (1 - f) + pcm12[Math.Min(a + 1, pcm12.Length - 1)] * f);
        }
        return x;
    }

    public static async Task Until(Func<bool> done, int ms = 20000)
    {
        var until = Environment.TickCount64 + ms;
        while (!done() && Environment.TickCount64 < until) await Task.Delay(20);
        Assert.True(done(), "timed out");
    }

    public async ValueTask DisposeAsync()
    {
        await Module.DeactivateAsync(default);
        await Module.DisposeAsync();
    }
}
