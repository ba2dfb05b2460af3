// Stand-in for the host program's module API (the program that loads desk modules is not part of
// this project): the base class of a desk, its manifest and its replies, as the RTTY desk calls them.
using System.Text.Json;

namespace HamCommandCenter.Modules;

public enum ActivationReason { Open, Rearm }

/// <summary>Where received audio comes from: the receiver, or our own transmission.</summary>
public enum RxSource { Received, Tx }

public interface IRxSink
{
    void OnRx(ReadOnlySpan<short> pcm48, RxSource source);
}

public sealed record ModuleManifest(string Id, string Name)
{
    public static ModuleManifest Parse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        return new ModuleManifest(root.GetProperty("id").GetString() ?? "", root.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "");
    }
}

public sealed record ModuleReply(bool Failed, string Error, string Flash)
{
    public static ModuleReply Ok { get; } = new(false, "", "");
    public static ModuleReply Fail(string text) => new(true, text, "");
    public static ModuleReply Done(string flash) => new(false, "", flash);
}

/// <summary>A desk module as the host runs it: started with the host's services, activated when
/// its panel opens, handed the panel's ops and asked for snapshots.</summary>
public abstract class DeskModuleBase : IAsyncDisposable
{
    protected DeskModuleBase(ModuleManifest manifest) => Manifest = manifest;

    public ModuleManifest Manifest { get; }
    public string Id => Manifest.Id;
    public bool Started { get; private set; }
    public HostServices St { get; private set; } = null!;
    /// <summary>What the host keeps for this panel.</summary>
    public object? PageStore { get; set; }

    public async Task StartAsync(HostServices services, CancellationToken ct)
    {
        St = services;
        services.Radio.Ptt.Dropped += (id, reason) => { if (id == Id) _ = PttDroppedAsync(reason); };
        await OnStartAsync(ct).ConfigureAwait(false);
        Started = true;
    }

    protected virtual Task OnStartAsync(CancellationToken ct) => Task.CompletedTask;
    public virtual Task ActivateAsync(ActivationReason reason, CancellationToken ct) => Task.CompletedTask;
    public Task DeactivateAsync(CancellationToken ct) => OnDeactivateAsync(ct);
    protected virtual Task OnDeactivateAsync(CancellationToken ct) => Task.CompletedTask;
    public virtual ValueTask DisposeAsync() => ValueTask.CompletedTask;
    public virtual object? Snapshot() => null;

    /// <summary>One op from the panel with its JSON message.</summary>
    public Task<ModuleReply> OpAsync(string op, JsonElement msg, CancellationToken ct) => op switch
    {
        "tune" => OnTuneAsync(msg, ct),
        "mode" => OnModeAsync(msg, ct),
        "band" => OnBandAsync(msg, ct),
        _ => OnOpAsync(op, msg, ct),
    };

    public Task PttDroppedAsync(string reason) => OnPttDroppedAsync(reason);

    protected virtual Task<ModuleReply> OnTuneAsync(JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail("tune"));
    protected virtual Task<ModuleReply> OnModeAsync(JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail("mode " + Text(msg, "mode") + ": not on this desk"));
    protected virtual Task<ModuleReply> OnBandAsync(JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail("band " + Text(msg, "band") + ": not on this desk"));
    protected virtual Task<ModuleReply> OnOpAsync(string op, JsonElement msg, CancellationToken ct) => Task.FromResult(ModuleReply.Fail("unknown op: " + op));
    protected virtual Task OnPttDroppedAsync(string reason) => Task.CompletedTask;

    protected static bool Long(JsonElement msg, string name, out long value)
    {
        value = 0;
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var v)) return false;
        if (v.ValueKind == JsonValueKind.Number) return v.TryGetInt64(out value);
        return v.ValueKind == JsonValueKind.String && long.TryParse(v.GetString(), out value);
    }

    protected static string Text(JsonElement msg, string name)
    {
        if (msg.ValueKind != JsonValueKind.Object || !msg.TryGetProperty(name, out var v)) return "";
        return v.ValueKind switch { JsonValueKind.String => v.GetString() ?? "", JsonValueKind.Number => v.GetRawText(), _ => "" };
    }
}
