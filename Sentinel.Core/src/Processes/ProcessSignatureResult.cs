namespace Sentinel.Core.Processes;

public enum ProcessSignatureStatus
{
    Valid,
    Unsigned,
    Untrusted,
    Unreadable
}

/// <summary>The Authenticode signature of an executable; Detail says why it could not be read, or gives the signer's thumbprint.</summary>
public sealed record ProcessSignatureResult(ProcessSignatureStatus Status, string? Signer, string? Detail);
