namespace EmailJanitor.Abstractions;

public sealed record ImapEndpoint(string Host, int Port, ConnectionEncryption Encryption)
{
    /// <summary>
    /// Needs a non-blank host and a port from 1 to 65535; port 0 is invalid.
    /// </summary>
    public bool IsValid =>
        !string.IsNullOrWhiteSpace(Host) && Port is > 0 and <= 65535;
}
