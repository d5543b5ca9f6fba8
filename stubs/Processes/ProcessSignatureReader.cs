// Stand-in for the Authenticode check (WinVerifyTrust): reads the certificate table of a PE file and checks the signer's certificate chain; the file digest the signature covers is not verified.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Sentinel.Core.Processes;

public sealed class ProcessSignatureReader
{
    private const int SecurityDirectoryIndex = 4;

    public ProcessSignatureResult Read(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, "Fichier introuvable.");
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);
            if (ReadCertificateTable(reader) is not { } table)
                return new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, "Ce fichier n'est pas un exécutable Windows.");
            if (table.Size < 8)
                return new ProcessSignatureResult(ProcessSignatureStatus.Unsigned, null, null);

            stream.Position = table.Offset;
            var length = reader.ReadInt32();
            reader.ReadUInt16();
            var certificateType = reader.ReadUInt16();
            if (certificateType != 2 || length <= 8 || length > table.Size)
                return new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, "Table de certificats illisible.");
            var certificates = new X509Certificate2Collection();
#pragma warning disable SYSLIB0057 // PKCS#7 signed data has no X509CertificateLoader form.
            certificates.Import(reader.ReadBytes(length - 8));
#pragma warning restore SYSLIB0057
            var signer = certificates.FirstOrDefault(candidate => !certificates.Any(other => other != candidate && other.Issuer == candidate.Subject));
            if (signer is null)
                return new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, "Signature sans certificat.");
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.ExtraStore.AddRange(certificates);
            var name = signer.GetNameInfo(X509NameType.SimpleName, false);
            return new ProcessSignatureResult(chain.Build(signer) ? ProcessSignatureStatus.Valid : ProcessSignatureStatus.Untrusted, name, signer.Thumbprint);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException or EndOfStreamException)
        {
            return new ProcessSignatureResult(ProcessSignatureStatus.Unreadable, null, exception.Message);
        }
    }

    /// <summary>The file offset and size of the certificate table, or null when the file is not a PE image.</summary>
    private static (long Offset, int Size)? ReadCertificateTable(BinaryReader reader)
    {
        var stream = reader.BaseStream;
        if (stream.Length < 0x40 || reader.ReadUInt16() != 0x5A4D) return null;
        stream.Position = 0x3C;
        var peOffset = reader.ReadInt32();
        if (peOffset <= 0 || peOffset > stream.Length - 24) return null;
        stream.Position = peOffset;
        if (reader.ReadUInt32() != 0x00004550) return null;
        var optionalHeader = peOffset + 24;
        stream.Position = optionalHeader;
        var directories = reader.ReadUInt16() switch
        {
            0x10B => optionalHeader + 96,
            0x20B => optionalHeader + 112,
            _ => -1
        };
        if (directories < 0 || directories + (SecurityDirectoryIndex + 1) * 8 > stream.Length) return null;
        stream.Position = directories + SecurityDirectoryIndex * 8;
        var offset = reader.ReadUInt32();
        var size = reader.ReadInt32();
        return offset == 0 || offset + (long)size > stream.Length ? (0, 0) : (offset, size);
    }
}
