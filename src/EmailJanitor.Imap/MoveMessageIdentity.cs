namespace EmailJanitor.Imap;

/// <summary>What identifies a moved message apart from its UIDs: its Message-ID header.</summary>
internal sealed record MoveMessageIdentity(string? MessageId);
