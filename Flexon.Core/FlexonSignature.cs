/*
 * Detached ECDSA P-256 signatures over SHA-256: generates a key pair as PEM (PKCS#8 private key,
 * SubjectPublicKeyInfo public key), signs raw bytes and verifies a signature against them.
 */
using System.Security.Cryptography;

namespace Flexon;

public sealed record FlexonKeyPair(string PrivateKeyPem,string PublicKeyPem);

public static class FlexonSignature
{
    public static FlexonKeyPair GenerateKeyPair(){using var key=ECDsa.Create(ECCurve.NamedCurves.nistP256);return new(key.ExportPkcs8PrivateKeyPem(),key.ExportSubjectPublicKeyInfoPem());}
    public static byte[] Sign(byte[] data,string privateKeyPem){using var key=ECDsa.Create();key.ImportFromPem(privateKeyPem);return key.SignData(data,HashAlgorithmName.SHA256);}
    /// <summary>
    /// False on any mismatch of data, signature or key; an unreadable key PEM throws.
    /// </summary>
    public static bool Verify(byte[] data,byte[] signature,string publicKeyPem){using var key=ECDsa.Create();key.ImportFromPem(publicKeyPem);return key.VerifyData(data,signature,HashAlgorithmName.SHA256);}
}
