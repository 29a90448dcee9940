/*
 * The bundle rules of FlexonEngine: marked references must stay inside the base folder, discover
 * mode follows only existing safe paths, attachments obey the size limit, and extraction refuses to
 * replace existing outputs unless asked.
 */
using Xunit;

namespace FlexonForgeUltimate.Tests;

public class BundleRuleTests : ScratchFolder
{
    BundleBuildRequest Request(string manifest,BundleAttachmentMode mode,long max=1<<20)=>new(manifest,[],PathOf("b.flexon"),"None","None",null,210000,mode,PathOf("base"),max,false);

    [Fact]
    public async Task AMarkerThatLeavesTheBaseFolderFailsTheBuild()
    {
        Write("secret.bin","s");Write("base/ok.bin","o");
        var result=await Engine.BuildBundleAsync(Request(Write("base/m.json","{\"f\":{\"$flexonFile\":\"../secret.bin\"}}"),BundleAttachmentMode.Marked));
        Assert.False(result.Success);Assert.False(File.Exists(PathOf("b.flexon")));
        Assert.Contains(SettingsStore.LoadHistory(),h=>h.Tool=="Create bundle"&&!h.Success);
    }

    [Fact]
    public async Task DiscoverAttachesOnlyExistingSafePaths()
    {
        Write("secret.bin","s");Write("base/img/a.png","png");
        var manifest=Write("base/m.json","{\"files\":[\"img/a.png\",\"missing.png\",\"../secret.bin\",\"https://host/x.png\"],\"img/a.png\":1}");
        var result=await Engine.BuildBundleAsync(Request(manifest,BundleAttachmentMode.Discover));
        Assert.True(result.Success,result.Message);Assert.Contains("ATTACHMENTS: 1",result.Output);Assert.Contains("img/a.png",result.Output);
        Assert.False((await Engine.BuildBundleAsync(Request(manifest,BundleAttachmentMode.Discover,2))).Success);
    }

    [Fact]
    public async Task CreatedBundleExtractsOnceWithoutReplacement()
    {
        var manifest=Write("m.json","{\"a\":1}");var bin=Write("data.bin","bytes");var package=PathOf("c.flexon");
        Assert.True((await Engine.CreateBundleAsync(manifest,[bin],package,"GZip","None","",0)).Success);
        Assert.True((await Engine.ExtractBundleAsync(package,PathOf("x"),"",false)).Success);
        Assert.Equal("bytes",File.ReadAllText(PathOf("x/data.bin")));
        Assert.False((await Engine.ExtractBundleAsync(package,PathOf("x"),"",false)).Success);
        Assert.True((await Engine.ExtractBundleAsync(package,PathOf("x"),"",true)).Success);
    }
}
