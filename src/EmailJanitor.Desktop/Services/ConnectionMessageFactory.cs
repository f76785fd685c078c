/*
 * Produces the fixed ConnectionMessage values for each stage of connecting a mailbox, each built
 * from a tone, a short uppercase label, a heading and a body sentence. Callers pick the method
 * that matches the current state. Only Restored and Connected put caller data, the email address,
 * into the text. Failure turns a ConnectionFailureKind into one of these messages, so every
 * failure path ends in a fixed sentence.
 */
using EmailJanitor.Abstractions;
using EmailJanitor.Desktop.ViewModels;

namespace EmailJanitor.Desktop.Services;

/// <summary>
/// Converts caught provider failures into stable, user-facing copy. Provider
/// text is deliberately not displayed because it can contain sensitive account
/// or server details that nontechnical users cannot safely interpret.
/// </summary>
public sealed class ConnectionMessageFactory
{
    /// <summary>
    /// Neutral starting state. Failure also returns this for a cancelled attempt, so cancelling
    /// looks the same as not having started.
    /// </summary>
    public ConnectionMessage Ready() =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Ready to connect",
            "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password. Enter your email address and app password, then connect. E-Mail Janitor verifies access before saving protected sign-in state.");

    /// <summary>
    /// The address is inserted exactly as passed in, with no trimming or checks, so the caller
    /// decides what is shown.
    /// </summary>
    public ConnectionMessage Restored(string emailAddress) =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Saved sign-in ready",
            $"Review {emailAddress} and the sign-in method, then connect. Saved sign-in state remains protected on this PC.");

    /// <summary>
    /// The only message with the Progress tone, shown while a connection attempt is under way.
    /// </summary>
    public ConnectionMessage Connecting() =>
        new(
            ConnectionMessageTone.Progress,
            "CONNECTING",
            "Checking your connection",
            "Verifying the Gmail or Yahoo Mail server and app-password sign-in.");

    /// <summary>
    /// The success copy also tells the user that connecting changed nothing in the mailbox.
    /// </summary>
    public ConnectionMessage Connected(string emailAddress) =>
        new(
            ConnectionMessageTone.Success,
            "CONNECTED",
            "Connection complete",
            $"{emailAddress} is verified and ready. No messages have been changed.");

    /// <summary>
    /// Neutral rather than Error: the body says the protected sign-in state is still on this PC, so
    /// the user can reconnect.
    /// </summary>
    public ConnectionMessage Disconnected() =>
        new(
            ConnectionMessageTone.Neutral,
            "CONNECTION",
            "Ready to reconnect",
            "Your protected sign-in state is still available on this PC.");

    /// <summary>
    /// Error copy for when sign-in state could not be protected; the body states that nothing was
    /// saved.
    /// </summary>
    public ConnectionMessage CredentialStorageUnavailable() =>
        new(
            ConnectionMessageTone.Error,
            "ACTION NEEDED",
            "Windows could not protect your sign-in",
            "Nothing was saved. Check Windows security and Credential Manager availability, then try again.");

    /// <summary>
    /// Points the user to the advanced server settings, where the server name and port are entered.
    /// </summary>
    public ConnectionMessage InvalidServerSettings() =>
        new(
            ConnectionMessageTone.Error,
            "CHECK SETTINGS",
            "Review the server details",
            "Open Advanced Gmail/Yahoo server settings and enter a valid server name and port, then try again.");

    public ConnectionMessage UnsupportedProvider() =>
        new(
            ConnectionMessageTone.Error,
            "NOT SUPPORTED IN 1.0",
            "This mailbox is outside the 1.0 support scope",
            "E-Mail Janitor 1.0 supports Gmail and Yahoo Mail with a provider-issued app password.");

    /// <summary>
    /// Error copy asking the user to close and reopen the app before connecting again.
    /// </summary>
    public ConnectionMessage DisconnectFailed() =>
        new(
            ConnectionMessageTone.Error,
            "ACTION NEEDED",
            "The connection did not close cleanly",
            "Close E-Mail Janitor, reopen it, and connect again before continuing.");

    /// <summary>
    /// Maps each failure kind to its own label and advice; for example, TimedOut gives the TRY
    /// AGAIN label with the "taking too long" heading. Cancelled reuses Ready() so it is not shown
    /// as an error. The discard arm catches any other value, including undefined enum values, with
    /// a generic message saying nothing was saved.
    /// </summary>
    public ConnectionMessage Failure(ConnectionFailureKind failureKind) =>
        failureKind switch
        {
            ConnectionFailureKind.CredentialsRejected => new ConnectionMessage(
                ConnectionMessageTone.Error,
                "CHECK DETAILS",
                "Check your email and app password",
                "Use the app password created in your email account settings, not your regular sign-in password."),
            ConnectionFailureKind.ServerUnavailable => new ConnectionMessage(
                ConnectionMessageTone.Error,
                "CHECK CONNECTION",
                "The mail server is not responding",
                "Check your internet connection. If it still will not connect, review Advanced server settings."),
            ConnectionFailureKind.SecureConnectionRejected => new ConnectionMessage(
                ConnectionMessageTone.Error,
                "CHECK SETTINGS",
                "The secure connection could not be verified",
                "Review the encryption setting. SSL/TLS on port 993 is the usual choice."),
            ConnectionFailureKind.TimedOut => new ConnectionMessage(
                ConnectionMessageTone.Error,
                "TRY AGAIN",
                "The connection is taking too long",
                "Your provider may be temporarily busy. Check your internet connection, then try again."),
            ConnectionFailureKind.Cancelled => Ready(),
            _ => new ConnectionMessage(
                ConnectionMessageTone.Error,
                "TRY AGAIN",
                "We could not complete the connection",
                "Nothing was saved. Review your email, sign-in method, and server settings, then try again.")
        };
}
