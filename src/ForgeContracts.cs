/*
 * The shared types that the engine, the pages, the store and the host adapter pass between them:
 * the host contract and its tool records, scan findings and snapshots, the saved settings, history
 * records, package inspection results, the activity stages and bundle attachment modes, and the
 * bundle transport contract that FlexonEngine implements.
 */
namespace FlexonForgeUltimate;

public interface IProductAdapter
{
    string Product { get; }
    string Brand { get; }
    string Tagline { get; }
    string InventoryTitle { get; }
    IReadOnlyList<ToolSpec> Tools { get; }
    Task<ScanSnapshot> ScanAsync(ForgeSettings s,CancellationToken ct=default);
    Task<ToolResult> RunAsync(string id,Finding target,ForgeSettings s,CancellationToken ct=default);
}

public interface IBundleTransportAdapter
{
    Task<ToolResult> CreateBundleAsync(string manifestPath,IEnumerable<string> binaryPaths,string output,string compression,string encryption,string password,int kdf,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null);
    Task<ToolResult> BuildBundleAsync(BundleBuildRequest request,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null);
    Task<ToolResult> ExtractBundleAsync(string input,string outputDirectory,string password,bool overwrite,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null);
}

public sealed record ToolSpec(string Id,string Title,string Description,bool Mutates=false);
public sealed record ToolResult(bool Success,string Message,string Output="");
public sealed record Finding(string Category,string Name,string Status,string Value,string Details,string Path,string Risk);
public sealed record ActionRecord(DateTime At,string Tool,string Target,bool Success,string Message);
public sealed record PackageInfo(string Path,long Length,int Version,string Compression,string Encryption,int KdfIterations,long PayloadLength,bool IsBundle,string Sha256,string Type,string Preview);

public sealed class ScanSnapshot
{
    public DateTime At { get; set; }=DateTime.Now;
    public List<Finding> Findings { get; set; }=[];
    public string? Error { get; set; }
}

/// <summary>
/// Saved as JSON by SettingsStore. The defaults need no password for a first encode, and a blank
/// OutputDirectory is filled in by SettingsStore.Load.
/// </summary>
public sealed class ForgeSettings
{
    public string Root { get; set; }="";
    public string OutputDirectory { get; set; }="";
    public int RefreshMinutes { get; set; }=15;
    public bool Monitor { get; set; }
    public bool OsdEnabled { get; set; }
    public bool PetEnabled { get; set; }
    public string PetCharacter { get; set; }="Robot";
    public bool StartWithWindows { get; set; }
    public bool AlwaysAdmin { get; set; }
    public bool CloseToTray { get; set; }
    public string DefaultCompression { get; set; }="Brotli";
    public string DefaultEncryption { get; set; }="None";
    public int KdfIterations { get; set; }=210000;
    public int BenchmarkRounds { get; set; }=10;
}

public enum ForgeActivityStage { Ready, ScanningReferences, HashingAttachment, Compressing, Encrypting, WritingAtomically, Extracting, VerifyingSha256, Complete, Warning, Failed, Cancelled }
public enum BundleAttachmentMode { Explicit, Marked, Discover }
