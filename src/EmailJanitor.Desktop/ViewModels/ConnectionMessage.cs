namespace EmailJanitor.Desktop.ViewModels;

/// <summary>
/// Represents message.
/// </summary>
public sealed record ConnectionMessage(ConnectionMessageTone Tone, string Label, string Title, string Detail);
