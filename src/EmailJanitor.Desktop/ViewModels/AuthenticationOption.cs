/*
 * Pairs an authentication choice with its label and help text. ToString returns the label for list
 * display.
 */
using EmailJanitor.Abstractions;

namespace EmailJanitor.Desktop.ViewModels;

public sealed record AuthenticationOption(
    string DisplayName,
    EmailAuthenticationMethod Method,
    EmailOAuthProvider OAuthProvider,
    string HelpText)
{
    public override string ToString() => DisplayName;
}
