namespace TSLauncher;

/// <summary>A play ticket: the token that enters the game, and its account (0 = none).</summary>
public sealed record PlayTicket(string Token, int Acc);
