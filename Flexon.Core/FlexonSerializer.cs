/*
 * The FLEXON v2 package format: a 25-byte header (magic "FLXN", version, flags, compression,
 * encryption, KDF iterations, body length) followed by the compressed payload, which is sealed as
 * salt | nonce | ciphertext | tag when encrypted. A document's payload is its compact UTF-8 JSON; a
 * bundle's is the flexon-bundle/1 profile. Decoding checks the header, the body length, the
 * payload bound and, for encrypted packages, the password and every byte.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace Flexon;

public enum CompressionMethod : byte { None, Deflate, GZip, Brotli }
public enum EncryptionAlgorithm : byte { None, AesGcm, ChaCha20Poly1305 }

public sealed class FlexonOptions
{
    public CompressionMethod Compression { get; set; }
    public EncryptionAlgorithm Encryption { get; set; }
    public string? Password { get; set; }
    public int KdfIterations { get; set; }=210_000;
    public long MaxPayloadBytes { get; set; }=512L*1024*1024;
}

/// <summary>
/// Thrown when an encrypted package is read with no password or the wrong one, or any of its bytes
/// was changed.
/// </summary>
public sealed class FlexonAuthenticationException(string message,Exception? inner=null) : Exception(message,inner);

public static class FlexonSerializer
{
    const int HeaderSize=25,SaltSize=16,NonceSize=12,TagSize=16;
    public static byte[] Serialize(JsonElement value,FlexonOptions options)=>Write(JsonSerializer.SerializeToUtf8Bytes(value),false,options);
    public static byte[] Serialize(FlexonBundle bundle,FlexonOptions options)=>Write(bundle.ToPayload(),true,options);
    public static object? Deserialize(byte[] package,FlexonOptions options)=>Deserialize(new MemoryStream(package,false),options);

    /// <summary>
    /// Returns a JsonElement for a document and a FlexonBundle for a bundle.
    /// </summary>
    public static object? Deserialize(Stream stream,FlexonOptions options)
    {
        var header=new byte[HeaderSize];if(stream.ReadAtLeast(header,HeaderSize,false)<HeaderSize)throw new InvalidDataException("File is smaller than the FLEXON v2 header.");
        if(header[0]!='F'||header[1]!='L'||header[2]!='X'||header[3]!='N')throw new InvalidDataException("FLEXON v2 magic was not found.");
        if(header[4]!=2)throw new InvalidDataException($"Unsupported FLEXON version {header[4]}.");
        var compression=(CompressionMethod)header[6];var encryption=(EncryptionAlgorithm)header[7];
        if(!Enum.IsDefined(compression)||!Enum.IsDefined(encryption))throw new InvalidDataException("Unknown compression or encryption method.");
        long length=BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(17));int iterations=BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(9));
        long overhead=encryption==EncryptionAlgorithm.None?0:SaltSize+NonceSize+TagSize;
        if(length<overhead||length-overhead>options.MaxPayloadBytes)throw new InvalidDataException("The package body length is out of range.");
        var body=new byte[length];if(stream.ReadAtLeast(body,body.Length,false)<body.Length)throw new InvalidDataException("The package body is shorter than its header says.");
        if(stream.ReadByte()>=0)throw new InvalidDataException("The package body is longer than its header says.");
        if(encryption!=EncryptionAlgorithm.None)
        {
            if(string.IsNullOrEmpty(options.Password))throw new FlexonAuthenticationException("This package is encrypted; a password is required.");
            if(iterations<=0)throw new InvalidDataException("The package has no KDF iterations.");
            body=Open(encryption,options.Password,iterations,header,body);
        }
        var payload=Decompress(compression,body,options.MaxPayloadBytes);
        if((header[5]&1)!=0)return FlexonBundle.FromPayload(payload);
        using var document=JsonDocument.Parse(payload);return document.RootElement.Clone();
    }

    static byte[] Write(byte[] payload,bool bundle,FlexonOptions options)
    {
        if(payload.LongLength>options.MaxPayloadBytes)throw new InvalidDataException("The payload exceeds the maximum payload size.");
        bool encrypted=options.Encryption!=EncryptionAlgorithm.None;
        if(encrypted&&string.IsNullOrEmpty(options.Password))throw new ArgumentException("A password is required for encryption.",nameof(options));
        var compressed=Compress(options.Compression,payload);
        var package=new byte[HeaderSize+compressed.Length+(encrypted?SaltSize+NonceSize+TagSize:0)];
        "FLXN"u8.CopyTo(package);package[4]=2;package[5]=(byte)(bundle?1:0);package[6]=(byte)options.Compression;package[7]=(byte)options.Encryption;
        BinaryPrimitives.WriteInt32LittleEndian(package.AsSpan(9),encrypted?options.KdfIterations:0);BinaryPrimitives.WriteInt64LittleEndian(package.AsSpan(17),package.Length-HeaderSize);
        if(!encrypted){compressed.CopyTo(package,HeaderSize);return package;}
        var body=package.AsSpan(HeaderSize);var salt=body[..SaltSize];var nonce=body.Slice(SaltSize,NonceSize);
        RandomNumberGenerator.Fill(salt);RandomNumberGenerator.Fill(nonce);
        var key=Rfc2898DeriveBytes.Pbkdf2(options.Password!,salt.ToArray(),options.KdfIterations,HashAlgorithmName.SHA256,32);
        var cipher=body.Slice(SaltSize+NonceSize,compressed.Length);var tag=body[^TagSize..];var aad=package.AsSpan(0,HeaderSize);
        if(options.Encryption==EncryptionAlgorithm.AesGcm){using var aes=new AesGcm(key,TagSize);aes.Encrypt(nonce,compressed,cipher,tag,aad);}
        else{using var chacha=new ChaCha20Poly1305(key);chacha.Encrypt(nonce,compressed,cipher,tag,aad);}
        return package;
    }

    /// <summary>
    /// The header is the associated data, so a changed header byte fails authentication too.
    /// </summary>
    static byte[] Open(EncryptionAlgorithm algorithm,string password,int iterations,byte[] header,byte[] body)
    {
        var salt=body.AsSpan(0,SaltSize);var nonce=body.AsSpan(SaltSize,NonceSize);var cipher=body.AsSpan(SaltSize+NonceSize,body.Length-SaltSize-NonceSize-TagSize);var tag=body.AsSpan(body.Length-TagSize);
        var key=Rfc2898DeriveBytes.Pbkdf2(password,salt.ToArray(),iterations,HashAlgorithmName.SHA256,32);var plain=new byte[cipher.Length];
        try
        {
            if(algorithm==EncryptionAlgorithm.AesGcm){using var aes=new AesGcm(key,TagSize);aes.Decrypt(nonce,cipher,tag,plain,header);}
            else{using var chacha=new ChaCha20Poly1305(key);chacha.Decrypt(nonce,cipher,tag,plain,header);}
        }
        catch(CryptographicException ex){throw new FlexonAuthenticationException("The password is wrong or the package was changed.",ex);}
        return plain;
    }

    static byte[] Compress(CompressionMethod method,byte[] payload)
    {
        if(method==CompressionMethod.None)return payload;
        using var output=new MemoryStream();
        using(var stream=Codec(method,output,CompressionMode.Compress))stream.Write(payload);
        return output.ToArray();
    }

    /// <summary>
    /// Stops as soon as the output passes the bound, so a small package cannot inflate without limit.
    /// </summary>
    static byte[] Decompress(CompressionMethod method,byte[] body,long max)
    {
        if(method==CompressionMethod.None)return body;
        using var stream=Codec(method,new MemoryStream(body,false),CompressionMode.Decompress);using var output=new MemoryStream();
        var buffer=new byte[81920];int n;
        while((n=stream.Read(buffer))>0){output.Write(buffer,0,n);if(output.Length>max)throw new InvalidDataException("The decompressed payload exceeds the maximum payload size.");}
        return output.ToArray();
    }

    static Stream Codec(CompressionMethod method,Stream stream,CompressionMode mode)=>method switch
    {
        CompressionMethod.Deflate=>new DeflateStream(stream,mode),
        CompressionMethod.GZip=>new GZipStream(stream,mode),
        _=>new BrotliStream(stream,mode)
    };
}
