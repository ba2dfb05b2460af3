// The example host: runs the RTTY desk as the loading program would, on the stand-in host services.
// Usage: dotnet run --project example -- [--call N0CALL] [--grid JN11] [--dial HZ] [--mode USB]
//        [--data FOLDER] [rx.wav] < ops.txt
using System.Diagnostics;
using System.Text.Json;
using HamCommandCenter.Modules;
using Hcc.Module.Rtty;

var opt = new Dictionary<string, string> { ["call"] = "N0CALL", ["grid"] = "JN11", ["dial"] = "14077705",
    ["mode"] = "USB", ["data"] = Path.Combine(Environment.CurrentDirectory, "rtty-data") };
string? wav = null;
for (int i = 0; i < args.Length; i++)
{
    if (args[i].StartsWith("--") && i + 1 < args.Length) opt[args[i][2..]] = args[++i];
    else wav = args[i];
}

var st = new HostServices();
st.Info.MyCall = opt["call"];
st.Info.MyGrid = opt["grid"];
st.Info.DataRoot = Path.GetFullPath(opt["data"]);
st.Radio.Cat.FreqHz = long.Parse(opt["dial"]);
st.Radio.Cat.Mode = opt["mode"];
st.Log.Out = Console.Error;

var module = new RttyModule();
await module.StartAsync(st, default);
await module.ActivateAsync(ActivationReason.Rearm, default);
var json = new JsonSerializerOptions { WriteIndented = true };

// The received audio, played into the radio's audio at the pace of a sound card.
var audio = Task.Run(async () =>
{
    if (wav == null) return;
    short[] pcm = RttyModule.ReadPcm16(wav, out int rate);
    if (rate != 48000) { Console.Error.WriteLine($"{wav}: {rate} Hz, the radio's audio is 48000 Hz mono"); return; }
    var clock = Stopwatch.StartNew();
    for (int at = 0; at < pcm.Length; at += 4800)
    {
        st.Radio.Audio.Receive(pcm.AsSpan(at, Math.Min(4800, pcm.Length - at)));
        int ahead = (int)((at + 4800) * 1000L / 48000 - clock.ElapsedMilliseconds);
        if (ahead > 0) await Task.Delay(ahead);
    }
});

// The panel's ops, one a line: the op's name, then its JSON message.
while (Console.ReadLine() is { } line)
{
    line = line.Trim();
    if (line.Length == 0 || line.StartsWith('#')) continue;
    int sp = line.IndexOf(' ');
    string op = sp < 0 ? line : line[..sp], body = sp < 0 ? "{}" : line[(sp + 1)..];
    if (op == "snapshot") { Console.WriteLine(JsonSerializer.Serialize(module.Snapshot(), json)); continue; }
    try
    {
        var reply = await module.OpAsync(op, JsonDocument.Parse(body).RootElement, default);
        Console.WriteLine(reply.Failed ? $"{op}: failed: {reply.Error}" : reply.Flash.Length > 0 ? $"{op}: ok: {reply.Flash}" : $"{op}: ok");
    }
    catch (JsonException e) { Console.WriteLine($"{op}: bad JSON: {e.Message}"); }
}

await audio;
while (!module.Idle || module.Sending) await Task.Delay(50);
var last = JsonSerializer.SerializeToElement(module.Snapshot());
Console.WriteLine(JsonSerializer.Serialize(last, json));

var tx = st.Radio.Audio.Transmitted;
if (tx.Length > 0)
{
    Directory.CreateDirectory(st.Info.DataRoot);
    string path = Path.Combine(st.Info.DataRoot, "tx-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + ".wav");
    using (var w = new BinaryWriter(File.Create(path)))
    {
        w.Write("RIFF"u8); w.Write(36 + tx.Length * 2); w.Write("WAVEfmt "u8); w.Write(16); w.Write((short)1);
        w.Write((short)1); w.Write(12000); w.Write(24000); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(tx.Length * 2);
        foreach (short s in tx) w.Write(s);
    }
    Console.WriteLine("transmitted: " + path);
}

var started = DateTime.UtcNow;
await module.DeactivateAsync(default);   // saves a running recording
await module.DisposeAsync();
// A recording read by RED writes its .red.txt in the background: give it the time it takes.
if (last.GetProperty("red").GetProperty("loaded").GetBoolean() && Directory.Exists(module.RecFolder))
    foreach (var rec in Directory.GetFiles(module.RecFolder, "*.wav").Where(f => File.GetLastWriteTimeUtc(f) >= started))
        for (int i = 0; i < 300 && !File.Exists(Path.ChangeExtension(rec, null) + ".red.txt"); i++) await Task.Delay(100);
