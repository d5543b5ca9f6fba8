namespace Sentinel.App.Rgb;

/// <summary>What is known about the current game presence, for the RGB side.</summary>
/// <param name="Active">A game is currently showing.</param>
/// <param name="ExecutableName">The game's executable, when known.</param>
/// <param name="DisplayName">The game's display name, when known.</param>
public sealed record RgbGameState(bool Active, string? ExecutableName, string? DisplayName);
