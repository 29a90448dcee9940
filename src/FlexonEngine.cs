/*
 * Implements every tool operation behind the desktop tool: encode, decode, inspect, schema-check,
 * key generation, signing, bundle build and extract, benchmarking, batch conversion and
 * environment scanning, all on top of FlexonSerializer and its option and bundle types. Most
 * public methods validate paths with RequireFile or RequireOutput, do their work, write through
 * AtomicWrite and log one history entry through Record. Failures are caught and returned as a
 * failed ToolResult rather than thrown, except in InspectAsync, BenchmarkAsync and
 * BatchEncodeAsync. Bundle building resolves attachment references through RewriteMarked,
 * DiscoverReferences and ResolveReference, and bundle extraction confines every output to the
 * chosen folder with SafeBundleDestination and the reparse-point checks.
 */
using System.Diagnostics;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Buffers.Binary;
using System.Security.Cryptography;
using Flexon;

namespace FlexonForgeUltimate;

/// <summary>
/// Stateless apart from the two static members below; all persistent state (history, benchmarks,
/// snapshots) lives in SettingsStore.
/// </summary>
public sealed class FlexonEngine : IBundleTransportAdapter
{
    /// <summary>
    /// Shared by DecodeAsync and ExtractBundleAsync so that decoded documents are written as
    /// indented JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Pretty=new(){WriteIndented=true};
    /// <summary>
    /// One attachment candidate: the bundle-internal path paired with the absolute file it is read
    /// from.
    /// </summary>
    private sealed record ResolvedAttachment(string LogicalPath,string SourcePath);
    /// <summary>
    /// The input is parsed with JsonDocument first, so malformed JSON fails here before any package
    /// bytes are produced. Both the history line and the result text use the on-disk input length.
    /// Cancellation surfaces as a caught exception and becomes a failed result.
    /// </summary>
    public async Task<ToolResult> EncodeAsync(string input,string output,string compression,string encryption,string password,int kdf,CancellationToken ct=default)
    {try{RequireFile(input);RequireOutput(output);string text=await File.ReadAllTextAsync(input,ct);using var doc=JsonDocument.Parse(text);var options=Options(compression,encryption,password,kdf);var package=FlexonSerializer.Serialize(doc.RootElement,options);await AtomicWrite(output,package,ct);Record("Encode",output,true,$"{new FileInfo(input).Length} -> {package.Length} bytes");return new ToolResult(true,"Package forged successfully.",$"{input}\n→ {output}\n{new FileInfo(input).Length:N0} → {package.Length:N0} bytes\n{compression} • {encryption}");}catch(Exception ex){Record("Encode",output,false,ex.Message);return new ToolResult(false,ex.Message);}}

    /// <summary>
    /// The decoded value is re-serialized with Pretty and encoded as UTF-8 without a byte-order
    /// mark. An empty password is passed through unchanged, unlike Options, which maps it to null.
    /// </summary>
    public async Task<ToolResult> DecodeAsync(string input,string output,string password,CancellationToken ct=default)
    {try{RequireFile(input);RequireOutput(output);await using var f=File.OpenRead(input);var value=FlexonSerializer.Deserialize(f,new FlexonOptions{Password=password});var bytes=System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value,Pretty));await AtomicWrite(output,bytes,ct);Record("Decode",output,true,"Complete");return new ToolResult(true,"Package decoded successfully.",input+"\n→ "+output);}catch(Exception ex){Record("Decode",output,false,ex.Message);return new ToolResult(false,ex.Message);}}

    /// <summary>
    /// Reads exactly the 25-byte fixed header. A shorter file fails immediately. Unlike most
    /// methods here, every failure is thrown to the caller instead of being wrapped.
    /// </summary>
    public async Task<PackageInfo> InspectAsync(string input,string password,CancellationToken ct=default)
    {RequireFile(input);byte[] header=new byte[25];await using(var f=File.OpenRead(input)){int n=await f.ReadAsync(header,ct);if(n!=25)throw new InvalidDataException("File is smaller than the FLEXON v2 header.");}
        // The first four header bytes must be the ASCII magic, otherwise the file is rejected
        // before any decoding is attempted.
        if(System.Text.Encoding.ASCII.GetString(header,0,4)!="FLXN")throw new InvalidDataException("FLEXON v2 magic was not found.");
        // Fields come from fixed offsets: byte 4 version, 5 flags, 6 compression, 7 encryption, a
        // little-endian int32 at 9 and a little-endian int64 at 17. Bytes 8 and 13 to 16 are not
        // read.
        var version=header[4];var flags=header[5];var method=header[6];var encryption=header[7];var iterations=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(9,4));var payloadLength=BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(17,8));
        // These defaults survive only when decoding fails on authentication and no password was
        // given.
        string type="Protected";string preview="Encrypted package; supply its password to inspect the value.";
        // A second stream decodes the full package to show its root kind and a preview, which is
        // cut to 1200 characters plus an ellipsis.
        try{await using var file=File.OpenRead(input);var decoded=FlexonSerializer.Deserialize(file,new FlexonOptions{Password=password});var json=JsonSerializer.SerializeToElement(decoded);type=json.ValueKind.ToString();preview=json.GetRawText();if(preview.Length>1200)preview=preview[..1200]+"…";}
        catch(FlexonAuthenticationException) when(string.IsNullOrEmpty(password)){}
        // The hash covers the whole file, header included, read through a third stream.
        string hash;await using(var hashStream=File.OpenRead(input))hash=Convert.ToHexString(await SHA256.HashDataAsync(hashStream,ct));
        // Byte values without a matching enum member print as their number. Only bit 0 of the
        // flags byte is reported.
        return new PackageInfo(Path.GetFullPath(input),new FileInfo(input).Length,version,((CompressionMethod)method).ToString(),((EncryptionAlgorithm)encryption).ToString(),iterations,payloadLength,(flags&1)!=0,hash,type,preview);}

    /// <summary>
    /// The package is decoded first, so a wrong password or a corrupt package is reported as the
    /// validation message. Schema errors are joined one per line, and this method records no
    /// history entry.
    /// </summary>
    public async Task<ToolResult> ValidateAsync(string input,string schema,string password,CancellationToken ct=default)
    {try{RequireFile(input);RequireFile(schema);object? value;await using(var f=File.OpenRead(input))value=FlexonSerializer.Deserialize(f,new FlexonOptions{Password=password});var root=JsonSerializer.SerializeToElement(value);using var sdoc=JsonDocument.Parse(await File.ReadAllTextAsync(schema,ct));var errors=JsonSchemaValidator.Validate(root,sdoc.RootElement);return errors.Count==0?new ToolResult(true,"Schema validation passed.","No validation errors."):new ToolResult(false,$"Schema validation found {errors.Count} error(s).",string.Join(Environment.NewLine,errors));}catch(Exception ex){return new ToolResult(false,ex.Message);}}

    /// <summary>
    /// The private key is written before the public key, so a failure on the second write leaves
    /// only the private file behind.
    /// </summary>
    public async Task<ToolResult> GenerateKeysAsync(string privatePath,string publicPath,CancellationToken ct=default)
    {try{RequireOutput(privatePath);RequireOutput(publicPath);var pair=FlexonSignature.GenerateKeyPair();await AtomicWrite(privatePath,System.Text.Encoding.UTF8.GetBytes(pair.PrivateKeyPem),ct);await AtomicWrite(publicPath,System.Text.Encoding.UTF8.GetBytes(pair.PublicKeyPem),ct);Record("Key generation",publicPath,true,"ECDSA P-256");return new ToolResult(true,"ECDSA P-256 key pair generated.",$"PRIVATE: {privatePath}\nPUBLIC: {publicPath}\nProtect the private key.");}catch(Exception ex){return new ToolResult(false,ex.Message);}}
    /// <summary>
    /// Signs the complete raw bytes of the input file. The signature is written as binary, not PEM.
    /// </summary>
    public async Task<ToolResult> SignAsync(string input,string privateKey,string signature,CancellationToken ct=default)
    {try{RequireFile(input);RequireFile(privateKey);RequireOutput(signature);var data=await File.ReadAllBytesAsync(input,ct);var key=await File.ReadAllTextAsync(privateKey,ct);var sig=FlexonSignature.Sign(data,key);await AtomicWrite(signature,sig,ct);Record("Sign",input,true,"ECDSA P-256/SHA-256");return new ToolResult(true,"Detached signature created.",$"{signature}\n{sig.Length} bytes");}catch(Exception ex){return new ToolResult(false,ex.Message);}}
    /// <summary>
    /// A mismatch is a normal false result and is still recorded. Only exceptions such as missing
    /// files or unreadable keys take the catch path.
    /// </summary>
    public async Task<ToolResult> VerifyAsync(string input,string publicKey,string signature,CancellationToken ct=default)
    {try{RequireFile(input);RequireFile(publicKey);RequireFile(signature);var data=await File.ReadAllBytesAsync(input,ct);var sig=await File.ReadAllBytesAsync(signature,ct);var key=await File.ReadAllTextAsync(publicKey,ct);bool ok=FlexonSignature.Verify(data,sig,key);Record("Verify signature",input,ok,ok?"Valid":"Invalid");return new ToolResult(ok,ok?"Signature is valid.":"Signature verification failed.",ok?"ECDSA P-256/SHA-256 authenticity confirmed.":"The data, signature, or public key does not match.");}catch(Exception ex){return new ToolResult(false,ex.Message);}}

    /// <summary>
    /// Explicit mode with the manifest's own folder as base, no dry run and a 536870912-byte (512 ×
    /// 1024 × 1024) per-attachment limit. Each logical path is just the file name, so two inputs
    /// named alike in different folders fail in AddResolved as a duplicate.
    /// </summary>
    public Task<ToolResult> CreateBundleAsync(string manifestPath,IEnumerable<string> binaryPaths,string output,string compression,string encryption,string password,int kdf,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null)
        => BuildBundleAsync(new BundleBuildRequest(manifestPath,binaryPaths.Where(path=>!string.IsNullOrWhiteSpace(path)).Select(path=>new BundleAttachmentSpec(Path.GetFileName(path),path)).ToList(),output,compression,encryption,password,kdf,BundleAttachmentMode.Explicit,null,536870912L,false),ct,progress);

    public async Task<ToolResult> BuildBundleAsync(BundleBuildRequest request,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null)
    {
        try
        {
            Report(progress,ForgeActivityStage.ScanningReferences,"Scanning references");
            RequireFile(request.ManifestPath);
            if(!request.DryRun)RequireOutput(request.OutputPath);
            // Checked before any file is read, so a non-positive limit fails the whole request at
            // once.
            if(request.MaxAttachmentBytes<=0)throw new ArgumentOutOfRangeException(nameof(request.MaxAttachmentBytes),"Maximum attachment bytes must be greater than zero.");
            string manifestFull=Path.GetFullPath(request.ManifestPath);
            // Every marked or discovered reference is resolved against this folder and must stay
            // inside it.
            string baseDirectory=Path.GetFullPath(string.IsNullOrWhiteSpace(request.BaseDirectory)?Path.GetDirectoryName(manifestFull)!:request.BaseDirectory);
            if(!Directory.Exists(baseDirectory))throw new DirectoryNotFoundException("Base directory was not found: "+baseDirectory);
            string manifestText=await File.ReadAllTextAsync(manifestFull,ct);
            JsonNode documentNode=JsonNode.Parse(manifestText)??throw new InvalidDataException("The JSON manifest is empty.");
            var resolved=new List<ResolvedAttachment>();
            // Marked mode replaces marker objects in the tree. Discover mode only collects
            // existing file paths and leaves the document unchanged.
            if(request.Mode==BundleAttachmentMode.Marked)documentNode=RewriteMarked(documentNode,baseDirectory,resolved);
            else if(request.Mode==BundleAttachmentMode.Discover)DiscoverReferences(documentNode,baseDirectory,resolved);
            // Explicit attachments are added after mode resolution. An explicit file with the same
            // logical path and the same source as a resolved one is skipped, while a different
            // source throws.
            foreach(var explicitAttachment in request.ExplicitAttachments)
            {
                ct.ThrowIfCancellationRequested();
                string logical=FlexonBundle.NormalizeLogicalPath(string.IsNullOrWhiteSpace(explicitAttachment.LogicalPath)?Path.GetFileName(explicitAttachment.SourcePath):explicitAttachment.LogicalPath);
                string source=Path.GetFullPath(explicitAttachment.SourcePath);RequireFile(source);RejectExistingReparseChain(source);AddResolved(resolved,new ResolvedAttachment(logical,source));
            }
            // An empty bundle is refused in every mode, including a dry run.
            if(resolved.Count==0)throw new InvalidDataException("No bundle attachments were resolved. Add explicit files, required markers, or existing discoverable paths.");
            var attachments=new List<FlexonBundleAttachment>(resolved.Count);var evidence=new System.Text.StringBuilder();
            for(int i=0;i<resolved.Count;i++)
            {
                ct.ThrowIfCancellationRequested();var item=resolved[i];var info=new FileInfo(item.SourcePath);
                // Size is checked from file metadata before reading, so an oversized file is never
                // loaded into memory.
                if(info.Length>request.MaxAttachmentBytes)throw new InvalidDataException($"Attachment '{item.LogicalPath}' is {info.Length:N0} bytes and exceeds the {request.MaxAttachmentBytes:N0}-byte limit.");
                byte[] data=await File.ReadAllBytesAsync(item.SourcePath,ct);Report(progress,ForgeActivityStage.HashingAttachment,$"Hashing attachment {i+1}/{resolved.Count}",i+1,resolved.Count);
                var value=new FlexonBundleAttachment(item.LogicalPath,data,MediaType(item.LogicalPath));attachments.Add(value);
                // Evidence lists one line per attachment in resolution order. Length, media type
                // and hash come from the FlexonBundleAttachment built just above.
                evidence.AppendLine($"{value.Path} • {value.Length:N0} bytes • {value.MediaType} • SHA-256 {value.Sha256}");
            }
            // The possibly rewritten node is re-parsed to get a JsonElement. The using keeps that
            // element valid until serialization finishes at the end of the method.
            using var document=JsonDocument.Parse(documentNode.ToJsonString());
            var bundle=new FlexonBundle(Path.GetFileName(manifestFull),document.RootElement,attachments);
            // A dry run stops after resolving, reading and hashing, so it catches missing files
            // and size-limit errors without writing or checking the output path.
            if(request.DryRun)
            {
                Report(progress,ForgeActivityStage.Complete,"Dry run complete",attachments.Count,attachments.Count);
                return new ToolResult(true,"Dry run complete; no package was written.",$"PROFILE: flexon-bundle/1\nMODE: {request.Mode}\nBASE: {baseDirectory}\nATTACHMENTS: {attachments.Count}\n\n{evidence}");
            }
            Report(progress,ForgeActivityStage.Compressing,"Compressing with "+request.Compression);
            // Encryption is reported only when the name is not None, compared without regard to
            // case. The actual encryption happens inside Serialize on the next line.
            if(!request.Encryption.Equals("None",StringComparison.OrdinalIgnoreCase))Report(progress,ForgeActivityStage.Encrypting,"Encrypting with "+request.Encryption);
            byte[] package=FlexonSerializer.Serialize(bundle,Options(request.Compression,request.Encryption,request.Password,request.KdfIterations));
            Report(progress,ForgeActivityStage.WritingAtomically,"Writing package atomically");await AtomicWrite(request.OutputPath,package,ct);
            Report(progress,ForgeActivityStage.Complete,"Bundle complete",attachments.Count,attachments.Count);Record("Create bundle",request.OutputPath,true,$"{request.Mode} • {attachments.Count} attachments");
            return new ToolResult(true,"FLEXON 3.1 reference-aware bundle created.",$"PROFILE: flexon-bundle/1\nMODE: {request.Mode}\nDOCUMENT: {bundle.DocumentName}\nATTACHMENTS: {attachments.Count}\nPACKAGE: {package.Length:N0} bytes • {request.Compression} • {request.Encryption}\n\n{evidence}");
        }
        catch(Exception ex){Report(progress,ForgeActivityStage.Failed,"Failed: "+ex.Message);Record("Create bundle",request.OutputPath,false,ex.Message);return new ToolResult(false,ex.Message);}
    }

    /// <summary>
    /// Every output path is computed and checked before any file is written. Each file is then
    /// written atomically on its own.
    /// </summary>
    public async Task<ToolResult> ExtractBundleAsync(string input,string outputDirectory,string password,bool overwrite,CancellationToken ct=default,IProgress<ForgeActivity>? progress=null)
    {
        try
        {
            RequireFile(input);if(string.IsNullOrWhiteSpace(outputDirectory))throw new ArgumentException("An extraction folder is required.");
            Report(progress,ForgeActivityStage.Extracting,"Reading bundle structure");Report(progress,ForgeActivityStage.VerifyingSha256,"Verifying bundle paths, lengths and SHA-256");
            // Decoding covers authentication and whatever integrity checks FlexonSerializer
            // performs. A package that decodes to anything other than a FlexonBundle is refused.
            await using var stream=File.OpenRead(input);var decoded=FlexonSerializer.Deserialize(stream,new FlexonOptions{Password=password});if(decoded is not FlexonBundle bundle)throw new InvalidDataException("This package is not a flexon-bundle/1 bundle.");
            string root=Path.GetFullPath(outputDirectory);RejectExistingReparseChain(root);
            // Keys compare without regard to case, and the document name is registered first. An
            // attachment whose path equals the document name, in any casing, therefore fails as a
            // duplicate.
            var outputs=new Dictionary<string,(string Destination,byte[] Data)>(StringComparer.OrdinalIgnoreCase){[bundle.DocumentName]=(SafeBundleDestination(root,bundle.DocumentName),System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(bundle.Document,Pretty)))};
            for(int index=0;index<bundle.Attachments.Count;index++)
            {var item=bundle.Attachments[index];Report(progress,ForgeActivityStage.VerifyingSha256,$"Verified SHA-256 {index+1}/{bundle.Attachments.Count}",index+1,bundle.Attachments.Count);string destination=SafeBundleDestination(root,item.Path);if(!outputs.TryAdd(item.Path,(destination,item.Data.ToArray())))throw new InvalidDataException("Duplicate bundle output path: "+item.Path);}
            // Without overwrite, a single existing destination aborts the whole extraction before
            // anything is written.
            if(!overwrite&&outputs.Values.Any(item=>File.Exists(item.Destination)))throw new IOException("An extracted output exists; enable replacement or choose another folder.");
            // Runs over all outputs before the first directory is created, so a reparse point on
            // any parent stops the whole extraction.
            foreach(var item in outputs.Values)ValidateExtractionParents(root,item.Destination);
            Report(progress,ForgeActivityStage.WritingAtomically,"Writing extracted files atomically");Directory.CreateDirectory(root);
            foreach(var item in outputs.Values){Directory.CreateDirectory(Path.GetDirectoryName(item.Destination)!);await AtomicWrite(item.Destination,item.Data,ct);}
            Report(progress,ForgeActivityStage.Complete,"Extraction complete",bundle.Attachments.Count,bundle.Attachments.Count);Record("Extract bundle",input,true,$"{bundle.Attachments.Count} attachments");
            return new ToolResult(true,"FLEXON 3.1 bundle extracted after structural, containment, length and SHA-256 verification.",$"PROFILE: flexon-bundle/1\nDOCUMENT: {bundle.DocumentName}\nATTACHMENTS: {bundle.Attachments.Count}\nOUTPUT: {root}");
        }
        catch(Exception ex){Report(progress,ForgeActivityStage.Failed,"Failed: "+ex.Message);Record("Extract bundle",input,false,ex.Message);return new ToolResult(false,ex.Message);}
    }

    /// <summary>
    /// Rounds are clamped to 1–100, so 0 becomes 1 and 500 becomes 100. Exceptions propagate to the
    /// caller.
    /// </summary>
    public async Task<BenchmarkResult> BenchmarkAsync(string input,int rounds,string compression,string encryption,string password,int kdf,CancellationToken ct=default)
    {RequireFile(input);rounds=Math.Clamp(rounds,1,100);
        var text=await File.ReadAllTextAsync(input,ct);using var doc=JsonDocument.Parse(text);var options=Options(compression,encryption,password,kdf);
        byte[]? last=null;var serW=Stopwatch.StartNew();for(int i=0;i<rounds;i++){ct.ThrowIfCancellationRequested();last=FlexonSerializer.Serialize(doc.RootElement,options);}serW.Stop();
        // Every round decodes the same last encoded package, so timing covers one package size
        // only.
        var desW=Stopwatch.StartNew();object? value=null;for(int i=0;i<rounds;i++){ct.ThrowIfCancellationRequested();value=FlexonSerializer.Deserialize(last!,new FlexonOptions{Password=password});}desW.Stop();
        // The elapsed time is floored at one microsecond so throughput never divides by zero.
        long inb=new FileInfo(input).Length;double sec=Math.Max(.000001,serW.Elapsed.TotalSeconds);
        // Ratio is output over input, 0 for an empty input. Throughput is in MiB/s: a 2 MiB input
        // over 10 rounds taking 4 s gives 20 / 4 = 5. Success means the last decode returned
        // non-null. The result is stored through SettingsStore.
        var result=new BenchmarkResult(DateTime.Now,input,rounds,compression,encryption,inb,last!.Length,inb==0?0:(double)last.Length/inb,serW.Elapsed.TotalMilliseconds/rounds,desW.Elapsed.TotalMilliseconds/rounds,inb*rounds/1024.0/1024.0/sec,value!=null);SettingsStore.AddBenchmark(result);return result;
    }

    /// <summary>
    /// Only *.json files directly in the folder are processed. Each becomes name.flexon in the
    /// output folder, replacing any earlier file there.
    /// </summary>
    public async Task<BatchResult> BatchEncodeAsync(string folder,string output,string compression,string encryption,string password,int kdf,CancellationToken ct=default)
    {if(!Directory.Exists(folder))throw new DirectoryNotFoundException(folder);Directory.CreateDirectory(output);var files=Directory.EnumerateFiles(folder,"*.json",SearchOption.TopDirectoryOnly).ToList();int ok=0,fail=0;long inb=0,outb=0;var errors=new List<string>();
        // EncodeAsync never throws, so a cancellation during one file counts as that file's
        // failure. The token check at the next iteration then ends the loop by throwing.
        foreach(var file in files){ct.ThrowIfCancellationRequested();var dest=Path.Combine(output,Path.GetFileNameWithoutExtension(file)+".flexon");var r=await EncodeAsync(file,dest,compression,encryption,password,kdf,ct);
            // Byte totals include successful files only, so the totals give the ratio over what
            // was actually produced.
            if(r.Success){ok++;inb+=new FileInfo(file).Length;outb+=new FileInfo(dest).Length;}else{fail++;errors.Add(Path.GetFileName(file)+": "+r.Message);}}
        return new BatchResult(files.Count,ok,fail,inb,outb,errors);}

    /// <summary>
    /// Every finding is built in memory. Any exception is stored in snap.Error, and the findings
    /// collected before it are kept.
    /// </summary>
    public async Task<ScanSnapshot> ScanAsync(ForgeSettings s,CancellationToken ct=default)
    {var snap=new ScanSnapshot();try{var version=typeof(FlexonSerializer).Assembly.GetName();snap.Findings.Add(new Finding("Core","Flexon.Core","Ready",version.Version?.ToString(3)??"3.1.0","Secure FLEXON v2 serializer loaded.",version.Name??"Flexon.Core","Normal"));snap.Findings.Add(new Finding("Bundles","flexon-bundle/1","Available","Explicit, Marked, Discover","Native attachments with path, length, media type and SHA-256 verification.","FlexonBundle","Normal"));
        foreach(var m in Enum.GetNames<CompressionMethod>())snap.Findings.Add(new Finding("Compression",m,"Available","Supported","Verified core codec.","FLEXON v2","Normal"));
        foreach(var a in Enum.GetNames<EncryptionAlgorithm>())snap.Findings.Add(new Finding("Encryption",a,"Available",a=="None"?"Unencrypted":"Authenticated AEAD","PBKDF2-SHA256 key derivation when encrypted.","FLEXON v2","Normal"));
        snap.Findings.Add(new Finding("Security","Detached signatures","Available","ECDSA P-256/SHA-256","Key generation, signing and verification.","FlexonSignature","Normal"));
        snap.Findings.Add(new Finding("Limits","Maximum payload","Protected","512 MB","Bounded decoding rejects oversized payloads.","FlexonOptions","Info"));
        // The scan root falls back to the output directory. At most 200 top-level packages are
        // listed.
        var root=string.IsNullOrWhiteSpace(s.Root)?s.OutputDirectory:s.Root;if(Directory.Exists(root))foreach(var file in Directory.EnumerateFiles(root,"*.flexon",SearchOption.TopDirectoryOnly).Take(200)){ct.ThrowIfCancellationRequested();var fi=new FileInfo(file);snap.Findings.Add(new Finding("Packages",fi.Name,"Found",$"{fi.Length:N0} bytes",$"Modified {fi.LastWriteTime:g}",fi.FullName,"Info"));}
        snap.Findings.Add(new Finding("History","Recorded operations","OK",SettingsStore.LoadHistory().Count.ToString(),"Measured local job history.",SettingsStore.DataDirectory,"Info"));
        snap.Findings.Add(new Finding("Benchmarks","Recorded runs","OK",SettingsStore.LoadBenchmarks().Count.ToString(),"Measured benchmark history.",SettingsStore.DataDirectory,"Info"));
        SettingsStore.Snapshot(snap);}catch(Exception ex){snap.Error=ex.Message;}return await Task.FromResult(snap);}

    /// <summary>
    /// Depth-first rewrite. A marker object is replaced by a string holding its logical path:
    /// {"img":{"$flexonFile":"a/b.png"}} becomes {"img":"a/b.png"}, with the file added as a
    /// required attachment.
    /// </summary>
    private static JsonNode RewriteMarked(JsonNode node,string baseDirectory,List<ResolvedAttachment> resolved)
    {
        if(node is JsonObject obj)
        {
            if(obj.ContainsKey("$flexonFile"))
            {
                // Markers are strict: any extra property, a non-string value or a blank string
                // throws instead of being skipped.
                if(obj.Count!=1||obj["$flexonFile"] is not JsonValue value||!value.TryGetValue<string>(out string reference)||string.IsNullOrWhiteSpace(reference))throw new InvalidDataException("A $flexonFile marker must contain exactly one non-empty string property.");
                var attachment=ResolveReference(reference,baseDirectory,true);AddResolved(resolved,attachment!);return JsonValue.Create(attachment!.LogicalPath)!;
            }
            // Keys are copied into a list first because assigning obj[key] while enumerating the
            // object would invalidate the enumerator.
            foreach(string key in obj.Select(item=>item.Key).ToList())
            {
                if(obj[key] is JsonNode child)obj[key]=RewriteMarked(child,baseDirectory,resolved);
            }
        }
        else if(node is JsonArray array)
        {
            for(int i=0;i<array.Count;i++)if(array[i] is JsonNode child)array[i]=RewriteMarked(child,baseDirectory,resolved);
        }
        return node;
    }

    /// <summary>
    /// Every string value anywhere in the tree is tried as a path, without requiring it. Property
    /// names are never tried, and strings that do not resolve are ignored.
    /// </summary>
    private static void DiscoverReferences(JsonNode node,string baseDirectory,List<ResolvedAttachment> resolved)
    {
        if(node is JsonValue value&&value.TryGetValue<string>(out string text))
        {
            var attachment=ResolveReference(text,baseDirectory,false);if(attachment!=null)AddResolved(resolved,attachment);
        }
        else if(node is JsonObject obj)
        {
            foreach(var child in obj.Select(item=>item.Value).OfType<JsonNode>())DiscoverReferences(child,baseDirectory,resolved);
        }
        else if(node is JsonArray array)
        {
            foreach(var child in array.OfType<JsonNode>())DiscoverReferences(child,baseDirectory,resolved);
        }
    }

    /// <summary>
    /// With required false, every failure returns null. With it true, normalization, escape and
    /// missing-file problems throw. Reparse-point rejection throws in both cases.
    /// </summary>
    private static ResolvedAttachment? ResolveReference(string reference,string baseDirectory,bool required)
    {
        // The exception filter lets normalization errors propagate only for required references.
        string logical;try{logical=FlexonBundle.NormalizeLogicalPath(reference);}catch when(!required){return null;}
        string source=Path.GetFullPath(Path.Combine(baseDirectory,logical.Replace('/',Path.DirectorySeparatorChar)));
        // The trailing separator stops sibling folders from matching: with base C:\data,
        // C:\data2\x.png fails the prefix test while C:\data\img\x.png passes. The comparison
        // ignores case.
        string prefix=baseDirectory.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!source.StartsWith(prefix,StringComparison.OrdinalIgnoreCase)){if(required)throw new InvalidDataException("Reference escapes the base directory: "+reference);return null;}
        if(!File.Exists(source)){if(required)throw new FileNotFoundException("Required marked attachment was not found: "+reference,source);return null;}
        RejectExistingReparseChain(source);return new ResolvedAttachment(logical,source);
    }

    /// <summary>
    /// Deduplicates by logical path, ignoring case. The same path with the same source, such as a
    /// file both marked and listed explicitly, is kept once, while a different source throws.
    /// </summary>
    private static void AddResolved(List<ResolvedAttachment> items,ResolvedAttachment item)
    {
        var existing=items.FirstOrDefault(value=>value.LogicalPath.Equals(item.LogicalPath,StringComparison.OrdinalIgnoreCase));
        if(existing!=null)
        {
            if(existing.SourcePath.Equals(item.SourcePath,StringComparison.OrdinalIgnoreCase))return;
            throw new InvalidDataException("Attachment logical path is duplicated: "+item.LogicalPath);
        }
        items.Add(item);
    }

    /// <summary>
    /// Maps by lower-cased extension, so IMAGE.PNG gives image/png. Unknown or missing extensions
    /// become application/octet-stream.
    /// </summary>
    private static string MediaType(string logicalPath) => Path.GetExtension(logicalPath).ToLowerInvariant() switch
    {
        ".json"=>"application/json",".pdf"=>"application/pdf",".png"=>"image/png",".jpg"or".jpeg"=>"image/jpeg",".webp"=>"image/webp",
        ".gif"=>"image/gif",".svg"=>"image/svg+xml",".wav"=>"audio/wav",".mp3"=>"audio/mpeg",".ogg"=>"audio/ogg",".mp4"=>"video/mp4",
        ".glb"=>"model/gltf-binary",".gltf"=>"model/gltf+json",".zip"=>"application/zip",".csv"=>"text/csv",".txt"or".log"=>"text/plain",
        _=>"application/octet-stream"
    };

    /// <summary>
    /// Same containment rule as ResolveReference, but for extraction targets. The path is
    /// normalized again here, so values taken from the package are not trusted as-is.
    /// </summary>
    private static string SafeBundleDestination(string root,string logicalPath)
    {
        string logical=FlexonBundle.NormalizeLogicalPath(logicalPath);
        string combined=Path.GetFullPath(Path.Combine(root,logical.Replace('/',Path.DirectorySeparatorChar)));
        string prefix=root.TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
        if(!combined.StartsWith(prefix,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("Bundle path escapes the extraction directory: "+logicalPath);
        return combined;
    }

    /// <summary>
    /// Walks from the full path up to the volume root, rejecting any existing file or folder that
    /// carries the reparse-point attribute. Components that do not exist yet are passed over.
    /// </summary>
    private static void RejectExistingReparseChain(string path)
    {
        string? probe=Path.GetFullPath(path);
        while(!string.IsNullOrEmpty(probe))
        {
            if((File.Exists(probe)||Directory.Exists(probe))&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new IOException("Reparse points are not allowed in bundle paths: "+probe);
            // The loop ends when no parent is left or the parent equals the current path, which is
            // what stops it at a root.
            string? parent=Path.GetDirectoryName(probe);if(string.IsNullOrEmpty(parent)||parent==probe)break;probe=parent;
        }
    }

    /// <summary>
    /// Only ancestors under the extraction root are checked. Directories that do not yet exist are
    /// skipped, since they are created afterwards.
    /// </summary>
    private static void ValidateExtractionParents(string root,string destination)
    {
        for(string? probe=Path.GetDirectoryName(destination);!string.IsNullOrEmpty(probe)&&probe.StartsWith(root,StringComparison.OrdinalIgnoreCase);probe=Path.GetDirectoryName(probe))
            if(Directory.Exists(probe)&&(File.GetAttributes(probe)&FileAttributes.ReparsePoint)!=0)throw new IOException("Extraction would traverse a reparse point: "+probe);
    }

    /// <summary>
    /// A null progress sink is allowed. Count and total default to 0 for stage-only messages.
    /// </summary>
    private static void Report(IProgress<ForgeActivity>? progress,ForgeActivityStage stage,string message,int current=0,int total=0)=>progress?.Report(new ForgeActivity(stage,message,current,total));

    private static object? Value(IDictionary<string,object?> values,string key)=>values.TryGetValue(key,out var value)?value:null;

    /// <summary>
    /// Names are parsed without regard to case, and an unknown name throws ArgumentException. An
    /// empty password becomes null. KDF iterations are clamped, so 50,000 becomes 100,000 and
    /// 20,000,000 becomes 10,000,000.
    /// </summary>
    private static FlexonOptions Options(string c,string e,string? p,int k)=>new()
    {Compression=Enum.Parse<CompressionMethod>(c,true),Encryption=Enum.Parse<EncryptionAlgorithm>(e,true),Password=string.IsNullOrEmpty(p)?null:p,KdfIterations=Math.Clamp(k,100_000,10_000_000)};

    private static void RequireFile(string p){if(string.IsNullOrWhiteSpace(p)||!File.Exists(p))throw new FileNotFoundException("Required input file was not found.",p);}

    /// <summary>
    /// Creates the parent folder as a side effect, before the operation itself has run.
    /// </summary>
    private static void RequireOutput(string p)
    {
        if(string.IsNullOrWhiteSpace(p))throw new ArgumentException("An output path is required.");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(p))!);
    }

    private static async Task AtomicWrite(string path,byte[] bytes,CancellationToken ct)
    {
        // The temporary file sits beside the target, so the move stays on one volume and readers
        // see either the old file or the complete new one.
        string full=Path.GetFullPath(path);string tmp=full+"."+Guid.NewGuid().ToString("N")+".tmp";
        // The finally block removes the temporary file when writing or moving fails or is
        // cancelled. Errors from that cleanup are swallowed so they cannot hide the original
        // exception.
        try{await File.WriteAllBytesAsync(tmp,bytes,ct);File.Move(tmp,full,true);}finally{try{if(File.Exists(tmp))File.Delete(tmp);}catch{}}
    }

    /// <summary>
    /// Every recorded operation is timestamped in local time and appended to the history kept by
    /// SettingsStore.
    /// </summary>
    private static void Record(string tool,string target,bool ok,string msg)=>SettingsStore.Add(new ActionRecord(DateTime.Now,tool,target,ok,msg));
}
