/*
 * Maps an address's domain to one of three fixed provider profiles and checks address syntax
 * without throwing.
 */
using System.Net.Mail;
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Recognises the providers this release supports (Gmail and Yahoo Mail) from the address's domain.
/// Cheap and never throws: it runs on every keystroke of the e-mail field.
/// </summary>
public sealed class EmailProviderResolver : IEmailProviderResolver
{
    private static readonly ProviderProfile Gmail = new(
        "Gmail",
        new ImapEndpoint("imap.gmail.com", 993, ConnectionEncryption.SslTls),
        "Gmail detected. Use a provider-issued app password.",
        IsRecognized: true);

    private static readonly ProviderProfile YahooMail = new(
        "Yahoo Mail",
        new ImapEndpoint("imap.mail.yahoo.com", 993, ConnectionEncryption.SslTls),
        "Yahoo Mail detected. Use a provider-issued app password.",
        IsRecognized: true);

    private static readonly ProviderProfile Unrecognized = new(
        "Email",
        new ImapEndpoint(string.Empty, 993, ConnectionEncryption.SslTls),
        "Enter your Gmail or Yahoo Mail address.",
        IsRecognized: false);

    public ProviderProfile Resolve(string emailAddress)
    {
        var trimmed = emailAddress?.Trim() ?? string.Empty;
        var at = trimmed.LastIndexOf('@');
        var domain = at < 0 ? string.Empty : trimmed[(at + 1)..].Trim().TrimEnd('.').ToLowerInvariant();
        return domain switch
        {
            "gmail.com" or "googlemail.com" => Gmail,
            "yahoo.com" or "yahoo.ca" or "ymail.com" or "rocketmail.com" => YahooMail,
            _ => Unrecognized
        };
    }

    public bool IsValidEmailAddress(string emailAddress)
    {
        var trimmed = emailAddress?.Trim() ?? string.Empty;
        var at = trimmed.LastIndexOf('@');
        // Quick rejections first: no local part, nothing after '@', any whitespace, or a domain
        // without a dot, such as "me@localhost".
        if (at <= 0 || at == trimmed.Length - 1 || trimmed.Any(char.IsWhiteSpace) || !trimmed[(at + 1)..].Contains('.'))
        {
            return false;
        }

        return MailAddress.TryCreate(trimmed, out var parsed)
            && string.Equals(parsed.Address, trimmed, StringComparison.OrdinalIgnoreCase);
    }
}
