/*
 * Carries every input for one bundle build as an immutable record: manifest, extra attachments,
 * output, compression, encryption, limits and dry-run flag.
 */
using Flexon;
using System.Text.Json;
using System.IO.Compression;

namespace FlexonForgeUltimate;

public sealed record BundleBuildRequest(string ManifestPath, IReadOnlyList<BundleAttachmentSpec> ExplicitAttachments, string OutputPath, string Compression, string Encryption, string? Password, int KdfIterations, BundleAttachmentMode Mode, string BaseDirectory, long MaxAttachmentBytes, bool DryRun);
