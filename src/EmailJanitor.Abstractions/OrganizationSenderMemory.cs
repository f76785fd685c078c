/*
 * Turns an account, a sender address and a subject into a pair of SHA-256 fingerprints and stores
 * a chosen destination against that pair. The pair, joined as a memory key, is how later mail is
 * matched: Matches rebuilds the key from raw values and compares it. The factory methods build the
 * key through TryCreateMemoryKey and reject input that cannot form one. IsValid checks that the
 * key has the hex shape and that the destination fields fit the destination kind.
 * OrganizationTrashRule is a separate, simpler rule that keeps the normalized address in plain
 * text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace EmailJanitor.Abstractions;

public enum OrganizationSenderMemoryDestinationKind
{
    SystemFolder,
    CustomFolder,
    Trash
}

/// <summary>
/// The subject pattern of a message type: the normalized subject without reply or forward prefixes,
/// with every run of digits folded, so that "Invoice 1042" and "Invoice 1043" share one pattern.
/// </summary>
public static class OrganizationMessagePattern
{
    /// <summary>
    /// Returns false with an empty fingerprint when nothing is left after prefix stripping, so
    /// messages with no usable subject never get a pattern.
    /// </summary>
    public static bool TryCreateFingerprint(string? subject, out string fingerprint)
    {
        // Removes any leading run of the listed prefix words, each followed by whitespace, so "re
        // fwd invoice 1042" becomes "invoice 1042". The match is case-sensitive against the
        // normalized subject.
        var pattern = Regex.Replace(OrganizationIdentity.NormalizeSubject(subject), @"^((re|fw|fwd|aw|wg)\s+)+", string.Empty);
        // Folds each digit run to one "#": "invoice 1042" and "invoice 1043" both become "invoice
        // #", and so do "invoice 7" and "invoice 99999".
        pattern = Regex.Replace(pattern, @"\d+", "#");
        fingerprint = pattern.Length == 0 ? string.Empty : Hash(pattern);
        return fingerprint.Length > 0;
    }

    /// <summary>
    /// Uppercase hex of SHA-256, always 64 characters, which is the shape IsMemoryKeyValid expects.
    /// </summary>
    internal static string Hash(string value) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
}

/// <summary>
/// An explicit "remember this sender" choice: mail of one account from one sender with one subject pattern
/// goes to the same destination. Only fingerprints are kept, never the address or subject themselves.
/// </summary>
public sealed record OrganizationSenderMemory
{
    /// <summary>
    /// The parameter names match the property names, so System.Text.Json can rebuild a stored
    /// memory through this constructor.
    /// </summary>
    public OrganizationSenderMemory(
        string senderFingerprint,
        string subjectPatternFingerprint,
        OrganizationSenderMemoryDestinationKind destinationKind,
        ProFolder? systemFolder = null,
        string? customFolderName = null)
    {
        SenderFingerprint = senderFingerprint;
        SubjectPatternFingerprint = subjectPatternFingerprint;
        DestinationKind = destinationKind;
        SystemFolder = systemFolder;
        CustomFolderName = customFolderName;
    }

    public string SenderFingerprint { get; }
    public string SubjectPatternFingerprint { get; }
    public OrganizationSenderMemoryDestinationKind DestinationKind { get; }
    public ProFolder? SystemFolder { get; }
    public string? CustomFolderName { get; }

    /// <summary>
    /// Derived values are JsonIgnore so only the two fingerprints and the destination fields are
    /// persisted.
    /// </summary>
    [JsonIgnore]
    public string MemoryKey => $"{SenderFingerprint}:{SubjectPatternFingerprint}";

    /// <summary>
    /// Gives two memories the same identity when they lead to the same place, whatever their keys.
    /// </summary>
    [JsonIgnore]
    public string DestinationIdentity => DestinationKind switch
    {
        OrganizationSenderMemoryDestinationKind.Trash => "trash",
        OrganizationSenderMemoryDestinationKind.SystemFolder => $"system:{SystemFolder}",
        _ => $"custom:{CustomFolderName}"
    };

    /// <summary>
    /// The default arm rejects a destination kind outside the three defined values, such as an
    /// out-of-range number read from storage.
    /// </summary>
    [JsonIgnore]
    public bool IsValid => IsMemoryKeyValid(MemoryKey) && DestinationKind switch
    {
        OrganizationSenderMemoryDestinationKind.Trash => SystemFolder is null && CustomFolderName is null,
        OrganizationSenderMemoryDestinationKind.SystemFolder => SystemFolder is not null && CustomFolderName is null,
        OrganizationSenderMemoryDestinationKind.CustomFolder => SystemFolder is null && !string.IsNullOrWhiteSpace(CustomFolderName),
        _ => false
    };

    /// <summary>
    /// Rebuilds the key from the raw values and compares ordinally, so the subject pattern and the
    /// account both have to match.
    /// </summary>
    public bool Matches(string accountId, string senderAddress, string? subject) =>
        TryCreateMemoryKey(accountId, senderAddress, subject, out var memoryKey)
        && string.Equals(memoryKey, MemoryKey, StringComparison.Ordinal);

    public static bool TryCreateMemoryKey(string accountId, string senderAddress, string? subject, out string memoryKey)
    {
        memoryKey = string.Empty;
        var address = OrganizationIdentity.NormalizeAddress(senderAddress);
        if (string.IsNullOrWhiteSpace(accountId) || !address.Contains('@')
            || !OrganizationMessagePattern.TryCreateFingerprint(subject, out var subjectFingerprint))
        {
            return false;
        }

        // The account id is trimmed and upper-cased before hashing, so "Work " and "work" give one
        // sender fingerprint. The same sender under two accounts gives two different fingerprints.
        var senderFingerprint = OrganizationMessagePattern.Hash($"{accountId.Trim().ToUpperInvariant()}\n{address}");
        memoryKey = $"{senderFingerprint}:{subjectFingerprint}";
        return true;
    }

    /// <summary>
    /// A null key is treated as empty and therefore fails.
    /// </summary>
    public static bool IsMemoryKeyValid(string memoryKey) =>
        Regex.IsMatch(memoryKey ?? string.Empty, "^[0-9A-F]{64}:[0-9A-F]{64}$");

    public static OrganizationSenderMemory CreateTrash(string accountId, string senderAddress, string? subject) =>
        Create(accountId, senderAddress, subject, OrganizationSenderMemoryDestinationKind.Trash);

    public static OrganizationSenderMemory CreateSystemFolder(
        string accountId,
        string senderAddress,
        string? subject,
        ProFolder folder) =>
        Create(accountId, senderAddress, subject, OrganizationSenderMemoryDestinationKind.SystemFolder, systemFolder: folder);

    public static OrganizationSenderMemory CreateCustomFolder(
        string accountId,
        string senderAddress,
        string? subject,
        string folderName)
    {
        // The folder name is checked before the key, so a bad name throws with the policy's
        // message even when the sender or subject is also unusable.
        if (!OrganizationFolderNamePolicy.TryNormalizeCustomName(folderName, out var normalized, out var message))
        {
            throw new ArgumentException(message, nameof(folderName));
        }

        return Create(accountId, senderAddress, subject, OrganizationSenderMemoryDestinationKind.CustomFolder, customFolderName: normalized);
    }

    private static OrganizationSenderMemory Create(
        string accountId,
        string senderAddress,
        string? subject,
        OrganizationSenderMemoryDestinationKind kind,
        ProFolder? systemFolder = null,
        string? customFolderName = null)
    {
        if (!TryCreateMemoryKey(accountId, senderAddress, subject, out var memoryKey))
        {
            throw new ArgumentException("A sender memory needs an account, a sender address and a subject.");
        }

        // Hex digits never contain ':', so the split always yields exactly the sender part and the
        // subject part.
        var parts = memoryKey.Split(':');
        return new OrganizationSenderMemory(parts[0], parts[1], kind, systemFolder, customFolderName);
    }
}

/// <summary>A confirmed Trash choice for future mail of one sender with one classified message type.</summary>
public sealed record OrganizationTrashRule(string SenderAddress, ProFolder ClassifiedFolder)
{
    public static OrganizationTrashRule Create(string senderAddress, ProFolder classifiedFolder)
    {
        var address = OrganizationIdentity.NormalizeAddress(senderAddress);
        // The check runs on the normalized address, so an input that normalizes to blank throws,
        // with senderAddress named as the parameter.
        ArgumentException.ThrowIfNullOrWhiteSpace(address, nameof(senderAddress));
        return new OrganizationTrashRule(address, classifiedFolder);
    }
}
