using System.Diagnostics;

namespace EmailJanitor.Tests.Support;

/// <summary>
/// The Dovecot server that tests/run-tests.sh starts on 127.0.0.1 (imap.gmail.com and imap.mail.yahoo.com
/// point there). Each test takes a fresh account of its own; Dovecot rereads the users file at each login.
/// </summary>
public static class TestImapServer
{
    public const int ImapsPort = 10993;

    private static readonly object Gate = new();

    /// <summary>
    /// Fails with a hint when the server was not started; the other two variables are read
    /// unchecked.
    /// </summary>
    public static string UsersFile => Environment.GetEnvironmentVariable("EMAILJANITOR_TEST_IMAP_USERS")
        ?? throw new InvalidOperationException("Run the tests through tests/run-tests.sh: the IMAP test server is not started.");

    public static string HomeFolder => Environment.GetEnvironmentVariable("EMAILJANITOR_TEST_IMAP_HOME")!;

    public static string ConfigFile => Environment.GetEnvironmentVariable("EMAILJANITOR_TEST_DOVECOT_CONF")!;

    /// <summary>Adds a new account on the given domain (gmail.com or yahoo.com) and returns its address and password.</summary>
    public static (string EmailAddress, string Password) CreateAccount(string domain = "gmail.com")
    {
        // GUIDs keep accounts apart between tests running in parallel.
        var address = $"janitor.{Guid.NewGuid():N}@{domain}";
        var password = $"pw-{Guid.NewGuid():N}";
        // Serializes writers so lines from parallel tests never interleave, and spaces each new
        // account by the reload delay.
        lock (Gate)
        {
            File.AppendAllText(UsersFile, $"{address}:{{PLAIN}}{password}:65534:65534::{HomeFolder}/{address}::\n");
            // Dovecot looks at the users file at most once a second: let the new line become visible.
            Thread.Sleep(1100);
        }

        return (address, password);
    }

    /// <summary>Drops every IMAP session of the account on the server side, as a provider does when it disconnects a client.</summary>
    public static void Kick(string emailAddress)
    {
        using var process = Process.Start(new ProcessStartInfo("doveadm", ["-c", ConfigFile, "kick", emailAddress])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        // Waits so the sessions are dropped before the test's next operation; the exit code is not
        // checked.
        process.WaitForExit();
    }
}
