namespace Astrid.Tray;

/// <summary>Why something was refused.</summary>
internal enum Refusal { Locked, SignedOut }
