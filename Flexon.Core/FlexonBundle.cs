/*
 * A flexon-bundle/1 bundle: one JSON document beside native binary attachments, each kept byte for
 * byte with its logical path, media type, length and SHA-256. Writes and reads the bundle's binary
 * payload, and normalizes logical paths so that no URL, rooted or escaping path gets in.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Flexon;

public sealed class FlexonBundleAttachment(string path,byte[] data,string mediaType)
{
    public string Path { get; }=path;
    public ReadOnlyMemory<byte> Data { get; }=data;
    public string MediaType { get; }=mediaType;
    public long Length=>Data.Length;
    public string Sha256 { get; }=Convert.ToHexString(SHA256.HashData(data));
}

public sealed class FlexonBundle(string documentName,JsonElement document,IReadOnlyList<FlexonBundleAttachment> attachments)
{
    const string Profile="flexon-bundle/1";
    public string DocumentName { get; }=documentName;
    /// <summary>
    /// A clone, so it stays valid after the caller's JsonDocument is disposed.
    /// </summary>
    public JsonElement Document { get; }=document.Clone();
    public IReadOnlyList<FlexonBundleAttachment> Attachments { get; }=attachments;

    /// <summary>
    /// Turns backslashes into '/' and returns the relative path; throws ArgumentException on a blank,
    /// rooted or drive path, a URL, a '.', '..' or empty segment, or a character invalid in a file name.
    /// </summary>
    public static string NormalizeLogicalPath(string path)
    {
        if(string.IsNullOrWhiteSpace(path))throw new ArgumentException("A bundle path must not be blank.",nameof(path));
        string value=path.Replace('\\','/');
        if(value.StartsWith('/')||value.Contains(':'))throw new ArgumentException("A bundle path must be relative, with no drive or URL scheme: "+path,nameof(path));
        foreach(var segment in value.Split('/'))
            if(segment is ""or"."or".."||segment.Any(c=>c<32||"<>\"|?*".Contains(c)))throw new ArgumentException("A bundle path has an empty, '.', '..' or invalid segment: "+path,nameof(path));
        return value;
    }

    /// <summary>
    /// The profile, the document name and JSON, then each attachment's path, media type, length,
    /// SHA-256 and raw bytes.
    /// </summary>
    internal byte[] ToPayload()
    {
        using var stream=new MemoryStream();using var writer=new BinaryWriter(stream,Encoding.UTF8);
        writer.Write(Profile);writer.Write(DocumentName);writer.Write(Document.GetRawText());writer.Write(Attachments.Count);
        foreach(var a in Attachments){writer.Write(a.Path);writer.Write(a.MediaType);writer.Write(a.Length);writer.Write(Convert.FromHexString(a.Sha256));writer.Write(a.Data.Span);}
        writer.Flush();return stream.ToArray();
    }

    /// <summary>
    /// Normalizes every path again and checks each length against what remains and each SHA-256;
    /// a mismatch, a duplicate path or trailing bytes throw InvalidDataException.
    /// </summary>
    internal static FlexonBundle FromPayload(byte[] payload)
    {
        try
        {
            using var reader=new BinaryReader(new MemoryStream(payload,false),Encoding.UTF8);var stream=reader.BaseStream;
            if(reader.ReadString()!=Profile)throw new InvalidDataException("The payload is not a flexon-bundle/1 bundle.");
            string name=NormalizeLogicalPath(reader.ReadString());using var document=JsonDocument.Parse(reader.ReadString());
            int count=reader.ReadInt32();if(count<0)throw new InvalidDataException("The bundle attachment count is negative.");
            var attachments=new List<FlexonBundleAttachment>();var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for(int i=0;i<count;i++)
            {
                string path=NormalizeLogicalPath(reader.ReadString());string mediaType=reader.ReadString();long length=reader.ReadInt64();byte[] hash=reader.ReadBytes(32);
                if(hash.Length!=32||length<0||length>stream.Length-stream.Position)throw new InvalidDataException($"Attachment '{path}' is longer than the bundle holds.");
                var attachment=new FlexonBundleAttachment(path,reader.ReadBytes((int)length),mediaType);
                if(!attachment.Sha256.Equals(Convert.ToHexString(hash),StringComparison.Ordinal))throw new InvalidDataException($"Attachment '{path}' failed SHA-256 verification.");
                if(!paths.Add(path))throw new InvalidDataException("Duplicate bundle attachment path: "+path);
                attachments.Add(attachment);
            }
            if(stream.Position!=stream.Length)throw new InvalidDataException("The bundle holds bytes after its last attachment.");
            return new FlexonBundle(name,document.RootElement,attachments);
        }
        catch(Exception ex) when(ex is EndOfStreamException or ArgumentException or JsonException){throw new InvalidDataException("The bundle structure is invalid: "+ex.Message,ex);}
    }
}
