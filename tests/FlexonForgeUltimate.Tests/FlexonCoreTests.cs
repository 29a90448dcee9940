/*
 * The rules of the FLEXON v2 format that every engine job rests on: what decoding refuses as
 * malformed, what fails authentication, what encoding refuses, and which bundle paths are unsafe.
 */
using System.Text.Json;
using Flexon;
using Xunit;

namespace FlexonForgeUltimate.Tests;

public class FlexonCoreTests
{
    /// <summary>
    /// The 4000 identical characters make this document large but very compressible, so stored
    /// plainly it passes the 1000-byte limit used below, while its Brotli form stays under it.
    /// </summary>
    static readonly JsonElement Doc=JsonDocument.Parse("{\"text\":\""+new string('x',4000)+"\"}").RootElement;
    static byte[] Plain(CompressionMethod c=CompressionMethod.None)=>FlexonSerializer.Serialize(Doc,new FlexonOptions{Compression=c});
    static byte[] Sealed()=>FlexonSerializer.Serialize(Doc,new FlexonOptions{Compression=CompressionMethod.Deflate,Encryption=EncryptionAlgorithm.ChaCha20Poly1305,Password="pw",KdfIterations=1000});
    /// <summary>
    /// Flips the lowest bit of one byte in a copy, so the original package stays intact for the
    /// other assertions.
    /// </summary>
    static byte[] Changed(byte[] p,int i){var c=(byte[])p.Clone();c[i]^=1;return c;}

    [Fact]
    public void DecodingRefusesMalformedPackages()
    {
        var p=Plain();var none=new FlexonOptions();
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(Changed(p,0),none));
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(Changed(p,4),none));
        // Dropping the last byte, appending a zero byte and keeping only the first ten bytes must
        // each be refused as malformed.
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(p[..^1],none));
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize([..p,0],none));
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(p[..10],none));
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(p,new FlexonOptions{MaxPayloadBytes=1000}));
        var small=Plain(CompressionMethod.Brotli);Assert.True(small.Length<1000);
        // The Brotli package is itself under 1000 bytes yet still refused, so MaxPayloadBytes
        // limits more than the package length.
        Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(small,new FlexonOptions{MaxPayloadBytes=1000}));
        // With no limit set, the compressed package decodes to the same raw JSON text.
        Assert.Equal(Doc.GetRawText(),((JsonElement)FlexonSerializer.Deserialize(small,none)!).GetRawText());
    }

    [Fact]
    public void EncryptedPackagesFailAuthenticationOnAnyChange()
    {
        var p=Sealed();
        Assert.IsType<JsonElement>(FlexonSerializer.Deserialize(p,new FlexonOptions{Password="pw"}));
        // A missing password and one differing only in letter case both fail authentication rather
        // than being treated as malformed data.
        Assert.Throws<FlexonAuthenticationException>(()=>FlexonSerializer.Deserialize(p,new FlexonOptions()));
        Assert.Throws<FlexonAuthenticationException>(()=>FlexonSerializer.Deserialize(p,new FlexonOptions{Password="pW"}));
        // The offsets run from near the start through the middle to the last byte, and a one-bit
        // change at any of them must fail authentication.
        foreach(var i in new[]{8,9,30,p.Length/2,p.Length-1})
            Assert.Throws<FlexonAuthenticationException>(()=>FlexonSerializer.Deserialize(Changed(p,i),new FlexonOptions{Password="pw"}));
        // Asking for encryption with no Password set is refused while encoding, not later.
        Assert.Throws<ArgumentException>(()=>FlexonSerializer.Serialize(Doc,new FlexonOptions{Encryption=EncryptionAlgorithm.AesGcm}));
    }

    [Theory]
    [InlineData(""),InlineData("/etc/passwd"),InlineData("C:/x.bin"),InlineData("https://host/x.png"),InlineData("a/./b"),InlineData("a/../b"),InlineData("a//b"),InlineData("a/b|c")]
    public void UnsafeBundlePathsAreRefused(string path)=>Assert.ThrowsAny<ArgumentException>(()=>FlexonBundle.NormalizeLogicalPath(path));

    [Fact]
    public void BundleDecodingChecksHashesAndDuplicatePaths()
    {
        // Backslashes become forward slashes.
        Assert.Equal("assets/img/a.png",FlexonBundle.NormalizeLogicalPath(@"assets\img\a.png"));
        var data=new byte[300];Random.Shared.NextBytes(data);
        var bundle=FlexonSerializer.Serialize(new FlexonBundle("doc.json",Doc,[new("a.bin",data,"application/octet-stream")]),new FlexonOptions());
        var back=Assert.IsType<FlexonBundle>(FlexonSerializer.Deserialize(bundle,new FlexonOptions()));
        Assert.Equal(data,back.Attachments[0].Data.ToArray());
        // The flipped byte sits ten bytes from the end, and the error must name SHA-256, so the
        // hash check has to be what catches it.
        Assert.Contains("SHA-256",Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(Changed(bundle,bundle.Length-10),new FlexonOptions())).Message);
        // Paths differing only in case are accepted when encoding but refused as duplicates when
        // decoding.
        var twice=FlexonSerializer.Serialize(new FlexonBundle("doc.json",Doc,[new("a.bin",data,"x"),new("A.bin",data,"x")]),new FlexonOptions());
        Assert.Contains("Duplicate",Assert.Throws<InvalidDataException>(()=>FlexonSerializer.Deserialize(twice,new FlexonOptions())).Message);
    }
}
