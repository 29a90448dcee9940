/*
 * One test for each engine job, called as the pages call FlexonEngine: encode and decode, inspect,
 * schema validation, keys and signatures, bundle build and extract, batch, benchmark, settings and
 * the host adapter's scan.
 */
using System.Text.Json;
using Xunit;

namespace FlexonForgeUltimate.Tests;

public class EngineJobTests : ScratchFolder
{
    const string Json="{\"name\":\"forge\",\"items\":[1,2,3],\"nested\":{\"ok\":true}}";

    [Fact]
    public async Task EncodeThenDecodeRestoresTheJsonAndAWrongPasswordFails()
    {
        var input=Write("in.json",Json);var package=PathOf("out.flexon");var output=PathOf("back.json");
        var encoded=await Engine.EncodeAsync(input,package,"Brotli","AesGcm","secret",100_000);
        Assert.True(encoded.Success,encoded.Message);
        Assert.True((await Engine.DecodeAsync(package,output,"secret")).Success);
        Assert.True(JsonElement.DeepEquals(JsonDocument.Parse(Json).RootElement,JsonDocument.Parse(File.ReadAllText(output)).RootElement));
        Assert.False((await Engine.DecodeAsync(package,PathOf("wrong.json"),"wrong")).Success);
        Assert.Contains(SettingsStore.LoadHistory(),h=>h.Tool=="Encode"&&h.Target==package&&h.Success);
    }

    [Fact]
    public async Task InspectReadsTheHeaderAndShowsProtectedWithoutPassword()
    {
        var package=PathOf("p.flexon");await Engine.EncodeAsync(Write("in.json",Json),package,"GZip","ChaCha20Poly1305","pw",150_000);
        var info=await Engine.InspectAsync(package,"");
        Assert.Equal((2,"GZip","ChaCha20Poly1305",150_000,false,"Protected"),(info.Version,info.Compression,info.Encryption,info.KdfIterations,info.IsBundle,info.Type));
        Assert.Equal(new FileInfo(package).Length-25,info.PayloadLength);
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(File.ReadAllBytes(package))),info.Sha256);
        var open=await Engine.InspectAsync(package,"pw");
        Assert.Equal("Object",open.Type);Assert.Contains("\"forge\"",open.Preview);
    }

    [Fact]
    public async Task ValidateReportsEachBrokenRuleWithItsLocation()
    {
        var schema=Write("schema.json","{\"type\":\"object\",\"required\":[\"name\"],\"properties\":{\"name\":{\"type\":\"string\"},\"count\":{\"type\":\"integer\",\"minimum\":0}}}");
        var good=PathOf("good.flexon");await Engine.EncodeAsync(Write("good.json","{\"name\":\"a\",\"count\":3}"),good,"Deflate","None","",0);
        Assert.True((await Engine.ValidateAsync(good,schema,"")).Success);
        var bad=PathOf("bad.flexon");await Engine.EncodeAsync(Write("bad.json","{\"name\":5,\"count\":-1}"),bad,"None","None","",0);
        var result=await Engine.ValidateAsync(bad,schema,"");
        Assert.False(result.Success);Assert.Contains("found 2 error(s)",result.Message);
        Assert.Contains("/name",result.Output);Assert.Contains("/count",result.Output);
        Assert.False((await Engine.ValidateAsync(good,Write("notschema.json","{\"type\":17}"),"")).Success);
    }

    [Fact]
    public async Task KeysSignAndVerifyAndVerifyFailsOnceTheFileChanges()
    {
        string priv=PathOf("k.pem"),pub=PathOf("k.pub"),sig=PathOf("f.sig"),file=Write("f.txt","payload");
        Assert.True((await Engine.GenerateKeysAsync(priv,pub)).Success);
        Assert.StartsWith("-----BEGIN PRIVATE KEY-----",File.ReadAllText(priv));Assert.StartsWith("-----BEGIN PUBLIC KEY-----",File.ReadAllText(pub));
        Assert.True((await Engine.SignAsync(file,priv,sig)).Success);
        Assert.True((await Engine.VerifyAsync(file,pub,sig)).Success);
        File.WriteAllText(file,"payloaD");
        Assert.False((await Engine.VerifyAsync(file,pub,sig)).Success);
    }

    [Fact]
    public async Task MarkedBundleExtractsTheSameBytesAndAChangedByteFails()
    {
        var image=new byte[5000];Random.Shared.NextBytes(image);Directory.CreateDirectory(PathOf("assets"));File.WriteAllBytes(PathOf("assets/cover.png"),image);
        var manifest=Write("record.json","{\"title\":\"t\",\"cover\":{\"$flexonFile\":\"assets/cover.png\"}}");var package=PathOf("b.flexon");
        var dry=await Engine.BuildBundleAsync(new(manifest,[],package,"Brotli","None",null,210000,BundleAttachmentMode.Marked,null!,1<<20,true));
        Assert.True(dry.Success,dry.Message);Assert.False(File.Exists(package));
        var built=await Engine.BuildBundleAsync(new(manifest,[],package,"Brotli","AesGcm","pw",100_000,BundleAttachmentMode.Marked,null!,1<<20,false));
        Assert.True(built.Success,built.Message);Assert.True((await Engine.InspectAsync(package,"pw")).IsBundle);
        var extracted=await Engine.ExtractBundleAsync(package,PathOf("out"),"pw",false);
        Assert.True(extracted.Success,extracted.Message);
        Assert.Equal(image,File.ReadAllBytes(PathOf("out/assets/cover.png")));
        Assert.Equal("assets/cover.png",JsonDocument.Parse(File.ReadAllText(PathOf("out/record.json"))).RootElement.GetProperty("cover").GetString());
        var bytes=File.ReadAllBytes(package);bytes[^40]^=1;File.WriteAllBytes(package,bytes);
        Assert.False((await Engine.ExtractBundleAsync(package,PathOf("out2"),"pw",false)).Success);
        Assert.False(Directory.Exists(PathOf("out2")));
    }

    [Fact]
    public async Task BatchCountsABrokenJsonAsOneFailure()
    {
        Write("src/a.json","{\"a\":1}");Write("src/b.json","[1,2]");Write("src/broken.json","{\"a\":");
        var result=await Engine.BatchEncodeAsync(PathOf("src"),PathOf("dst"),"Deflate","None","",0);
        Assert.Equal((3,2,1),(result.Total,result.Succeeded,result.Failed));
        Assert.StartsWith("broken.json:",Assert.Single(result.Errors));
        Assert.True(File.Exists(PathOf("dst/a.flexon")));Assert.False(File.Exists(PathOf("dst/broken.flexon")));
    }

    [Fact]
    public async Task BenchmarkIsStoredAndListed()
    {
        var input=Write("bench.json",Json);
        var result=await Engine.BenchmarkAsync(input,3,"Brotli","None","",0);
        Assert.True(result.RoundTripValid);Assert.Equal(3,result.Rounds);
        Assert.Equal(input,SettingsStore.LoadBenchmarks()[0].Input);
    }

    [Fact]
    public void SettingsSaveThenLoadGivesTheValuesBack()
    {
        var saved=new ForgeSettings{Root=Dir,OutputDirectory=PathOf("o"),RefreshMinutes=42,Monitor=true,PetCharacter="Nova",DefaultCompression="GZip",DefaultEncryption="AesGcm",KdfIterations=300000,BenchmarkRounds=7};
        SettingsStore.Save(saved);var loaded=SettingsStore.Load();
        Assert.Equal((Dir,PathOf("o"),42,true,"Nova","GZip","AesGcm",300000,7),(loaded.Root,loaded.OutputDirectory,loaded.RefreshMinutes,loaded.Monitor,loaded.PetCharacter,loaded.DefaultCompression,loaded.DefaultEncryption,loaded.KdfIterations,loaded.BenchmarkRounds));
        SettingsStore.Save(new ForgeSettings());
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),"FlexonForge"),SettingsStore.Load().OutputDirectory);
    }

    [Fact]
    public async Task ProductAdapterScanListsPackagesAndRunNamesTheTool()
    {
        var adapter=new ProductAdapter();await Engine.EncodeAsync(Write("in.json",Json),PathOf("found.flexon"),"None","None","",0);
        var snapshot=await adapter.ScanAsync(new ForgeSettings{Root=Dir});
        Assert.Null(snapshot.Error);
        Assert.Contains(snapshot.Findings,f=>f.Category=="Packages"&&f.Name=="found.flexon");
        Assert.Contains(snapshot.Findings,f=>f.Category=="Core"&&f.Value=="3.1.0");
        var run=await adapter.RunAsync(adapter.Tools[0].Id,snapshot.Findings[0],new ForgeSettings());
        Assert.False(run.Success);Assert.Contains("encode",run.Message);
    }
}
