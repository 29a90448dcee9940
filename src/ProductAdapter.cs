/*
 * Describes one product to the host: fixed display strings, a catalogue of tool entries, and a
 * scan handed straight to a private FlexonEngine. Tools are not run here; every run request comes
 * back as a failed result.
 */
using System.Text.Json;

namespace FlexonForgeUltimate;

public sealed class ProductAdapter : IProductAdapter
{
    public string Product=>"FlexonForge Ultimate";
    public string Brand=>"FLEXONFORGE";
    public string Tagline=>"Secure serialization, compression, encryption and authenticity control";
    public string InventoryTitle=>"FLEXON CORE, PACKAGES AND SECURITY CAPABILITIES";
    /// <summary>
    /// Expression-bodied, so each read builds a new list; only keygen, sign, bundle and batch set
    /// Mutates.
    /// </summary>
    public IReadOnlyList<ToolSpec> Tools =>
    [
        new("encode","Forge JSON package","Serialize JSON into FLEXON v2."),
        new("decode","Decode package","Recover JSON from FLEXON."),
        new("validate","Validate schema","Validate decoded content against JSON Schema."),
        new("keygen","Generate key pair","Create ECDSA P-256 signing keys.", Mutates:true),
        new("sign","Sign file","Create detached SHA-256/ECDSA signature.", Mutates:true),
        new("verify","Verify signature","Verify authenticity without changing data."),
        new("bundle","Bundle JSON + binaries","Transport JSON and multiple verified binary payloads together.", Mutates:true),
        new("benchmark","Benchmark core","Measure real encode/decode performance."),
        new("batch","Batch Forge","Encode a folder of JSON files.", Mutates:true),
    ];
    private readonly FlexonEngine engine=new();
    public Task<ScanSnapshot> ScanAsync(ForgeSettings s,CancellationToken ct=default)=>engine.ScanAsync(s,ct);
    /// <summary>
    /// Never runs anything: target and settings are ignored, the result is always unsuccessful, and
    /// the id is echoed into the message.
    /// </summary>
    public Task<ToolResult> RunAsync(string id,Finding target,ForgeSettings s,CancellationToken ct=default)
        => Task.FromResult(new ToolResult(false,$"Use the dedicated {id} workspace to supply explicit input and output paths."));
}
