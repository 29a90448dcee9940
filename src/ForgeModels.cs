/*
 * Immutable records that carry benchmark measurements, batch totals with error text, progress
 * updates and bundle attachment paths; only the progress record computes any values.
 */
namespace FlexonForgeUltimate;

public sealed record BenchmarkResult(
    DateTime At,
    string Input,
    int Rounds,
    string Compression,
    string Encryption,
    long InputBytes,
    long PackageBytes,
    double Ratio,
    double EncodeMs,
    double DecodeMs,
    double ThroughputMbPerSecond,
    bool RoundTripValid);

public sealed record BatchResult(
    int Total,
    int Succeeded,
    int Failed,
    long InputBytes,
    long OutputBytes,
    List<string> Errors);

public sealed record ForgeActivity(
    ForgeActivityStage Stage,
    string Message,
    int Current = 0,
    int Total = 0)
{
    /// <summary>
    /// When Total is positive, Percent is Current divided by Total, clamped to 0–100 (3 of 4 gives
    /// 75, 5 of 4 gives 100). Otherwise Complete and Ready show 100, Failed and Cancelled show 0,
    /// and any other stage shows a fixed 25.
    /// </summary>
    public double Percent => Total > 0 ? Math.Clamp(Current * 100d / Total, 0d, 100d) : Stage is ForgeActivityStage.Complete or ForgeActivityStage.Ready ? 100 : Stage is ForgeActivityStage.Failed or ForgeActivityStage.Cancelled ? 0 : 25;
    public bool IsError => Stage == ForgeActivityStage.Failed;
    public bool IsWarning => Stage == ForgeActivityStage.Warning;

    public static ForgeActivity ReadyState => new(ForgeActivityStage.Ready, "Ready");
}

public sealed record BundleAttachmentSpec(string LogicalPath, string SourcePath);
